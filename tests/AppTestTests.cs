using System;
using System.Linq;
using Xunit;

namespace tests
{
    [Collection("api")]
    public class AppTestTests
    {
        private readonly ApiFixture _api;

        public AppTestTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void Lists_all_groups_by_name()
        {
            // The list holds exactly these two groups in this order, so adding or renaming an app
            // test group breaks this test.
            var groups = _api.Get("api/apptests/");
            Assert.Equal(new[] { "Network", "Windows services" }, groups.Select(g => (string)g["name"]));
        }

        [Fact]
        public void Guest_os_filter_ignores_case_keeps_tests_for_all_and_drops_empty_groups()
        {
            var linux = _api.Get("api/apptests/os/LINUX");
            Assert.Equal("Network", (string)linux.Single()["name"]);
            // The OS value matches regardless of case, so "LINUX" finds "linux". Tests marked
            // "all" stay in every filtered list.
            Assert.Equal(new[] { "all", "linux" }, linux[0]["app_tests"].Select(t => (string)t["guest_os_type"]));

            var windows = _api.Get("api/apptests/os/windows");
            // Network keeps only its "all" test here. Windows services keeps two.
            Assert.Equal(new[] { 1, 2 }, windows.Select(g => g["app_tests"].Count()));

            Assert.Equal(4, _api.Get("api/apptests/").Sum(g => g["app_tests"].Count()));
        }

        [Fact]
        public void Test_is_found_by_id_across_groups()
        {
            // The second test of the last group, so the id lookup has to reach past the first
            // group.
            var id = (string)_api.Get("api/apptests/os/windows").Last()["app_tests"][1]["id"];
            Assert.Equal("IIS site answers", (string)_api.Get($"api/apptests/{id}").Single()["name"]);
            Assert.Equal(404, (int)_api.Send(System.Net.Http.HttpMethod.Get, $"api/apptests/{Guid.NewGuid()}").StatusCode);
        }
    }
}
