/*
 * Event data holding an IMEI and a MAC string, both set by the constructor as public fields.
 */
using System;

namespace CentralParse.CustomEventArgs
{
    public class CreateGPRSEventArgs : EventArgs
    {
        public string Imei;
        public string Mac;
        public CreateGPRSEventArgs(string imei, string mac)
        {
            Imei = imei;
            Mac = mac;
        }
    }
}
