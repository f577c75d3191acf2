/*
 * Pairs start and end readings with their times; MeterNum is a string here, not an int.
 */
using System;

namespace Sqlite.Models
{
    public class UnallocatedElec
    {
        public string MeterNum { get; set; }
        public DateTime StartTime { get; set; }
        public double StartElec { get; set; }
        public DateTime EndTime { get; set; }
        public double EndElec { get; set; }
    }
}
