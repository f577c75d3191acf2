/*
 * Plain data types for electricity apportionment, all nested inside CalculationModels. SystemModel
 * groups OduModel and InduModel lists for the per-system and per-indoor share calculations.
 * IndoorRunningStatus carries the readings for the running-capacity estimate. ApportionResult
 * accumulates one indoor unit's hourly energy and cost, and CalculationResult is the per-unit
 * billing total folded from it, with optional user and device details. Every numeric field in the
 * two result types starts at zero, so callers add into them directly.
 */
using Calculation.Constant;
using System;
using System.Collections.Generic;

namespace Calculation.Model
{
    /// <summary>
    /// Acts only as an enclosing class; the nested types are reached through it, for example via a
    /// using static directive.
    /// </summary>
    public class CalculationModels
    {
        public CalculationModels()
        {
        }
        /// <summary>
        /// The constructor creates both lists empty, so the summing loops over Odus and Idus need
        /// no null checks. 系统号 is compared with the requested system number to pick the current
        /// system.
        /// </summary>
        public class SystemModel
        {
            public int 系统号 { get; set; }
            public string Type { get; set; }
            public List<OduModel> Odus { get; set; }
            public List<InduModel> Idus { get; set; }

            public SystemModel()
            {
                Odus = new List<OduModel>();
                Idus = new List<InduModel>();
            }
        }
        /// <summary>
        /// In the per-system share, 额定容量 sets the system's fault share, while 油温加热功率 plus 控制板功率
        /// count as standby load and are added to 运行能力 for the running share.
        /// </summary>
        public class OduModel
        {
            public int 外机号 { get; set; }
            public double 额定容量 { get; set; }
            public double 油温加热功率 { get; set; }
            public double 控制板功率 { get; set; }
            public double 运行能力 { get; set; }
            public OduModel()
            {
            }
        }
        public class InduModel
        {
            public int 内机号 { get; set; }
            public double 额定容量 { get; set; }
            public double 运行电量 { get; set; }
            public double 运行能力 { get; set; }
            /// <summary>
            /// When false, the unit's 额定容量 is left out of the capacity totals that split
            /// public-area energy, and the unit gets no public share.
            /// </summary>
            public bool 需要分摊 { get; set; }
            public InduModel()
            {
            }
        }
        /// <summary>
        /// Input to the running-capacity estimate: with Switch off the capacity is zero, and each
        /// Rev or Valve pair counts only when both its current and maximum values are positive.
        /// </summary>
        public class IndoorRunningStatus
        {
            public bool Switch { get; set; }
            public double AmbientTem { get; set; }
            public double SetTem { get; set; }
            public int CurrentRev { get; set; }
            public int MaxRev { get; set; }
            public int CurrentValve { get; set; }
            public int MaxValve { get; set; }
            public ModeType Mode { get; set; }
            public IndoorRunningStatus()
            {
            }
        }
        public class ApportionResult
        {
            //公共面积，无效面积，正常面积三类状态
            public string Type { get; set; }//无效面积的Type属性值为"invalid";公共面积的Type属性值为"public";有效面积的Type属性值为"valid"
            public double Self { get; set; }
            public double Running { get; set; }
            public double StandBy { get; set; }
            public double Error { get; set; }
            public double Pub { get; set; }
            public double SelfPrice { get; set; }
            public double RunningPrice { get; set; }
            public double StandByPrice { get; set; }
            public double ErrorPrice { get; set; }
            public double PubPrice { get; set; }
            /// <summary>
            /// Takes the category label; every energy and price total begins at zero and is then
            /// added to hour by hour.
            /// </summary>
            public ApportionResult(string type)
            {
                Type = type;
                Self = 0;
                Running = 0;
                StandBy = 0;
                Error = 0;
                Pub = 0;
                SelfPrice = 0;
                RunningPrice = 0;
                StandByPrice = 0;
                ErrorPrice = 0;
                PubPrice = 0;
            }
        }
        public class ChargingUser
        {
            public string Name { get; set; }
            public string Code { get; set; }
            public string Contact { get; set; }
            public string Phone { get; set; }
            public string Remark { get; set; }
            public ChargingUser()
            {
            }
        }
        public class ChargingDev
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public string Imei { get; set; }
            public string Group { get; set; }
            public ChargingDev()
            {
            }
        }
        /// <summary>
        /// Idu fields hold the unit's own Self energy, Odu fields the sum of Running, StandBy and
        /// Error, Pub fields its public-area share, and All fields the sum of these.
        /// </summary>
        public class CalculationResult
        {
            //公共面积，无效面积，正常面积三类状态
            public string Type { get; set; }//无效面积的Type属性值为"invalid";公共面积的Type属性值为"public";有效面积的Type属性值为"valid"
            public double AllElec { get; set; }
            public double IduElec { get; set; }
            public double OduElec { get; set; }
            public double PubElec { get; set; }
            public double AllPrice { get; set; }
            public double IduPrice { get; set; }
            public double OduPrice { get; set; }
            public double PubPrice { get; set; }
            /// <summary>
            /// User and Dev stay null when no matching record is found.
            /// </summary>
            public ChargingUser User { get; set; }
            public ChargingDev Dev { get; set; }
            public CalculationResult(string type)
            {
                Type = type;
                AllElec = 0;
                IduElec = 0;
                OduElec = 0;
                PubElec = 0;
                AllPrice = 0;
                IduPrice = 0;
                OduPrice = 0;
                PubPrice = 0;
            }
        }
    }
}
