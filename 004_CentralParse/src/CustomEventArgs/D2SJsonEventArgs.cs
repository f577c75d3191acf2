/*
 * Event data pairing an IMEI with a D2SJsonModel content object, whose type comes from
 * MQTTJsonModels through a static using.
 */
using static CentralParse.Model.MQTTJsonModels;
using System;

namespace CentralParse.CustomEventArgs
{
    public class D2SJsonEventArgs : EventArgs
    {
        public string Imei;
        public D2SJsonModel Content;
        public D2SJsonEventArgs(string imei, D2SJsonModel content)
        {
            Imei = imei;
            Content = content;
        }
    }
}
