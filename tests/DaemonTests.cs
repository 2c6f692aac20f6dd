using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;
using zenmerio.rdr.common;

namespace tests
{
    /// <summary>
    /// rdrd.exe started as a user starts it (its own config and database); runs when the in-process
    /// daemon of the "api" collection is not holding port 8085.
    /// </summary>
    [Collection("process")]
    public class DaemonProcessTests
    {
        [Fact]
        public void Daemon_starts_with_the_migration_and_app_tests_and_exits_on_request()
        {
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48/rdrd.exe"));
            var daemon = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                string line;
                while ((line = daemon.StandardOutput.ReadLine()) != null && !line.Contains("REST API Listening on http://localhost:8085")) { }
                Assert.NotNull(line);

                using (var connection = new NpgsqlConnection("Host=localhost;Database=rdr;Username=rdr;Password=rdr"))
                {
                    connection.Open();
                    var tables = new NpgsqlCommand("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'", connection).ExecuteReader();
                    var names = Enumerable.Range(0, 100).TakeWhile(_ => tables.Read()).Select(_ => tables.GetString(0)).ToList();
                    Assert.Subset(names.ToHashSet(), new[] { "job", "vm", "vm_ip", "vm_test", "vm_test_param", "job_session", "schedule", "profile" }.ToHashSet());
                }

                var client = new HttpClient { BaseAddress = new Uri("http://localhost:8085/") };
                Assert.Equal(2, JToken.Parse(client.GetStringAsync("api/apptests/").Result).Count());

                Assert.Equal("\"Closing rdrd OK\"", client.GetStringAsync("api/jobs/exit").Result);
                Assert.True(daemon.WaitForExit(30000));
            }
            finally
            {
                if (!daemon.HasExited) daemon.Kill();
            }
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
            Assert.Equal(new[] { "1", "MaintenanceRdr", "ReportRdr" }, _api.StartTriggers.Keys.OrderBy(k => k));
        }

        [Fact]
        public void Error_answers_follow_the_exception_type()
        {
            var unknown = _api.Send(HttpMethod.Get, "api/jobs/exception");
            Assert.Equal(500, (int)unknown.StatusCode);
            Assert.Equal("raise_exception test", unknown.Content.ReadAsStringAsync().Result);

            var rdrException = _api.Send(HttpMethod.Get, "api/jobs/active/99999/monitor");
            Assert.Equal(404, (int)rdrException.StatusCode);
            Assert.Equal("Job is not running", rdrException.Content.ReadAsStringAsync().Result);

            var argument = _api.Send(HttpMethod.Post, "api/profile", ApiFixture.Profile("invalid", rto: -1));
            Assert.Equal(406, (int)argument.StatusCode);
            Assert.Contains("rto", argument.Content.ReadAsStringAsync().Result);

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
            Assert.Equal(new[] { "jobId:query", "status:query", "vms:body" }, status.Select(p => $"{p["name"]}:{p["in"]}"));

            var ui = _api.Text(HttpMethod.Get, "swagger/ui/index");
            Assert.Contains("PUT /api/jobs/status", ui);
        }

        [Fact]
        public void Nightly_maintenance_removes_sessions_and_log_files_older_than_the_retention()
        {
            var id = (int)_api.CreateJob(_api.CreateProfile(), null, "vm")["id"];
            var old = (int)_api.Json(HttpMethod.Post, "api/sessions", new { job_id = id, start_time = DateTime.Today.AddDays(-31) })["id"];
            var kept = (int)_api.Json(HttpMethod.Post, "api/sessions", new { job_id = id, start_time = DateTime.Today.AddDays(-29) })["id"];
            var logs = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "logs")).FullName;
            var oldLog = Path.Combine(logs, "old.log");
            var newLog = Path.Combine(logs, "new.log");
            File.WriteAllText(oldLog, "old");
            File.WriteAllText(newLog, "new");
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));

            ApiFixture.Trigger("MaintenanceRdr");

            Assert.True(ApiFixture.WaitUntil(() => !File.Exists(oldLog)));
            Assert.Equal(new[] { kept }, _api.Get($"api/sessions/job/{id}").Select(s => (int)s["id"]));
            Assert.True(File.Exists(newLog));
        }

        [Fact]
        public void Unhandled_exception_is_handed_to_the_log_collector()
        {
            var collected = Path.Combine(Logger.LogsPath, "rdrd_exception.elkcollect");
            File.Delete(collected);
            var handler = typeof(rdrd.Startup).Assembly.GetType("rdrd.Program")
                .GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Static);

            handler.Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(new InvalidOperationException("disk gone"), true) });

            var line = File.ReadAllText(collected);
            Assert.Contains("rdr_exception", line);
            Assert.Contains("disk gone", line);
            Assert.Contains("\"module\":\"rdrd\"", line);
        }
    }
}
