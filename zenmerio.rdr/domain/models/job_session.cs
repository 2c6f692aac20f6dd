using System;

namespace zenmerio.rdr.domain.models
{
    /// <summary>
    /// One recorded run of a job. detail holds the run's JobDetailDto (or JobStep) as JSON, and
    /// debug_trace the path of its trace file.
    /// </summary>
    public class job_session
    {
        public int id { get; set; }
        public string debug_trace { get; set; }
        public string detail { get; set; }
        public DateTime? end_time { get; set; }
        public int job_id { get; set; }
        public JobOperationType operation { get; set; }
        public JobResult result { get; set; }
        public ServerType server_type { get; set; }
        public DateTime start_time { get; set; }
    }
}
