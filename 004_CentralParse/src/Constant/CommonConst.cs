/*
 * Holds one shared constant, a fixed MAC address string named PC_MAC.
 */
namespace CentralParse.Constant
{
    public static class CommonConst
    {
        public const string PC_MAC = "01020304050607";
    }
}
