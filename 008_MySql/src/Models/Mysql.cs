/*
 * Entity classes for a device-monitoring store. A Gpr owns Ports by GprsId, a Port owns DtuSystems
 * by PortId, and a DtuSystem owns Devices by SysId. Devices are tied to Centralized, Schedule,
 * Group and User records through link classes, each with its own Id plus the two key strings, and
 * readings are kept in DeviceElect rows. Keys are strings, and each key field is paired with a
 * virtual navigation property wherever one is declared. The System.Text.Json JsonIgnore attributes
 * keep mostly back-references and child collections out of both JSON output and JSON input.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable disable

namespace MySql.Models
{
    /// <summary>
    /// Flat row that puts a device together with its system, port and Gprs unit fields in one
    /// object; it has no navigation properties, so reading it never pulls in related objects.
    /// </summary>
    public class Alldeviceview
    {
        public string DevId { get; set; }
        public string DevName { get; set; }
        public int DevNum { get; set; }
        public string DevCode { get; set; }
        public string DevStatus { get; set; }
        /// <summary>
        /// Nullable, unlike DevNum, so a row can hold a device with no system number; PortNum below
        /// works the same way.
        /// </summary>
        public int? SysNum { get; set; }
        public string SysName { get; set; }
        public int? PortNum { get; set; }
        public string PortName { get; set; }
        public string Gprs { get; set; }
        public string Name { get; set; }
        public string Imei { get; set; }
    }

    /// <summary>
    /// 余额预警
    /// </summary>
    public class BalanceWarn
    {
        public string Id { get; set; }
        /// <summary>
        /// UserId is a plain string with no User navigation, so the link is kept only by value.
        /// </summary>
        public string UserId { get; set; }
        public double Value { get; set; }
    }

    public class Centralized
    {
        /// <summary>
        /// Both child collections start as empty HashSets, so code can add to a new instance
        /// without a null check; no Equals override is declared, so the set compares by reference
        /// and adding the same object twice keeps one entry.
        /// </summary>
        public Centralized()
        {
            CentralizedDetails = new HashSet<CentralizedDetail>();
            CentralizedDevices = new HashSet<CentralizedDevice>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Status and Creator are skipped when writing and when reading JSON, so a client can
        /// neither see nor set them through a serialized Centralized.
        /// </summary>
        [JsonIgnore]
        public string Status { get; set; }
        public string Remark { get; set; }
        [JsonIgnore]
        public string Creator { get; set; }

        /// <summary>
        /// Ignoring both child collections keeps JSON for a Centralized to its own scalar fields;
        /// details and devices have to be handled as separate objects.
        /// </summary>
        [JsonIgnore]
        public virtual ICollection<CentralizedDetail> CentralizedDetails { get; set; }
        [JsonIgnore]
        public virtual ICollection<CentralizedDevice> CentralizedDevices { get; set; }
    }

    /// <summary>
    /// Link row between Centralized and Device; it has its own Id besides the two keys, so nothing
    /// in the class prevents two rows with the same CentralizedId and DevId.
    /// </summary>
    public class CentralizedDevice
    {
        public string Id { get; set; }
        public string CentralizedId { get; set; }
        public string DevId { get; set; }

        /// <summary>
        /// Neither navigation is ignored, so serializing a link row takes in the full Centralized
        /// and Device objects.
        /// </summary>
        public virtual Centralized Centralized { get; set; }
        public virtual Device Dev { get; set; }
    }

    public class Device
    {
        /// <summary>
        /// All six link collections start empty, so a new Device can be attached to links without
        /// null checks.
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

        /// <summary>
        /// Sys is matched through SysId; it is the last step of the Gpr to Port to DtuSystem chain.
        /// </summary>
        public virtual DtuSystem Sys { get; set; }
        public virtual ICollection<CentralizedDevice> CentralizedDevices { get; set; }
        public virtual ICollection<DeviceElect> DeviceElects { get; set; }
        public virtual ICollection<GroupDevice> GroupDevices { get; set; }
        public virtual ICollection<PublicDevice> PublicDevices { get; set; }
        public virtual ICollection<ScheduleDevice> ScheduleDevices { get; set; }
        public virtual ICollection<UserDevice> UserDevices { get; set; }
    }

    /// <summary>
    /// One electricity reading for a DevId at a Time, with the amount as a double.
    /// </summary>
    public class DeviceElect
    {
        public string Id { get; set; }
        public string DevId { get; set; }
        public DateTime Time { get; set; }
        public double ElectValue { get; set; }

        public virtual Device Dev { get; set; }
    }

    /// <summary>
    /// Stores DevCode by value beside DevId and has no navigation to Device.
    /// </summary>
    public class DeviceElectLog
    {
        public string Id { get; set; }
        public string DevId { get; set; }
        public string DevCode { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// Middle level of the hierarchy: it belongs to one Port by PortId and owns the Devices whose
    /// SysId points at it.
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
        /// ElectId is left out of JSON, so a detail serialized alone shows only its hour bounds and
        /// value.
        /// </summary>
        [JsonIgnore]
        public string ElectId { get; set; }
        /// <summary>
        /// StHour and EtHour are plain ints; nothing here limits their range or their order.
        /// </summary>
        public int StHour { get; set; }
        public int EtHour { get; set; }
        public double ElectValue { get; set; }
    }

    /// <summary>
    /// Top of the hierarchy, with Imei and Gprs as separate string fields; Ports and GprsLogs start
    /// empty.
    /// </summary>
    public class Gpr
    {
        public Gpr()
        {
            Ports = new HashSet<Port>();
            GprsLogs = new HashSet<GprsLog>();
        }

        public string Id { get; set; }
        public string Imei { get; set; }
        public string Gprs { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string PortType { get; set; }

        public virtual ICollection<Port> Ports { get; set; }
        public virtual ICollection<GprsLog> GprsLogs { get; set; }
    }

    /// <summary>
    /// Log entry for a GprsId at a Time that also stores Imei by value.
    /// </summary>
    public class GprsLog
    {
        public string Id { get; set; }
        public string GprsId { get; set; }
        public DateTime Time { get; set; }
        public string Imei { get; set; }

        public virtual Gpr Gprs { get; set; }
    }

    public class GroupDevice
    {
        /// <summary>
        /// Id and both navigations are ignored, so JSON for a GroupDevice carries only GroupId,
        /// DevId and Position.
        /// </summary>
        [JsonIgnore]
        public string Id { get; set; }
        public string GroupId { get; set; }
        public string DevId { get; set; }
        public string Position { get; set; }

        [JsonIgnore]
        public virtual Device Dev { get; set; }
        [JsonIgnore]
        public virtual Group Group { get; set; }
    }

    public class GroupImg
    {
        public string Id { get; set; }
        public string GroupId { get; set; }
        /// <summary>
        /// Holds the image both inline as Base64 and as Url; the class does not require either one.
        /// </summary>
        public string Base64 { get; set; }
        public string Url { get; set; }

        [JsonIgnore]
        public virtual Group Group { get; set; }
    }

    /// <summary>
    /// Belongs to a Gpr through GprsId and owns the DtuSystems whose PortId points at it.
    /// </summary>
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
        /// <summary>
        /// DevNum and SysCode are stored on the row beside DevId, not read through Dev.
        /// </summary>
        public int DevNum { get; set; }
        public string SysCode { get; set; }
        public string Type { get; set; }

        [JsonIgnore]
        public virtual Device Dev { get; set; }
    }

    /// <summary>
    /// Same shape as Centralized: Status, Creator and both child collections stay out of JSON.
    /// </summary>
    public class Schedule
    {
        public Schedule()
        {
            ScheduleDetails = new HashSet<ScheduleDetail>();
            ScheduleDevices = new HashSet<ScheduleDevice>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        [JsonIgnore]
        public string Status { get; set; }
        public string Remark { get; set; }
        [JsonIgnore]
        public string Creator { get; set; }

        [JsonIgnore]
        public virtual ICollection<ScheduleDetail> ScheduleDetails { get; set; }
        [JsonIgnore]
        public virtual ICollection<ScheduleDevice> ScheduleDevices { get; set; }
    }

    public class ScheduleDetail
    {
        public string Id { get; set; }
        public string ScheduleId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Name, TotalSeconds, Utcdays and Duration are excluded from JSON, so input never sets
        /// them and output never shows them; Time and Days remain visible as strings.
        /// </summary>
        [JsonIgnore]
        public string Name { get; set; }
        public string Time { get; set; }
        public string Days { get; set; }
        [JsonIgnore]
        public int TotalSeconds { get; set; }
        [JsonIgnore]
        public int Utcdays { get; set; }
        /// <summary>
        /// Nullable, so a missing duration is null rather than zero.
        /// </summary>
        [JsonIgnore]
        public int? Duration { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// ValueEnd sits beside Value; this class sets no relation between the two.
        /// </summary>
        public string ValueEnd { get; set; }

        [JsonIgnore]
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
        public User()
        {
            // Both collections start empty; Electrovalence declares no User back-reference, so
            // this collection is the only side of that link shown here.
            Electrovalences = new HashSet<Electrovalence>();
            UserDevices = new HashSet<UserDevice>();
        }

        /// <summary>
        /// Password below is JsonIgnored, so a serialized User leaves it out and JSON input cannot
        /// set it.
        /// </summary>
        public string Id { get; set; }
        public string Code { get; set; }
        public int Role { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        [JsonIgnore]
        public string Password { get; set; }
        public string Name { get; set; }
        public DateTime CreateTime { get; set; }
        public int Status { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string Contact { get; set; }
        public string Phone { get; set; }
        public string Allocation { get; set; }
        /// <summary>
        /// WebLogin, PrePay, Balance and Charging are nullable, so each keeps null apart from zero.
        /// </summary>
        public int? WebLogin { get; set; }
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

        /// <summary>
        /// Both collections are ignored, so a serialized User carries no device links or
        /// Electrovalence entries.
        /// </summary>
        [JsonIgnore]
        public virtual ICollection<UserDevice> UserDevices { get; set; }
        [JsonIgnore]
        public virtual ICollection<Electrovalence> Electrovalences { get; set; }
    }

    /// <summary>
    /// Link between User and Device; both navigations are serialized.
    /// </summary>
    public class UserDevice
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string DevId { get; set; }

        public virtual Device Dev { get; set; }
        public virtual User User { get; set; }
    }

    /// <summary>
    /// Ties UserId to ParentId, both plain strings with no navigation; nothing here limits how many
    /// rows share a UserId.
    /// </summary>
    public class UserParent
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string ParentId { get; set; }
    }

    /// <summary>
    /// ParentId and Level are plain fields with no navigation, so linking a group to its parent
    /// means matching ParentId against another group's Id.
    /// </summary>
    public class Group
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int Level { get; set; }
        public string Type { get; set; }
        public string ParentId { get; set; }
    }

    /// <summary>
    /// Holds only Id and Name; ElectrovalenceDetail refers to it through ElectId rather than
    /// through a collection here.
    /// </summary>
    public class Electrovalence
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Child of Centralized by CentralizedId; its back-reference is ignored, so JSON output stops
    /// at this row.
    /// </summary>
    public class CentralizedDetail
    {
        public string Id { get; set; }
        public string CentralizedId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }

        [JsonIgnore]
        public virtual Centralized Centralized { get; set; }
    }

    /// <summary>
    /// Key, OldValue and NewValue are all strings, so any typed value is stored here as text.
    /// </summary>
    public class ControlLog
    {
        public string Id { get; set; }
        public string DevId { get; set; }
        public string AccountId { get; set; }
        public string Type { get; set; }
        public string Key { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public DateTime Time { get; set; }
    }

    public class UserLog
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Log { get; set; }
        /// <summary>
        /// User is a string, not a navigation to the User class.
        /// </summary>
        public string User { get; set; }
        public string Code { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime Time { get; set; }
    }
}
