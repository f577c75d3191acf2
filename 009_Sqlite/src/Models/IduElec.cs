using System;

namespace Sqlite.Models
{
    /// <summary>
    /// Typed model of indoor-unit energy, separate from the SQLite row class of the same name in
    /// Models_New.
    /// </summary>
    public class IduElec
    {
        /// <summary>
        /// Value defaults apply: numbers start at 0, times at DateTime.MinValue, MachId at null.
        /// </summary>
        public IduElec()
        {
        }

        /// <summary>
        /// 端口号
        /// </summary>
        public int PortNum { get; set; }
        /// <summary>
        /// 系统号
        /// </summary>
        public int SystemNum { get; set; }
        /// <summary>
        /// 室内机号
        /// </summary>
        public int IndoorNum { get; set; }
        /// <summary>
        /// 室内机ID
        /// </summary>
        public string MachId { get; set; }
        /// <summary>
        /// 室内机容量
        /// </summary>
        public double IduCap { get; set; }
        /// <summary>
        /// 记录电量开始时间
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// 记录电量结束时间
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// 开机运行机组电量
        /// </summary>
        public double SelfElec { get; set; }
        /// <summary>
        /// 开机运行电量
        /// </summary>
        public double RunningElec { get; set; }
        /// <summary>
        /// 待机电量
        /// </summary>
        public double StandbyElec { get; set; }
        /// <summary>
        /// 故障电量
        /// </summary>
        public double ErrElec { get; set; }
    }
}
