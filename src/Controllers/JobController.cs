/*
 * Exposes job management over HTTP. It lists, reads, creates, replaces and deletes job records
 * through one RdrContext per controller instance, and starts, cancels or monitors runs through
 * JobManager. Reads combine stored rows with the scheduler's GetNextRunTime entries, keyed by job
 * id as invariant-culture text, and with job_sessions for the last run time. Endpoints that change
 * a job's schedule or enabled flag also add or remove its trigger in Scheduler.JobScheduler, so
 * each endpoint keeps the stored flag and the live trigger in step. Failover, commit and discard
 * check the job status first, and actions that start work pass their RunJobResult through
 * CommonMessage to choose the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Transactions;
using System.Web.Http;
using Microsoft.EntityFrameworkCore;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;
using rdrd.DAL;
using rdrd.JobManagers;
using rdrd.Tools;

namespace rdrd.Controllers
{
    public class JobController : ApiController
    {
        /// <summary>
        /// Created per controller instance and disposed with it. Every action loads and saves
        /// through this one context, so entities loaded earlier in an action are still tracked at
        /// its SaveChanges.
        /// </summary>
        private readonly RdrContext _context;

        public JobController()
        {
            _context = new RdrContext();
        }

        [HttpGet]
        [Route("api/jobs")]
        public HttpResponseMessage Get()
        {
            // Loads every job with its vms, schedule and profile. vm_ips and vm_tests are not
            // filled here, unlike the single-job read.
            var jobs =
                _context.jobs.Include(x => x.vms).Include(x => x.schedule).Include(x => x.profile).ToList();

            // Overlays next run times from the scheduler. A job with id 12 matches key "12", and
            // jobs with no matching key keep their stored next_run_time.
            foreach (var run in Scheduler.JobScheduler.GetNextRunTime().ToList())
            {
                var job = jobs.FirstOrDefault(x => x.id.ToString(CultureInfo.InvariantCulture) == run.Key);
                if (job != null)
                    job.next_run_time = run.Value;
            }

            // Runs one job_sessions query per job to fill last_run_time.
            jobs.ForEach(f =>
            {
                SetLastRunTime(f);
            });

            return Request.CreateResponse(HttpStatusCode.OK, jobs);
        }

        [HttpGet]
        [Route("api/jobs/{jobid}")]
        public job Get(int jobid)
        {
            var job =
                _context.jobs.Include(x => x.vms).Include(x => x.schedule).Include(x => x.profile).FirstOrDefault(x => x.id == jobid);

            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // Fills each vm's ips and tests, with test params, through separate queries, so the
            // returned job carries the full vm detail.
            job.vms.ToList().ForEach(f =>
            {
                f.vm_ips = _context.vm_ips.Where(w => w.vm_id == f.id).ToList();
                f.vm_tests = _context.vm_tests.Include(x => x.vm_test_params).Where(w => w.vm_id == f.id).ToList();
            });
            // With no matching key, FirstOrDefault returns a default pair whose Value is null, and
            // the check below then leaves next_run_time as stored.
            var next = Scheduler.JobScheduler.GetNextRunTime().FirstOrDefault(w => w.Key == job.id.ToString(CultureInfo.InvariantCulture));

            if (next.Value != null)
                job.next_run_time = next.Value;

            return job;
        }

        // PUT: api/jobs
        [HttpPut]
        [Route("api/jobs")]
        public HttpResponseMessage Put(job job)
        {
            if (!ModelState.IsValid)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ModelState);
            }

            // Existence and profile are checked before the transaction opens. A job removed
            // between this check and the load below still yields 404 through the exception.
            if (!_context.jobs.Any(f => f.id == job.id))
            {
                return Request.CreateResponse(HttpStatusCode.NotFound, $"Cant update job ({job.name}), it doesnt exist.");
            }

            if (!_context.profiles.Any(x => x.id == job.profile_id))
            {
                return Request.CreateResponse(HttpStatusCode.NotFound, $"Service Profile '{job.profile_id}' does not exists.");
            }

            // Both saves run inside this ambient transaction, which commits only at ts.Complete.
            // If anything throws first, the remove and the add are not committed together.
            using (TransactionScope ts = new TransactionScope())
            {
                var trackedjob =
                    _context.jobs.Include(x => x.vms).Include(x => x.schedule).FirstOrDefault(f => f.id == job.id);

                if (trackedjob == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound);
                }

                // Loads each stored vm's ips and tests so they are tracked with the job when it is
                // removed below.
                trackedjob.vms.ToList().ForEach(f =>
                {
                    f.vm_ips = _context.vm_ips.Where(w => w.vm_id == f.id).ToList();
                    f.vm_tests = _context.vm_tests.Include(x => x.vm_test_params).Where(w => w.vm_id == f.id).ToList();
                });

                // Status stays server-side: whatever the client sent is overwritten with the
                // stored value.
                job.status = trackedjob.status;

                // Runtime fields are copied from each stored vm to the incoming vm with the same
                // id. Incoming vms with unknown ids keep the client's values.
                foreach (var vm in trackedjob.vms)
                {
                    var tvm = job.vms.FirstOrDefault(f => f.id == vm.id);
                    if (tvm != null)
                    {
                        tvm.is_failover = vm.is_failover;
                        tvm.vm_ref = vm.vm_ref;
                        tvm.last_rp = vm.last_rp;
                        tvm.last_rt = vm.last_rt;
                        tvm.vm_state = vm.vm_state;
                    }
                }

                // The job is replaced, not updated. Removing and saving first detaches the stored
                // entities, so adding the incoming job with the same ids does not clash with
                // tracked entries.
                _context.jobs.Remove(trackedjob);
                _context.SaveChanges();
                _context.jobs.Add(job);
                _context.SaveChanges();
                // The trigger changes only after both saves, so a failed save leaves it as stored.
                if (trackedjob.schedule != null)
                    Scheduler.JobScheduler.RemoveSchedule(job.id);
                // A trigger is registered only when the new job has a schedule and is enabled. A
                // disabled job is left with no trigger.
                if (job.schedule != null)
                    if (job.is_enabled)
                        Scheduler.JobScheduler.AddJobSchedule(job.id, job.schedule);
                ts.Complete();
            }

            return Request.CreateResponse(HttpStatusCode.OK, job);
        }


        // POST: api/jobs
        [HttpPost]
        [Route("api/jobs")]
        public HttpResponseMessage Post(job job)
        {
            if (!ModelState.IsValid)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ModelState);
            }

            // The name must not match any stored job. A duplicate is refused before anything is
            // saved.
            if (_context.jobs.Any(f => f.name == job.name))
            {
                return Request.CreateResponse(HttpStatusCode.InternalServerError, $"Name must be unique, '{job.name}' already exists.");
            }


            if (!_context.profiles.Any(x => x.id == job.profile_id))
            {
                return Request.CreateResponse(HttpStatusCode.InternalServerError, $"Service Profile '{job.profile_id}' does not exists.");
            }

            // CreateJob gets the job and this context. The scheduler call below reads job.id after
            // it returns.
            ManageJobsID.CreateJob(job, _context);

            // A disabled job, or one without a schedule, is stored without a trigger until Enable
            // is called.
            if (job.schedule != null && job.is_enabled)
                Scheduler.JobScheduler.AddJobSchedule(job.id, job.schedule);
            return Request.CreateResponse(HttpStatusCode.Created, job);
        }

        // PUT: api/jobs/status
        [HttpPut]
        [Route("api/jobs/status")]
        public HttpResponseMessage ChangeStatus([FromUri] int jobId, [FromUri] JobStatus status,
            [FromBody]List<VMDto> vms)
        {
            var job = _context.jobs.Include(x => x.vms).FirstOrDefault(x => x.id.Equals(jobId));

            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // Only is_failover is copied, matched by Id. A null list, or vms missing from it,
            // leave those vm rows unchanged.
            if (vms != null)
                foreach (var localvm in job.vms)
                {
                    var vm = vms.FirstOrDefault(f => f.Id == localvm.id);
                    if (vm != null)
                    {
                        localvm.is_failover = vm.IsFailover;
                        _context.Entry(localvm).State = EntityState.Modified;
                    }
                }

            job.status = status;
            // Update marks the loaded job graph as modified, so the status and any changed vms are
            // written by the one SaveChanges below.
            _context.Entry(job).Context.Update(job);
            _context.SaveChanges();
            return Request.CreateResponse(HttpStatusCode.OK, "Job updated");
        }

        /// <summary>
        ///     Update last_rp and last_rt in vms
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/jobs/updatecompliance")]
        public HttpResponseMessage UpdateCompliance([FromBody] job job)
        {
            if (!ModelState.IsValid)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ModelState);
            }

            var trackedjob = _context.jobs.Include(x => x.vms).FirstOrDefault(x => x.id.Equals(job.id));

            if (trackedjob == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // Only last_rp and last_rt are taken from the body, for vms matched by id. Every other
            // field sent is ignored.
            if (job.vms != null)
                foreach (var localvm in trackedjob.vms)
                {
                    var vm = job.vms.FirstOrDefault(f => f.id == localvm.id);
                    if (vm != null)
                    {
                        localvm.last_rp = vm.last_rp;
                        localvm.last_rt = vm.last_rt;
                        _context.Entry(localvm).State = EntityState.Modified;
                    }
                }

            _context.Entry(trackedjob).Context.Update(trackedjob);
            // A failed save is logged and answered with 500 and the full exception message instead
            // of propagating.
            try
            {
                _context.SaveChanges();
            }
            catch (Exception ex)
            {
                Logger.ErrorEx(ex);
                return Request.CreateResponse(HttpStatusCode.InternalServerError, ex.GetFullMessage());
            }
            return Request.CreateResponse(HttpStatusCode.OK, "Job updated");
        }

        // GET ACTIVE SCHEDULEDTASKS: api/jobs/scheduledtasks
        [HttpGet]
        [Route("api/jobs/scheduledtasks")]
        public IEnumerable<JobScheduledDto> GetScheduledTasks()
        {
            var jobScheduledList = new List<JobScheduledDto>();
            // Each stored schedule row becomes one DTO carrying its job's enabled flag, id, name
            // and Summary text.
            var activeScheduled = _context.schedules.Include(x => x.job).ToList();
            var schedules = Scheduler.JobScheduler.GetNextRunTime().ToList();
            activeScheduled.ForEach(f =>
            {
                // When no scheduler key matches, fi is the default pair and NextRunTime is null.
                var fi = schedules.FirstOrDefault(x => f.id.ToString(CultureInfo.InvariantCulture) == x.Key);
                jobScheduledList.Add(new JobScheduledDto
                {
                    Enabled = f.job.is_enabled,
                    JobId = f.job.id,
                    JobName = f.job.name,
                    NextRunTime = fi.Value,
                    Summary = f.Summary()
                });
            });

            return jobScheduledList;
        }

        /// <summary>
        ///     Delete Job
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        // DELETE: api/jobs/5
        [HttpDelete]
        [Route("api/jobs/{jobId}")]
        public HttpResponseMessage Delete(int jobId)
        {
            var job =
                _context.jobs.Include(x => x.vms).Include(x => x.schedule).FirstOrDefault(f => f.id == jobId);

            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // The trigger is removed before the database delete, so if the save throws, the job
            // stays stored with no trigger.
            Scheduler.JobScheduler.RemoveSchedule(jobId);
            // Loads vm ips and tests so the context tracks them along with the job being removed.
            job.vms.ToList().ForEach(f =>
            {
                f.vm_ips = _context.vm_ips.Where(w => w.vm_id == f.id).ToList();
                f.vm_tests = _context.vm_tests.Include(x => x.vm_test_params).Where(w => w.vm_id == f.id).ToList();
            });

            // Sessions are marked deleted explicitly and are committed in the same SaveChanges as
            // the job.
            _context.job_sessions.Where(w => w.job_id == jobId).ToList().ForEach(f =>
            {
                _context.Entry(f).State = EntityState.Deleted;
            });

            _context.jobs.Remove(job);
            _context.SaveChanges();
            return Request.CreateResponse(HttpStatusCode.OK, "Job deleted");
        }

        // GET: api/jobs/{jobId}/test
        [HttpGet]
        [Route("api/jobs/{jobId}/test")]
        public HttpResponseMessage Test(int jobId)
        {
            // Only existence is checked here. Whether a run is already active is left to
            // JobManager, and CommonMessage turns, for example, AlreadyRunning into 409.
            var job = _context.jobs.FirstOrDefault(f => f.id == jobId);
            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            return CommonMessage(JobManager.RunJob(jobId, JobOperationType.Test));
        }

        #region Failover

        // POST: api/jobs/{jobId}/failover
        [HttpPost]
        [Route("api/jobs/{jobId}/failover")]
        public HttpResponseMessage Failover(int jobId, List<VMCrpDto> vmcrp, [FromUri] bool test_network = false)
        {
            var job = _context.jobs.Include(x => x.vms).FirstOrDefault(x => x.id.Equals(jobId));

            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // Failover is allowed only from Idle. Any other status throws a plain Exception, which
            // Web API returns as a 500.
            if (job.status != JobStatus.Idle)
            {
                throw new Exception("Cannot run failover in the current status");
            }

            foreach (var vm in job.vms)
            {
                // Every vm's failover_id is cleared first, so vms absent from vmcrp are saved with
                // null.
                vm.failover_id = null;
                if (vmcrp != null)
                {
                    var obj = vmcrp.FirstOrDefault(f => f.Id == vm.id);
                    if (obj != null)
                    {
                        // A vm listed with an empty reference is stored with the literal "TRUE".
                        if (string.IsNullOrEmpty(obj.CRPRef))
                        {
                            vm.failover_id = "TRUE";
                        }
                        //Hyper-V linux and AD failover has no CRP reference
                        else if (vm.vm_type == VirtualMachineType.HYPERVLINUX || vm.vm_type == VirtualMachineType.VMWAREAD)
                            vm.failover_id = obj.CRPRef;
                        else
                        {
                            // For the other vm types the reference must parse to a positive int.
                            // "42" is stored as "42". "abc" or "0" leaves intRef at 0 and throws
                            // before SaveChanges, so none of this request's vm changes are saved.
                            int.TryParse(obj.CRPRef, out int intRef);
                            if (intRef <= 0)
                                throw new ArgumentNullException($"Invalid CRP Reference");

                            vm.failover_id = obj.CRPRef;
                        }

                    }
                }

                _context.Entry(vm).State = EntityState.Modified;
            }

            // The failover ids are saved before the run starts. test_network chooses
            // FailoverTestNetwork instead of Failover.
            _context.SaveChanges();
            if (test_network)
                return CommonMessage(JobManager.RunJob(jobId, JobOperationType.FailoverTestNetwork));
            return CommonMessage(JobManager.RunJob(jobId, JobOperationType.Failover));
        }

        // GET: api/jobs/{jobId}/commit
        [HttpGet]
        [Route("api/jobs/{jobId}/commit")]
        public HttpResponseMessage Commit(int jobId)
        {
            var job = _context.jobs.Include(x => x.vms).FirstOrDefault(f => f.id == jobId);

            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // This is the reverse of failover's check: commit and discard are refused only when
            // the job is Idle.
            if (job.status == JobStatus.Idle)
            {
                throw new Exception("Cannot run commit in the current status");
            }

            // Commit clears every vm's failover_id and saves before running. Discard below runs
            // without touching them.
            foreach (var vm in job.vms)
            {
                vm.failover_id = null;
                _context.Entry(vm).State = EntityState.Modified;
            }

            _context.SaveChanges();
            return CommonMessage(JobManager.RunJob(jobId, JobOperationType.Commit));
        }

        // GET: api/jobs/{jobId}/discard
        [HttpGet]
        [Route("api/jobs/{jobId}/discard")]
        public HttpResponseMessage Discard(int jobId)
        {
            var job = _context.jobs.Include(x => x.vms).FirstOrDefault(f => f.id == jobId);

            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            if (job.status == JobStatus.Idle)
            {
                throw new Exception("Cannot run discard in the current status");
            }

            return CommonMessage(JobManager.RunJob(jobId, JobOperationType.Discard));
        }

        #endregion Failover

        // GET: api/jobs/{jobId}/enable
        [HttpGet]
        [Route("api/jobs/{jobId}/enable")]
        public HttpResponseMessage Enable(int jobId)
        {
            var job = _context.jobs.Include(x => x.vms).Include(x => x.schedule).FirstOrDefault(x => x.id == jobId);
            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // The trigger is added before the save. A job without a schedule is only flagged
            // enabled.
            job.is_enabled = true;

            //Update Scheduler 
            if (job.schedule != null)
                Scheduler.JobScheduler.AddJobSchedule(job.id, job.schedule);

            _context.Entry(job).State = EntityState.Modified;
            _context.SaveChanges();
            return Request.CreateResponse(HttpStatusCode.OK, "Enable OK");
        }

        // GET: api/jobs/{jobId}/disable
        [HttpGet]
        [Route("api/jobs/{jobId}/disable")]
        public HttpResponseMessage Disable(int jobId)
        {
            var job = _context.jobs.Include(x => x.vms).Include(x => x.schedule).FirstOrDefault(x => x.id == jobId);
            if (job == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // RemoveSchedule is called whether or not the job has a schedule.
            job.is_enabled = false;
            //Update Scheduler 
            Scheduler.JobScheduler.RemoveSchedule(job.id);

            _context.Entry(job).State = EntityState.Modified;
            _context.SaveChanges();
            return Request.CreateResponse(HttpStatusCode.OK, "Disable OK");
        }

        // GET: api/jobs/active/{jobId}/cancel
        [HttpGet]
        [Route("api/jobs/active/{jobId}/cancel")]
        public HttpResponseMessage CancelJob(int jobId)
        {
            // Cancel, pause and resume do no database lookup. The id goes straight to JobManager,
            // and its result goes through CommonMessage.
            Logger.Information($"Cancel Job ({jobId})");

            return CommonMessage(JobManager.CancelJob(jobId));
        }

        // GET: api/jobs/active/{jobId}/pause
        [HttpGet]
        [Route("api/jobs/active/{jobId}/pause")]
        public HttpResponseMessage PauseJob(int jobId)
        {
            Logger.Information($"Pause Job ({jobId})");
            return CommonMessage(JobManager.PauseJob(jobId));
        }

        // GET: api/jobs/active/{jobId}/resume
        [HttpGet]
        [Route("api/jobs/active/{jobId}/resume")]
        public HttpResponseMessage ResumeJob(int jobId)
        {
            Logger.Information($"Resume Job ({jobId})");
            return CommonMessage(JobManager.ResumeJob(jobId));
        }

        // GET: api/jobs/active/{jobId}/monitor
        [HttpGet]
        [Route("api/jobs/active/{jobId}/monitor")]
        public JobMonitorDto GetJobMonitor(int jobId)
        {
            // Returns JobManager's DTO as it is, with no existence check here.
            return JobManager.MonitorJob(jobId);
        }

        // GET: api/jobs/exit
        [HttpGet]
        [Route("api/jobs/exit")]
        public HttpResponseMessage ApplicationExit()
        {
            // Calls Set on Program.ShutDown and still returns 200. The actual stop happens
            // wherever that handle is awaited.
            Logger.Information("Exit Application");
            // Do it now
            Program.ShutDown.Set();
            // Ok
            return Request.CreateResponse(HttpStatusCode.OK, "Closing rdrd OK");
        }

        // GET: api/jobs/compliance
        [HttpGet]
        [Route("api/jobs/compliance")]
        public HttpResponseMessage GetCompliance()
        {
            // The filter on enabled jobs with compliance-enabled profiles runs in the query.
            // GetJobCompliance runs in memory after ToList.
            var list = _context.jobs.Include(x => x.vms).Include(x => x.profile).Where(j => j.is_enabled && j.profile.is_compliance_enabled).ToList()
                .Select(j => j.GetJobCompliance()).ToList();
            return Request.CreateResponse(HttpStatusCode.OK, list);
        }

        // GET: api/jobs/compliance/summary
        [HttpGet]
        [Route("api/jobs/compliance/summary")]
        public object GetComplianceStats()
        {
            var list = _context.jobs.Include(x => x.vms).Include(x => x.profile).Where(j => j.is_enabled && j.profile.is_compliance_enabled).ToList()
                .Select(j => j.GetJobCompliance()).ToList();

            dynamic dobj = new ExpandoObject();
            // A job can count in several totals. For three jobs rated (ok,ok), (fail,ok) and
            // (fail,fail) as rpo,rto: compliance_ok=1, compliance_failed=2, rpo_failed=2,
            // rto_failed=1.
            dobj.compliance_ok = list.Where(x => x.rpo_status == JobResult.Success && x.rto_status == JobResult.Success).Count();
            dobj.compliance_failed = list.Where(x => (x.rpo_status != JobResult.Success || x.rto_status != JobResult.Success)).Count();
            dobj.rpo_failed = list.Where(x => (x.rpo_status != JobResult.Success)).Count();
            dobj.rto_failed = list.Where(x => (x.rto_status != JobResult.Success)).Count();
            return dobj;
        }

        // GET: api/jobs/compliance/send_mail/{email}/{job_name}
        [HttpGet]
        [Route("api/jobs/compliance/send_mail/{email?}/{job_name?}")]
        public HttpResponseMessage SendComplianceMail(string email= null, string job_name = null)
        {
            // Both route segments are optional, so calling send_mail alone passes two nulls to
            // SendComplianceReport.
            ReportHelper.SendComplianceReport(email, job_name);
            return Request.CreateResponse(HttpStatusCode.OK);
        }


        // GET: api/jobs/compliance/{jobId}
        [HttpGet]
        [Route("api/jobs/compliance/{jobId}")]
        public HttpResponseMessage GetCompliance(int jobId)
        {
            // A job whose profile has compliance disabled is filtered out, so it gets the same 404
            // as a missing job.
            var job = _context.jobs.Include(x => x.vms).Include(x => x.profile)
                .Where(j => j.profile.is_compliance_enabled)
                .FirstOrDefault(x => x.id == jobId);
            if (job == null)
            {
                return Request.CreateResponse(HttpStatusCode.NotFound,
                    $"Cant find job ({jobId}), it doesnt exist.");
            }

            var list = job.GetJobVmCompliance();
            return Request.CreateResponse(HttpStatusCode.OK, list);
        }

        /// <summary>
        /// Test URI to raise an Exception.
        /// </summary>
        [HttpGet]
        [Route("api/jobs/exception")]
        public HttpResponseMessage RaiseException()
        {
            throw new Exception("raise_exception test");
        }

        /// <summary>
        ///     Common board return message for jobManager jobs
        /// </summary>
        /// <param name="jr"></param>
        /// <returns></returns>
        private static HttpResponseMessage CommonMessage(RunJobResult jr)
        {
            HttpResponseMessage message;
            // Success maps to 200, AlreadyRunning to 409, Canceled to 204, and every other result
            // to 500. In all cases the body is the result's GetStringValue text.
            switch (jr)
            {
                case RunJobResult.Success:
                    message = new HttpResponseMessage(HttpStatusCode.OK)
                    { Content = new StringContent(jr.GetStringValue()) };
                    break;
                case RunJobResult.AlreadyRunning:
                    message = new HttpResponseMessage(HttpStatusCode.Conflict)
                    { Content = new StringContent(jr.GetStringValue()) };
                    break;
                case RunJobResult.Canceled:
                    message = new HttpResponseMessage(HttpStatusCode.NoContent)
                    { Content = new StringContent(jr.GetStringValue()) };
                    break;
                default:
                    message = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    { Content = new StringContent(jr.GetStringValue()) };
                    break;
            }
            return message;
        }

        private void SetLastRunTime(job f)
        {
            // Takes the newest session start_time. With no sessions, FirstOrDefault yields
            // DateTime.MinValue, which the check treats as never run, leaving last_run_time
            // unchanged.
            var last_run_time = _context.job_sessions.Where(w => w.job_id == f.id).OrderByDescending(o => o.start_time).Select(s => s.start_time).FirstOrDefault();

            if (last_run_time != DateTime.MinValue)
            {
                // ToString without a culture formats with the server's current culture.
                f.last_run_time = last_run_time.ToString();
            }
        }

        /// <summary>
        /// Releases the context when the controller is disposed after the request.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _context?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

}
