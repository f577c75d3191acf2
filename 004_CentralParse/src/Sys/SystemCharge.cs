/*
 * A plain settable data holder for a type, an indoor-unit type, a token, start and end times and a
 * list of codes.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.Sys
{
    public class SystemCharge
    {
        public string Type { set; get; }
        public string IduType { set; get; }
        public string Token { set; get; }
        public DateTime St { set; get; }
        public DateTime Et { set; get; }
        public IList<string> Codes { set; get; }
    }
}
