/*
 * Contract for a parser that takes ISystemFrame values and SystemControl commands, and reports
 * through six events carrying commands, single and batch data updates, device status, GPRS
 * creation and JSON content; IsStarted and Close expose its running state.
 */
using CentralParse.CustomEventArgs;
using CentralParse.Sys;
using System;

namespace CentralParse.ISys
{
    public interface ISystemParser
    {
        event EventHandler<SystemScEventArgs> SystemSc;
        event EventHandler<DataUpdateEventArgs> DataUpdate;
        event EventHandler<DatasUpdateEventArgs> DatasUpdate;
        event EventHandler<DevStatusUpdateEventArgs> DevStatusUpdate;
        event EventHandler<CreateGPRSEventArgs> CreateGPRS;
        event EventHandler<D2SJsonEventArgs> D2SJson;
        void Parse(ISystemFrame systemFrame);
        void Control(SystemControl systemControl);
        bool IsStarted { get; }
        void Close(DateTime time);
    }

}
