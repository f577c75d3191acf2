/*
 * Plain settable holders: a type with IMEI lists and per-IMEI entries, each pairing one Imei with
 * an integer ConnType.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.Sys
{
    public class SystemConnType
    {
        public string Type { get; set; }
        public List<string> Imeis { get; set; }
        public List<ImeiConnConf> ImeiConns { get; set; }
    }

    public class ImeiConnConf
    {
        public string Imei { get; set; }
        public int ConnType { get; set; }

    }
}
