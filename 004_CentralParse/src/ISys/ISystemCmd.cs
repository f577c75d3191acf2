/*
 * Describes an outgoing command: time, IMEI, both addresses as hex strings, function code and
 * data; To5AFrame turns it into frame bytes.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.ISys
{
    //面向使用者，实例化Cmd的借口
    public interface ISystemCmd
    {
        DateTime Time { get; }
        //发送报文IMEI
        string Imei { get; }
        //源地址
        string SourceAddress { get; }
        //目标地址
        string AimAddress { get; }
        //功能码
        byte FuncCode { get; }
        //数据
        IList<byte> DataBytes { get; }
    }
}
