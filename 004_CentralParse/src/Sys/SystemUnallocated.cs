/*
 * A plain settable holder of a list of IMEIs, a token and start and end times.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.Sys
{
    public class SystemUnallocated
    {
        public List<string> Imeis { set; get; }
        public string Token { set; get; }
        public DateTime St { get; set; }
        public DateTime Et { get; set; }
    }
}
