/*
 * Second set of entity classes for the same Gpr, Port, DtuSystem and Device chain and its link
 * classes, with the same keys as in MySql.Models. No JsonIgnore attribute is used, so every
 * property, including User.Password, ElectrovalenceDetail.ElectId and all navigations, is written
 * to and read from JSON. Centralized, Group, Schedule and Electrovalence come in by alias from
 * MySql.Models, so navigations to them point at the first namespace's types. The collections on
 * those aliased types are typed to MySql.Models link classes, so the links here have no matching
 * inverse collection.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Centralized = MySql.Models.Centralized;
using Group = MySql.Models.Group;
using Schedule = MySql.Models.Schedule;
using Electrovalence = MySql.Models.Electrovalence;

#nullable disable

namespace MySql.Models_New
{
    /// <summary>
    /// 余额预警
    /// </summary>
    public class BalanceWarn
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public double Value { get; set; }
    }

    public class CentralizedDevice
    {
        public string Id { get; set; }
        public string CentralizedId { get; set; }
        public string DevId { get; set; }

        /// <summary>
        /// Centralized is the MySql.Models type, whose CentralizedDevices holds
        /// MySql.Models.CentralizedDevice, so this navigation has no inverse collection of this
        /// class.
        /// </summary>
        public virtual Centralized Centralized { get; set; }
        public virtual Device Dev { get; set; }
    }

    public class Device
    {
        /// <summary>
        /// All six link collections start empty and are typed to the link classes of this
        /// namespace.
        /// </summary>
        public Device()
        {
            CentralizedDevices = new HashSet<CentralizedDevice>();
            DeviceElects = new HashSet<DeviceElect>();
            GroupDevices = new HashSet<GroupDevice>();
            PublicDevices = new HashSet<PublicDevice>();
            ScheduleDevices = new HashSet<ScheduleDevice>();
            UserDevices = new HashSet<UserDevice>();
        }

        public string Id { get; set; }
        public string SysId { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public string Code { get; set; }
        public string Status { get; set; }

        public virtual DtuSystem Sys { get; set; }
        public virtual ICollection<CentralizedDevice> CentralizedDevices { get; set; }
        public virtual ICollection<DeviceElect> DeviceElects { get; set; }
        public virtual ICollection<GroupDevice> GroupDevices { get; set; }
        public virtual ICollection<PublicDevice> PublicDevices { get; set; }
        public virtual ICollection<ScheduleDevice> ScheduleDevices { get; set; }
        public virtual ICollection<UserDevice> UserDevices { get; set; }
    }

    public class DeviceElect
    {
        public string Id { get; set; }
        public string DevId { get; set; }
        public DateTime Time { get; set; }
        public double ElectValue { get; set; }

        public virtual Device Dev { get; set; }
    }

    public class DeviceElectLog
    {
        public string Id { get; set; }
        public string DevId { get; set; }
        public string DevCode { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// Owns the Devices whose SysId points at it and belongs to one Port by PortId.
    /// </summary>
    public class DtuSystem
    {
        public DtuSystem()
        {
            Devices = new HashSet<Device>();
        }

        public string Id { get; set; }
        public string PortId { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }

        public virtual Port Port { get; set; }
        public virtual ICollection<Device> Devices { get; set; }
    }

    public class ElectrovalenceDetail
    {
        public string Id { get; set; }
        /// <summary>
        /// ElectId is serialized here, unlike in MySql.Models, and still has no navigation
        /// property.
        /// </summary>
        public string ElectId { get; set; }
        public int StHour { get; set; }
        public int EtHour { get; set; }
        public double ElectValue { get; set; }
    }

    public class Gpr
    {
        /// <summary>
        /// Both collections start empty so logs and ports can be added to a new unit without null
        /// checks.
        /// </summary>
        public Gpr()
        {
            GprsLogs = new HashSet<GprsLog>();
            Ports = new HashSet<Port>();
        }

        public string Id { get; set; }
        public string Imei { get; set; }
        public string Gprs { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string PortType { get; set; }

        public virtual ICollection<GprsLog> GprsLogs { get; set; }
        public virtual ICollection<Port> Ports { get; set; }
    }

    public class GprsLog
    {
        public string Id { get; set; }
        public string GprsId { get; set; }
        public DateTime Time { get; set; }
        public string Imei { get; set; }

        public virtual Gpr Gprs { get; set; }
    }

    /// <summary>
    /// Id and both navigations are serialized; Group is the aliased MySql.Models type, which
    /// declares no collection of these rows.
    /// </summary>
    public class GroupDevice
    {
        public string Id { get; set; }
        public string GroupId { get; set; }
        public string DevId { get; set; }
        public string Position { get; set; }

        public virtual Device Dev { get; set; }
        public virtual Group Group { get; set; }
    }

    public class GroupImg
    {
        public string Id { get; set; }
        public string GroupId { get; set; }
        public string Url { get; set; }
        public string Base64 { get; set; }

        public virtual Group Group { get; set; }
    }

    public class Port
    {
        public Port()
        {
            DtuSystems = new HashSet<DtuSystem>();
        }

        public string Id { get; set; }
        public string GprsId { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }

        public virtual Gpr Gprs { get; set; }
        public virtual ICollection<DtuSystem> DtuSystems { get; set; }
    }

    public class PublicDevice
    {
        public string Id { get; set; }
        public string DevId { get; set; }
        public int DevNum { get; set; }
        public string SysCode { get; set; }
        public string Type { get; set; }

        public virtual Device Dev { get; set; }
    }

    /// <summary>
    /// Every field is serialized, including TotalSeconds, Utcdays and Duration, and Schedule points
    /// at the aliased MySql.Models type.
    /// </summary>
    public class ScheduleDetail
    {
        public string Id { get; set; }
        public string ScheduleId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }
        public string Name { get; set; }
        public string Time { get; set; }
        public string Days { get; set; }
        public int TotalSeconds { get; set; }
        public int Utcdays { get; set; }
        /// <summary>
        /// Nullable, so a missing duration stays null instead of zero.
        /// </summary>
        public int? Duration { get; set; }
        public string Type { get; set; }
        public string ValueEnd { get; set; }

        public virtual Schedule Schedule { get; set; }
    }

    public class ScheduleDevice
    {
        public string Id { get; set; }
        public string ScheduleId { get; set; }
        public string DevId { get; set; }

        public virtual Device Dev { get; set; }
        public virtual Schedule Schedule { get; set; }
    }

    public class User
    {
        /// <summary>
        /// Electrovalences holds the aliased MySql.Models type; both collections start empty.
        /// </summary>
        public User()
        {
            Electrovalences = new HashSet<Electrovalence>();
            UserDevices = new HashSet<UserDevice>();
        }

        public string Id { get; set; }
        public string Code { get; set; }
        public int Role { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; }
        public string Name { get; set; }
        public DateTime CreateTime { get; set; }
        public int Status { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string Contact { get; set; }
        public string Phone { get; set; }
        public string Allocation { get; set; }
        public int? WebLogin { get; set; }
        /// <summary>
        /// PrePay, Balance and Charging are nullable, so null is kept apart from zero.
        /// </summary>
        public int? PrePay { get; set; }
        /// <summary>
        /// 余额
        /// </summary>
        public double? Balance { get; set; }
        /// <summary>
        /// 充值方式
        /// </summary>
        public int? Charging { get; set; }
        public string Remark { get; set; }

        public virtual ICollection<Electrovalence> Electrovalences { get; set; }
        public virtual ICollection<UserDevice> UserDevices { get; set; }
    }

    public class UserDevice
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string DevId { get; set; }

        public virtual Device Dev { get; set; }
        public virtual User User { get; set; }
    }

    /// <summary>
    /// UserId and ParentId are plain strings with no navigation, as in MySql.Models.
    /// </summary>
    public class UserParent
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string ParentId { get; set; }
    }
}
