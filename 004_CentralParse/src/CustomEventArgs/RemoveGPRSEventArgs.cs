/*
 * Event data that carries only an IMEI string in a public field.
 */
using System;

namespace CentralParse.CustomEventArgs
{
    public class RemoveGPRSEventArgs : EventArgs
    {
        public string Imei;
        public RemoveGPRSEventArgs(string imei)
        {
            Imei = imei;
        }
    }
}
