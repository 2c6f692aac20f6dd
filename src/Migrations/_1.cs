/*
 * Builds and tears down the PostgreSQL schema for profiles, jobs, job schedules, VMs, each VM's IP
 * settings, tests and test parameters, plus a separate job_session table. Up creates each
 * referenced table before any table whose foreign key points at it, then adds indexes on the
 * foreign-key columns. Down drops the same eight tables in reverse dependency order. Every foreign
 * key cascades on delete, so the tables form a tree rooted at profile. Entity Framework Core runs
 * Up or Down when it applies or reverts migration 20170201004127_1, whose target model is in the
 * other half of this partial class.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using zenmerio.rdr.common;

namespace rdrd.Migrations
{
    public partial class _1 : Migration
    {
        /// <summary>
        /// Creation order matters because each CreateTable declares its foreign keys inline, and
        /// PostgreSQL rejects a constraint that references a table that does not exist yet. The
        /// order is profile, then job, then schedule and vm, then vm_ip and vm_test, then
        /// vm_test_param.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // job_id is NOT NULL but has no foreign key or index, so nothing checks that the job
            // exists and deleting a job leaves its sessions in place. end_time is nullable while
            // start_time is required, so a session row can exist before it has an end time.
            migrationBuilder.CreateTable(
                name: "job_session",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    debug_trace = table.Column<string>(nullable: true),
                    detail = table.Column<string>(nullable: true),
                    end_time = table.Column<DateTime>(nullable: true),
                    job_id = table.Column<int>(nullable: false),
                    operation = table.Column<short>(nullable: false),
                    result = table.Column<short>(nullable: false),
                    server_type = table.Column<int>(nullable: false),
                    start_time = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_session", x => x.id);
                });

            // profile references no other table and so can be created first. With the serial
            // strategy, PostgreSQL fills id from a sequence when an insert leaves it out. Columns
            // declared nullable: false become NOT NULL, but an empty string still satisfies them.
            migrationBuilder.CreateTable(
                name: "profile",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    appliance_network = table.Column<string>(nullable: false),
                    datastore_name = table.Column<string>(nullable: false),
                    datastore_ref = table.Column<string>(nullable: false),
                    discriminator = table.Column<string>(nullable: false),
                    host_name = table.Column<string>(nullable: false),
                    host_ref = table.Column<string>(nullable: false),
                    is_compliance_enabled = table.Column<bool>(nullable: false),
                    name = table.Column<string>(nullable: false),
                    recovery_network_name = table.Column<string>(nullable: false),
                    recovery_network_ref = table.Column<string>(nullable: false),
                    recovery_network_vlan = table.Column<string>(nullable: true),
                    resource_pool_name = table.Column<string>(nullable: true),
                    resource_pool_ref = table.Column<string>(nullable: true),
                    rpo = table.Column<int>(nullable: false),
                    rpo_frequency = table.Column<int>(nullable: false),
                    rto = table.Column<int>(nullable: false),
                    rto_frequency = table.Column<int>(nullable: false),
                    server_id = table.Column<string>(nullable: false),
                    server_type = table.Column<int>(nullable: false),
                    test_network_name = table.Column<string>(nullable: false),
                    test_network_ref = table.Column<string>(nullable: false),
                    test_network_vlan = table.Column<string>(nullable: true),
                    version = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_profile", x => x.id);
                });

            // job.id has no serial annotation, so the database never generates it. Inserting code
            // must supply the id, and a repeated value fails on PK_job.
            migrationBuilder.CreateTable(
                name: "job",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    discriminator = table.Column<string>(nullable: false),
                    is_enabled = table.Column<bool>(nullable: false),
                    name = table.Column<string>(nullable: false),
                    post_script_args = table.Column<string>(nullable: true),
                    post_script_cmd = table.Column<string>(nullable: true),
                    poweron_timeout = table.Column<int>(nullable: false),
                    profile_id = table.Column<int>(nullable: false),
                    status = table.Column<int>(nullable: false),
                    suffix_name = table.Column<string>(nullable: true),
                    version = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job", x => x.id);
                    // Cascade means deleting profile 3 deletes every job with profile_id 3. Those
                    // deletions cascade in turn to each job's schedule and vm rows, and from the
                    // vms to their IP, test and test-parameter rows.
                    table.ForeignKey(
                        name: "FK_job_profile_profile_id",
                        column: x => x.profile_id,
                        principalTable: "profile",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // schedule has no id sequence of its own. Its id is copied from the job it belongs to,
            // as the constraint below requires.
            migrationBuilder.CreateTable(
                name: "schedule",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false),
                    days_of_week = table.Column<string>(nullable: true),
                    end_time = table.Column<DateTime>(nullable: false),
                    interval_unit = table.Column<short>(nullable: false),
                    interval_value = table.Column<short>(nullable: false),
                    is_interval = table.Column<bool>(nullable: false),
                    start_time = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_schedule", x => x.id);
                    // id is both the primary key and the foreign key to job.id, which makes the
                    // relation one-to-one. For example, schedule row 7 belongs to job 7, job 7 can
                    // have at most one schedule, and inserting schedule 7 fails if job 7 does not
                    // exist.
                    table.ForeignKey(
                        name: "FK_schedule_job_id",
                        column: x => x.id,
                        principalTable: "job",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // vm is created after job because of FK_vm_job_job_id. Nullable columns such as
            // last_rp, last_rt and the network and resource-pool names may be left empty, while
            // name, discriminator and the numeric settings are NOT NULL.
            migrationBuilder.CreateTable(
                name: "vm",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    boot_order = table.Column<int>(nullable: false),
                    datastore_name = table.Column<string>(nullable: true),
                    datastore_ref = table.Column<string>(nullable: true),
                    delay = table.Column<int>(nullable: false),
                    discriminator = table.Column<string>(nullable: false),
                    failover_id = table.Column<string>(nullable: true),
                    guest_credential_id = table.Column<int>(nullable: false),
                    guest_os = table.Column<string>(nullable: true),
                    instance_id = table.Column<int>(nullable: false),
                    is_failover = table.Column<bool>(nullable: false),
                    is_poweron = table.Column<bool>(nullable: false),
                    job_id = table.Column<int>(nullable: false),
                    last_rp = table.Column<DateTime>(nullable: true),
                    last_rt = table.Column<long>(nullable: true),
                    max_recovery_point = table.Column<short>(nullable: false),
                    memory_mb = table.Column<int>(nullable: false),
                    name = table.Column<string>(nullable: false),
                    num_cpu = table.Column<int>(nullable: false),
                    recovery_network_name = table.Column<string>(nullable: true),
                    recovery_network_ref = table.Column<string>(nullable: true),
                    recovery_network_vlan = table.Column<string>(nullable: true),
                    resource_pool_name = table.Column<string>(nullable: true),
                    resource_pool_ref = table.Column<string>(nullable: true),
                    vm_ref = table.Column<string>(nullable: true),
                    vm_type = table.Column<short>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vm", x => x.id);
                    // Deleting a job removes all of its vm rows. That deletion then cascades to
                    // vm_ip and vm_test, and from vm_test to vm_test_param.
                    table.ForeignKey(
                        name: "FK_vm_job_job_id",
                        column: x => x.job_id,
                        principalTable: "job",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every column except vm_id is nullable, so a vm_ip row can exist with only its owning
            // VM set.
            migrationBuilder.CreateTable(
                name: "vm_ip",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    dns1 = table.Column<string>(nullable: true),
                    dns2 = table.Column<string>(nullable: true),
                    gateway = table.Column<string>(nullable: true),
                    ip_addr = table.Column<string>(nullable: true),
                    mask = table.Column<string>(nullable: true),
                    name = table.Column<string>(nullable: true),
                    vm_id = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vm_ip", x => x.id);
                    table.ForeignKey(
                        name: "FK_vm_ip_vm_vm_id",
                        column: x => x.vm_id,
                        principalTable: "vm",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // app_test_id is a NOT NULL Guid column, so each inserted test must carry a value for
            // it.
            migrationBuilder.CreateTable(
                name: "vm_test",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    app_test_id = table.Column<Guid>(nullable: false),
                    command = table.Column<string>(nullable: true),
                    name = table.Column<string>(nullable: true),
                    priority = table.Column<int>(nullable: false),
                    timeout_m = table.Column<int>(nullable: false),
                    vm_id = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vm_test", x => x.id);
                    // Deleting a vm removes its vm_test rows, and
                    // FK_vm_test_param_vm_test_vm_test_id then removes their parameters. This
                    // gives a two-level cascade from a single delete.
                    table.ForeignKey(
                        name: "FK_vm_test_vm_vm_id",
                        column: x => x.vm_id,
                        principalTable: "vm",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // vm_test_param must come after vm_test because its only foreign key targets
            // vm_test.id.
            migrationBuilder.CreateTable(
                name: "vm_test_param",
                columns: table => new
                {
                    id = table.Column<int>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.SerialColumn),
                    name = table.Column<string>(nullable: true),
                    value = table.Column<string>(nullable: true),
                    vm_test_id = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_vm_test_param", x => x.id);
                    table.ForeignKey(
                        name: "FK_vm_test_param_vm_test_vm_test_id",
                        column: x => x.vm_test_id,
                        principalTable: "vm_test",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are added after all tables exist. PostgreSQL does not index foreign-key
            // columns on its own, so these indexes speed up child lookups by parent id and the
            // scans that cascading deletes run. schedule needs none because its foreign key column
            // is its primary key, which is already indexed.
            migrationBuilder.CreateIndex(
                name: "IX_job_profile_id",
                table: "job",
                column: "profile_id");

            migrationBuilder.CreateIndex(
                name: "IX_vm_job_id",
                table: "vm",
                column: "job_id");

            migrationBuilder.CreateIndex(
                name: "IX_vm_ip_vm_id",
                table: "vm_ip",
                column: "vm_id");

            migrationBuilder.CreateIndex(
                name: "IX_vm_test_vm_id",
                table: "vm_test",
                column: "vm_id");

            migrationBuilder.CreateIndex(
                name: "IX_vm_test_param_vm_test_id",
                table: "vm_test_param",
                column: "vm_test_id");
        }

        /// <summary>
        /// Down drops each referencing table before the table it points at, because PostgreSQL
        /// refuses a plain DROP TABLE while another table's foreign key still depends on it. All
        /// rows in these tables are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // job_session has no constraints in either direction, so its place in the drop order
            // does not affect whether the drops succeed.
            migrationBuilder.DropTable(
                name: "job_session");

            migrationBuilder.DropTable(
                name: "schedule");

            migrationBuilder.DropTable(
                name: "vm_ip");

            // vm_test_param goes before vm_test because FK_vm_test_param_vm_test_vm_test_id still
            // references vm_test until this table is gone.
            migrationBuilder.DropTable(
                name: "vm_test_param");

            migrationBuilder.DropTable(
                name: "vm_test");

            // vm can go only after vm_ip and vm_test, which both reference it, have been dropped.
            migrationBuilder.DropTable(
                name: "vm");

            migrationBuilder.DropTable(
                name: "job");

            // profile goes last because job's foreign key kept it referenced until job was
            // dropped.
            migrationBuilder.DropTable(
                name: "profile");
        }
    }
}
