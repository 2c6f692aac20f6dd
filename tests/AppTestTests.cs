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
            var groups = _api.Get("api/apptests/");
            Assert.Equal(new[] { "Network", "Windows services" }, groups.Select(g => (string)g["name"]));
        }
    }
}
