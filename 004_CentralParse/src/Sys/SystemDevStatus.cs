/*
 * A plain settable holder of a list of IMEIs and a token.
 */
using System.Collections.Generic;

namespace CentralParse.Sys
{
    public class SystemDevStatus
    {
        public List<string> Imeis { set; get; }
        public string Token { set; get; }
    }
}
