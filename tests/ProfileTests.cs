using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace tests
{
    [Collection("api")]
    public class ProfileTests
    {
        private readonly ApiFixture _api;

        public ProfileTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void Profiles_are_created_read_updated_and_deleted_only_when_unused()
        {
            // The id is then found by name in the list.
            var created = _api.Send(HttpMethod.Post, "api/profile", ApiFixture.Profile("gold"));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = (int)_api.Json(HttpMethod.Get, "api/profile").First(p => (string)p["name"] == "gold")["id"];
            Assert.Equal(1, (int)_api.Get($"api/profile/{id}")["server_type"]);

            var update = ApiFixture.Profile("gold", rpo: 90);
            update["id"] = id;
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Put, "api/profile", update).StatusCode);
            Assert.Equal(90, (int)_api.Get($"api/profile/{id}")["rpo"]);

            var job = _api.CreateJob(id, null, "vm1");
            // A profile used by a job cannot be deleted. The refusal is a 500 whose text says "in
            // use".
            var refused = _api.Send(HttpMethod.Delete, $"api/profile/{id}");
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("in use", refused.Content.ReadAsStringAsync().Result);

            _api.Send(HttpMethod.Delete, $"api/jobs/{job["id"]}");
            // Once the job is gone, the same delete succeeds.
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Delete, $"api/profile/{id}").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _api.Send(HttpMethod.Get, $"api/profile/{id}").StatusCode);
        }

        [Fact]
        public void Profile_checks_name_server_type_and_required_fields()
        {
            _api.Send(HttpMethod.Post, "api/profile", ApiFixture.Profile("silver"));
            // Names must be unique, so a second POST with the same name gets 400.
            var duplicate = _api.Send(HttpMethod.Post, "api/profile", ApiFixture.Profile("silver"));
            Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
            Assert.Contains("must be unique", duplicate.Content.ReadAsStringAsync().Result);

            var noServerType = _api.Send(HttpMethod.Post, "api/profile", ApiFixture.Profile("bronze", serverType: null));
            // A missing server_type is reported by name. "7" is refused with 406, and a
            // non-numeric value gets 400.
            Assert.Contains("server_type is required", noServerType.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotAcceptable, _api.Send(HttpMethod.Post, "api/profile", ApiFixture.Profile("bronze", serverType: "7")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _api.Send(HttpMethod.Post, "api/profile", "{\"name\":\"bronze\",\"server_type\":\"hyperv\"}").StatusCode);
        }
    }
}
