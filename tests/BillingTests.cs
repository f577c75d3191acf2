/*
 * Tests PowerPricingHelper's billing and energy-sharing methods against a seeded MySQL database.
 * Tariffs replaces the hourly rate table. System builds one gateway with five units, their user,
 * group, public and invalid marks, and meter records. Each charging test calls both of these
 * before 计费. The sharing tests use no database and pass in-memory SystemModel and InduModel lists.
 * Tests in the shared Central collection run one after another, which matters because Tariffs
 * deletes every tariff row.
 */
using Calculation;
using CentralParse.Helper;
using MySql;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Calculation.Model.CalculationModels;

namespace Central.Tests
{
    [Collection("Central")]
    public class BillingTests
    {
        /// <summary>
        /// Fixed start at 08:00, so a two-hour window from it covers exactly the 8 o'clock and 9
        /// o'clock tariff hours.
        /// </summary>
        internal static readonly DateTime St = new DateTime(2024, 3, 5, 8, 0, 0);

        /// <summary>
        /// Each tuple is start hour, end hour and rate, stored in StHour, EtHour and ElectValue
        /// with a new GUID id and an empty ElectId. All rows present before the call are deleted
        /// first.
        /// </summary>
        internal static void Tariffs(params (int, int, double)[] details)
        {
            TestEnv.Sql("DELETE FROM ElectrovalenceDetails");
            foreach (var d in details)
            {
                TestEnv.Sql("INSERT INTO ElectrovalenceDetails (Id, ElectId, StHour, EtHour, ElectValue) VALUES ({0}, '', {1}, {2}, {3})", MySqlHelper.GetGUID(), d.Item1, d.Item2, d.Item3);
            }
        }

        /// <summary>
        /// Units 1 and 2 valid, 3 public, 4 invalid, 5 without a device row; unit 1 has a charging user
        /// and a group.
        /// </summary>
        internal static (string mac, List<string> codes) System()
        {
            // A fresh IMEI per call gives a gateway of its own, with unit codes built as
            // mac-port-system-unit; ids maps each such code to its device id.
            string imei = TestEnv.NewImei(), mac = CommonHelper.ImeiToMac(imei);
            var ids = TestEnv.Gateway(imei, (1, 1, 1), (1, 1, 2), (1, 1, 3), (1, 1, 4));
            // Unit 3 is marked public and unit 4 invalid, both under the system code mac-1-1.
            TestEnv.Sql("INSERT INTO PublicDevices (Id, DevId, DevNum, SysCode, Type) VALUES ({0}, {1}, 3, {2}, 'public')", MySqlHelper.GetGUID(), ids[mac + "-1-1-3"], mac + "-1-1");
            TestEnv.Sql("INSERT INTO PublicDevices (Id, DevId, DevNum, SysCode, Type) VALUES ({0}, {1}, 4, {2}, 'invalid')", MySqlHelper.GetGUID(), ids[mac + "-1-1-4"], mac + "-1-1");
            string user = MySqlHelper.GetGUID(), group = MySqlHelper.GetGUID();
            // The user has Charging set and is linked only to unit 1, which is why unit 2 comes
            // back with a null User.
            TestEnv.Sql("INSERT INTO Users (Id, Code, Role, Password, Name, CreateTime, Status, Charging, Phone) VALUES ({0}, {1}, 3, 'pw', 'Tenant', NOW(), 1, 1, '555')", user, "tenant" + user);
            TestEnv.Sql("INSERT INTO UserDevices (Id, UserId, DevId) VALUES ({0}, {1}, {2})", MySqlHelper.GetGUID(), user, ids[mac + "-1-1-1"]);
            TestEnv.Sql("INSERT INTO `Groups` (Id, Code, Name, Level, Type, ParentId) VALUES ({0}, '1', 'Floor 1', 0, '1', '')", group);
            TestEnv.Sql("INSERT INTO GroupDevices (Id, GroupId, DevId, Position) VALUES ({0}, {1}, {2}, '')", MySqlHelper.GetGUID(), group, ids[mac + "-1-1-1"]);
            // Records one second before St, at St plus two hours, and on system 2 carry 100 in
            // every value. The small totals asserted in the billing test can only hold if none of
            // them is counted.
            TestEnv.WriteRecords(imei, St, new[]
            {
                (1, 1, 0, 2, St, 1, 2, 3, 4),
                (1, 1, 1, 6, St.AddMinutes(10), 1, 1, 0, 0),
                (1, 1, 2, 4, St.AddMinutes(20), 0, 8, 0, 0),
                (1, 1, 3, 2, St.AddMinutes(30), 4, 0, 0, 0),
                (1, 1, 0, 2, St.AddHours(1), 0, 1, 0, 0),
                (1, 1, 4, 2, St.AddHours(1).AddMinutes(5), 2, 0, 0, 0),
                (1, 1, 0, 2, St.AddSeconds(-1), 100, 100, 100, 100),
                (1, 1, 0, 2, St.AddHours(2), 100, 100, 100, 100),
                (1, 2, 0, 2, St, 100, 100, 100, 100),
            }, new (int, int, int, DateTime, int, int, int, int, int, int)[0]);
            // Returns the five unit codes plus three that match no seeded unit (a bare word, unit
            // 0 and a non-numeric port); the billing results give none of these three an entry.
            return (mac, new[] { "1", "2", "3", "4", "5" }.Select(u => mac + "-1-1-" + u).Concat(new[] { "bad", mac + "-1-1-0", mac + "-a-1-1" }).ToList());
        }

