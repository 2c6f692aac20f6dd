using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using rdrd;
using rdrd.DAL;
using rdrd.Scheduler;
using Xunit;
using zenmerio.rdr.common;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// The daemon's API started in this process as Program starts it (migration, app tests, the
    /// OWIN host with Startup, the scheduler and its two tasks), on its own port and database.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        public const string Url = "http://localhost:18085/";
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(Url) };
        private readonly IDisposable _host;

        public ApiFixture()
        {
            Logger.Init(Path.Combine(Path.GetTempPath(), "rdrd-tests", "rdrd-{Date}.log"), false);
            using (var context = new RdrContext())
            {
                context.Database.Migrate();
            }
            ClearDatabase();
            AppTestsData.LoadfromFile();
            _host = WebApp.Start<Startup>(Url);
            JobScheduler.StartScheduler();
            JobScheduler.AddMaintenanceTask();
            JobScheduler.AddComplianceReport();
        }

        public static void ClearDatabase()
        {
            using (var context = new RdrContext())
            {
                context.job_sessions.RemoveRange(context.job_sessions);
                context.jobs.RemoveRange(context.jobs);
                context.profiles.RemoveRange(context.profiles);
                context.SaveChanges();
            }
        }

        public HttpResponseMessage Send(HttpMethod method, string uri, object body = null)
        {
            var request = new HttpRequestMessage(method, uri);
            if (body != null)
                request.Content = new StringContent(body is string s ? s : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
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

        public static object Profile(string name, bool compliance = true, int rpo = 60, int rto = 30, string serverType = "vmware")
        {
            return new
            {
                name, server_type = serverType, appliance_network = "an", datastore_name = "ds", datastore_ref = "dsr",
                host_name = "h", host_ref = "hr", recovery_network_name = "rn", recovery_network_ref = "rnr", server_id = "s",
                test_network_name = "tn", test_network_ref = "tnr", is_compliance_enabled = compliance, rpo, rto
            };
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
            _host.Dispose();
            JobScheduler.StopScheduler();
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
