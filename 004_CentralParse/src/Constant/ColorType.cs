/*
 * Lists the four colours that ShowLogEventArgs pairs with each log line.
 */
namespace CentralParse.Constant
{
    public enum ColorType
    {
        Black,
        Green,
        Red,
        Orange
    }
}
