/*
 * Event data that carries one SystemCharge object in the public Content field.
 */
using CentralParse.Sys;
using System;

namespace CentralParse.CustomEventArgs
{
    public class ChargeEventArgs : EventArgs
    {
        public SystemCharge Content;
        public ChargeEventArgs(SystemCharge sc)
        {
            Content = sc;
        }
    }
}
