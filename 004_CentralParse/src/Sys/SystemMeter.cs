/*
 * Plain settable holders: a type, a list of IMEIs and per-IMEI entries, each pairing one Imei with
 * a list of MeterConfModel settings.
 */
using static CentralParse.Model.MQTTJsonModels;
using System;
using System.Collections.Generic;

namespace CentralParse.Sys
{
    public class SystemMeter
    {
        public string Type { set; get; }
        public List<string> Imeis { set; get; }
        public List<ImeiMeterConf> ImeiConfs { get; set; }
    }

    public class ImeiMeterConf
    {
        public string Imei { get; set; }
        public List<MeterConfModel> MeterConfs { set; get; }
    }
}
