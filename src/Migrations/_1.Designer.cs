using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using rdrd.DAL;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.common;

namespace rdrd.Migrations
{
    [DbContext(typeof(RdrContext))]
    [Migration("20170201004127_1")]
    partial class _1
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn)
                .HasAnnotation("ProductVersion", "1.1.0-rtm-22752");

            modelBuilder.Entity("zenmerio.rdr.domain.models.job", b =>
                {
                    b.Property<int>("id");

                    b.Property<string>("discriminator")
                        .IsRequired();

                    b.Property<bool>("is_enabled");

                    b.Property<string>("name")
                        .IsRequired();

                    b.Property<string>("post_script_args");

                    b.Property<string>("post_script_cmd");

                    b.Property<int>("poweron_timeout");

                    b.Property<int>("profile_id");

                    b.Property<int>("status");

                    b.Property<string>("suffix_name");

                    b.Property<int>("version");

                    b.HasKey("id");

                    b.HasIndex("profile_id");

                    b.ToTable("job");

                    b.HasDiscriminator<string>("discriminator").HasValue("job");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.job_session", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);

                    b.Property<string>("debug_trace");

                    b.Property<string>("detail");

                    b.Property<DateTime?>("end_time");

                    b.Property<int>("job_id");

                    b.Property<short>("operation");

                    b.Property<short>("result");

                    b.Property<int>("server_type");

                    b.Property<DateTime>("start_time");

                    b.HasKey("id");

                    b.ToTable("job_session");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.profile", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);

                    b.Property<string>("appliance_network")
                        .IsRequired();

                    b.Property<string>("datastore_name")
                        .IsRequired();

                    b.Property<string>("datastore_ref")
                        .IsRequired();

                    b.Property<string>("discriminator")
                        .IsRequired();

                    b.Property<string>("host_name")
                        .IsRequired();

                    b.Property<string>("host_ref")
                        .IsRequired();

                    b.Property<bool>("is_compliance_enabled");

                    b.Property<string>("name")
                        .IsRequired();

                    b.Property<string>("recovery_network_name")
                        .IsRequired();

                    b.Property<string>("recovery_network_ref")
                        .IsRequired();

                    b.Property<string>("recovery_network_vlan");

                    b.Property<string>("resource_pool_name");

                    b.Property<string>("resource_pool_ref");

                    b.Property<int>("rpo");

                    b.Property<int>("rpo_frequency");

                    b.Property<int>("rto");

                    b.Property<int>("rto_frequency");

                    b.Property<string>("server_id")
                        .IsRequired();

                    b.Property<int>("server_type");

                    b.Property<string>("test_network_name")
                        .IsRequired();

                    b.Property<string>("test_network_ref")
                        .IsRequired();

                    b.Property<string>("test_network_vlan");

                    b.Property<int>("version");

                    b.HasKey("id");

                    b.ToTable("profile");

                    b.HasDiscriminator<string>("discriminator").HasValue("profile");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.schedule", b =>
                {
                    b.Property<int>("id");

                    b.Property<string>("days_of_week");

                    b.Property<DateTime>("end_time");

                    b.Property<short>("interval_unit");

                    b.Property<short>("interval_value");

                    b.Property<bool>("is_interval");

                    b.Property<DateTime>("start_time");

                    b.HasKey("id");

                    b.ToTable("schedule");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);

                    b.Property<int>("boot_order");

                    b.Property<string>("datastore_name");

                    b.Property<string>("datastore_ref");

                    b.Property<int>("delay");

                    b.Property<string>("discriminator")
                        .IsRequired();

                    b.Property<string>("failover_id");

                    b.Property<int>("guest_credential_id");

                    b.Property<string>("guest_os");

                    b.Property<int>("instance_id");

                    b.Property<bool>("is_failover");

                    b.Property<bool>("is_poweron");

                    b.Property<int>("job_id");

                    b.Property<DateTime?>("last_rp");

                    b.Property<long?>("last_rt");

                    b.Property<short>("max_recovery_point");

                    b.Property<int>("memory_mb");

                    b.Property<string>("name")
                        .IsRequired();

                    b.Property<int>("num_cpu");

                    b.Property<string>("recovery_network_name");

                    b.Property<string>("recovery_network_ref");

                    b.Property<string>("recovery_network_vlan");

                    b.Property<string>("resource_pool_name");

                    b.Property<string>("resource_pool_ref");

                    b.Property<string>("vm_ref");

                    b.Property<short>("vm_type");

                    b.HasKey("id");

                    b.HasIndex("job_id");

                    b.ToTable("vm");

                    b.HasDiscriminator<string>("discriminator").HasValue("vm");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm_ip", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);

                    b.Property<string>("dns1");

                    b.Property<string>("dns2");

                    b.Property<string>("gateway");

                    b.Property<string>("ip_addr");

                    b.Property<string>("mask");

                    b.Property<string>("name");

                    b.Property<int>("vm_id");

                    b.HasKey("id");

                    b.HasIndex("vm_id");

                    b.ToTable("vm_ip");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm_test", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);

                    b.Property<Guid>("app_test_id");

                    b.Property<string>("command");

                    b.Property<string>("name");

                    b.Property<int>("priority");

                    b.Property<int>("timeout_m");

                    b.Property<int>("vm_id");

                    b.HasKey("id");

                    b.HasIndex("vm_id");

                    b.ToTable("vm_test");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm_test_param", b =>
                {
                    b.Property<int>("id")
                        .ValueGeneratedOnAdd()
                        .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn);

                    b.Property<string>("name");

                    b.Property<string>("value");

                    b.Property<int>("vm_test_id");

                    b.HasKey("id");

                    b.HasIndex("vm_test_id");

                    b.ToTable("vm_test_param");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.job_ueb", b =>
                {
                    b.HasBaseType("zenmerio.rdr.domain.models.job");

                    b.ToTable("job_ueb");

                    b.HasDiscriminator().HasValue("job_ueb");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.profile_ueb", b =>
                {
                    b.HasBaseType("zenmerio.rdr.domain.models.profile");

                    b.ToTable("profile_ueb");

                    b.HasDiscriminator().HasValue("profile_ueb");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm_ueb", b =>
                {
                    b.HasBaseType("zenmerio.rdr.domain.models.vm");

                    b.ToTable("vm_ueb");

                    b.HasDiscriminator().HasValue("vm_ueb");
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.job", b =>
                {
                    b.HasOne("zenmerio.rdr.domain.models.profile", "profile")
                        .WithMany()
                        .HasForeignKey("profile_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.schedule", b =>
                {
                    b.HasOne("zenmerio.rdr.domain.models.job", "job")
                        .WithOne("schedule")
                        .HasForeignKey("zenmerio.rdr.domain.models.schedule", "id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm", b =>
                {
                    b.HasOne("zenmerio.rdr.domain.models.job", "job")
                        .WithMany("vms")
                        .HasForeignKey("job_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm_ip", b =>
                {
                    b.HasOne("zenmerio.rdr.domain.models.vm", "vm")
                        .WithMany("vm_ips")
                        .HasForeignKey("vm_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm_test", b =>
                {
                    b.HasOne("zenmerio.rdr.domain.models.vm", "vm")
                        .WithMany("vm_tests")
                        .HasForeignKey("vm_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("zenmerio.rdr.domain.models.vm_test_param", b =>
                {
                    b.HasOne("zenmerio.rdr.domain.models.vm_test", "vm_test")
                        .WithMany("vm_test_params")
                        .HasForeignKey("vm_test_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
