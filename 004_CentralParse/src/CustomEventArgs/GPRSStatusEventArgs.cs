/*
 * Event data naming an IMEI, a status type string and an untyped value, so receivers must cast
 * Value before using it.
 */
using System;

namespace CentralParse.CustomEventArgs
{
    public class GPRSStatusEventArgs : EventArgs
    {
        public string Imei;
        public string Type;
        public object Value;
        public GPRSStatusEventArgs(string imei, string type, object value)
        {
            Imei = imei;
            Type = type;
            Value = value;
        }
    }
}
