using rdrd.DAL;
using System;
using System.Linq;
using zenmerio.rdr.domain.models;

namespace rdrd.Controllers
{
    /// <summary>
    /// Helper class for managing job IDs.
    /// </summary>
    static class ManageJobsID
    {
        /// <summary>
        /// Handles the case in which multiple POST requests to /jobs are received at the same time, which could create
        /// a race condition if two different operations create jobs and save to the database at the same time.
        /// </summary>
        private static readonly Object _object = new Object();

        /// <summary>
        /// Create a job, being careful about race conditions.
        /// </summary>
        /// <param name="job">job object</param>
        /// <param name="context">EF context</param>
        /// <returns>a job object with an ID</returns>
        public static job CreateJob(job job, RdrContext context)
        {
            // The lock is static, so it covers every context, but only callers in this process.
            // Reading the IDs and saving both happen inside it, so no other call here can take the
            // same number in between.
            lock (_object)
            {
                // get job IDs
                var jobids = context.jobs.Select(x => x.id).ToArray();

                // create new job ID
                if (jobids.Any())
                {
                    // get all contiguous job ids
                    var range = Enumerable.Range(1, jobids.Max()).ToArray();

                    // find first gap
                    var gap = range.Except(jobids).ToArray();

                    // new job ID number
                    if (jobids.Length != 0 && gap.Length == 0)
                    {
                        // No gap below the highest ID, so the next one is used: IDs {1,2,3} give
                        // 4.
                        job.id = jobids.Max() + 1;
                    }
                    else if (gap.Length != 0)
                    {
                        // The lowest free number is reused: IDs {1,2,4} give a range of 1..4, a
                        // gap of {3}, and so 3.
                        job.id = gap.Min();
                    }
                    else
                    {
                        job.id = 1;
                    }
                }
                else
                {
                    // With no jobs stored, numbering starts at 1.
                    job.id = 1;
                }

                // save job
                context.jobs.Add(job);
                // This is kept inside the lock so the chosen ID is stored before another caller
                // reads the IDs.
                context.SaveChanges();

                // return job
                return job;
            }
        }
    }
}
