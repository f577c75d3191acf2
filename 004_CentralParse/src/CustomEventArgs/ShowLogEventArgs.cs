/*
 * Event data pairing a log string with a ColorType value, both stored as public fields.
 */
using CentralParse.Constant;
using System;

namespace CentralParse.CustomEventArgs
{
    public class ShowLogEventArgs : EventArgs
    {
        public string Log;
        public ColorType Color;
        public ShowLogEventArgs(string log, ColorType color)
        {
            Log = log;
            Color = color;
        }
    }
}
