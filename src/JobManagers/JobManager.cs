/*
 * Controls job worker processes from the daemon. Starting a job launches rdrjob.exe as a separate
 * process, and every later action talks to that process over HTTP on localhost, at port 2000 plus
 * the job id. GetRunningJobs finds the live workers by reading process command lines: the /proc
 * filesystem on Unix, WMI elsewhere. RunJob, MonitorJob and Execute all call it first to decide
 * whether a job is running. Pause, resume and cancel go through Execute, while RunJob records
 * refused or failed starts as job_session rows.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Reflection;
using System.Management;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.dtos;
using zenmerio.rdr.domain.models;
using rdrd.DAL;
using rdrjob.Management;
using System.Diagnostics;
using zenmerio.rdr.ueb;

namespace rdrd.JobManagers
{

	public static class JobManager
	{

		/// <summary>
		/// Base path of the worker's HTTP API; requests append monitor, status, pause, resume or
		/// cancel to it.
		/// </summary>
		private const string _apiUri = "api/jobs/";
		private const int _port = 2000;
		
		/// <summary>
		/// Returns AlreadyRunning, Unlicensed, Success or Fail. Success means only that the worker
		/// process was started; the job's own outcome is not awaited.
		/// </summary>
		public static RunJobResult RunJob(int jobid, JobOperationType jobOperationType)
		{
			try
			{
				// noStatus true skips the HTTP status call per worker, since only the job ids are
				// needed here.
				var activeJobs = JobManager.GetRunningJobs(null, true);
				
				if (activeJobs.FirstOrDefault(x => x.JobId == jobid) != null) {
				
					try {
						using (var context = new RdrContext())
						{
							// A request for a job that is already running is still recorded, as a
							// session with result Running whose start and end are both now. A
							// failure to save it is only logged, so the caller still gets
							// AlreadyRunning.
							context.job_sessions.Add(new job_session()
							{
								job_id = jobid,
								start_time = DateTime.Now,
								end_time = DateTime.Now,
								result = JobResult.Running,
								debug_trace = null,
								detail = null,
								operation = jobOperationType
							});
							context.SaveChanges();
						}
					} catch (Exception ex2) {
						Logger.Error(ex2);
					}
					
					return RunJobResult.AlreadyRunning;
				}
				
				using (var uebWrapper = new UebWrapper())
				{
					// When the license check fails nothing is launched, and a failed session whose
					// detail is the JSON-serialized JobStep records the reason.
					if (!uebWrapper.CheckRdrLicense())
					{
						var jobStep = new JobStep();
						jobStep.StartTime = DateTime.Now;
						jobStep.EndTime = DateTime.Now;
						jobStep.Result = JobResult.Failed;
						jobStep.Description = "UB/RS not licensed to run this job or license expired.";

						using (var context = new RdrContext())
						{
							try
							{
								context.job_sessions.Add(new job_session()
								{
									job_id = jobid,
									start_time = DateTime.Now,
									end_time = DateTime.Now,
									result = JobResult.Failed,
									debug_trace = null,
									detail = Extensions.ToJsonSerialized(jobStep),
									operation = jobOperationType
								});
								context.SaveChanges();
							}
							catch (Exception ex2)
							{
								Logger.Error(ex2);
							}
						}
						return RunJobResult.Unlicensed;
					}
				}

				var directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				// The worker reads its job id and operation from these positions, and
				// GetRunningJobs parses them back; job 7 gives "7 " followed by the operation's
				// enum name.
				string arguments = $"{jobid} {jobOperationType}";
				// rdrjob.exe is expected beside the running assembly, and that directory also
				// becomes its working directory.
				var executablePath = Path.Combine(directoryName, "rdrjob.exe");

				// Start rdrjob; the Process object is released once its id is logged, rdrjob runs on.
				using (var process = Process.Start(new ProcessStartInfo(executablePath) { WorkingDirectory = directoryName, Arguments = arguments, UseShellExecute=false, RedirectStandardInput =true}))
				{
					// Only the log line depends on the process object; the method returns Success
					// either way.
					if(process!=null)
						Logger.Information(string.Format("Started job: ({0}) processId: ({1})", jobid, process.Id));
				}

				return RunJobResult.Success;
			}
			catch (Exception ex)
			{
				// Any exception from the running check, the license check or the launch ends here.
				// The full message becomes the failed session's detail, and a failure to save that
				// row is only logged.
				Logger.Error(ex);

				var jobStep = new JobStep();
				jobStep.StartTime = DateTime.Now;
				jobStep.EndTime = DateTime.Now;
				jobStep.Result = JobResult.Failed;
				jobStep.Description = ex.GetFullMessage();
								
				using (var context = new RdrContext())
				{
					try
					{
						context.job_sessions.Add(new job_session()
						{
							job_id = jobid,
							start_time = DateTime.Now,
							end_time = DateTime.Now,
							result = JobResult.Failed,
							debug_trace = null,
							detail = Extensions.ToJsonSerialized(jobStep),
							operation = jobOperationType
						});
						context.SaveChanges();
					}
					catch (Exception ex2)
					{
						Logger.Error(ex2);
					}

				}

				return RunJobResult.Fail;
			}
		}

		/// <summary>
		/// Returns the worker's monitor data on HTTP 200 and null for any other status. Throws
		/// RDRException with NotFound when no worker for the job is found. Network and
		/// deserialization errors are not caught here and reach the caller.
		/// </summary>
		public static JobMonitorDto MonitorJob(int jobId)
		{
			var activeJobs = JobManager.GetRunningJobs(null, true);

			if (activeJobs.All(x => x.JobId != jobId))
				throw new RDRException("Job is not running", HttpStatusCode.NotFound);

			var port = _port + jobId;

			using (HttpClient client = new HttpClient())
			{
				client.BaseAddress = new Uri($"http://localhost:{port}");
				client.DefaultRequestHeaders.Clear();
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				// .Result blocks the calling thread until the worker answers.
				var response = client.GetAsync($"{_apiUri}monitor").Result;
				if (response.StatusCode == HttpStatusCode.OK)
				{
					var monitor = response.Content.ReadAsAsync<JobMonitorDto>().Result;
					return monitor;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Forwards to Execute as a GET to api/jobs/pause on the job's port.
		/// </summary>
		public static RunJobResult PauseJob(int jobId)
		{
			return Execute(jobId, $"{_apiUri}pause", HttpMethod.Get);
		}

		public static RunJobResult ResumeJob(int jobId)
		{
			return Execute(jobId, $"{_apiUri}resume", HttpMethod.Get);
		}


		/// <summary>
		/// Cancel is sent as DELETE, while pause and resume use GET.
		/// </summary>
		public static RunJobResult CancelJob(int jobId)
		{
			return Execute(jobId, $"{_apiUri}cancel", HttpMethod.Delete);
		}


		/// <summary>
		/// Lists the worker processes currently alive. jobs maps job ids to names for the Name
		/// field and may be null; an id missing from it gives a null Name. With noStatus false,
		/// each worker is also asked for its status over HTTP.
		/// </summary>
		public static List<JobProcessDto> GetRunningJobs(Dictionary<int, string> jobs, bool noStatus = false)
		{

			string application_name = "rdrjob.exe";
			
			// On Unix the workers run under mono, so the process name contains mono and rdrjob.exe
			// appears as an argument.
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				ConcurrentBag<JobProcessDto> active_jobs = new ConcurrentBag<JobProcessDto>();
				
				
				List<int> monoPids = new List<int>();
				try
				{
					// Reading a process that exits during the scan can throw, so each failure is
					// ignored and that process is skipped.
					foreach (var proc in Process.GetProcesses())
					{
						try {
							if (proc.ProcessName.Contains("mono")) 
							{
									monoPids.Add(proc.Id);
							}
						} catch { }
					}
				} catch (Exception ex) {
					Logger.Error(ex);
				}
				
				// cmdline holds NUL-separated arguments, for example mono, /path/rdrjob.exe, 7,
				// <operation>, which gives JobId 7. This runs in parallel, so results collect in a
				// ConcurrentBag and come back in no set order.
				Parallel.ForEach(monoPids, p => {
				
				try {
					var commandline = File.ReadAllText($"/proc/{p}/cmdline").Split(new char[]{'\0'}, StringSplitOptions.RemoveEmptyEntries).ToList();
					
					// A command line that is unreadable or has too few entries throws, and the
					// empty catch skips that process.
					if (commandline[1].Contains(application_name)) 
					{
						int jobid;
						// A non-numeric id leaves jobid at 0.
						int.TryParse(commandline[2], out jobid);
						
						var job_name = string.Empty;
						if (jobs != null) {
							job_name = jobs.FirstOrDefault(f => f.Key == jobid).Value;
						}
						
						var jobProcessDto = new JobProcessDto()
						{
							Pid = p.ToString(CultureInfo.InvariantCulture),
							JobId = jobid,
							Operation = commandline[3],
							Status = noStatus ? string.Empty : GetJobStatus(jobid),
							Name = job_name
						};
						active_jobs.Add(jobProcessDto);
					}
				} catch { }
					
				});
				return active_jobs.ToList();
			}

			var activeJobs = new List<JobProcessDto>();
			// Windows command line is "<exe> <jobid> <operation>" split on spaces, so a path with
			// spaces moves these indexes.
			// iterate the Process found; the searcher and its results are released after the loop
			using (var search = new ManagementObjectSearcher($"SELECT * FROM Win32_Process Where Name='{application_name}'"))
			using (var processes = search.Get())
			foreach (var obj in processes)
			{
				// Blank entries from repeated spaces are dropped, leaving the job id at index 1
				// and the operation at index 2.
				var commandLines = obj["CommandLine"].ToString().Split(new[] {' '}).ToArray().Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();

				int jobid;
				int.TryParse(commandLines[1], out jobid);
				
				var job_name = string.Empty;
				if (jobs != null) {
					job_name = jobs.FirstOrDefault(f => f.Key == jobid).Value;
				}
				
				var jobProcessDto = new JobProcessDto()
				{
					Pid = obj["ProcessId"].ToString(),
					JobId = jobid,
					Operation = commandLines[2],
					Status = noStatus ? string.Empty : GetJobStatus(jobid),
					Name = job_name
				};
				activeJobs.Add(jobProcessDto);
			}
			return activeJobs;
		}

		/// <summary>
		/// Asks the worker for its status and returns the body with double quotes removed, so a
		/// JSON string "Paused" becomes Paused. A non-success reply, an unreachable port or any
		/// exception all give "Fail".
		/// </summary>
		private static string GetJobStatus(int jobId)
		{
			var port = _port + jobId;
			try
			{
				using (HttpClient client = new HttpClient())
				{
					client.BaseAddress = new Uri($"http://localhost:{port}");
					client.DefaultRequestHeaders.Clear();
					client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

					var response = client.GetAsync($"{_apiUri}status").Result;
					if (response.IsSuccessStatusCode)
					{
						var status = response.Content.ReadAsStringAsync().Result.Replace("\"", "");
						return status;
					}
				}

				return RunJobResult.Fail.ToString();
			}
			catch
			{
				return RunJobResult.Fail.ToString();
			}

		}
		
		/// <summary>
		/// Sends a control request to a running worker. Returns ProcessNoLongerExists when the job
		/// is not in the process list and Success only for 200 OK, so a 204 counts as Fail. Any
		/// exception is logged and gives Fail.
		/// </summary>
		private static RunJobResult Execute(int jobId, string uri, HttpMethod method)
		{
			try
			{

				var activeJobs = JobManager.GetRunningJobs(null, true);

				if (activeJobs.All(x => x.JobId!=jobId))
				{
					Logger.Information("Job is not running " + jobId);
					return RunJobResult.ProcessNoLongerExists;
				}
				
				var port = _port + jobId;
				Task<HttpResponseMessage> response = null;

				using (HttpClient client = new HttpClient())
				{
					client.BaseAddress = new Uri($"http://localhost:{port}");
					client.DefaultRequestHeaders.Clear();
					client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

					if (method == HttpMethod.Get)
					{
						response = client.GetAsync(uri);
					}

					if (method == HttpMethod.Delete)
					{
						response = client.DeleteAsync(uri);
					}

					// .Result blocks until the worker replies.
					if (response.Result.StatusCode != HttpStatusCode.OK)
					{
						return RunJobResult.Fail;
					}

					return RunJobResult.Success;
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return RunJobResult.Fail;
			}
		}
	}
}
