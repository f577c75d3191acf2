/*
 * Entity Framework model of the MariaDB database: one DbSet per table plus a keyless view. The
 * connection string is read from the environment each time it is needed, falling back to a local
 * default. It is used only when no options were supplied from outside. The subclass at the end has
 * the same model under a second type, so each type can be registered on its own.
 */
using System;
using Microsoft.EntityFrameworkCore;
using MySql.Models;

namespace MySql
{
    /// <summary>
    /// The one database context. The connection string is the setting CENTRAL_MYSQL (environment),
    /// by default the MariaDB that scripts/mariadb.sh starts on this machine.
    /// </summary>
    public class AuxDataContext : DbContext
    {
        /// <summary>
        /// The fallback used when the environment variable is unset or empty.
        /// </summary>
        public const string DefaultConnection = "server=127.0.0.1;port=3306;database=central;user=central;password=central";

        /// <summary>
        /// Evaluated on every get, so changing the variable affects contexts configured afterwards;
        /// an empty value counts as unset.
        /// </summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("CENTRAL_MYSQL") is string s && s.Length > 0 ? s : DefaultConnection;

        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<Device> Devices { get; set; }
        public virtual DbSet<Gpr> Gprs { get; set; }
        public virtual DbSet<GprsLog> GprsLogs { get; set; }
        public virtual DbSet<Port> Ports { get; set; }
        public virtual DbSet<DtuSystem> DtuSystems { get; set; }
        public virtual DbSet<Alldeviceview> Alldeviceviews { get; set; }
        public virtual DbSet<DeviceElect> DeviceElects { get; set; }
        public virtual DbSet<DeviceElectLog> DeviceElectLogs { get; set; }
        public virtual DbSet<PublicDevice> PublicDevices { get; set; }
        public virtual DbSet<UserDevice> UserDevices { get; set; }
        public virtual DbSet<UserParent> UserParents { get; set; }
        public virtual DbSet<BalanceWarn> BalanceWarns { get; set; }
        public virtual DbSet<Group> Groups { get; set; }
        public virtual DbSet<GroupDevice> GroupDevices { get; set; }
        public virtual DbSet<GroupImg> GroupImgs { get; set; }
        public virtual DbSet<Schedule> Schedules { get; set; }
        public virtual DbSet<ScheduleDetail> ScheduleDetails { get; set; }
        public virtual DbSet<ScheduleDevice> ScheduleDevices { get; set; }
        public virtual DbSet<Centralized> Centralizeds { get; set; }
        public virtual DbSet<CentralizedDetail> CentralizedDetails { get; set; }
        public virtual DbSet<CentralizedDevice> CentralizedDevices { get; set; }
        public virtual DbSet<Electrovalence> Electrovalences { get; set; }
        public virtual DbSet<ElectrovalenceDetail> ElectrovalenceDetails { get; set; }
        public virtual DbSet<ControlLog> ControlLogs { get; set; }
        public virtual DbSet<UserLog> UserLogs { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
            {
                // Fixes the server as MariaDB 10.11 rather than detecting it, so configuring a
                // context doesn't open a connection.
                optionsBuilder.UseMySql(ConnectionString, ServerVersion.Create(new Version(10, 11), Pomelo.EntityFrameworkCore.MySql.Infrastructure.ServerType.MariaDb));
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The view has no key, so EF can query its rows but not track or save them; the name
            // given must match the view in the database.
            modelBuilder.Entity<Alldeviceview>().HasNoKey().ToView("Alldeviceviews");
        }
    }

    /// <summary>
    /// The same database under the name six of the API's controllers take.
    /// </summary>
    public class MilerelDataContext : AuxDataContext
    {
    }
}
