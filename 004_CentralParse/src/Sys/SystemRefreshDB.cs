/*
 * A plain settable holder carrying only a token string.
 */
namespace CentralParse.Sys
{
    public class SystemRefreshDB
    {
        public string Token { set; get; }
    }
}
