using CentralParse.ISys;
using System;
using System.Collections.Generic;
using CentralParse.Helper;

namespace CentralParse.Sys
{
    /// <summary>
    /// S2C系统命令
    /// </summary>
    internal class ScSystemCmd : ISystemCmd
    {
        /// <summary>
        /// 系统功能码
        /// </summary>
        private byte _funcCode;

        /// <summary>
        /// Values are fixed at construction; the getters below only expose them, so a command is
        /// not altered after it is raised.
        /// </summary>
        private DateTime _time { get; }
        private string _imei { get; }
        private string _sourceAddress { get; }
        private string _aimAddress { get; }
        private IList<byte> _dataBytes { get; }

        /// <summary>
        /// 通信帧
        /// </summary>
        /// <param name="funCode">功能码</param>
        /// <param name="s_addr">源地址（机器码）</param>
        /// <param name="a_addr">目标地址（机器码）</param>
        /// <param name="dataBytes">数据</param>
        /// <param name="dt">系统时间</param>
        /// <param name="imei">4G模块IMEI</param>
        public ScSystemCmd(byte funCode,string s_addr,string a_addr,IList<byte> dataBytes,DateTime dt, string imei)
        {
            // The function code is stored as given; the parser uses 0x50 for heartbeat
            // acknowledgements, 0x52 for control commands and 0x5F for clock sync.
            _funcCode = funCode;
            _sourceAddress = s_addr;
            _aimAddress = a_addr;
            // The list is held by reference, so changes the caller makes to it afterwards show
            // through DataBytes.
            _dataBytes = dataBytes;
            _time = dt;
            _imei = imei;
        }

        /// <summary>
        /// 系统时间
        /// </summary>
        public DateTime Time => _time;

        /// <summary>
        /// 4G模块Imei
        /// </summary>
        public string Imei => _imei;

        /// <summary>
        /// 源地址（机器码）
        /// </summary>
        public string SourceAddress => _sourceAddress;

        /// <summary>
        /// 目标地址（机器码）
        /// </summary>
        public string AimAddress => _aimAddress;

        /// <summary>
        /// 系统功能码
        /// </summary>
        public byte FuncCode => _funcCode;

        /// <summary>
        /// 数据
        /// </summary>
        public IList<byte> DataBytes => _dataBytes;
    }
}
