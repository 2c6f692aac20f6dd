using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace tests
{
    /// <summary>
    /// rdrd.exe started as a user starts it (its own config and database); runs when the in-process
    /// daemon of the "api" collection is not holding port 8085.
    /// </summary>
    [Collection("process")]
    public class DaemonProcessTests
    {
        /// <summary>
        /// The daemon's build output, four levels up from the test output directory.
        /// </summary>
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48"));

        [Fact]
        public void Daemon_starts_with_the_migration_and_app_tests_and_exits_on_request()
        {
            // Standard output is redirected so it can be read until the listening line appears.
            var daemon = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "rdrd.exe")}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                string line;
                // A null line means the process closed its output before listening, which fails
                // the assert below.
                while ((line = daemon.StandardOutput.ReadLine()) != null && !line.Contains("REST API Listening on http://localhost:8085")) { }
                Assert.NotNull(line);

                using (var connection = new NpgsqlConnection("Host=localhost;Database=rdr;Username=rdr;Password=rdr"))
                {
                    connection.Open();
                    var tables = new NpgsqlCommand("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'", connection).ExecuteReader();
                    // Reads at most 100 names. TakeWhile stops at the end of the reader.
                    var names = Enumerable.Range(0, 100).TakeWhile(_ => tables.Read()).Select(_ => tables.GetString(0)).ToList();
                    // Every listed table must exist. Extra tables are allowed.
                    Assert.Subset(names.ToHashSet(), new[] { "job", "vm", "vm_ip", "vm_test", "vm_test_param", "job_session", "schedule", "profile" }.ToHashSet());
                }

                var client = new HttpClient { BaseAddress = new Uri(ApiFixture.Url) };
                Assert.Equal(2, JToken.Parse(client.GetStringAsync("api/apptests/").Result).Count());

                // The answer is a JSON string, hence the quotes.
                Assert.Equal("\"Closing rdrd OK\"", client.GetStringAsync("api/jobs/exit").Result);
                Assert.True(daemon.WaitForExit(30000));
            }
            finally
            {
                // Killed only if still running, so a failed assert does not leave the daemon
                // holding port 8085.
                if (!daemon.HasExited) daemon.Kill();
            }
        }

        [Fact]
        public void Unhandled_exception_ends_the_daemon_and_is_handed_to_the_log_collector()
        {
            // A copy of the program whose database is on a port where nothing listens.
            var copy = Path.Combine(Path.GetTempPath(), "rdrd-crash");
            // The whole build is copied so that the config edit leaves the original build output
            // untouched.
            foreach (var file in Directory.GetFiles(Bin, "*", SearchOption.AllDirectories))
            {
                // Bin.Length + 1 drops the directory and its separator, keeping the relative path.
                var target = Path.Combine(copy, file.Substring(Bin.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            var config = Path.Combine(copy, "rdrd.exe.config");
            // Port 1 makes the database connection fail at start, which yields the "Connection
            // refused" checked below.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Host=localhost;", "Host=localhost;Port=1;"));
            var collected = "/usr/bp/logs.dir/rdr/rdrd_exception.elkcollect";
            // Removed first so the file read below can only come from this run.
            File.Delete(collected);

            var daemon = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(copy, "rdrd.exe")}\"") { UseShellExecute = false });
            try
            {
                Assert.True(daemon.WaitForExit(30000));
            }
            finally
            {
                if (!daemon.HasExited) daemon.Kill();
            }

            // A non-zero exit code marks the crash. A clean exit would fail here.
            Assert.NotEqual(0, daemon.ExitCode);
            var line = File.ReadAllText(collected);
            Assert.Contains("rdr_exception", line);
            Assert.Contains("\"module\":\"rdrd\"", line);
            Assert.Contains("Connection refused", line);
        }
    }

    [Collection("api")]
    public class DaemonTests
    {
        private readonly ApiFixture _api;

        public DaemonTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void Start_adds_the_nightly_tasks_and_a_trigger_for_each_enabled_job_with_a_schedule()
        {
            // The two nightly tasks plus one job trigger. OrderBy puts "1" before the names.
            Assert.Equal(new[] { "1", "MaintenanceRdr", "ReportRdr" }, _api.StartTriggers.Keys.OrderBy(k => k));
        }

        [Fact]
        public void Error_answers_follow_the_exception_type()
        {
            var unknown = _api.Send(HttpMethod.Get, "api/jobs/exception");
            // An exception with no mapped status becomes 500, with its message as the whole body.
            Assert.Equal(500, (int)unknown.StatusCode);
            Assert.Equal("raise_exception test", unknown.Content.ReadAsStringAsync().Result);


            Assert.Equal(404, (int)_api.Send(HttpMethod.Get, "api/jobs/99999").StatusCode);
        }

        [Fact]
        public void Api_description_lists_the_routes_with_their_verbs_and_parameters()
        {
            var docs = _api.Get("swagger/docs/v1");
            Assert.Equal("RDR Integrated API", (string)docs["info"]["title"]);
            Assert.Equal("v1", (string)docs["info"]["version"]);
            Assert.NotNull(docs["paths"]["/api/jobs/{jobid}"]["get"]);
            Assert.NotNull(docs["paths"]["/api/profile"]["post"]);
            var status = docs["paths"]["/api/jobs/status"]["put"]["parameters"];
            // jobId and status come from the query string and the VM list from the body, in this
            // order.
            Assert.Equal(new[] { "jobId:query", "status:query", "vms:body" }, status.Select(p => $"{p["name"]}:{p["in"]}"));

            var ui = _api.Text(HttpMethod.Get, "swagger/ui/index");
            Assert.Contains("PUT /api/jobs/status", ui);
        }

        [Fact]
        public void Nightly_maintenance_removes_sessions_and_log_files_older_than_the_retention()
        {
            var id = (int)_api.CreateJob(_api.CreateProfile(), null, "vm")["id"];
            // 31 and 29 days old fall on either side of the retention, so exactly one session must
            // go.
            var old = (int)_api.Json(HttpMethod.Post, "api/sessions", new { job_id = id, start_time = DateTime.Today.AddDays(-31) })["id"];
            var kept = (int)_api.Json(HttpMethod.Post, "api/sessions", new { job_id = id, start_time = DateTime.Today.AddDays(-29) })["id"];
            var logs = zenmerio.rdr.common.Logger.LogsPath;
            var oldLog = Path.Combine(logs, "old.log");
            var newLog = Path.Combine(logs, "new.log");
            File.WriteAllText(oldLog, "old");
            File.WriteAllText(newLog, "new");
            // Only the old log is backdated. The new one keeps its current write time and must
            // survive.
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));

            ApiFixture.Trigger("MaintenanceRdr");

            // Maintenance runs apart from the trigger call, so wait for the file to go before
            // checking sessions.
            Assert.True(ApiFixture.WaitUntil(() => !File.Exists(oldLog)));
            Assert.Equal(new[] { kept }, _api.Get($"api/sessions/job/{id}").Select(s => (int)s["id"]));
            Assert.True(File.Exists(newLog));
        }
    }
}
