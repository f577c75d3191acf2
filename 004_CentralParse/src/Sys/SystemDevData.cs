/*
 * A plain settable holder of an ID with start and end times.
 */
using System;

namespace CentralParse.Sys
{
    public class SystemDevData
    {
        public string ID { get; set; }

        public DateTime St { get; set; }
        public DateTime Et { get; set; }
    }
}
