/*
 * The job entity with its settings, its profile, its schedule and its VMs. GetJobVmCompliance
 * checks each VM's last recovery point age against the profile's RPO and its last recovery time
 * against the RTO, then writes Success, Error, Warning (no data yet) or Disabled. GetJobCompliance
 * folds those rows into one job status with Worst. Both need profile and vms loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using zenmerio.rdr.domain.dtos;

namespace zenmerio.rdr.domain.models
{
    public class job
    {
        /// <summary>
        /// Chosen by the daemon (lowest free number), never by the database.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int id { get; set; }
        public bool is_enabled { get; set; }
        [Required]
        public string name { get; set; }
        public string post_script_args { get; set; }
        public string post_script_cmd { get; set; }
        public int poweron_timeout { get; set; }
        public int profile_id { get; set; }
        public JobStatus status { get; set; }
        public string suffix_name { get; set; }
        public int version { get; set; }

        [ForeignKey("profile_id")]
        public profile profile { get; set; }
        public schedule schedule { get; set; }
        public List<vm> vms { get; set; } = new List<vm>();

        /// <summary>
        /// Not stored; filled in for API answers.
        /// </summary>
        [NotMapped]
        public string next_run_time { get; set; }
        [NotMapped]
        public string last_run_time { get; set; }

        /// <summary>
        /// One row per VM: its recovery point age against the profile's RPO and its last recovery
        /// time against the profile's RTO (both in minutes). Needs profile and vms loaded.
        /// </summary>
        public List<JobVmComplianceDto> GetJobVmCompliance()
        {
            // Read once so that every VM's recovery point age is measured from the same instant.
            var now = DateTime.Now;
            return vms.Select(v =>
            {
                var row = new JobVmComplianceDto { job_id = id, job_name = name, name = v.name };
                // With compliance turned off in the profile, both statuses are Disabled and no
                // actual values are filled in.
                if (!profile.is_compliance_enabled)
                {
                    row.rpo_status = JobResult.Disabled;
                    row.rto_status = JobResult.Disabled;
                    return row;
                }

                // Stays Warning when the VM has no recovery point yet.
                row.rpo_status = JobResult.Warning;
                if (v.last_rp != null)
                {
                    var age = now - v.last_rp.Value;
                    row.rpo_actual = ToText(age);
                    // For example, a recovery point 90 minutes old against an rpo of 60 gives
                    // Error and "0d 1h 30m". Exactly 60 minutes still counts as Success.
                    row.rpo_status = age.TotalMinutes <= profile.rpo ? JobResult.Success : JobResult.Error;
                }

                row.rto_status = JobResult.Warning;
                if (v.last_rt != null)
                {
                    // last_rt is in seconds. For example, 1500 seconds is 25 minutes, which meets
                    // an rto of 30 and shows as "0d 0h 25m".
                    var recoveryTime = TimeSpan.FromSeconds(v.last_rt.Value);
                    row.rto_actual = ToText(recoveryTime);
                    row.rto_status = recoveryTime.TotalMinutes <= profile.rto ? JobResult.Success : JobResult.Error;
                }
                return row;
            }).ToList();
        }

        /// <summary>
        /// The job's RPO and RTO status, each the worst over its VMs.
        /// </summary>
        public JobComplianceDto GetJobCompliance()
        {
            var rows = GetJobVmCompliance();
            return new JobComplianceDto
            {
                job_id = id,
                job_name = name,
                rpo_status = Worst(rows.Select(r => r.rpo_status)),
                rto_status = Worst(rows.Select(r => r.rto_status))
            };
        }

        /// <summary>
        /// Ranks Error above Warning above Disabled above Success. A job with no VMs therefore gets
        /// Success.
        /// </summary>
        private static JobResult Worst(IEnumerable<JobResult> results)
        {
            var list = results.ToList();
            return list.Contains(JobResult.Error) ? JobResult.Error :
                list.Contains(JobResult.Warning) ? JobResult.Warning :
                list.Contains(JobResult.Disabled) ? JobResult.Disabled : JobResult.Success;
        }

        private static string ToText(TimeSpan timeSpan)
        {
            // Seconds are dropped, and Days is not capped, so 50 hours shows as "2d 2h 0m".
            return $"{timeSpan.Days}d {timeSpan.Hours}h {timeSpan.Minutes}m";
        }
    }

    public class job_ueb : job
    {
    }
}
