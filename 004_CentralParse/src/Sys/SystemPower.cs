/*
 * A plain settable holder of a type, a list of IMEIs and one PowerConfModel.
 */
using static CentralParse.Model.MQTTJsonModels;
using System;
using System.Collections.Generic;

namespace CentralParse.Sys
{
    public class SystemPower
    {
        public string Type { set; get; }
        public List<string> Imeis { set; get; }
        public PowerConfModel PowerConf { get; set; }
    }
}
