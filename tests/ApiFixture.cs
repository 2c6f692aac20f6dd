using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using System.Threading;
using rdrd.DAL;
using rdrd.Scheduler;
using Xunit;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using System.Collections.Generic;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// The daemon started in this process by its own Main (migration, app tests, the API on
    /// :8085, the scheduler with its tasks and job triggers), against the tests' database.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        public const string Url = "http://localhost:8085/";
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Url) };
        public readonly SmtpSink Mail = new SmtpSink();
        private readonly Thread _daemon;

        /// <summary>The scheduler's triggers right after the start (trigger name → next run).</summary>
        public readonly Dictionary<string, string> StartTriggers;

        public ApiFixture()
        {
            SeedScheduledJobs();
            // ExecuteAssembly also makes rdrd.exe the entry assembly, beside which debug traces are read.
            _daemon = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rdrd.exe"))) { IsBackground = true };
            _daemon.Start();
            // Main serves the API before it starts the scheduler and adds the job triggers.
            WaitUntil(() => { try { return JobScheduler.GetNextRunTime().Count > 2; } catch (Exception) { return false; } }, 60000);
            StartTriggers = JobScheduler.GetNextRunTime();
            ClearDatabase();
        }

        /// <summary>Jobs 1 (enabled) and 2 (disabled), each with a schedule, for the start to find.</summary>
        private static void SeedScheduledJobs()
        {
            using (var context = new RdrContext())
            {
                context.Database.Migrate();
                RemoveRows(context);
                var profile = Profile("seeded").ToObject<profile>();
                var days = DateTime.Today.AddDays(1).DayOfWeek.ToString();
                context.jobs.Add(new job { id = 1, name = "enabled", profile = profile, is_enabled = true, schedule = new schedule { days_of_week = days } });
                context.jobs.Add(new job { id = 2, name = "disabled", profile = profile, schedule = new schedule { days_of_week = days } });
                context.SaveChanges();
            }
        }

        /// <summary>Runs one of the scheduler's Quartz jobs now, as its trigger would.</summary>
        public static void Trigger(string quartzJob)
        {
            new StdSchedulerFactory().GetScheduler().Result.TriggerJob(new JobKey(quartzJob)).Wait();
        }

        /// <summary>Polls until the condition holds or the time is up; answers the last result.</summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds = 15000)
        {
            return SpinWait.SpinUntil(() => { if (condition()) return true; Thread.Sleep(200); return false; }, milliseconds);
        }

        public static void ClearDatabase()
        {
            using (var context = new RdrContext())
            {
                context.jobs.Select(j => j.id).ToList().ForEach(JobScheduler.RemoveSchedule);
                RemoveRows(context);
            }
        }

        private static void RemoveRows(RdrContext context)
        {
            context.job_sessions.RemoveRange(context.job_sessions);
            context.jobs.RemoveRange(context.jobs);
            context.profiles.RemoveRange(context.profiles);
            context.SaveChanges();
        }

        /// <summary>A weekly schedule on tomorrow's day, so that it never fires during the tests.</summary>
        public static object Weekly(string days = null, string time = "22:30")
        {
            return new { days_of_week = days ?? DateTime.Today.AddDays(1).DayOfWeek.ToString(), start_time = "2020-01-01T" + time + ":00", end_time = "2020-01-01T23:00:00" };
        }

        public HttpResponseMessage Send(HttpMethod method, string uri, object body = null)
        {
            var request = new HttpRequestMessage(method, uri);
            if (body != null)
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Client.SendAsync(request).Result;
        }

        public string Text(HttpMethod method, string uri, object body = null)
        {
            return Send(method, uri, body).Content.ReadAsStringAsync().Result;
        }

        public JToken Json(HttpMethod method, string uri, object body = null)
        {
            return JToken.Parse(Text(method, uri, body));
        }

        public JToken Get(string uri) => Json(HttpMethod.Get, uri);

        private static int _names;

        /// <summary>Creates a profile through the API and answers its id.</summary>
        public int CreateProfile(bool compliance = true, int rpo = 60, int rto = 30)
        {
            var created = Json(HttpMethod.Post, "api/profile", Profile("profile" + ++_names, compliance, rpo, rto));
            return (int)created["id"];
        }

        /// <summary>A profile's JSON; without server_type when serverType is null.</summary>
        public static JObject Profile(string name, bool compliance = true, int rpo = 60, int rto = 30, string serverType = "vmware")
        {
            var profile = JObject.FromObject(new
            {
                name, server_type = serverType, appliance_network = "an", datastore_name = "ds", datastore_ref = "dsr",
                host_name = "h", host_ref = "hr", recovery_network_name = "rn", recovery_network_ref = "rnr", server_id = "s",
                test_network_name = "tn", test_network_ref = "tnr", is_compliance_enabled = compliance, rpo, rto
            });
            if (serverType == null)
                profile.Remove("server_type");
            return profile;
        }

        /// <summary>Creates a job with the given VMs (names) through the API and answers it.</summary>
        public JToken CreateJob(int profileId, object schedule = null, params string[] vms)
        {
            var job = new
            {
                name = "job" + ++_names, profile_id = profileId, is_enabled = true, schedule,
                vms = vms.Select(v => new { name = v }).ToArray()
            };
            return Json(HttpMethod.Post, "api/jobs", job);
        }

        public void Dispose()
        {
            Mail.Dispose();
            Client.GetAsync("api/jobs/exit").Wait();
            _daemon.Join(30000);
            JobScheduler.StopScheduler();
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
