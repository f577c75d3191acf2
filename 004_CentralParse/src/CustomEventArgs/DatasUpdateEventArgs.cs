/*
 * Event data wrapping a dictionary of string keys to string values; the constructor stores the
 * given dictionary reference without copying it.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.CustomEventArgs
{
    public class DatasUpdateEventArgs : EventArgs
    {
        public DatasUpdateEventArgs(Dictionary<string, string> datas)
        {
            Datas = datas;
        }
        public Dictionary<string, string> Datas
        {
            get; set;
        }
    }
}
