/*
 * Plain data containers, nested inside one outer class, describe device messages, per-meter
 * records, status counts and billing server settings. They carry no logic of their own. Most
 * collection and object properties stay null until a caller assigns them. Only ImeiStatusModel and
 * MacBillModel have constructors, and those only set starting values.
 */
using System;
using System.Collections.Generic;

namespace CentralParse.Model
{
    public class MQTTJsonModels
    {
        public class S2DJsonModel
        {
            public string t { get; set; }
            /// <summary>
            /// Typed as object, so any value can be stored here, and a reader must check its
            /// runtime type before using it.
            /// </summary>
            public object opt { get; set; }

        }

        public class D2SJsonModel
        {
            public string t { get; set; }
            /// <summary>
            /// There is no constructor, so result is null until assigned, and readers must check it
            /// before reaching its lists.
            /// </summary>
            public D2SResultModel result { get; set; }

        }

        public class D2SResultModel
        {
            /// <summary>
            /// Each inner list is one row of string cells. No column count or cell format is
            /// enforced here.
            /// </summary>
            public List<List<string>> MeterConf { get; set; }
            public List<List<string>> MeterInfo { get; set; }
            public List<DevListModel> DevList { get; set; }
            public List<BillingRecord> BillingRecord { get; set; }
            public string GatewayIP { get; set; }
            /// <summary>
            /// Nullable, so a value that was never set stays null and is not mistaken for 0.
            /// </summary>
            public int? ConnType { get; set; }
            public string GatewayPort { get; set; }
            public PowerConfigModel PowerConfig { get; set; }
            public int? DTUVS { get; set; }
        }

        public class DevListModel
        {
            /// <summary>
            /// Not nullable, so an unset Port reads as 0.
            /// </summary>
            public int Port { get; set; }
            public List<SystemModel> System { get; set; }
        }

        public class SystemModel
        {
            public int sys { get; set; }
            public List<int> odu { get; set; }
            public List<int> idu { get; set; }
        }

        public class BillingRecord
        {
            public string Name { get; set; }
            /// <summary>
            /// An unset Time reads as DateTime.MinValue, not null.
            /// </summary>
            public DateTime Time { get; set; }
        }

        public class PowerConfigModel
        {
            public List<List<string>> Odu { get; set; }
            public List<List<string>> Idu { get; set; }
        }

        //============================================数据库====================================
        //未分配电量
        public class UnallocatedModel
        {
            public string Imei { get; set; }
            public List<UnallocatedElectModel> Logs { get; set; }
        }

        public class UnallocatedElectModel
        {
            public string MeterNum { get; set; }
            public string SysID { get; set; }
            public DateTime St { get; set; }
            /// <summary>
            /// Each start time St is paired with the reading StElect, and each end time Et with
            /// EtElect. An unset reading is 0 and an unset time is DateTime.MinValue.
            /// </summary>
            public double StElect { get; set; }
            public DateTime Et { get; set; }
            public double EtElect { get; set; }
        }

        //====================状态统计====================
        //保存系统状态，存于内存中
        public class StatusDevsModel
        {
            public int Status { get; set; }
            /// <summary>
            /// Devs is null until a caller assigns a list, so Add needs a list created first.
            /// </summary>
            public List<string> Devs { get; set; }
        }

        //===================集抄=========================
        /// <summary>
        /// 表配置
        /// </summary>
        public class MeterConfModel
        {
            public string MeterNum { get; set; }
            public string IduMeterCode { get; set; }
            public string IduMeterValue { get; set; }
            public string OduMeterCode { get; set; }
            public string OduMeterValue { get; set; }
            public string Type { get; set; }
        }
        public class MeterInfoModel
        {
            public string MeterNum { get; set; }
            public string IduMeterCode { get; set; }
            public string IduMeterValue { get; set; }
            public string IduMeterStatus { get; set; }
            public string IduMeterElec { get; set; }
            public string OduMeterCode { get; set; }
            public string OduMeterValue { get; set; }
            public string OduMeterStatus { get; set; }
            public string OduMeterElec { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// imei状态
        /// </summary>
        public class ImeiStatusModel
        {
            public string Imei { get; set; }
            public int SysCnt { get; set; }//系统综述
            public int OduCnt { get; set; }//室外机综述
            public int IduCnt { get; set; }//室内机综述
            public int IduOnlineCnt { get; set; }//室内机在线综述

            /// <summary>
            /// This is the only constructor, so every instance needs an imei. A null imei is stored
            /// as given. All four counters start at 0.
            /// </summary>
            public ImeiStatusModel(string imei)
            {
                Imei = imei;
                SysCnt = 0;
                OduCnt = 0;
                IduCnt = 0;
                IduOnlineCnt = 0;
            }
        }

        /// <summary>
        /// 功率表信息
        /// </summary>
        public class PowerConfModel
        {
            public string Type { get; set; }
            /// <summary>
            /// Each inner list is a row of string cells, the same shape as the nested lists in
            /// PowerConfigModel.
            /// </summary>
            public List<List<string>> Powers { get; set; }
        }

        //=======================中心机到账单==============
        public class MacBillModel
        {
            public string IP { get; set; }//账单IP
            public string Version { get; set; }//账单版本号

            public int Port { get; set; }//账单端口
            public List<string> BillDBs { get; set; }//账单服务器数据库
            public int Cnt { get; set; }//账单服务器数据库总数
            /// <summary>
            /// Defaults give empty strings, port 8080 and an empty BillDBs list, so callers can Add
            /// without a null check. Cnt is a separate field and does not follow BillDBs.Count:
            /// adding one database leaves Cnt at 0 until a caller sets it.
            /// </summary>
            public MacBillModel()
            {
                Cnt = 0;
                IP = "";
                Version = "";
                Port = 8080;
                BillDBs = new List<string>();
            }
        }

    }


}
