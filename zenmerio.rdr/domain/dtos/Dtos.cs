/*
 * Plain data carriers that the API answers with and that runs store as JSON. Property names go
 * straight into JSON as written, which is why snake_case and PascalCase both appear; the tests
 * read "Successful" and "JobId", for example. Only JobDetailDto and SummaryDTO hold any logic: a
 * null-proof step list and a computed total.
 */
using System;
using System.Collections.Generic;
using zenmerio.rdr.domain.models;

namespace zenmerio.rdr.domain.dtos
{
    public class AppTestGroupDto
    {
        public string name { get; set; }
        public List<AppTestDto> app_tests { get; set; }
    }

    public class AppTestDto
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string guest_os_type { get; set; }
    }

    public class VMDto
    {
        public int Id { get; set; }
        public bool IsFailover { get; set; }
    }

    public class VMCrpDto
    {
        public int Id { get; set; }
        public string CRPRef { get; set; }
    }

    public class JobScheduledDto
    {
        public bool Enabled { get; set; }
        public int JobId { get; set; }
        public string JobName { get; set; }
        public string NextRunTime { get; set; }
        public string Summary { get; set; }
    }

    public class JobMonitorDto
    {
        public int JobId { get; set; }
        public string Operation { get; set; }
        public string Status { get; set; }
        public int Progress { get; set; }
    }

    /// <summary>
    /// Successful, Warning and Failed are the three counts the session statistics endpoints return.
    /// </summary>
    public class SessionStatsDto
    {
        public int Successful { get; set; }
        public int Warning { get; set; }
        public int Failed { get; set; }
    }

    /// <summary>
    /// The per-job form of the statistics, which adds the job's id and name to the three counts.
    /// </summary>
    public class JobsStatsDto : SessionStatsDto
    {
        public int JobId { get; set; }
        public string Name { get; set; }
    }

    public class JobProcessDto
    {
        public string Pid { get; set; }
        public int JobId { get; set; }
        public string Operation { get; set; }
        public string Status { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One step of a run as the job runner records it in job_session.detail; steps nest.
    /// </summary>
    public class JobDetailDto
    {
        public string Name { get; set; }
        public JobResult Result { get; set; }
        public int Progress { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Starts empty, so a new step always has a list to add substeps to.
        /// </summary>
        private List<JobDetailDto> _subSteps = new List<JobDetailDto>();

        public List<JobDetailDto> SubSteps
        {
            get { return _subSteps; }
            // A null assigned here, such as "SubSteps": null in stored JSON, becomes an empty
            // list, so code walking the step tree never meets null.
            set { _subSteps = value ?? new List<JobDetailDto>(); }
        }
    }

    public class JobVmComplianceDto
    {
        public int job_id { get; set; }
        public string job_name { get; set; }
        public string name { get; set; }
        public JobResult rpo_status { get; set; }
        public string rpo_actual { get; set; }
        public JobResult rto_status { get; set; }
        public string rto_actual { get; set; }
    }

    public class JobComplianceDto
    {
        public int job_id { get; set; }
        public string job_name { get; set; }
        public JobResult rpo_status { get; set; }
        public JobResult rto_status { get; set; }
    }

    public class SummaryDTO
    {
        public int Success { get; set; }
        public int Warning { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Computed from the three counts and has no setter. For example, 3 successes, 1 warning
        /// and 2 failures give a Total of 6.
        /// </summary>
        public int Total => Success + Warning + Failed;
    }
}
