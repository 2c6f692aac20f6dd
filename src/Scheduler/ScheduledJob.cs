/*
 * Quartz job that runs one scheduled job through JobManager, using the id that JobScheduler stored
 * in the job's data map.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quartz;
using rdrd.JobManagers;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;

namespace rdrd.Scheduler
{
    public class ScheduledJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            JobDataMap dataMap = context.JobDetail.JobDataMap;
            KeyValuePair<string, object> jobIdEntry = dataMap.FirstOrDefault(x => x.Key == "jobid");

            int jobId;
            // If the stored value does not parse, jobId stays 0 and RunJob is still called with
            // it.
            int.TryParse(jobIdEntry.Value.ToString(), out jobId);

            Logger.Information("Run Scheduled Job: " + dataMap["jobid"]);
            JobManager.RunJob(jobId, JobOperationType.Scheduled);
            return Task.CompletedTask;
        }
    }
}
