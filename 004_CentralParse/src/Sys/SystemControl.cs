/*
 * A plain settable holder of a type, an IMEI, device codes and control strings, read by
 * SystemParser.Control.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.Sys
{
    public class SystemControl
    {
        public string Type { set; get; }
        public string Imei { set; get; }
        public IList<string> Codes { set; get; }
        public IList<string> Controls { set; get; }
    }
}
