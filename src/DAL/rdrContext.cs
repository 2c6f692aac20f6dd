/*
 * Entity Framework Core context that maps the domain models to PostgreSQL tables through Npgsql.
 * The connection string is read from the RdrContext entry of the application config each time the
 * context is configured. Each entity is mapped to a table of the same name. The profile, job and
 * vm entities each share their table with a _ueb subtype, and a string discriminator column tells
 * the two apart.
 */
using System.Configuration;
using Microsoft.EntityFrameworkCore;
using zenmerio.rdr.domain.models;

namespace rdrd.DAL
{
    public class RdrContext : DbContext
    {
        public DbSet<job> jobs { get; set; }
        public DbSet<vm> vms { get; set; }
        public DbSet<vm_ip> vm_ips { get; set; }
        public DbSet<vm_test> vm_tests { get; set; }
        public DbSet<job_session> job_sessions { get; set; }
        public DbSet<schedule> schedules { get; set; }
        public DbSet<profile> profiles { get; set; }


        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Indexing ConnectionStrings with a name that is not configured gives null, so this
            // line throws when the config lacks an RdrContext entry.
            var cs = ConfigurationManager.ConnectionStrings["RdrContext"].ConnectionString;
            optionsBuilder.UseNpgsql(cs);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<job>()
                .ToTable("job");

            modelBuilder.Entity<vm>()
                .ToTable("vm");

            modelBuilder.Entity<vm_ip>()
                .ToTable("vm_ip");

            modelBuilder.Entity<vm_test>()
                .ToTable("vm_test");

            // vm_test_param has no DbSet property, but mapping it here still makes it part of the
            // model, reachable through Set<vm_test_param>().
            modelBuilder.Entity<vm_test_param>()
                .ToTable("vm_test_param");

            modelBuilder.Entity<job_session>()
                .ToTable("job_session");

            modelBuilder.Entity<schedule>()
                .ToTable("schedule");

            modelBuilder.Entity<profile>()
                .ToTable("profile");

            // Registering the subtypes adds them to the model; since they have no ToTable of their
            // own, they are stored in their base type's table.
            modelBuilder.Entity<profile_ueb>();
            modelBuilder.Entity<vm_ueb>();
            modelBuilder.Entity<job_ueb>();

            // Rows of type profile_ueb store "profile_ueb" in the discriminator column, while
            // plain profile rows get EF Core's default value; the same holds for job and vm below.
            modelBuilder.Entity<profile>()
                .HasDiscriminator<string>("discriminator")
                .HasValue<profile_ueb>("profile_ueb");

            modelBuilder.Entity<job>()
                        .HasDiscriminator<string>("discriminator")
                        .HasValue<job_ueb>("job_ueb");

            modelBuilder.Entity<vm>()
                        .HasDiscriminator<string>("discriminator")
                        .HasValue<vm_ueb>("vm_ueb");

            base.OnModelCreating(modelBuilder);
        }
    }

}
