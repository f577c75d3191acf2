using CentralParse.Helper;
using CentralParse.ISys;
using System;
using System.Collections.Generic;

namespace CentralParse.Sys
{
    /// <summary>
    /// 系统通信帧
    /// </summary>
    internal class SystemFrame : ISystemFrame
    {
        /// <summary>
        /// Addresses are kept as hex strings so they can be compared with literals such as
        /// "01020304050607".
        /// </summary>
        private DateTime _time;
        private string _imei;
        private string _sourceAddress;
        private string _aimAddress;
        private byte _funcCode;
        private IList<byte> _dataBytes;

        /// <summary>
        /// 通信帧
        /// </summary>
        /// <param name="time">过系统转发的时间</param>
        /// <param name="imei">4G模块IMEI</param>
        /// <param name="aimAddress">目标地址（机器码）</param>
        /// <param name="sourceAddress">原地址（机器码）</param>
        /// <param name="funcCode">功能码</param>
        /// <param name="dataBytes">数据</param>
        public SystemFrame(DateTime time, string imei, byte[] aimAddress, byte[] sourceAddress, byte funcCode, IList<byte> dataBytes)
        {
            _imei = imei;
            _time = time;
            // A 7-byte address becomes a 14-character hex string; Parse compares AimAddress with
            // 14-character literals.
            _aimAddress = CommonHelper.ByteArrayToHexString(aimAddress);
            _sourceAddress = CommonHelper.ByteArrayToHexString(sourceAddress);
            _funcCode = funcCode;
            // The payload list is kept by reference, not copied.
            _dataBytes = dataBytes;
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
