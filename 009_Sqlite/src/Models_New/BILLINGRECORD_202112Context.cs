/*
 * Maps a monthly SQLite billing-record database onto three keyless Entity Framework Core sets:
 * indoor-unit electricity, indoor-unit running samples and meter readings. If no options are
 * supplied, OnConfiguring connects to a fixed database file. OnModelCreating then binds each
 * entity to its table, declares INT column types and renames columns whose spelling differs from
 * the property. It calls the partial hook last.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Sqlite.Models_New
{
    public partial class BILLINGRECORD_202112Context : DbContext
    {
        /// <summary>
        /// With this constructor no options are supplied, so the connection comes from the fallback
        /// in OnConfiguring.
        /// </summary>
        public BILLINGRECORD_202112Context()
        {
        }

        /// <summary>
        /// Options passed here, for example from a dependency-injection container, mark the builder
        /// as configured, so OnConfiguring skips its fixed path.
        /// </summary>
        public BILLINGRECORD_202112Context(DbContextOptions<BILLINGRECORD_202112Context> options)
            : base(options)
        {
        }

        public virtual DbSet<IduElec> IduElecs { get; set; }
        public virtual DbSet<IduRunning> IduRunnings { get; set; }
        public virtual DbSet<MetterRecord> MetterRecords { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
            {
                // This fallback connection applies only when no options were given; to use another
                // database file, change this string or supply options.
                optionsBuilder.UseSqlite(@"Data Source=E:\Works\Braneno\BranenoCentralControl\CentralController\bin\Debug\netcoreapp3.1\db\862195052689150\BILLINGRECORD_2021.12.DB");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Here SelfElec and the string properties get no explicit type, so EF Core's
            // conventions map them.
            modelBuilder.Entity<IduElec>(entity =>
            {
                // Keyless, so EF Core reads these rows through queries but does not track them,
                // and SaveChanges cannot insert, update or delete them.
                entity.HasNoKey();

                entity.ToTable("IduElec");

                // INT only sets the declared column type, which EF Core uses if it creates the
                // schema; values still read into the nullable long properties.
                entity.Property(e => e.ErrElec).HasColumnType("INT");

                entity.Property(e => e.IduCap).HasColumnType("INT");

                entity.Property(e => e.IndoorNum).HasColumnType("INT");

                // Property MachId is stored in a column spelled MachID.
                entity.Property(e => e.MachId).HasColumnName("MachID");

                entity.Property(e => e.PortNum).HasColumnType("INT");

                entity.Property(e => e.RunningElec).HasColumnType("INT");

                entity.Property(e => e.StandbyElec).HasColumnType("INT");

                entity.Property(e => e.SystemNum).HasColumnType("INT");
            });

            modelBuilder.Entity<IduRunning>(entity =>
            {
                entity.HasNoKey();

                entity.ToTable("IduRunning");

                entity.Property(e => e.AmbTemp).HasColumnType("INT");

                entity.Property(e => e.CommErr).HasColumnType("INT");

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

            // This runs after every mapping above, so another part of this partial class can add
            // or override configuration; with no body defined, C# drops the call.
            OnModelCreatingPartial(modelBuilder);
        }

        partial void OnModelCreatingPartial(ModelBuilder modelBuilder);
    }
}
