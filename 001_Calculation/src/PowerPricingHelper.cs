/*
 * Bills indoor air-conditioning units for a time range by splitting each system's energy among its
 * indoor units and pricing it by hour of day. 计费 parses unit codes into per-system groups and
 * loads hourly prices and public and invalid unit lists through MySqlHelper. It reads per-record
 * indoor energy through SqliteHelper and passes each system to 计算同一系统内机分摊电费. That method returns
 * per-unit ApportionResult totals, which 计费 folds into CalculationResult entries keyed by unit
 * code. The public 计算子系统分摊电量 and 计算内机分摊电量 work out single shares from SystemModel and InduModel
 * lists using capacity and energy ratios.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sqlite;
using Sqlite.Models;
using MySql;
using MySql.Models;
using static MySql.MySqlHelper;
using Calculation.Model;
using static Calculation.Model.CalculationModels;
using Calculation.Constant;

namespace Calculation
{
    public class PowerPricingHelper
    {
        /// <summary>
        /// Returns 0 unless 能力需求 is positive and the unit is switched on. Otherwise it returns 额定能力
        /// × 0.8, raised to × 1.0 when ambient factor d plus fan ratio e plus valve ratio f exceeds
        /// 0.2. Example: heating at ambient 20 with set 26 gives d = (26 − 20) / (30 − 20) = 0.6,
        /// so the result is the full 额定能力. 能力需求 only gates the result and does not scale it.
        /// </summary>
        private static double 计算内机运行能力(double 额定能力,double 能力需求, IndoorRunningStatus status)
        {
            if (能力需求>0&&status.Switch)
            {
                double c = 0;
                double d = 0, e = 0, f = 0;//d是环温系数
                if (status.Mode.Equals(ModeType.Heat))
                {
                    // This guard also keeps the divisor 30 − AmbientTem positive below, because
                    // the else branch runs only with ambient under 30.
                    if (status.AmbientTem >= 30 || status.AmbientTem >= status.SetTem)
                    {
                        d = 0;
                    }
                    else
                    {
                        // Only the set temperature is clamped to 16..32; the ambient value is used
                        // as read, so d can exceed 1.
                        double env = status.SetTem;
                        if (env>32)
                        {
                            env = 32;
                        }
                        else if (env<16)
                        {
                            env = 16;
                        }
                        d = (env - status.AmbientTem) / (30-status.AmbientTem);
                    }
                }
                else if (status.Mode.Equals(ModeType.Cool) || status.Mode.Equals(ModeType.Dry) || status.Mode.Equals(ModeType.HealthDry))
                {
                    // Mirrors the heating case: the factor is zero when the room is already at or
                    // below set point, and the guard keeps AmbientTem − 16 positive for the
                    // division.
                    if (status.AmbientTem<=16||status.AmbientTem<=status.SetTem)
                    {
                        d = 0;
                    }
                    else
                    {
                        double env = status.SetTem;
                        if (env >32)
                        {
                            env = 32;
                        }
                        else if (env<16)
                        {
                            env = 16;
                        }
                        d = (status.AmbientTem - env) / (status.AmbientTem - 16);
                    }
                }
                // Auto, DrySuit and Blowing reach this point with d still 0, so only the fan and
                // valve ratios can lift the result.
                if (status.CurrentRev>0&&status.MaxRev>0)
                {
                    e = (double)status.CurrentRev / status.MaxRev;
                }
                if (status.CurrentValve>0&&status.MaxValve>0)
                {
                    f = (double)status.CurrentValve / status.MaxValve;
                }
                // c is all-or-nothing: any combined factor above 0.2 adds the full 0.2, not a
                // proportional amount.
                if (d+e+f>0.2)
                {
                    c = 0.2;
                }
                return 额定能力 * (0.8+c);
            }
            return 0;
        }

        private static double 计算内机运行电量(double 电辅热功率, double 电机功率, double 水泵热功率, double 主板热功率, double 外设功率)
        {
            return 电辅热功率 + 电机功率 + 水泵热功率 + 主板热功率 + 外设功率;
        }

        /// <summary>
        /// Produces hourly steps from st while before et and keeps st's minutes. Example: st 08:30
        /// and et 10:00 give 08:30 and 09:30; st not before et gives an empty list.
        /// </summary>
        private static List<DateTime> 按小时分割时间(DateTime st,DateTime et)
        {
            List<DateTime> times = new List<DateTime>();
            for (DateTime i = st; i < et; i=i.AddHours(1))
            {
                times.Add(i);
            }
            return times;
        }
        /// <summary>
        /// Returns one system's share of the energy. The loop totals outdoor rated capacity,
        /// standby load, running capacity, indoor energy and apportionable indoor capacity over all
        /// systems. It also keeps the same figures for the system whose 系统号 equals sysID. With
        /// duplicate numbers the last match wins, and with no match every share is zero.
        /// </summary>
        public static double 计算子系统分摊电量(List<SystemModel> systems,int sysID,string type,double 内机表计电量,double 总运行电量,double 总待机电量,double 总故障电量,double 公共区域电量)
        {
            int systemCount = systems.Count;
            double ODUAllCap = 0, 当前系统ODUAllCap = 0, 系统比重=0, odusAllSelfCap = 0, oduAllRunCap = 0, oduSelfAllCap = 0, oduRunCap = 0, idusAllRunElec = 0, idusRunElec = 0, idusAllAppCap = 0, idusAppCap = 0;
            double 运行电量, 待机电量, 故障电量, 剩余运行电量, 待机比重, 内机电量比重, 内机分摊电费,公共面积分摊费;
            for (int i = 0; i < systemCount; i++)
            {
                SystemModel sm = systems[i];
                double odusCap = 0, odusSelfCap = 0, oduCap = 0;
                double idusElec = 0, idusCap = 0;
                for (int j = 0; j < sm.Odus.Count; j++)
                {
                    OduModel odu = sm.Odus[j];
                    odusCap += odu.额定容量;
                    odusSelfCap += odu.油温加热功率 + odu.控制板功率;
                    oduCap += odu.运行能力;
                }
                for (int j = 0; j < sm.Idus.Count; j++)
                {
                    InduModel idu = sm.Idus[j];
                    idusElec += idu.运行电量;
                    idusCap += idu.需要分摊 ? idu.额定容量 : 0;
                }
                if (sm.系统号==sysID)
                {
                    当前系统ODUAllCap = odusCap;
                    oduSelfAllCap = odusSelfCap;
                    oduRunCap = oduCap;
                    idusRunElec = idusElec;
                    idusAppCap = idusCap;
                }
                ODUAllCap += odusCap;
                odusAllSelfCap += odusSelfCap;
                oduAllRunCap += oduCap;
                idusAllRunElec += idusElec;
                idusAllAppCap += idusCap;
            }
            // Example: systems rated 10 and 30, with sysID on the first, give 系统比重 0.25, so 故障电量
            // is a quarter of 总故障电量. 剩余运行电量 is a ratio here: the current system's standby plus
            // running capacity over the all-system total.
            系统比重 = ODUAllCap>0? 当前系统ODUAllCap / ODUAllCap:0;
            剩余运行电量 =odusAllSelfCap+oduAllRunCap>0? (oduSelfAllCap + oduRunCap) / (odusAllSelfCap + oduAllRunCap):0;
            待机比重 = odusAllSelfCap>0? oduSelfAllCap / odusAllSelfCap:0;
            内机电量比重 = idusAllRunElec>0? idusRunElec / idusAllRunElec:0;

            // 共用电表 removes all indoor energy from the shared total before splitting it, then
            // charges the system its own indoor energy directly. 生活用电 charges no indoor energy.
            // Any other type splits 内机表计电量 by the system's share of indoor energy.
            if ("共用电表".Equals(type))
            {
                运行电量 = (总运行电量 - idusAllRunElec) * 剩余运行电量;
                内机分摊电费 = idusRunElec;
            }
            else if ("生活用电".Equals(type))
            {
                运行电量 = 总运行电量 * 剩余运行电量;
                内机分摊电费 = 0;
            }
            else
            {
                运行电量 = 总运行电量 * 剩余运行电量;
                内机分摊电费 = 内机表计电量 *内机电量比重;
            }

            // Only the standby total is divided by 3600 here; the running and fault totals are
            // used as passed.
            待机电量 = 总待机电量 * 待机比重/3600;
            故障电量 = 总故障电量 * 系统比重;
           
            公共面积分摊费 = 公共区域电量 * (idusAllAppCap > 0 ? idusAppCap / idusAllAppCap:0);

            return 运行电量 + 待机电量 + 故障电量 + 内机分摊电费 + 公共面积分摊费;
        }
        /// <summary>
        /// Returns one indoor unit's share of its system's energy. Standby and fault energy follow
        /// the unit's rated-capacity ratio, and running energy follows its 运行能力 ratio. Public-area
        /// energy follows its rated capacity among units flagged 需要分摊. With duplicate numbers the
        /// last match wins; if iduNo matches no unit, every share is zero.
        /// </summary>
        public static double 计算内机分摊电量(List<InduModel> idus, int iduNo, string type, double 内机表计电量, double 系统运行电量, double 系统待机电量, double 系统故障电量, double 公共区域电量)
        {
            int iducount = idus.Count;
            double 总额定容量 = 0, 当前机组额定容量 = 0, 当前机组额定运行能力 = 0, 总运行能力 = 0, 能力分配比例 = 0, idusAllCap = 0, idusAllRunElec=0,内机分摊电费=0;
            double 运行电量 = 0, 待机电量 = 0, 故障电量 = 0, 公共面积分摊费 = 0;
            double 当前机组运行电量 = 0;
            double 蒸发器面积比 = 0;
            bool needApportion = true;//是否需要分摊公共面积费用
            for (int i = 0; i < iducount; i++)
            {
                InduModel indu = idus[i];
                if (indu.内机号==iduNo)
                {
                    当前机组额定运行能力 = indu.运行能力;
                    当前机组运行电量 = indu.运行电量;
                    当前机组额定容量 = indu.额定容量;
                    needApportion = indu.需要分摊;
                }
                总额定容量 += indu.额定容量;
                idusAllCap += indu.需要分摊?indu.额定容量:0;
                总运行能力 += indu.运行能力;
                idusAllRunElec += indu.运行电量;
            }
            能力分配比例 = 总运行能力 > 0 ? 当前机组额定运行能力 / 总运行能力 : 0;
            // Example: units rated 5 and 15, with iduNo on the first, give 蒸发器面积比 0.25, so the
            // unit takes a quarter of 系统待机电量 and 系统故障电量.
            蒸发器面积比 = 总额定容量 > 0 ? 当前机组额定容量 / 总额定容量 : 0;
            待机电量 = 系统待机电量 * 蒸发器面积比;
            故障电量 = 系统故障电量 * 蒸发器面积比;
            // Under 共用电表 the indoor energies are divided by 3600 before use: the unit is charged
            // its own energy, and what remains of 系统运行电量 is split by running capacity. Types other
            // than 生活用电 split the metered 内机表计电量 by the unit's share of indoor energy.
            if ("共用电表".Equals(type))
            {
                内机分摊电费 = 当前机组运行电量 / 3600;
                运行电量 = (系统运行电量 - idusAllRunElec/3600) * 能力分配比例;
            }
            else if ("生活用电".Equals(type))
            {
                内机分摊电费 = 0;
                运行电量 = 系统运行电量 * 能力分配比例;
            }
            else
            {
                内机分摊电费 = idusAllRunElec > 0 ? 内机表计电量 * 当前机组运行电量 / idusAllRunElec : 0;
                运行电量 = 系统运行电量 * 能力分配比例;
            }
            if (needApportion)
            {
                公共面积分摊费 = 公共区域电量 * (idusAllCap>0? 当前机组额定容量 / idusAllCap:0);
            }
            else
            {
                公共面积分摊费 = 0;
            }

            return 运行电量 + 待机电量 + 故障电量 + 内机分摊电费 + 公共面积分摊费;
        }
        //计算分摊结果
        private static Dictionary<int, ApportionResult> 计算同一系统内机分摊电费(string type, List<DateTime> times, List<IduElec> iduApportions, List<int> publicIdus, List<int> invIdus, List<int> aimIdus,Dictionary<int,double> electDict)
        {
            //IduElec：内机分摊用到的数据
            //0 IndoorNum,内机号从0开始
            //1 StandbyElec待机电量
            //2 ErrElec故障电量
            //3 RunningElec运行电量
            //4 SelfElec自用电量
            //5 IduCap额定容量
            Dictionary<int, ApportionResult> dictionary = new Dictionary<int, ApportionResult>();
            // For each hourly step, the price comes from electDict by hour of day, and the records
            // used are those with StartTime in [time, time + 1 hour). Results add up across all
            // hours in one dictionary keyed by 1-based indoor number.
            foreach (DateTime time in times)
            {
                if (!electDict.ContainsKey(time.Hour))//电价在时间段中不存在则必须返回错误
                {
                    throw new Exception("内机分摊电费计算：缺少时间段 " + time.Hour + "点 的电价信息！");
                }
                double elect = electDict[time.Hour];
                List<IduElec> values = iduApportions.Where(x => x.StartTime >= time && x.StartTime < time.AddHours(1)).ToList();//获取一段时间的数据
                double publicAppPower = 0, appPower = 0;
                foreach (IduElec value in values)
                {
                    // IndoorNum counts from 0, while publicIdus, invIdus and aimIdus use numbers
                    // from 1, hence the + 1.
                    int runIduNum = value.IndoorNum + 1;
                    // publicAppPower gathers all four energies of public units, and of invalid
                    // units when type is "valid". Every other record, in aimIdus or not, adds its
                    // IduCap to appPower, the divisor used to share that pool.
                    if (publicIdus.Contains(runIduNum) || (type.Equals("valid") && invIdus.Contains(runIduNum)))//公共面积或者无效面积
                    {
                        publicAppPower += value.RunningElec + value.StandbyElec + value.ErrElec + value.SelfElec;
                    }
                    else//有效面积
                    {
                        appPower += value.IduCap;
                    }
                }

                // Entries are created only for valid units and, when type is not "valid", for
                // invalid units. Public units get no entry even though idutype is set for them.
                // ContainsKey stops repeated aim numbers and later hours from adding a unit twice.
                foreach (int key in aimIdus)
                {
                    if (!dictionary.ContainsKey(key))
                    {
                        string idutype = "valid";
                        if (publicIdus.Contains(key))
                        {
                            idutype = "public";
                        }
                        else if (invIdus.Contains(key))
                        {
                            idutype = "invalid";
                            if (!type.Equals("valid"))
                            {
                                dictionary.Add(key, new ApportionResult(idutype));
                            }
                        }
                        else
                        {
                            dictionary.Add(key, new ApportionResult(idutype));
                        }
                    }
                }
                foreach (IduElec value in values)
                {
                    int runIduNum = value.IndoorNum + 1;
                    // This condition matches exactly the units given an entry above, so the
                    // indexer always finds the key.
                    if (aimIdus.Contains(runIduNum) && !publicIdus.Contains(runIduNum) && !(type.Equals("valid") && invIdus.Contains(runIduNum)))//内机号在指定范围内，不属于公共配置，不属于无效面积的情况下
                    {
                        // Each record takes publicAppPower × IduCap / appPower. Example: a pool of
                        // 4, appPower 20 and IduCap 5 give a Pub share of 1, priced at 1 × elect.
                        // Because appPower includes units outside aimIdus, the aim units' shares
                        // can add up to less than the pool.
                        if (appPower!=0)
                        {
                            dictionary[runIduNum].Pub += (publicAppPower * value.IduCap / appPower);
                            dictionary[runIduNum].PubPrice += (publicAppPower *value.IduCap / appPower * elect);
                        }
                        dictionary[runIduNum].Self += value.SelfElec;
                        dictionary[runIduNum].Running += value.RunningElec;
                        dictionary[runIduNum].StandBy += value.StandbyElec;
                        dictionary[runIduNum].Error += value.ErrElec;

                        dictionary[runIduNum].SelfPrice += value.SelfElec * elect;
                        dictionary[runIduNum].RunningPrice += value.RunningElec * elect;
                        dictionary[runIduNum].StandByPrice += value.StandbyElec * elect;
                        dictionary[runIduNum].ErrorPrice += value.ErrElec * elect;
                    }
                }
            }
            return dictionary;
        }
        /// <summary>
        /// Codes take the form mac-rs-sys-idu, and results are keyed by that code rebuilt from the
        /// parsed numbers. type "all" bills invalid units like ordinary units; any other value is
        /// treated as "valid".
        /// </summary>
        public static Dictionary<string, CalculationResult> 计费(DateTime st, DateTime et, string type, List<string> codes)
        {
            Dictionary<string, CalculationResult> result = new Dictionary<string, CalculationResult>();
            List<DateTime> times = 按小时分割时间(st, et);
            string apportionType;
            switch (type)
            {
                case "all":
                    apportionType = "all";
                    break;
                case "valid":
                    apportionType = "valid";
                    break;
                default:
                    apportionType = "valid";
                    break;
            }
            List<ElectrovalenceDetail> details = MySqlHelper.GetElectrovalences();
            Dictionary<int, double> eleDict = new Dictionary<int, double>();//时间单价
            // Each detail prices the hours from StHour up to but not including EtHour; where
            // details overlap, a later one in the list overwrites the earlier price.
            foreach (ElectrovalenceDetail detail in details)
            {
                for (int i = detail.StHour; i < detail.EtHour; i++)
                {
                    if (!eleDict.ContainsKey(i))
                    {
                        eleDict.Add(i, 0);
                    }
                    eleDict[i] = detail.ElectValue;
                }
            }
            // These caches avoid querying MySqlHelper again for a mac, system or unit already seen
            // in this call.
            Dictionary<string, string> macimeis = new Dictionary<string, string>();//避免一次查询二次
            Dictionary<string, SystemContent> systemContents = new Dictionary<string, SystemContent>();//避免一次查询二次
            Dictionary<string, User> users = new Dictionary<string, User>();
            Dictionary<string, DevMessage> devMessages = new Dictionary<string, DevMessage>();
            foreach (string i in codes)
            {
                // Parts after the fourth are ignored. Codes with fewer parts, non-numeric rs, sys
                // or idu, or an idu not above 0 are skipped silently.
                string[] code = i.Split('-');
                if (code.Length>=4)
                {
                    string mac = code[0], rs = code[1], sys = code[2];
                    int amInt = 0, rsInt = 0, sysInt = 0;
                    if (int.TryParse(code[3], out amInt) && int.TryParse(rs, out rsInt) && int.TryParse(sys, out sysInt) && amInt>0)
                    {
                        // The system key uses rs and sys as written, while the result key uses the
                        // parsed numbers. Example: code AB-01-2-3 is grouped under AB-01-2 but
                        // reported as AB-1-2-3.
                        string key = string.Format("{0}-{1}-{2}", mac, rs, sys);
                        if (!systemContents.ContainsKey(key))
                        {
                            if (!macimeis.ContainsKey(mac))
                            {
                                macimeis.Add(mac, MySqlHelper.GetImeiByMac(mac));
                            }
                            string cimei = macimeis[mac];
                            systemContents.Add(key, new SystemContent(mac, cimei, rsInt, sysInt, MySqlHelper.GetPublicDevIDs(key), MySqlHelper.GetInvalidDevIDs(key)));
                        }
                        systemContents[key].Aims.Add(amInt);
                    }
                }
            }
            foreach (string key in systemContents.Keys)
            {
                SystemContent content = systemContents[key];
                // Energy records are read for each IMEI log interval, with one second added to its
                // end, and joined into one list for the system.
                List<ImeiLog> timeImeis = MySqlHelper.GetImeiLogs(content.Imei, st, et);
                List<IduElec> iduApportionList = new List<IduElec>();
                foreach (ImeiLog imeiLog in timeImeis)
                {
                    iduApportionList.AddRange(SqliteHelper.GetIduElecList(imeiLog.St, imeiLog.Et.AddSeconds(1), imeiLog.Imei, content.RsNum, content.SysNum));
                }
                //IduApportion：内机分摊用到的数据
                //0 IndoorNum,内机号从0开始
                //1 StandbyElec待机电量
                //2 ErrElec故障电量
                //3 RunningElec运行电量
                //4 SelfElec自用电量
                //5 IduCap额定容量
                Dictionary<int, ApportionResult> results = 计算同一系统内机分摊电费(apportionType, times, iduApportionList, content.Pubs, content.Invalids, content.Aims, eleDict); //计算出该系统所有内机的电费分摊费用
                // Each key is a 1-based indoor number. If another system group rebuilds the same
                // code, its totals add to the existing entry.
                foreach (int iduNum in results.Keys)//存储电费分摊时间
                {
                    string iduCode = string.Format("{0}-{1}-{2}-{3}", content.Mac, content.RsNum, content.SysNum, iduNum);
                    ApportionResult value = results[iduNum];
                    if (!result.ContainsKey(iduCode))
                    {
                        result.Add(iduCode, new CalculationResult(value.Type));
                    }
                    result[iduCode].IduElec += value.Self;
                    result[iduCode].OduElec += value.Running + value.StandBy + value.Error;
                    result[iduCode].PubElec += value.Pub;
                    result[iduCode].AllElec += value.Self + value.Running + value.StandBy + value.Error + value.Pub;

                    result[iduCode].IduPrice += value.SelfPrice;
                    result[iduCode].OduPrice += value.RunningPrice + value.StandByPrice + value.ErrorPrice;
                    result[iduCode].PubPrice += value.PubPrice;
                    result[iduCode].AllPrice += value.SelfPrice + value.RunningPrice + value.StandByPrice + value.ErrorPrice + value.PubPrice;
                    User user = null;
                    // A null user is cached too, so a unit without a user is looked up only once;
                    // device messages are cached only when found.
                    if (!users.ContainsKey(iduCode))
                    {
                        users.Add(iduCode, MySqlHelper.GetChargingUser(iduCode));
                    }
                    user = users[iduCode];
                    if (user!=null)
                    {
                        result[iduCode].User = new ChargingUser { Code = user.Code, Contact = user.Contact, Name = user.Name, Phone = user.Phone,Remark = user.Remark };
                    }
                    DevMessage message = null;
                    if (!devMessages.ContainsKey(iduCode))
                    {
                        DevMessage mes = MySqlHelper.GetDevMessage(iduCode);
                        if (mes !=null)
                        {
                            devMessages.Add(iduCode, mes);
                        }
                    }
                    devMessages.TryGetValue(iduCode, out message);
                    if (message!=null)
                    {
                        result[iduCode].Dev = new ChargingDev { ID = message.ID, Name = message.Name, Group = message.Group, Imei = message.Imei };
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Holds one system's lookups for 计费. Aims starts empty and collects the requested indoor
        /// numbers, repeats included. Pubs and Invalids hold the public and invalid unit numbers.
        /// </summary>
        public class SystemContent
        {
            public string Mac { get; set; }
            public string Imei { get; set; }
            public int RsNum { get; set; }
            public int SysNum { get; set; }
            public List<int> Aims { get; set; }
            public List<int> Pubs { get; set; }
            public List<int> Invalids { get; set; }

            public SystemContent(string mac, string imei, int rs, int sys)
            {
                this.Imei = imei;
                this.Mac = mac;
                this.RsNum = rs;
                this.SysNum = sys;
                this.Aims = new List<int>();
                this.Pubs = new List<int>();
                this.Invalids = new List<int>();
            }
            /// <summary>
            /// Stores the passed lists themselves, so Pubs and Invalids are shared with the caller.
            /// </summary>
            public SystemContent(string mac, string imei, int rs, int sys, List<int> ps,List<int> invs)
            {
                this.Imei = imei;
                this.Mac = mac;
                this.RsNum = rs;
                this.SysNum = sys;
                this.Aims = new List<int>();
                this.Pubs = ps;
                this.Invalids = invs;
            }
        }
    }
}