        [Fact]
        public void ChargingPricesEachHourAndSharesPublicEnergyByCapacity()
        {
            // The rate is 1.0 for hours 0 to 9 and 2.0 from 9 to 24, so energy used in the 9
            // o'clock hour costs double that of the 8 o'clock hour.
            Tariffs((0, 9, 1.0), (9, 24, 2.0));
            var (mac, codes) = System();

            var valid = PowerPricingHelper.计费(St, St.AddHours(2), "valid", codes);
            // With type valid, only units 1, 2 and 5 are billed: public unit 3, invalid unit 4 and
            // the malformed codes get no entry.
            Assert.Equal(new[] { "1", "2", "5" }.Select(u => mac + "-1-1-" + u), valid.Keys.OrderBy(x => x));
            var one = valid[mac + "-1-1-1"];
            // AllElec 14 is the sum of indoor 1, outdoor 10 and public 3.
            Assert.Equal(("valid", 1, 10, 3, 14), (one.Type, one.IduElec, one.OduElec, one.PubElec, one.AllElec));
            // IduPrice and PubPrice equal their energies at the 1.0 rate, and AllPrice 15 is 1 +
            // 11 + 3.
            Assert.Equal((1, 11, 3, 15), (one.IduPrice, one.OduPrice, one.PubPrice, one.AllPrice));
            Assert.Equal(("Tenant", "555"), (one.User.Name, one.User.Phone));
            Assert.Equal(("Device-1", "Floor 1", MySqlHelper.GetImeiByMac(mac)), (one.Dev.Name, one.Dev.Group, one.Dev.Imei));
            var two = valid[mac + "-1-1-2"];
            // Unit 2 receives public energy 9 against unit 1's 3, a three-to-one split.
            Assert.Equal((9, 11, 11), (two.PubElec, two.AllElec, two.AllPrice));
            Assert.Null(two.User);
            var five = valid[mac + "-1-1-5"];
            // Unit 5 has no device row, so Dev is null, yet it is still billed; a price of 4 for 2
            // units matches the 2.0 rate.
            Assert.Equal((2, 4), (five.AllElec, five.AllPrice));
            Assert.Null(five.Dev);

            var all = PowerPricingHelper.计费(St, St.AddHours(2), "all", codes);
            // With type all, invalid unit 4 is billed too, while public unit 3 still is not.
            Assert.Equal(new[] { "1", "2", "4", "5" }.Select(u => mac + "-1-1-" + u), all.Keys.OrderBy(x => x));
            Assert.Equal(("invalid", 4, 1.6), (all[mac + "-1-1-4"].Type, all[mac + "-1-1-4"].IduElec, all[mac + "-1-1-4"].PubElec));
            // Unit 2's 4.8 is three times unit 4's 1.6, the same ratio as in the valid case,
            // compared to six decimal places.
            Assert.Equal(4.8, all[mac + "-1-1-2"].PubElec, 6);
        }

