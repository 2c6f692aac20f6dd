/*
 * Builds HTML report emails from resource templates and sends them through the inherited
 * MailHelper. SendComplianceReport covers enabled jobs and their VMs in a fixed sequence: it loads
 * per-VM compliance rows, folds them into per-job success, warning and failed counts, sums session
 * statistics, then fills the template with the tables built by GetJobs and GetVms.
 * SendJobDetailMail looks up the job name, renders a timing header and a nested step table from a
 * JSON job detail, and attaches the debug trace. Colour and label helpers map each JobResult to
 * cell styling and text for both reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Transactions;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;
using zenmerio.rdr.ueb;
using zenmerio.rdr.ueb.dtos;

namespace rdrd.Tools
{
    /// <summary>
    /// Every member is static; the class calls the SMTP lookup, UEB accessor and SendMail it gets
    /// from MailHelper.
    /// </summary>
    internal class ReportHelper : MailHelper
    {
        /// <summary>
        /// Send the compliance report by email
        /// </summary>
        /// <param name="email">Optional: Email to send report to.</param>
        /// <param name="job_name">Optional: Job to filter by name</param>
        public static void SendComplianceReport(string email = null, string job_name = null)
        {
            // The same case-insensitive prefix filter on job_name is applied again to the session
            // statistics below.
            var complianceVmsReport = GetComplianceVmsReport(job_name);
            // Nothing is mailed when no enabled job yields compliance rows, including when
            // job_name matches no job; the skip is only logged.
            if (complianceVmsReport.Count == 0)
            {
                zenmerio.rdr.common.Logger.Information("[SendComplianceReport(job_name=" + job_name + ")] - No DCA jobs found for generating compliance report, skipping.");
                return;
            }
            // Job counts are derived from the VM rows already loaded, so no second job query is
            // needed.
            var complianceJobsReport = GetComplianceJobsReport(complianceVmsReport);
            var complianceTotalSessions = GetSessionsReport(job_name);
            string emailTo = email;
            var smtp = MailHelper.GetSmtpConfig();

            // With no SMTP config the method ends silently, after all the queries above have
            // already run.
            if (smtp != null)
            {
                var appliance_fqdn = MailHelper.GetUEB.GetApplianceFqdn();
                // The configured sender is used when present; otherwise the sender is root@
                // followed by the appliance FQDN.
                var mailFrom = MailHelper.GetUEB.GetMailFrom() ?? $"root@{appliance_fqdn}";

                var assetTag = new UebWrapper().GetAssetTag();
                var systemInfo = $"System: {appliance_fqdn} <br>Asset: {assetTag}";
                // Template slots in order: system info, readiness table, session totals, job
                // tables, then the two sign-off strings; changing the template's placeholders
                // means changing this argument order.
                string report = string.Format(Resources.Templates.Compliance_Report,
                    systemInfo,
                    GetCurrentRecoveryReadiness(complianceJobsReport),
                    GetSessionsTotal(complianceTotalSessions),
                    GetJobs(complianceVmsReport),
                    Resources.Titles.ReportRegards,
                    Resources.Titles.ReportRegardsName
                    );

                // An explicit email overrides the configured recipient smtp.Bp; with neither, the
                // built report is discarded and nothing is sent.
                if (email == null)
                {
                    emailTo = smtp.Bp;
                    if (emailTo == null || emailTo == string.Empty)
                    {
                        return;
                    }
                }
                else
                {
                    emailTo = email;
                }
                // The last three arguments are empty here, where the job detail mail passes trace
                // text, file name and content type.
                MailHelper.SendMail(smtp.Smtp, smtp.User, smtp.Password, emailTo, $"[{appliance_fqdn}] Zenmerio Compliance Report",
                    report, mailFrom, "", "", "");
            }
        }

        /// <summary>
        /// Send run detail mail.
        /// </summary>
        /// <param name="jobId">Job identifier.</param>
        /// <param name="jobOperationType">Job operation type.</param>
        /// <param name="jobResult">Job result.</param>
        /// <param name="jobStartTime">Job start time.</param>
        /// <param name="job">Job detail.</param>
        /// <param name="debugTrace">Debug trace.</param>
        public static void SendJobDetailMail(int jobId, JobOperationType jobOperationType, JobResult jobResult, DateTime jobStartTime, string job, string debugTrace)
        {
            var smtp = MailHelper.GetSmtpConfig();

            // Run mails go out only when SMTP is configured and its Schedule setting is non-empty;
            // otherwise the call does nothing.
            if (smtp != null && !string.IsNullOrEmpty(smtp.Schedule))
            {
                var appliance_fqdn = new UebWrapper().GetApplianceFqdn();
                var mailFrom = $"root@{appliance_fqdn}";
                string jobName;

                using (var context = new DAL.RdrContext())
                {
                    // First throws when no job has this id, so jobId must name an existing job;
                    // the context is disposed before the mail is built.
                    jobName = context.jobs.First(x => x.id == jobId).name;
                }

                var assetTag = new UebWrapper().GetAssetTag();
                var systemInfo = $"System: {appliance_fqdn} <br>Asset: {assetTag}";
                // job must be JSON that deserializes to a JobDetailDto, because GetJobRunDetails
                // reads its SubSteps straight away.
                string report = string.Format(Resources.Templates.Job_Run,
                    systemInfo,
                    GetHead(jobId, jobName, jobOperationType, jobStartTime),
                    GetJobRunDetails(job.ToJsonDeserialized<JobDetailDto>()),
                    Resources.Titles.ReportRegards,
                    Resources.Titles.ReportRegardsName
                    );

                // Windows line endings in the trace become LF before it is attached as
                // DebugTrace.txt; the subject combines job name, operation type and result.
                MailHelper.SendMail(smtp.Smtp, smtp.User, smtp.Password, smtp.Bp,
                    $"[{appliance_fqdn}] Zenmerio {jobName} Report ({jobOperationType}) - {jobResult}",
                    report, mailFrom, debugTrace.Replace("\r\n", "\n"), "DebugTrace.txt", "text/plain");
            }
        }

        /// <summary>
        /// Returns one compliance row per VM for every enabled job, optionally narrowed by name
        /// prefix; an empty list tells the caller to skip the report.
        /// </summary>
        private static List<JobVmComplianceDto> GetComplianceVmsReport(string job_name = null)
        {
            using (var context = new DAL.RdrContext())
            {
                // workaround to avoid System.InvalidOperationException when mixing ToList, including first/default and foreach
                var jobs = context.jobs.Include(x => x.vms).Include(x => x.profile).Where(w => w.is_enabled).ToList(); 
                // The prefix match ignores case and runs in memory on the loaded list: job_name
                // "back" keeps "Backup-Daily" but not "Nightly backup".
                if (job_name != null)
                {
                    jobs = jobs.Where(j => j.name.ToLower().StartsWith(job_name.ToLower())).ToList();
                }
                // Rows of all jobs are flattened into one list; the job_id and job_name on each
                // row let later steps regroup them.
                return jobs.SelectMany(j => j.GetJobVmCompliance()).ToList();
            }
        }

        /// <summary>
        /// Gets the compliance jobs report.
        /// </summary>
        /// <returns>The compliance jobs report.</returns>
        /// <param name="compliancevms">List of JobVmComplianceDto.</param>
        private static SummaryDTO GetComplianceJobsReport(List<JobVmComplianceDto> compliancevms)
        {
            // Each job is counted once, in exactly one of the three buckets.
            SummaryDTO complianceJobsReport = new SummaryDTO();

            // VMs List (DTO) grouped by Job.
            IEnumerable<IGrouping<int, JobVmComplianceDto>> complianceVmsGroupedByJob = compliancevms.GroupBy(g => g.job_id);

            foreach (var vmsGroupByJob in complianceVmsGroupedByJob)
            {
                // A job is successful only when every one of its VMs is within both limits.
                if (vmsGroupByJob.All(a => a.rpo_status == JobResult.Success && a.rto_status == JobResult.Success))
                {
                    complianceJobsReport.Success++;
                }
                else if (vmsGroupByJob.Any(a => (a.rpo_status == JobResult.Warning || a.rto_status == JobResult.Warning) && (a.rpo_status != JobResult.Error &&  a.rto_status != JobResult.Error)))
                {
                    // A job lands here when at least one VM has a warning on either limit and no
                    // error on either; e.g. VM A Success/Success with VM B Warning/Success counts
                    // as Warning, and so does VM B Warning/Success beside VM C Error/Success,
                    // since the check is per VM.
                    complianceJobsReport.Warning++;
                }
                else
                {
                    // Everything else is Failed, e.g. one VM Error/Success with all others
                    // Success, or VMs whose only non-success status is Disabled or Incomplete.
                    complianceJobsReport.Failed++;
                }
            }
            return complianceJobsReport;
        }

        /// <summary>
        /// Gets the sessions report.
        /// </summary>
        /// <returns>The sessions report.</returns>
        /// <param name="job_name">Filter by job name.</param>
        private static SummaryDTO GetSessionsReport(string job_name = null)
        {
            // Session counts are summed over all matching job summaries into one total, not kept
            // per job.
            SummaryDTO complianceSessionsReport = new SummaryDTO();
            using (var sessionController = new Controllers.SessionController())
            {
                // Stats come from a SessionController that the using block disposes; the name
                // filter mirrors the one in GetComplianceVmsReport.
                var jobSummaryList = sessionController.GetStats(0).ToList();
                if (job_name != null) {
                    jobSummaryList = jobSummaryList.Where(j => j.Name.ToLower().StartsWith(job_name.ToLower())).ToList();
                }
                // Successful feeds Success; an empty filtered list leaves all three counts at
                // zero, which GetSessionsTotal prints as 0 percent.
                complianceSessionsReport.Failed = jobSummaryList.Sum(s => s.Failed);
                complianceSessionsReport.Success = jobSummaryList.Sum(s => s.Successful);
                complianceSessionsReport.Warning = jobSummaryList.Sum(s => s.Warning);

            }
            return complianceSessionsReport;
        }

        /// <summary>
        /// Gets the html to xml.
        /// </summary>
        /// <returns>The htm lto xml.</returns>
        /// <param name="jobId">Job identifier.</param>
        /// <param name="jobName">Job name.</param>
        /// <param name="jobOperationType">Job operation type.</param>
        /// <param name="jobStartTime">Job start time.</param>
        /// <param name="job">Job.</param>
        private static string GetHtmLToXml(int jobId, string jobName, JobOperationType jobOperationType, DateTime jobStartTime, string job)
        {
            // The template is read from a fixed absolute path on every call; XElement.Load throws
            // when the file is missing.
            XElement xdoc = XElement.Load(@"C:\Zenmerio\reliabledr.linux\rdrd\Xml\JobRun.xml");

            // First throws when the root has no Body child; the same holds for the Head and
            // Details lookups below.
            var body = (from body0 in xdoc.Elements("Body") select body0).First().Value;
            if(body != null){        
                // Body's placeholders take the header, the detail rows, then the two sign-off
                // strings.
                var report = string.Format(body,
                    GetHeadXml((from head0 in xdoc.Elements("Head") select head0).First().Value, jobId, jobName, jobOperationType, jobStartTime),
                    GetJobRunDetailsXml((from resultList in xdoc.Elements("Details") select resultList).First().Value,
                                        job.ToJsonDeserialized<JobDetailDto>()),
                    Resources.Titles.ReportRegards,
                    Resources.Titles.ReportRegardsName);
                return report;
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the head.
        /// </summary>
        /// <returns>The head.</returns>
        /// <param name="jobId">Job identifier.</param>
        /// <param name="jobName">Job name.</param>
        /// <param name="jobOperationType">Job operation type.</param>
        /// <param name="startTime">Start time.</param>
        private static StringBuilder GetHead(int jobId, string jobName, JobOperationType jobOperationType, DateTime startTime)
        {
            StringBuilder report = new StringBuilder();
            // Elapsed time is measured against the local clock, so startTime is expected in local
            // time; a start 90 minutes ago renders as 0d 1h 30m 0s.
            var timeSpan = (DateTime.Now - startTime);

            report.AppendFormat(Resources.Templates.Job_Head,
                                $"{jobOperationType} {Resources.Titles.Report}",
                                jobName,
                                startTime,
                                $"{timeSpan.Days}d {timeSpan.Hours}h {timeSpan.Minutes}m {timeSpan.Seconds}s");
            return report;
        }

        /// <summary>
        /// Gets the job run details.
        /// </summary>
        /// <returns>The job run details.</returns>
        /// <param name="jobDetail">Job Detail.</param>
        private static StringBuilder GetJobRunDetails(JobDetailDto jobDetail)
        {
            StringBuilder emailDetails = new StringBuilder();
            // Row shading starts white for the root row and flips on every later row in output
            // order, across all depths, giving alternating stripes.
            string backgroundColorRow = Resources.Colors.White;
            var results = new List<JobResult>();

            // Results of all descendants are collected at any depth, although only four levels
            // below the root are rendered.
            RecursiveResults(jobDetail.SubSteps, ref results);

            // Precedence is Incomplete, then Error, then Warning, else Success: sub-steps Success,
            // Warning and Error give Error. The root's own Result is not consulted, and a root
            // with no sub-steps yields Success.
            var topResult = results.Any(a => a == JobResult.Incomplete) ? JobResult.Incomplete :
                results.Any(a => a == JobResult.Error) ? JobResult.Error :
                results.Any(a => a == JobResult.Warning) ? JobResult.Warning : JobResult.Success;

            // Root row; the seventh argument is 0 here and grows by 20 per nesting level in the
            // loops below (20, 40, 60, 80).
            emailDetails.AppendFormat(
                Resources.Templates.Job_Run_Detail,
                jobDetail.Name,
                topResult,
                jobDetail.Progress,
                jobDetail.StartTime,
                jobDetail.EndTime,
                jobDetail.Description,
                0,
                backgroundColorRow,
                GetReportBackgroundColor(topResult),
                GetReportLetterColor(topResult));

            foreach (var level1 in jobDetail.SubSteps)
            {
                // Flipped before each append, so the first sub-step row is gray after the white
                // root row.
                backgroundColorRow = GetReportBackgroundColorRow(backgroundColorRow);
                emailDetails.AppendFormat(
                    Resources.Templates.Job_Run_Detail,
                    level1.Name,
                    level1.Result,
                    level1.Progress,
                    level1.StartTime,
                    level1.EndTime,
                    level1.Description,
                    20,
                    backgroundColorRow,
                    GetReportBackgroundColor(level1.Result),
                    GetReportLetterColor(level1.Result));

                foreach (var level2 in level1.SubSteps)
                {
                    backgroundColorRow = GetReportBackgroundColorRow(backgroundColorRow);
                    emailDetails.AppendFormat(
                        Resources.Templates.Job_Run_Detail,
                        level2.Name,
                        level2.Result,
                        level2.Progress,
                        level2.StartTime,
                        level2.EndTime,
                        level2.Description,
                        40,
                        backgroundColorRow,
                        GetReportBackgroundColor(level2.Result),
                        GetReportLetterColor(level2.Result));

                    foreach (var level3 in level2.SubSteps)
                    {
                        backgroundColorRow = GetReportBackgroundColorRow(backgroundColorRow);
                        emailDetails.AppendFormat(
                            Resources.Templates.Job_Run_Detail,
                            level3.Name,
                            level3.Result,
                            level3.Progress,
                            level3.StartTime,
                            level3.EndTime,
                            level3.Description,
                            60,
                            backgroundColorRow,
                            GetReportBackgroundColor(level3.Result),
                            GetReportLetterColor(level3.Result));

                        // Steps below this level are not rendered, though their results still
                        // count toward the top result.
                        foreach (var level4 in level3.SubSteps)
                        {
                            backgroundColorRow = GetReportBackgroundColorRow(backgroundColorRow);
                            emailDetails.AppendFormat(
                                Resources.Templates.Job_Run_Detail,
                                level4.Name,
                                level4.Result,
                                level4.Progress,
                                level4.StartTime,
                                level4.EndTime,
                                level4.Description,
                                80,
                                backgroundColorRow,
                                GetReportBackgroundColor(level4.Result),
                                GetReportLetterColor(level4.Result));
                        }
                    }
                }
            }
            return emailDetails;
        }

        /// <summary>
        /// Gets the head xml.
        /// </summary>
        /// <returns>The head xml.</returns>
        /// <param name="head">Head.</param>
        /// <param name="jobId">Job identifier.</param>
        /// <param name="jobName">Job name.</param>
        /// <param name="jobOperationType">Job operation type.</param>
        /// <param name="startTime">Start time.</param>
        private static StringBuilder GetHeadXml(string head, int jobId, string jobName, JobOperationType jobOperationType, DateTime startTime)
        {
            StringBuilder report = new StringBuilder();
            var timeSpan = (DateTime.Now - startTime);
            // A null or empty head template yields an empty builder rather than a format
            // exception.
            if (!string.IsNullOrEmpty(head))
            {
                report.AppendFormat(head,
                                    $"{jobOperationType} {Resources.Titles.Report}",
                                    jobName,
                                    startTime,
                                    $"{timeSpan.Days}d {timeSpan.Hours}h {timeSpan.Minutes}m {timeSpan.Seconds}s");
            }
            return report;
        }

        /// <summary>
        /// Gets the job run details xml.
        /// </summary>
        /// <returns>The job run details xml.</returns>
        /// <param name="details">Details.</param>
        /// <param name="jobDetail">Job detail.</param>
        private static StringBuilder GetJobRunDetailsXml(string details, JobDetailDto jobDetail)
        {
            StringBuilder emailDetails = new StringBuilder();
            string backgroundColorRow = Resources.Colors.White;
            var results = new List<JobResult>();

            RecursiveResults(jobDetail.SubSteps, ref results);

            // Computed exactly as in GetJobRunDetails, over every descendant result.
            var topResult = results.Any(a => a == JobResult.Incomplete) ? JobResult.Incomplete :
                results.Any(a => a == JobResult.Error) ? JobResult.Error :
                results.Any(a => a == JobResult.Warning) ? JobResult.Warning : JobResult.Success;

            // Without a details template nothing is appended, although the result walk above has
            // still run.
            if (details != null)
            {
                emailDetails.AppendFormat(details,
                    jobDetail.Name,
                    topResult,
                    jobDetail.Progress,
                    jobDetail.StartTime,
                    jobDetail.EndTime,
                    jobDetail.Description,
                    0,
                    backgroundColorRow,
                    GetReportBackgroundColor(topResult),
                    GetReportLetterColor(topResult));

                // Levels here step by 30 (0, 30, 60, 90) and only three levels below the root are
                // rendered; the lambdas share backgroundColorRow, so striping continues across
                // depths.
                jobDetail.SubSteps.ToList().ForEach(n =>
                {
                    backgroundColorRow = GetReportBackgroundColorRow(backgroundColorRow);
                    emailDetails.AppendFormat(details,
                        n.Name,
                        n.Result,
                        n.Progress,
                        n.StartTime,
                        n.EndTime,
                        n.Description,
                        30,
                        backgroundColorRow,
                        GetReportBackgroundColor(n.Result),
                        GetReportLetterColor(n.Result));

                    n.SubSteps.ForEach(p =>
                    {
                        backgroundColorRow = GetReportBackgroundColorRow(backgroundColorRow);
                        emailDetails.AppendFormat(details,
                            p.Name,
                            p.Result,
                            p.Progress,
                            p.StartTime,
                            p.EndTime,
                            p.Description,
                            60,
                            backgroundColorRow,
                            GetReportBackgroundColor(p.Result),
                            GetReportLetterColor(p.Result));

                        p.SubSteps.ForEach(k =>
                        {
                            backgroundColorRow = GetReportBackgroundColorRow(backgroundColorRow);
                            emailDetails.AppendFormat(details,
                                k.Name,
                                k.Result,
                                k.Progress,
                                k.StartTime,
                                k.EndTime,
                                k.Description,
                                90,
                                backgroundColorRow,
                                GetReportBackgroundColor(k.Result),
                                GetReportLetterColor(k.Result));
                        });
                    });
                });
            }

            return emailDetails;
        }

        /// <summary>
        /// Recursives the results.
        /// </summary>
        /// <returns>The results.</returns>
        /// <param name="subSteps">Sub steps.</param>
        /// <param name="result">Result.</param>
        private static void RecursiveResults(IEnumerable<JobDetailDto> subSteps, ref List<JobResult> result)
        {
            // Depth-first, parent before children: for step A with children B and C, the list
            // gains A, B, C in that order.
            foreach (var child in subSteps)
            {
                if (child != null)
                {
                    result.Add(child.Result);
                    RecursiveResults(child.SubSteps, ref result);
                }
                else
                {
                    // A null entry adds no result and its subtree is not walked.
                    Logger.Error("RecursiveResults(): null children found, skipping it.");
                }
            }
        }


        /// <summary>
        /// Gets the current recovery readiness.
        /// </summary>
        /// <returns>The current recovery readiness.</returns>
        /// <param name="complianceVmsReport">Compliance vms report.</param>
        private static string GetCurrentRecoveryReadiness(SummaryDTO complianceVmsReport)
        {
            // total is a double, so percentages keep fractions: 3 of 4 jobs successful gives 75, 1
            // of 3 gives 33.33…; a zero total prints 0 instead of dividing.
            double total = complianceVmsReport.Total;
            return string.Format(Resources.Templates.Compliance_Report_Statistics,
                                Resources.Titles.CurrentRecoveryReadiness,
                                complianceVmsReport.Success, (total > 0 ? (100 * complianceVmsReport.Success / total) : 0),
                                complianceVmsReport.Warning, (total > 0 ? (100 * complianceVmsReport.Warning / total) : 0),
                                complianceVmsReport.Failed, (total > 0 ? (100 * complianceVmsReport.Failed / total) : 0),
                                total);
        }

        /// <summary>
        /// Gets the sessions total.
        /// </summary>
        /// <returns>The sessions total.</returns>
        /// <param name="complianceTotalSessions">Compliance total sessions.</param>
        private static string GetSessionsTotal(SummaryDTO complianceTotalSessions)
        {
            // Same layout and zero-total guard as the readiness table, applied to session counts;
            // only the title differs.
            double total = complianceTotalSessions.Total;
            return string.Format(Resources.Templates.Compliance_Report_Statistics,
                                Resources.Titles.SessionsTotal,
                                complianceTotalSessions.Success, (total > 0 ? (100 * complianceTotalSessions.Success / total) : 0),
                                complianceTotalSessions.Warning, (total > 0 ? (100 * complianceTotalSessions.Warning / total) : 0),
                                complianceTotalSessions.Failed, (total > 0 ? (100 * complianceTotalSessions.Failed / total) : 0),
                                total);
        }

        /// <summary>
        /// Gets the jobs.
        /// </summary>
        /// <returns>The jobs.</returns>
        /// <param name="complianceVmsReport">Compliance vms report.</param>
        private static string GetJobs(List<JobVmComplianceDto> complianceVmsReport)
        {
            // One table per job, ordered by job name; Distinct compares the anonymous Id/Name
            // pairs by value, so each job appears once however many VM rows it has.
            StringBuilder result = new StringBuilder();

            // IList Id,Name of Jobs.
            complianceVmsReport.Select(x => new { Id = x.job_id, Name = x.job_name })
                               .Distinct().OrderBy(x => x.Name).ToList().ForEach(jobData =>
            {

                result.AppendFormat(Resources.Templates.Compliance_Report_Job,
                                    jobData.Name,
                                    GetVms(complianceVmsReport, jobData.Id));
            });

            return result.ToString();
        }

        /// <summary>
        /// Gets the vms.
        /// </summary>
        /// <returns>The vms.</returns>
        /// <param name="complianceVmsReport">Compliance vms report.</param>
        /// <param name="jobId">Job identifier.</param>
        private static string GetVms(List<JobVmComplianceDto> complianceVmsReport, int jobId)
        {
            StringBuilder result = new StringBuilder();

            // VMs of the job ordered by Name.
            complianceVmsReport.FindAll(x => x.job_id == jobId)
                .OrderBy(vm => vm.name).Select((j, i) => new { job = j, id = i }).ToList().ForEach(j =>
            {
                // Slots: VM name, RPO label and value, RTO label and value, then background and
                // letter colours for RPO and for RTO; an empty actual value shows a dash.
                result.AppendFormat(Resources.Templates.Compliance_Report_Vm,
                                        j.job.name,
                                        GetReportRowMessage(j.job.rpo_status),
                                        string.IsNullOrEmpty(j.job.rpo_actual) ? Resources.Titles.Dash : j.job.rpo_actual,
                                        GetReportRowMessage(j.job.rto_status),
                                        string.IsNullOrEmpty(j.job.rto_actual) ? Resources.Titles.Dash : j.job.rto_actual,
                                        GetReportBackgroundColor(j.job.rpo_status),
                                        GetReportLetterColor(j.job.rpo_status),
                                        GetReportBackgroundColor(j.job.rto_status),
                                        GetReportLetterColor(j.job.rto_status)
                                       );
            });

            return result.ToString();
        }

        /// <summary>
        /// Gets the color of the report letter.
        /// </summary>
        /// <returns>The report letter color.</returns>
        /// <param name="jobResult">Job result.</param>
        private static string GetReportLetterColor(JobResult jobResult)
        {
            // Pairs with GetReportBackgroundColor: white on green or red, intense gray on the
            // yellow used for Warning, and black on yellow for other results such as Incomplete.
            switch (jobResult)
            {
                case JobResult.Success:
                case JobResult.Error:
                    return Resources.Colors.White;

                case JobResult.Warning:
                    return Resources.Colors.GrayIntense;
                case JobResult.Disabled:
                    return Resources.Colors.GrayDisabledLetter;
                default:
                    return Resources.Colors.Black;
            }
        }

        /// <summary>
        /// Gets the color of the report background.
        /// </summary>
        /// <returns>The report background color.</returns>
        /// <param name="jobResult">Job result.</param>
        private static string GetReportBackgroundColor(zenmerio.rdr.domain.models.JobResult jobResult)
        {
            // Yellow covers Warning and every result not listed, such as Incomplete.
            switch (jobResult)
            {
                case JobResult.Success:
                    return Resources.Colors.Green;
                case JobResult.Error:
                    return Resources.Colors.Red;
                case JobResult.Disabled:
                    return Resources.Colors.GrayDisabled;
                default:
                    return Resources.Colors.Yellow;
            }
        }

        /// <summary>
        /// Gets the color of the report background row.
        /// </summary>
        /// <returns>The report background color row.</returns>
        /// <param name="backgroundColor">Background color.</param>
        private static string GetReportBackgroundColorRow(string backgroundColor){
            // Any colour other than white, gray included, flips to white, so repeated calls
            // alternate white and gray.
            return backgroundColor == Resources.Colors.White ? Resources.Colors.Gray : Resources.Colors.White;
        }

        /// <summary>
        /// Gets the report row message.
        /// </summary>
        /// <returns>The report row message.</returns>
        /// <param name="jobResult">Job result.</param>
        private static string GetReportRowMessage(JobResult jobResult)
        {
            // Labels are lower-cased resource titles; unlisted results such as Incomplete give
            // empty cell text.
            switch (jobResult)
            {
                case JobResult.Success:
                    return Resources.Titles.Ok.ToLower();
                case JobResult.Error:
                    return Resources.Titles.Error.ToLower();
                case JobResult.Warning:
                    return Resources.Titles.Warning.ToLower();
                case JobResult.Disabled:
                    return Resources.Titles.Skip.ToLower();
                default:
                    return string.Empty;
            }
        }

    }
}
