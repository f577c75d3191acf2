/*
 * Same members as ISystemCmd but for a received frame; ParseFrameToSystemFrame produces one from
 * checked raw bytes.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.ISys
{
    //面向使用者，实例化Frame的借口
    public interface ISystemFrame
	{
		DateTime Time { get; }
        //接受报文IMEI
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