        [Fact]
        public void ChargingNeedsATariffForEveryHour()
        {
            // Only hours 0 to 9 have a rate, so the 9 o'clock hour inside the window has none and
            // 计费 throws; the message has to name that hour.
            Tariffs((0, 9, 1.0));
            var (mac, codes) = System();
            var e = Assert.Throws<Exception>(() => PowerPricingHelper.计费(St, St.AddHours(2), "valid", codes));
            Assert.Contains(" 9点", e.Message);
        }

        [Fact]
        public void SystemShareWalksTheThreeMeterTypes()
        {
            // System 1 has one outdoor unit and two indoor units, one of them flagged not to
            // share; system 2 sits in the same list.
            var systems = new List<SystemModel>
            {
                new SystemModel { 系统号 = 1, Odus = new List<OduModel> { new OduModel { 额定容量 = 10, 油温加热功率 = 1, 控制板功率 = 1, 运行能力 = 4 } },
                    Idus = new List<InduModel> { new InduModel { 运行电量 = 2, 额定容量 = 3, 需要分摊 = true }, new InduModel { 运行电量 = 4, 额定容量 = 1, 需要分摊 = false } } },
                new SystemModel { 系统号 = 2, Odus = new List<OduModel> { new OduModel { 额定容量 = 10, 油温加热功率 = 2, 运行能力 = 4 } },
                    Idus = new List<InduModel> { new InduModel { 运行电量 = 4, 额定容量 = 4, 需要分摊 = true } } },
            };
            // The same inputs under the three meter modes give 73, 72 and 78, so each mode takes
            // its own path through the calculation.
            Assert.Equal(73, PowerPricingHelper.计算子系统分摊电量(systems, 1, "共用电表", 10, 120, 7200, 10, 14), 6);
            Assert.Equal(72, PowerPricingHelper.计算子系统分摊电量(systems, 1, "生活用电", 10, 120, 7200, 10, 14), 6);
            Assert.Equal(78, PowerPricingHelper.计算子系统分摊电量(systems, 1, "独立电表", 10, 120, 7200, 10, 14), 6);
        }

        [Fact]
        public void UnitShareWalksTheThreeMeterTypes()
        {
            // Unit 2 is flagged not to share and unit 3 has zero run energy and ability, so unit 1
            // is computed alongside both kinds of neighbour.
            var idus = new List<InduModel>
            {
                new InduModel { 内机号 = 1, 额定容量 = 2, 运行电量 = 3600, 运行能力 = 1, 需要分摊 = true },
                new InduModel { 内机号 = 2, 额定容量 = 6, 运行电量 = 7200, 运行能力 = 3, 需要分摊 = false },
                new InduModel { 内机号 = 3, 额定容量 = 2, 运行电量 = 0, 运行能力 = 0, 需要分摊 = true },
            };
            Assert.Equal(17.25, PowerPricingHelper.计算内机分摊电量(idus, 1, "共用电表", 9, 40, 10, 5, 8), 6);
            Assert.Equal(17, PowerPricingHelper.计算内机分摊电量(idus, 1, "生活用电", 9, 40, 10, 5, 8), 6);
            Assert.Equal(20, PowerPricingHelper.计算内机分摊电量(idus, 1, "独立电表", 9, 40, 10, 5, 8), 6);
            // Copying only number, capacity and share flag leaves run energy and run ability at
            // their zero defaults, so this case checks the result when nothing ran.
            var off = idus.Select(i => new InduModel { 内机号 = i.内机号, 额定容量 = i.额定容量, 需要分摊 = i.需要分摊 }).ToList();
            // With nothing running, 生活用电 and 独立电表 both give 7 for unit 1.
            Assert.Equal(7, PowerPricingHelper.计算内机分摊电量(off, 1, "生活用电", 9, 40, 10, 5, 8), 6);
            Assert.Equal(7, PowerPricingHelper.计算内机分摊电量(off, 1, "独立电表", 9, 40, 10, 5, 8), 6);
        }
    }
}
