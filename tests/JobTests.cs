using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using rdrd.DAL;
using Xunit;

namespace tests
{
    [Collection("api")]
    public class JobTests
    {
        private readonly ApiFixture _api;

        public JobTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Read from the list endpoint. It is null while the job has no trigger.
        /// </summary>
        private string NextRunTime(int jobId)
        {
            return (string)_api.Get("api/jobs").First(j => (int)j["id"] == jobId)["next_run_time"];
        }

        [Fact]
        public void Jobs_are_created_read_listed_replaced_and_deleted_with_their_sessions()
        {
            var profileId = _api.CreateProfile();
            var job = JObject.FromObject(new
            {
                name = "replicate", profile_id = profileId, is_enabled = true, schedule = ApiFixture.Weekly(),
                vms = new object[]
                {
                    new { name = "db", vm_ips = new[] { new { ip_addr = "192.0.2.10" } },
                          vm_tests = new[] { new { name = "Ping", vm_test_params = new[] { new { name = "count", value = "3" } } } } },
                    new { name = "web" }
                }
            });
            var created = _api.Send(HttpMethod.Post, "api/jobs", job);
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            // The id from the 201 answer is used for every later request.
            var id = (int)JToken.Parse(created.Content.ReadAsStringAsync().Result)["id"];

            var read = _api.Get($"api/jobs/{id}");
            var db = read["vms"].First(v => (string)v["name"] == "db");
            Assert.Equal("192.0.2.10", (string)db["vm_ips"][0]["ip_addr"]);
            Assert.Equal("3", (string)db["vm_tests"][0]["vm_test_params"][0]["value"]);
            // An enabled job with a schedule gets a next run time as soon as it is created.
            Assert.NotNull((string)read["next_run_time"]);

            _api.Send(HttpMethod.Post, "api/sessions", new { job_id = id, start_time = "2020-02-03T04:05:06" });
            var listed = _api.Get("api/jobs").First(j => (int)j["id"] == id);
            // The expected text uses the current culture's default format. It matches only while
            // the daemon formats with the same culture.
            Assert.Equal(new DateTime(2020, 2, 3, 4, 5, 6).ToString(), (string)listed["last_run_time"]);
            Assert.NotNull((string)listed["next_run_time"]);

            job["id"] = id;
            job["name"] = "replicate-2";
            // db keeps its id, id 0 adds app, and web, left out, is removed.
            job["vms"] = JArray.FromObject(new[] { new { id = (int)db["id"], name = "db" }, new { id = 0, name = "app" } });
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Put, "api/jobs", job).StatusCode);
            read = _api.Get($"api/jobs/{id}");
            Assert.Equal("replicate-2", (string)read["name"]);
            Assert.Equal(new[] { "app", "db" }, read["vms"].Select(v => (string)v["name"]).OrderBy(n => n));
            Assert.NotNull((string)read["next_run_time"]);
            job["is_enabled"] = false;
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Put, "api/jobs", job).StatusCode);
            // Disabling through PUT drops the trigger as well, so next_run_time turns null.
            Assert.Null(NextRunTime(id));

            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Delete, $"api/jobs/{id}").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _api.Send(HttpMethod.Get, $"api/jobs/{id}").StatusCode);
            // Deleting a job also deletes its sessions.
            Assert.Empty(_api.Get($"api/sessions/job/{id}"));
        }

        [Fact]
        public void New_job_takes_one_when_empty_then_the_lowest_gap_then_the_next_after_the_highest()
        {
            // New ids depend on the ids already present, so the database must start empty.
            ApiFixture.ClearDatabase();
            var profileId = _api.CreateProfile();
            Assert.Equal(new[] { 1, 2, 3, 4 }, Enumerable.Range(0, 4).Select(_ => (int)_api.CreateJob(profileId, null, "vm")["id"]));
            _api.Send(HttpMethod.Delete, "api/jobs/3");
            _api.Send(HttpMethod.Delete, "api/jobs/2");
            // With 2 and 3 free, new jobs take 2, then 3, then 5, after the highest id 4.
            Assert.Equal(new[] { 2, 3, 5 }, Enumerable.Range(0, 3).Select(_ => (int)_api.CreateJob(profileId, null, "vm")["id"]));
        }

        [Fact]
        public void Disable_removes_the_trigger_and_enable_adds_it_again()
        {
            // Created disabled, so no trigger exists until enable.
            var id = (int)_api.Json(HttpMethod.Post, "api/jobs", new { name = "dormant", profile_id = _api.CreateProfile(), is_enabled = false, schedule = ApiFixture.Weekly() })["id"];
            Assert.Null(NextRunTime(id));

            // The answers are JSON strings, hence the quotes.
            Assert.Equal("\"Enable OK\"", _api.Text(HttpMethod.Get, $"api/jobs/{id}/enable"));
            Assert.NotNull(NextRunTime(id));
            Assert.True((bool)_api.Get($"api/jobs/{id}")["is_enabled"]);

            Assert.Equal("\"Disable OK\"", _api.Text(HttpMethod.Get, $"api/jobs/{id}/disable"));
            Assert.Null(NextRunTime(id));
            Assert.False((bool)_api.Get($"api/jobs/{id}")["is_enabled"]);
        }

        [Fact]
        public void Status_from_the_job_process_sets_the_job_status_and_vm_failover_flags()
        {
            var job = _api.CreateJob(_api.CreateProfile(), null, "vm1", "vm2");
            var id = (int)job["id"];
            var vm1 = (int)job["vms"].First(v => (string)v["name"] == "vm1")["id"];

            // Only VMs listed in the body get IsFailover set. vm2 keeps false.
            var answer = _api.Send(HttpMethod.Put, $"api/jobs/status?jobId={id}&status=FailedOver", new[] { new { Id = vm1, IsFailover = true } });
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var read = _api.Get($"api/jobs/{id}");
            // FailedOver is stored as 2.
            Assert.Equal(2, (int)read["status"]);
            Assert.Equal(new[] { true, false }, read["vms"].OrderBy(v => (string)v["name"]).Select(v => (bool)v["is_failover"]));

            // An unknown job id gives 404 even with an empty VM list.
            Assert.Equal(HttpStatusCode.NotFound, _api.Send(HttpMethod.Put, "api/jobs/status?jobId=99999&status=Idle", new object[0]).StatusCode);
        }

        [Fact]
        public void Update_compliance_stores_recovery_point_and_time_per_vm()
        {
            var job = _api.CreateJob(_api.CreateProfile(), null, "vm1");
            var vm = (int)job["vms"][0]["id"];

            var answer = _api.Send(HttpMethod.Put, "api/jobs/updatecompliance",
                new { id = (int)job["id"], name = "x", vms = new[] { new { id = vm, name = "vm1", last_rp = "2026-01-02T03:04:05", last_rt = 123 } } });
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var stored = _api.Get($"api/jobs/{job["id"]}")["vms"][0];
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), (DateTime)stored["last_rp"]);
            Assert.Equal(123, (long)stored["last_rt"]);

            // A save that the database refuses is answered as an error and stores nothing.
            using (var context = new RdrContext())
            {
                // NOT VALID skips checking existing rows, so only a new write of last_rt -1 is
                // refused.
                context.Database.ExecuteSqlRaw("ALTER TABLE vm ADD CONSTRAINT refused_rt CHECK (last_rt <> -1) NOT VALID");
                try
                {
                    answer = _api.Send(HttpMethod.Put, "api/jobs/updatecompliance",
                        new { id = (int)job["id"], name = "x", vms = new[] { new { id = vm, name = "vm1", last_rp = "2026-05-06T07:08:09", last_rt = -1 } } });
                }
                finally
                {
                    // Dropped in finally so the table is unchanged for other tests even if the
                    // request throws.
                    context.Database.ExecuteSqlRaw("ALTER TABLE vm DROP CONSTRAINT refused_rt");
                }
            }
            Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
            // The earlier value stays, so the refused save stored nothing.
            Assert.Equal(123, (long)_api.Get($"api/jobs/{job["id"]}")["vms"][0]["last_rt"]);
        }

        [Fact]
        public void Scheduled_tasks_list_each_schedule_with_its_summary_and_next_run()
        {
            // Tomorrow keeps both schedules' next run inside the coming week, whatever day the
            // test runs.
            var tomorrow = DateTime.Today.AddDays(1).DayOfWeek.ToString();
            var weekly = (int)_api.CreateJob(_api.CreateProfile(), ApiFixture.Weekly(), "vm")["id"];
            var interval = (int)_api.CreateJob(_api.CreateProfile(),
                new { days_of_week = tomorrow, is_interval = true, interval_unit = "Minutes", interval_value = 15, start_time = "2020-01-01T08:00:00", end_time = "2020-01-01T18:00:00" }, "vm")["id"];
            // A disabled job is still listed as a task, with Enabled false.
            _api.Send(HttpMethod.Get, $"api/jobs/{interval}/disable");

            var tasks = _api.Get("api/jobs/scheduledtasks");
            var weeklyTask = tasks.First(t => (int)t["JobId"] == weekly);
            Assert.Equal(tomorrow + " at 22:30", (string)weeklyTask["Summary"]);
            Assert.Equal(NextRunTime(weekly), (string)weeklyTask["NextRunTime"]);
            Assert.True((bool)weeklyTask["Enabled"]);
            var intervalTask = tasks.First(t => (int)t["JobId"] == interval);
            // Only the times of start_time and end_time appear in the summary. Their date plays no
            // part.
            Assert.Equal($"{tomorrow} every 15 Minutes from 08:00 to 18:00", (string)intervalTask["Summary"]);
            Assert.False((bool)intervalTask["Enabled"]);
        }

        [Fact]
        public void Schedules_keep_exact_day_names_and_interval_hours_become_minutes()
        {
            var profileId = _api.CreateProfile();
            // " Monday" carries a space and is dropped, so only Sunday stays.
            var sunday = (int)_api.CreateJob(profileId, ApiFixture.Weekly("Sunday, Monday", "10:00"), "vm")["id"];
            var next = DateTime.Parse(NextRunTime(sunday));
            Assert.Equal(DayOfWeek.Sunday, next.DayOfWeek);
            Assert.Equal(new TimeSpan(10, 0, 0), next.TimeOfDay);
            // The next Sunday at 10:00, at most a week away.
            Assert.InRange(next - DateTime.Now, TimeSpan.Zero, TimeSpan.FromDays(7));

            // "*" means every day, so the next 03:15 is at most a day away.
            var everyDay = (int)_api.CreateJob(profileId, ApiFixture.Weekly("*", "03:15"), "vm")["id"];
            next = DateTime.Parse(NextRunTime(everyDay));
            Assert.Equal(new TimeSpan(3, 15, 0), next.TimeOfDay);
            Assert.InRange(next - DateTime.Now, TimeSpan.Zero, TimeSpan.FromDays(1));

            var noDays = (int)_api.CreateJob(profileId, ApiFixture.Weekly(""), "vm")["id"];
            // An empty day list gives no trigger and so no next run.
            Assert.Null(NextRunTime(noDays));

            // 2 Hours runs every 120 minutes from 00:00, so runs land on even hours at minute 0.
            var twoHours = (int)_api.CreateJob(profileId,
                new { days_of_week = "*", is_interval = true, interval_unit = "Hours", interval_value = 2, start_time = "2020-01-01T00:00:00", end_time = "2020-01-01T23:59:00" }, "vm")["id"];
            next = DateTime.Parse(NextRunTime(twoHours));
            Assert.Equal(0, next.Minute);
            Assert.Equal(0, next.Hour % 2);
            Assert.InRange(next - DateTime.Now, TimeSpan.Zero, TimeSpan.FromHours(2));
            _api.Send(HttpMethod.Delete, $"api/jobs/{twoHours}");
        }
    }
}
