using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    [Collection("api")]
    public class ComplianceTests
    {
        /// <summary>
        /// Codes as they appear in rpo_status and rto_status.
        /// </summary>
        private const int Success = 0, Warning = 1, Error = 2;
        private readonly ApiFixture _api;

        public ComplianceTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Creates an enabled job whose VMs have the given recovery point age (minutes) and recovery
        /// time (seconds); null leaves the value unknown.
        /// </summary>
        private int Job(int profileId, params (string name, int? rpAgeMinutes, int? rtSeconds)[] vms)
        {
            var job = _api.CreateJob(profileId, null, vms.Select(v => v.name).ToArray());
            var values = job["vms"].Select(v =>
            {
                // First throws if the job answers with a VM name that was not asked for.
                var vm = vms.First(x => x.name == (string)v["name"]);
                // The age turns into a time before now: 10 gives last_rp = now - 10 min. rtSeconds
                // is sent unchanged, and null stays null.
                return new { id = (int)v["id"], name = vm.name, last_rp = vm.rpAgeMinutes == null ? (DateTime?)null : DateTime.Now.AddMinutes(-vm.rpAgeMinutes.Value), last_rt = vm.rtSeconds };
            });
            // The VM ids come from the created job, so the update applies to its existing VMs.
            _api.Send(HttpMethod.Put, "api/jobs/updatecompliance", new { id = (int)job["id"], name = "x", vms = values });
            return (int)job["id"];
        }

        [Fact]
        public void Compliance_is_given_per_vm_per_job_and_as_a_summary()
        {
            // The summary counts every job in the database, so it must start empty for the counts
            // below to be exact.
            ApiFixture.ClearDatabase();
            var profileId = _api.CreateProfile(rpo: 60, rto: 30);
            var ok = Job(profileId, ("a1", 10, 600), ("a2", 20, 60));
            // b1 is 120 min old against an rpo of 60, so it is an error. b2 has no recovery point,
            // so it is a warning. Both recovery times are within 30 min.
            var late = Job(profileId, ("b1", 120, 600), ("b2", null, 60));

            var rows = _api.Get($"api/jobs/compliance/{ok}");
            Assert.Equal(2, rows.Count());
            Assert.All(rows, r => Assert.Equal(Success, (int)r["rpo_status"]));
            // 600 s shows as days, hours and minutes: "0d 0h 10m".
            Assert.Equal("0d 0h 10m", (string)rows.First(r => (string)r["name"] == "a1")["rto_actual"]);

            var jobs = _api.Get("api/jobs/compliance");
            Assert.Equal(new[] { Success, Success }, jobs.Where(j => (int)j["job_id"] == ok).Select(j => new[] { (int)j["rpo_status"], (int)j["rto_status"] }).Single());
            // A job takes its worst VM status. Here b1's error outweighs b2's warning.
            Assert.Equal(new[] { Error, Success }, jobs.Where(j => (int)j["job_id"] == late).Select(j => new[] { (int)j["rpo_status"], (int)j["rto_status"] }).Single());

            var summary = _api.Get("api/jobs/compliance/summary");
            Assert.Equal(1, (int)summary["compliance_ok"]);
            Assert.Equal(1, (int)summary["compliance_failed"]);
            // Only the late job fails, and only on RPO.
            Assert.Equal(1, (int)summary["rpo_failed"]);
            Assert.Equal(0, (int)summary["rto_failed"]);
        }

        [Fact]
        public void Vm_status_is_success_within_the_limit_error_over_it_warning_when_unknown()
        {
            var profileId = _api.CreateProfile(rpo: 60, rto: 30);
            // 59 min against rpo 60 passes and 61 fails. 1800 s equals the 30 min rto and passes,
            // while 1801 fails.
            var id = Job(profileId, ("within", 59, 1800), ("over", 61, 1801), ("unknown", null, null));

            var rows = _api.Get($"api/jobs/compliance/{id}").ToDictionary(r => (string)r["name"]);
            Assert.Equal(new[] { Success, Success }, new[] { (int)rows["within"]["rpo_status"], (int)rows["within"]["rto_status"] });
            Assert.Equal(new[] { Error, Error }, new[] { (int)rows["over"]["rpo_status"], (int)rows["over"]["rto_status"] });
            Assert.Equal(new[] { Warning, Warning }, new[] { (int)rows["unknown"]["rpo_status"], (int)rows["unknown"]["rto_status"] });
            // An unknown recovery point leaves rpo_actual null, not zero.
            Assert.Null((string)rows["unknown"]["rpo_actual"]);

            // A profile with compliance off hides its jobs from both compliance views, even with
            // values far over any limit.
            var disabled = Job(_api.CreateProfile(compliance: false), ("off", 600, 6000));
            Assert.Equal(HttpStatusCode.NotFound, _api.Send(HttpMethod.Get, $"api/jobs/compliance/{disabled}").StatusCode);
            Assert.DoesNotContain(_api.Get("api/jobs/compliance"), j => (int)j["job_id"] == disabled);
        }

        [Fact]
        public void Report_mail_names_every_enabled_job_and_vm_and_counts_job_readiness()
        {
            ApiFixture.ClearDatabase();
            var profileId = _api.CreateProfile(rpo: 60, rto: 30);
            // A job is ready only when all its VMs comply; warnings without errors make it a
            // warning; an error in any VM, and a profile without compliance, make it failed.
            Job(profileId, ("ready", 10, 60));
            Job(profileId, ("warn", null, 60));
            Job(profileId, ("failed-ok", 10, 60), ("failed-late", 600, 6000));
            Job(_api.CreateProfile(compliance: false), ("skipped", 10, 60));
            // Cleared after setup so that only the report mail is waited on.
            _api.Mail.Clear();

            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Get, "api/jobs/compliance/send_mail/").StatusCode);

            var mail = _api.Mail.Wait().Single();
            Assert.Contains("To: ops@example.com", mail);
            foreach (var vm in new[] { "ready", "warn", "failed-ok", "failed-late", "skipped" })
                Assert.Contains($"<td>{vm}</td>", mail);
            // The VM of the compliance-off job is still listed, marked skip.
            Assert.Contains(">skip<", mail);
            // Percentages are over the 4 enabled jobs: 1/4 = 25%, and 2/4 = 50% counts the
            // compliance-off job as failed.
            Assert.Contains("Success: 1 (25%)", mail);
            Assert.Contains("Warning: 1 (25%)", mail);
            Assert.Contains("Failed: 2 (50%)", mail);
            Assert.Contains("Total: 4", mail);
        }

        [Fact]
        public void Report_mail_goes_to_the_given_address_for_the_named_jobs_and_the_nightly_task_is_refused_by_the_licence()
        {
            var profileId = _api.CreateProfile();
            var named = _api.CreateJob(profileId, null, "named-vm");
            _api.CreateJob(profileId, null, "other-vm");
            _api.Mail.Clear();

            // The address and job name in the path limit the mail to that recipient and that job.
            _api.Send(HttpMethod.Get, $"api/jobs/compliance/send_mail/boss@example.com/{named["name"]}");
            var mail = _api.Mail.Wait().Single();
            Assert.Contains("To: boss@example.com", mail);
            Assert.Contains("named-vm", mail);
            Assert.DoesNotContain("other-vm", mail);

            _api.Mail.Clear();
            ApiFixture.Trigger("ReportRdr");
            // An empty list after waiting 3000 ms is taken to mean no mail was sent.
            Assert.Empty(_api.Mail.Wait(3000));
        }
    }
}
