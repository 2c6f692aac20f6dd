/*
 * Serves read-only views over HTTP GET of the app test groups held in AppTestsData.groups: the
 * full list sorted by group name, a list filtered by guest OS, and a lookup of single tests by id
 * across all groups. None of the actions change the shared groups, because the OS filter works on
 * its own copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using rdrd.DAL;
using zenmerio.rdr.domain.dtos;
using Newtonsoft.Json;

namespace rdrd.Controllers
{
    public class AppTestController : ApiController
    {
        [HttpGet]
        [Route("api/apptests/")]
        public IEnumerable<AppTestGroupDto> Get()
        {
            return AppTestsData.groups.OrderBy(x => x.name);
        }

        [HttpGet]
        [Route("api/apptests/os/{guestOs}")]
        public IEnumerable<AppTestGroupDto> Get([FromUri] string guestOs)
        {
            // The JSON round trip builds a separate copy, so reassigning app_tests below leaves
            // AppTestsData.groups untouched for later requests.
            var groups = JsonConvert.DeserializeObject<List<AppTestGroupDto>>(JsonConvert.SerializeObject(AppTestsData.groups.OrderBy(x => x.name)));
            foreach (var group in groups)
            {
                // The match ignores case and also keeps tests marked "all"; for guestOs "Windows",
                // tests typed "windows" or "ALL" both stay.
                var tests = group.app_tests.Where(y => y.guest_os_type.ToLower() == guestOs.ToLower() || y.guest_os_type.ToLower() == "all").ToList();
                group.app_tests = tests;
            }

            // filter out the groups that dont have any tests 
            groups = groups.Where(x => x.app_tests.Count > 0).ToList();

            return groups;
        }

        [HttpGet]
        [Route("api/apptests/{id}")]
        public HttpResponseMessage Get(Guid id)
        {
            // Every test whose id matches is returned, so a repeated id would put more than one
            // test in the OK body.
            var response = AppTestsData.groups.SelectMany(t => t.app_tests).Where(x => x.id == id);

            if(response.Count() == 0)
            {
                return Request.CreateResponse(HttpStatusCode.NotFound, $"Cant find test ({id}), it doesnt exist.");
            }
            return Request.CreateResponse(HttpStatusCode.OK, response);
        }
    }
}
