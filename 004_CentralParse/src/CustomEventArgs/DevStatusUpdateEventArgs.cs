/*
 * Event data giving a device ID and an integer status code for that device.
 */
using System;

namespace CentralParse.CustomEventArgs
{
    public class DevStatusUpdateEventArgs : EventArgs
    {
        public string DevID;
        public int Status;
        public DevStatusUpdateEventArgs(string id, int s)
        {
            DevID = id;
            Status = s;
        }
    }
}
