/*
 * Event data carrying a dictionary from string keys to integer statuses, stored by reference.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.CustomEventArgs
{
    public class TreeUpdateEventArgs : EventArgs
    {
        public Dictionary<string, int> StatusDict;
        public TreeUpdateEventArgs(Dictionary<string, int> tree)
        {
            StatusDict = tree;
        }
    }
}
