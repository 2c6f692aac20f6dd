/*
 * ASP.NET Web API endpoints over job session records: lookup by id, a date-filtered listing,
 * creation with an optional mail report, reading a session's debug trace file, and per-job result
 * counts. All actions share one RdrContext per controller instance, and the explicit Dispose
 * releases it. StringDebugtrace serves two callers: PostMember turns a trace into mail text, and
 * GetDebugTrace returns it as the response body. It reads only files that resolve inside the entry
 * assembly's directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;
using rdrd.DAL;
using rdrd.Tools;
using Microsoft.EntityFrameworkCore;

namespace rdrd.Controllers {
    public class SessionController : ApiController, IDisposable {
        /// <summary>
        /// Created with the controller and owned by it; every action queries through this one
        /// context until Dispose runs.
        /// </summary>
        readonly RdrContext _context = new RdrContext();

        [HttpGet]
        [Route("api/sessions/{id}")]
        public HttpResponseMessage Get(int id) {
            var sessions = _context.job_sessions.FirstOrDefault(x => x.id == id);
            if (sessions == null) {
                // A missing id gives 404 with a text message rather than an empty 200.
                return Request.CreateResponse(HttpStatusCode.NotFound, $"Cant find session ({id}), it doesnt exist.");
            }
            return Request.CreateResponse(HttpStatusCode.OK, sessions);
        }

        // GET: api/sessions
        /// <summary>
        /// Get job sessions with the ability to filter by date and result type.
        /// </summary>
        /// <param name="limit">Number to limit the request to. defaults to 250</param>
        /// <param name="start_date">dateTime parameter in format YYYY-MM-DD</param>
        /// <param name="end_date">dateTime parameter in format YYYY-MM-DD</param>
        /// <param name="is_all_properties">return all job session dto(larger request)</param>
        /// <returns>A list of job sessions</returns>
        [HttpGet]
        [Route("api/sessions")]
        public HttpResponseMessage GetAll(
            int limit = 250, 
            DateTime? start_date = null,
            DateTime? end_date = null,
            bool is_all_properties = false) {
            // A missing start date becomes DateTime.MinValue, so the lower bound matches every
            // session.
            start_date = start_date ?? DateTime.MinValue;
            // A supplied end date is widened to the last millisecond of its day, so an end date of
            // day D includes sessions up to D 23:59:59.999. A missing one becomes
            // DateTime.MaxValue.
            DateTime tmp_end_date = end_date == null
                ? end_date ?? DateTime.MaxValue
                : end_date.Value.Date.AddDays(1).AddMilliseconds(-1);
            // Both branches share the join, the date window and the newest-first order. The full
            // form adds only debug_trace and detail.
            if (is_all_properties) {
                var join = from s in _context.job_sessions
                           join j in _context.jobs on s.job_id equals j.id
                           where s.start_time >= start_date && s.start_time <= tmp_end_date
                           orderby s.start_time descending
                           select new {
                               s.id,
                               s.job_id,
                               s.start_time,
                               s.end_time,
                               s.result,
                               s.operation,
                               job_name = j.name,
                               s.debug_trace,
                               s.detail
                           };
                // Take is applied after the ordering, so limit keeps the newest sessions in the
                // window.
                return Request.CreateResponse(HttpStatusCode.OK, join.Take(limit));
            }
            var join2 = from s in _context.job_sessions
                        join j in _context.jobs on s.job_id equals j.id
                        where s.start_time >= start_date && s.start_time <= tmp_end_date
                        orderby s.start_time descending
                        select new {
                            s.id,
                            s.job_id,
                            s.start_time,
                            s.end_time,
                            s.result,
                            s.operation,
                            job_name = j.name
                        };
            return Request.CreateResponse(HttpStatusCode.OK, join2.Take(limit));
        }

        [HttpPost]
        [Route("api/sessions")]
        public HttpResponseMessage PostMember(job_session session) {
            // The session is saved before any mail is tried, so a failing report never undoes the
            // insert.
            _context.job_sessions.Add(session);
            _context.SaveChanges();
            // A report goes out only for a finished session that has detail text. A Running
            // session or an empty detail skips it.
            if ((session.result != JobResult.Running) && !string.IsNullOrEmpty(session.detail)) {
                try {
                    ReportHelper.SendJobDetailMail(session.job_id, session.operation, session.result, session.start_time, session.detail, StringDebugtrace(session.debug_trace));
                } catch (Exception ex) {
                    // Mail errors are logged and swallowed, so the caller still gets 201 with the
                    // saved session.
                    Logger.Error(ex);
                }
            }

            return Request.CreateResponse(HttpStatusCode.Created, session);
        }

        private string StringDebugtrace(string path) {
            // A session with no trace path, as JobManager records its own, has no trace to read.
            if (string.IsNullOrEmpty(path)) {
                return string.Empty;
            }
            // The trace path is resolved against the entry assembly's folder. "/" is the fallback
            // when GetDirectoryName returns null.
            var baseDir = Path.GetFullPath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? "/");
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, path));
            // The trailing separator keeps a sibling folder from passing the prefix test, e.g.
            // base "/app" must not accept "/app2/x".
            var basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? baseDir
                : baseDir + Path.DirectorySeparatorChar;
            // A relative path such as "../x" that resolves outside the base folder yields an empty
            // string instead of file content.
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)) {
                return string.Empty;
            }
            var fi = new FileInfo(fullPath);
            if (!fi.Exists) {
                return string.Empty;
            }
            // FileShare.ReadWrite lets the trace be read while another process still has it open
            // for writing.
            using (var sr = new StreamReader(File.Open(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                return sr.ReadToEnd();
            }
        }

        [HttpGet]
        [Route("api/sessions/debugtrace/{id:min(1)}")]
        public string GetDebugTrace(int id) {
            var js = _context.job_sessions.FirstOrDefault(w => w.id == id);
            // The action returns a plain string, so 404 is raised as an HttpResponseException.
            if (js == null) { throw new System.Web.Http.HttpResponseException(HttpStatusCode.NotFound); }
            return StringDebugtrace(js.debug_trace);
        }

        [HttpGet]
        [Route("api/sessions/job/{jobId}")]
        public IEnumerable<job_session> GetByJobId(int jobId) {
            return _context.job_sessions.Where(w => w.job_id == jobId);
        }

        [HttpGet]
        [Route("api/sessions/job/{jobId}/last")]
        public job_session GetLastByJobId(int jobId) {
            // Returns null when the job has no sessions.
            return _context.job_sessions.Where(w => w.job_id == jobId).OrderByDescending(o => o.start_time).FirstOrDefault();
        }

        [HttpGet]
        [Route("api/sessions/job/{jobid}/teststats/{days:int?}")]
        public SessionStatsDto GetStatsByJobIdDays(int jobId,int days = 0) {
            // A Func, unlike an Expression, selects Enumerable.Where, so the filter and grouping
            // run in memory over the loaded rows.
            Func<job_session, bool> wherefunc = w => w.job_id == jobId && w.operation == JobOperationType.Backup;
            if (days > 0) {
                // For days = 7 the cutoff is midnight seven days before today. Zero or a negative
                // value means no date limit.
                var date = DateTime.Today.AddDays(-days);
                wherefunc = w => w.job_id == jobId && w.operation == JobOperationType.Backup && w.start_time >= date;
            }
            // Grouping on start time plus the three result flags means sessions with the same
            // start time and result count once. Results other than the three flags fall into no
            // count.
            var group = _context.job_sessions
                .Where(wherefunc)
                .GroupBy(g => new {g.start_time, ok = g.result == JobResult.Recovered, warn = g.result == JobResult.RanWithErrors, fail = g.result == JobResult.Failed});
            return new SessionStatsDto {
                Successful = group.Count(w=>w.Key.ok),
                Warning = group.Count(w=>w.Key.warn),
                Failed = group.Count(w=>w.Key.fail)
            };
        }

        [HttpGet]
        [Route("api/sessions/teststats/{days:int?}")]
        public IList<JobsStatsDto> GetStats(int days = 0) {
            Func<job_session, bool> wherefunc = w => w.operation == JobOperationType.Backup;
            if (days > 0) {
                var date = DateTime.Today.AddDays(-days);
                wherefunc = w => w.operation == JobOperationType.Backup && w.start_time >= date;
            }
            // Jobs are loaded first so every job gets a row, with zero counts when it has no
            // matching sessions.
            var jobs = _context.jobs.Select(s => new {
                    id = s.id,
                    name = s.name
                }).ToList();
            // Materialised once, so each job's counts scan this list instead of re-running the
            // query.
            var group = _context.job_sessions.Where(wherefunc)
                .GroupBy(g => new {
                    id = g.job_id,
                    start = g.start_time,
                    ok = g.result == JobResult.Recovered,
                    warn = g.result == JobResult.RanWithErrors,
                    fail = g.result == JobResult.Failed
                }).ToList();
            var result = new List<JobsStatsDto>();
            jobs.ForEach(f => result.Add(new JobsStatsDto {
                JobId = f.id,
                Name = f.name,
                Successful = group.Count(w=>w.Key.ok && w.Key.id == f.id),
                Warning = group.Count(w=>w.Key.warn && w.Key.id == f.id),
                Failed = group.Count(w=>w.Key.fail && w.Key.id == f.id)
            }));
            return result;
        }

        /// <summary>
        /// Disposes the shared context when Web API releases the controller.
        /// </summary>
        void IDisposable.Dispose() {
            if (_context != null) {
                _context.Dispose();
            }
        }
    }
}
