/*
 * Integration tests that drive the daemon's session API through the shared ApiFixture, which
 * belongs to the "api" collection. Each test builds its own profile and job, then records sessions
 * with Post. Post returns the new session id, which later lookups and assertions use. Trace writes
 * a trace file beside the entry assembly and hands only its file name to a session. The tests
 * cover lookup and listing, date filtering, the report mail sent once a run has finished, and the
 * per-job and all-job statistics.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    [Collection("api")]
    public class SessionTests
    {
        private readonly ApiFixture _api;

        public SessionTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Posts a session with snake_case field names and returns the "id" of the answer. result
        /// and operation default to a finished backup, while detail and debug_trace are sent as
        /// null unless given.
        /// </summary>
        private int Post(int jobId, string start, string result = "Recovered", string operation = "Backup", string detail = null, string trace = null)
        {
            return (int)_api.Json(HttpMethod.Post, "api/sessions", new { job_id = jobId, start_time = start, result, operation, detail, debug_trace = trace })["id"];
        }

        /// <summary>A trace file in the daemon's folder, where StringDebugtrace looks.</summary>
        private static string Trace(string text)
        {
            // A fresh Guid name keeps trace files from different tests and runs apart. Only the
            // bare name is returned, so the daemon must resolve it against its own folder.
            var name = Guid.NewGuid() + ".trace";
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), name), text);
            return name;
        }

        [Fact]
        public void Session_history_is_listed_read_by_job_last_and_with_its_trace()
        {
            var job = _api.CreateJob(_api.CreateProfile(), null, "vm");
            var id = (int)job["id"];
            var first = Post(id, "2021-03-01T10:00:00", trace: Trace("step 1 done"));
            var last = Post(id, "2021-03-02T10:00:00", detail: "{}");

            Assert.Equal(id, (int)_api.Get($"api/sessions/{first}")["job_id"]);
            Assert.Equal(HttpStatusCode.NotFound, _api.Send(HttpMethod.Get, "api/sessions/999999").StatusCode);
            // Rows are sorted by id here because this assertion does not depend on the order of
            // the job's session list.
            Assert.Equal(new[] { first, last }, _api.Get($"api/sessions/job/{id}").Select(s => (int)s["id"]).OrderBy(s => s));
            Assert.Equal(last, (int)_api.Get($"api/sessions/job/{id}/last")["id"]);
            // The trace text comes back as a JSON string, so the expected value includes the
            // quotes.
            Assert.Equal("\"step 1 done\"", _api.Text(HttpMethod.Get, $"api/sessions/debugtrace/{first}"));
            // A session posted with no trace answers an empty JSON string rather than an error.
            Assert.Equal("\"\"", _api.Text(HttpMethod.Get, $"api/sessions/debugtrace/{last}"));

            var brief = _api.Get("api/sessions?start_date=2021-03-01&end_date=2021-03-02");
            // The date listing answers newest first: last (March 2) comes before first (March 1).
            Assert.Equal(new[] { last, first }, brief.Select(s => (int)s["id"]));
            Assert.Equal((string)job["name"], (string)brief[0]["job_name"]);
            // Without is_all_properties the listing leaves detail out. With it and limit=1, only
            // the newest row, last, comes back, carrying its "{}".
            Assert.Null(brief[0]["detail"]);
            var full = _api.Get("api/sessions?start_date=2021-03-01&end_date=2021-03-02&limit=1&is_all_properties=true");
            Assert.Equal("{}", (string)full.Single()["detail"]);

            // A trace path that leads outside the daemon's folder, whether relative or absolute,
            // reads back as an empty string and not as that file's text.
            foreach (var outside in new[] { "../../../../../../etc/hostname", "/etc/hostname" })
                Assert.Equal("\"\"", _api.Text(HttpMethod.Get, $"api/sessions/debugtrace/{Post(id, "2021-02-01T10:00:00", trace: outside)}"));
        }

        /// <summary>
        /// Four sessions sit one second either side of the window's edges. Only the two inside, at
        /// 00:00:00 on May 2 and 23:59:59 on May 3, are listed, newest first.
        /// </summary>
        [Fact]
        public void Session_dates_filter_from_the_start_day_through_the_whole_end_day()
        {
            var id = (int)_api.CreateJob(_api.CreateProfile(), null, "vm")["id"];
            Post(id, "2019-05-01T23:59:59");
            var start = Post(id, "2019-05-02T00:00:00");
            var end = Post(id, "2019-05-03T23:59:59");
            Post(id, "2019-05-04T00:00:00");

            Assert.Equal(new[] { end, start }, _api.Get("api/sessions?start_date=2019-05-02&end_date=2019-05-03").Select(s => (int)s["id"]));
            // With no start_date, every session up to the end of May 3 counts: 3 of this job's 4,
            // since the one at 00:00:00 on May 4 falls outside.
            Assert.Equal(3, _api.Get("api/sessions?end_date=2019-05-03").Count(s => (int)s["job_id"] == id));
        }

        [Fact]
        public void Recorded_session_mails_the_finished_run_with_its_steps_and_trace()
        {
            var job = _api.CreateJob(_api.CreateProfile(), null, "vm");
            var id = (int)job["id"];
            var detail = new JObject { ["Name"] = "Test run", ["Result"] = "Success", ["SubSteps"] = new JArray(new JObject { ["Name"] = "Boot vm", ["Result"] = "Warning" }) }.ToString();
            // Mail from earlier tests is dropped so that the waits below see only this test's
            // messages.
            _api.Mail.Clear();

            Post(id, DateTime.Now.ToString("s"), "Running", "Test", detail, Trace("x"));
            // A session still Running sends no mail; the test waits 2 seconds to confirm that none
            // arrives.
            Assert.Empty(_api.Mail.Wait(2000));

            // Send is used instead of Post so that the 201 status can be checked. start_time is a
            // DateTime here, not a string.
            var answer = _api.Send(HttpMethod.Post, "api/sessions", new { job_id = id, start_time = DateTime.Now, result = "Recovered", operation = "Test", detail, debug_trace = Trace("trace line") });
            Assert.Equal(HttpStatusCode.Created, answer.StatusCode);
            // Exactly one mail is expected. Its subject names the job, the operation and the
            // result, its body lists the step names from detail, and the trace is attached as
            // DebugTrace.txt.
            var mail = _api.Mail.Wait().Single();
            Assert.Contains($"{job["name"]} Report (Test) - Recovered", mail);
            Assert.Contains("Boot vm", mail);
            Assert.Contains("filename=DebugTrace.txt", mail);
        }

        /// <summary>
        /// teststats/0 covers all time, and the assertions show that it counts only Backup
        /// sessions. The expected 2 successful match the two 01:00 Recovered rows counted once plus
        /// the 02:00 one. Failed 2 is today's 04:00 row plus the one from ten days ago, while the
        /// failed Test row is left out.
        /// </summary>
        [Fact]
        public void Statistics_count_backup_runs_once_per_start_and_result_per_job_and_in_all()
        {
            var profileId = _api.CreateProfile();
            var id = (int)_api.CreateJob(profileId, null, "vm")["id"];
            var idle = (int)_api.CreateJob(profileId, null, "vm")["id"];
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            Post(id, today + "T01:00:00", "Recovered");
            Post(id, today + "T01:00:00", "Recovered");
            Post(id, today + "T02:00:00", "Recovered");
            Post(id, today + "T03:00:00", "RanWithErrors");
            Post(id, today + "T04:00:00", "Failed");
            Post(id, today + "T05:00:00", "Success");
            Post(id, today + "T06:00:00", "Failed", "Test");
            Post(id, DateTime.Today.AddDays(-10).ToString("s"), "Failed");

            var all = _api.Get($"api/sessions/job/{id}/teststats/0");
            Assert.Equal(new[] { 2, 1, 2 }, new[] { (int)all["Successful"], (int)all["Warning"], (int)all["Failed"] });
            // Over the last 5 days, the failure from ten days ago drops out, leaving Failed at 1.
            var recent = _api.Get($"api/sessions/job/{id}/teststats/5");
            Assert.Equal(1, (int)recent["Failed"]);

            // The all-jobs statistics list every job, including one with no sessions, which shows
            // up with all counts at zero.
            var jobs = _api.Get("api/sessions/teststats/5");
            var mine = jobs.Single(j => (int)j["JobId"] == id);
            Assert.Equal(new[] { 2, 1, 1 }, new[] { (int)mine["Successful"], (int)mine["Warning"], (int)mine["Failed"] });
            var none = jobs.Single(j => (int)j["JobId"] == idle);
            Assert.Equal(0, (int)none["Successful"] + (int)none["Warning"] + (int)none["Failed"]);
        }
    }
}
