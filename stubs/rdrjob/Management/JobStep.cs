// Stand-in for the job runner's JobStep (the real runner drives hypervisors and
// is not rebuilt). This is a stand-in: only the members the daemon uses.
using System;
using zenmerio.rdr.domain.models;

namespace rdrjob.Management
{
    public class JobStep
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public JobResult Result { get; set; }
        public string Description { get; set; }
    }
}
