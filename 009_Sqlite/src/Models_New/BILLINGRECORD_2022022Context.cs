/*
 * Maps a monthly SQLite billing-record database onto five keyless Entity Framework Core sets.
 * These are indoor-unit electricity, running samples and meter readings, plus meter replacements
 * and unallocated electricity. Supplied options take precedence; otherwise OnConfiguring falls
 * back to a fixed database file. OnModelCreating binds each entity to its table, declares INT
 * column types and renames mismatched columns, then calls the partial hook last.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Sqlite.Models_New
{
    public partial class BILLINGRECORD_2022022Context : DbContext
    {
        /// <summary>
        /// With this constructor no options are supplied, so the connection comes from the fallback
        /// in OnConfiguring.
        /// </summary>
        public BILLINGRECORD_2022022Context()
        {
        }

        /// <summary>
        /// Options passed here mark the builder as configured, so OnConfiguring leaves them
        /// untouched and skips its fixed path.
        /// </summary>
        public BILLINGRECORD_2022022Context(DbContextOptions<BILLINGRECORD_2022022Context> options)
            : base(options)
        {
        }

        public virtual DbSet<IduElec> IduElecs { get; set; }
        public virtual DbSet<IduRunning> IduRunnings { get; set; }
        public virtual DbSet<MetterChange> MetterChanges { get; set; }
        public virtual DbSet<MetterRecord> MetterRecords { get; set; }
        public virtual DbSet<UnallocatedElec> UnallocatedElecs { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
            {
                // This fallback connection applies only when no options were given; to use another
                // database file, change this string or supply options.
                optionsBuilder.UseSqlite("Data Source=C:\\\\\\\\Users\\\\\\\\DemoUser\\\\\\\\Desktop\\\\\\\\BILLINGRECORD_2022.02 (2).DB");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<IduElec>(entity =>
            {
                // Keyless, so these rows can be queried but are not tracked, and SaveChanges
                // cannot insert, update or delete them.
                entity.HasNoKey();

                entity.ToTable("IduElec");

                // INT only sets the declared type EF Core would use when creating the schema;
                // reads still fill the nullable long properties.
                entity.Property(e => e.ErrElec).HasColumnType("INT");

                entity.Property(e => e.IduCap).HasColumnType("INT");

                entity.Property(e => e.IndoorNum).HasColumnType("INT");

                // Property MachId is stored in a column spelled MachID.
                entity.Property(e => e.MachId).HasColumnName("MachID");

                entity.Property(e => e.PortNum).HasColumnType("INT");

                entity.Property(e => e.RunningElec).HasColumnType("INT");

                // Unlike the other context, this one also gives SelfElec a declared INT type.
                entity.Property(e => e.SelfElec).HasColumnType("INT");

                entity.Property(e => e.StandbyElec).HasColumnType("INT");

                entity.Property(e => e.SystemNum).HasColumnType("INT");
            });

            modelBuilder.Entity<IduRunning>(entity =>
            {
                entity.HasNoKey();

                entity.ToTable("IduRunning");

                entity.Property(e => e.AmbTemp).HasColumnType("INT");

                entity.Property(e => e.CommErr).HasColumnType("INT");

                // Exv needs both settings: a declared type and the column name EXV, which differs
                // from the property name.
                entity.Property(e => e.Exv)
                    .HasColumnType("INT")
                    .HasColumnName("EXV");

                entity.Property(e => e.Fan).HasColumnType("INT");

                entity.Property(e => e.Heat).HasColumnType("INT");

                entity.Property(e => e.IduErr).HasColumnType("INT");

                entity.Property(e => e.IndoorNum).HasColumnType("INT");

                entity.Property(e => e.MachId).HasColumnName("MachID");

                entity.Property(e => e.Mode).HasColumnType("INT");

                entity.Property(e => e.PortNum).HasColumnType("INT");

                entity.Property(e => e.Power).HasColumnType("INT");

                entity.Property(e => e.Pump).HasColumnType("INT");

                entity.Property(e => e.SetTemp).HasColumnType("INT");

                entity.Property(e => e.SystemNum).HasColumnType("INT");
            });

            // Only the numeric columns get a declared type; the meter numbers, scales and time are
            // string properties mapped by EF Core's conventions.
            modelBuilder.Entity<MetterChange>(entity =>
            {
                entity.HasNoKey();

                entity.ToTable("MetterChange");

                entity.Property(e => e.AfterMeterElec).HasColumnType("INT");

                entity.Property(e => e.BeforMeterElec).HasColumnType("INT");

                entity.Property(e => e.PortNum).HasColumnType("INT");

                entity.Property(e => e.SystemNum).HasColumnType("INT");
            });

            modelBuilder.Entity<MetterRecord>(entity =>
            {
                entity.HasNoKey();

                entity.ToTable("MetterRecord");

                entity.Property(e => e.ElecE1).HasColumnType("INT");

                entity.Property(e => e.ElecE2).HasColumnType("INT");

                entity.Property(e => e.ElecE3).HasColumnType("INT");

                entity.Property(e => e.ElecIndoor).HasColumnType("INT");

                entity.Property(e => e.ElecPublic).HasColumnType("INT");

                entity.Property(e => e.ElecTotal).HasColumnType("INT");

                entity.Property(e => e.PortNum).HasColumnType("INT");

                entity.Property(e => e.SystemNum).HasColumnType("INT");
            });

            // These rows carry a meter number and a pair of start and end readings, with no port
            // or system columns.
            modelBuilder.Entity<UnallocatedElec>(entity =>
            {
                entity.HasNoKey();

                entity.ToTable("UnallocatedElec");

                entity.Property(e => e.EndElec).HasColumnType("INT");

                entity.Property(e => e.MeterNum).HasColumnType("INT");

                entity.Property(e => e.StartElec).HasColumnType("INT");
            });

            // This runs after every mapping above, so another part of this partial class can add
            // or override configuration; with no body defined, C# drops the call.
            OnModelCreatingPartial(modelBuilder);
        }

        partial void OnModelCreatingPartial(ModelBuilder modelBuilder);
    }
}
