using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    [Collection("api")]
    public class RunTests
    {
        /// <summary>
        /// The refusal text. It is the whole answer body and is also kept in the session detail.
        /// </summary>
        private const string Unlicensed = "UB/RS not licensed to run this job or license expired.";
        private readonly ApiFixture _api;

        public RunTests(ApiFixture api)
        {
            _api = api;
        }

        private JToken Sessions(int jobId) => _api.Get($"api/sessions/job/{jobId}");

        [Fact]
        public void Test_run_is_refused_by_the_licence_and_recorded_as_a_failed_session()
        {
            var id = (int)_api.CreateJob(_api.CreateProfile(), null, "vm")["id"];

            // The run is refused with 500, yet it still leaves exactly one session behind.
            var answer = _api.Send(HttpMethod.Get, $"api/jobs/{id}/test");
            Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
            Assert.Equal(Unlicensed, answer.Content.ReadAsStringAsync().Result);

            var session = Sessions(id).Single();
            // 1 is the operation of this test run. 8 is the result stored for the refusal.
            Assert.Equal(8, (int)session["result"]);
            Assert.Equal(1, (int)session["operation"]);
            Assert.Contains(Unlicensed, (string)session["detail"]);
        }

        [Fact]
        public void Failover_stores_crp_references_and_runs_behind_the_licence_then_commit_and_discard_follow()
        {
            var job = _api.CreateJob(_api.CreateProfile(), null, "vm1", "vm2");
            var id = (int)job["id"];
            var vm1 = (int)job["vms"].First(v => (string)v["name"] == "vm1")["id"];
            var vm2 = (int)job["vms"].First(v => (string)v["name"] == "vm2")["id"];

            // Commit before any failover is refused with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Get, $"api/jobs/{id}/commit").StatusCode);
            // "abc" is refused with 406, while a number or an empty CRPRef is accepted below.
            Assert.Equal(HttpStatusCode.NotAcceptable,
                _api.Send(HttpMethod.Post, $"api/jobs/{id}/failover", new[] { new { Id = vm1, CRPRef = "abc" } }).StatusCode);

            // An empty CRPRef is stored as "TRUE" and a number as given. Both are kept even though
            // the licence then refuses the run.
            var answer = _api.Send(HttpMethod.Post, $"api/jobs/{id}/failover?test_network=true", new[] { new { Id = vm1, CRPRef = "42" }, new { Id = vm2, CRPRef = "" } });
            Assert.Equal(Unlicensed, answer.Content.ReadAsStringAsync().Result);
            var vms = _api.Get($"api/jobs/{id}")["vms"].OrderBy(v => (string)v["name"]).Select(v => (string)v["failover_id"]);
            Assert.Equal(new[] { "42", "TRUE" }, vms);

            // Once the job is marked FailedOver, another failover gets 500, and commit and discard
            // reach the licence check.
            _api.Send(HttpMethod.Put, $"api/jobs/status?jobId={id}&status=FailedOver", new object[0]);
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Post, $"api/jobs/{id}/failover", new object[0]).StatusCode);
            Assert.Equal(Unlicensed, _api.Text(HttpMethod.Get, $"api/jobs/{id}/commit"));
            Assert.Equal(Unlicensed, _api.Text(HttpMethod.Get, $"api/jobs/{id}/discard"));
            // After commit and discard, every failover_id is cleared, although both were refused.
            Assert.All(_api.Get($"api/jobs/{id}")["vms"], v => Assert.Null((string)v["failover_id"]));

            // FailoverTestNetwork, Commit and Discard, each failed behind the licence.
            Assert.Equal(new[] { 3, 4, 5 }, Sessions(id).Select(s => (int)s["operation"]).OrderBy(o => o));
            Assert.All(Sessions(id), s => Assert.Equal(8, (int)s["result"]));
        }

        [Fact]
        public void Running_job_process_is_monitored_paused_resumed_and_canceled_and_a_second_run_is_refused()
        {
            var id = (int)_api.CreateJob(_api.CreateProfile(), null, "vm")["id"];
            // A real job process for this id is started, so the daemon has a running job to
            // control.
            var runner = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rdrjob.exe")}\" {id} Test") { UseShellExecute = false });
            try
            {
                // Monitor answers other than OK until the process has registered, so poll.
                Assert.True(ApiFixture.WaitUntil(() => _api.Send(HttpMethod.Get, $"api/jobs/active/{id}/monitor").StatusCode == HttpStatusCode.OK));
                var monitor = _api.Get($"api/jobs/active/{id}/monitor");
                Assert.Equal(id, (int)monitor["JobId"]);
                Assert.Equal("Running", (string)monitor["Status"]);

                Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Get, $"api/jobs/active/{id}/pause").StatusCode);
                Assert.Equal("Paused", (string)_api.Get($"api/jobs/active/{id}/monitor")["Status"]);
                Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Get, $"api/jobs/active/{id}/resume").StatusCode);
                Assert.Equal("Running", (string)_api.Get($"api/jobs/active/{id}/monitor")["Status"]);

                // A second run while one is active gets 409 and is still recorded as a session.
                var second = _api.Send(HttpMethod.Get, $"api/jobs/{id}/test");
                Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
                Assert.Equal("Job is already running", second.Content.ReadAsStringAsync().Result);
                var refused = Sessions(id).Single();
                // 5 is the result stored for this refusal.
                Assert.Equal(5, (int)refused["result"]);
                Assert.Equal(1, (int)refused["operation"]);

                Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Get, $"api/jobs/active/{id}/cancel").StatusCode);
                // Cancel must end the process within 15 s.
                Assert.True(runner.WaitForExit(15000));
                var gone = _api.Send(HttpMethod.Get, $"api/jobs/active/{id}/monitor");
                Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
                Assert.Equal("Job is not running", gone.Content.ReadAsStringAsync().Result);
                // Pause after exit answers with a message, not an error status.
                Assert.Equal("Job process no longer exists", _api.Text(HttpMethod.Get, $"api/jobs/active/{id}/pause"));
            }
            finally
            {
                if (!runner.HasExited) runner.Kill();
            }
        }

        [Fact]
        public void Schedule_trigger_runs_the_job_as_scheduled()
        {
            var id = (int)_api.CreateJob(_api.CreateProfile(), ApiFixture.Weekly(), "vm")["id"];

            // Fires the trigger by its key "job_" + id instead of waiting for the schedule.
            ApiFixture.Trigger("job_" + id);

            // The run happens apart from the trigger call, so wait for its session.
            Assert.True(ApiFixture.WaitUntil(() => Sessions(id).Any()));
            var session = Sessions(id).Single();
            // A scheduled run is stored as operation 6, unlike 1 for a test run.
            Assert.Equal(6, (int)session["operation"]);
            Assert.Equal(8, (int)session["result"]);
        }
    }
}
