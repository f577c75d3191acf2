/*
 * Event data holding one device ID and one data string, both as public fields.
 */
using System;

namespace CentralParse.CustomEventArgs
{
    public class DataUpdateEventArgs : EventArgs
    {
        public string DevID;
        public string Data;
        public DataUpdateEventArgs(string id, string data)
        {
            DevID = id;
            Data = data;
        }
    }
}
