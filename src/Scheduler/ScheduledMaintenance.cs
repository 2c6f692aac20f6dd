/*
 * Quartz job that prunes old data. It deletes job_session rows and log files older than a
 * retention period in days, read from the sessionretained app setting. The two steps run in
 * sequence with separate error handling, so a failure in one is logged and the other still runs.
 */
using System;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Quartz;
using zenmerio.rdr.common;
using rdrd.DAL;
using rdrd.Tools;

namespace rdrd.Scheduler
{
	public class ScheduledMaintenance : IJob
	{
		public Task Execute(IJobExecutionContext context)
		{
			Logger.Information("Start Maintenance RDR");

			//Remove old job sessions

			Logger.Information("Start Remove old sessions");

			int sessionretained = 0;
			int.TryParse(ConfigurationManager.AppSettings["sessionretained"], out sessionretained);
			// A missing, non-numeric, zero or negative setting falls back to 30 days.
			if (sessionretained <= 0)
			{
				sessionretained = 30;
			}

			Logger.Information(string.Format("Session Retained: {0}", sessionretained));

			try
			{

				// The cutoff is midnight today minus N days. With N = 30, sessions started 31 or
				// more calendar days back are removed, whatever their time of day.
				var dt = DateTime.Today.AddDays(-sessionretained);
				using (var rdr = new RdrContext())
				{
					// Matching rows are loaded, each is marked Deleted, and all are removed in a
					// single SaveChanges.
					rdr.job_sessions.Where(w => w.start_time < dt)
						.ToList()
						.ForEach(f => rdr.Entry(f).State = Microsoft.EntityFrameworkCore.EntityState.Deleted);
					rdr.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			Logger.Information("End Remove old sessions");

			//Remove old log files

			Logger.Information("Start Remove old log files");

			try
			{

				// The log folder chosen in Main and handed to Logger.Init.
				string logDirPath = Logger.LogsPath + "/";
				logDirPath = logDirPath.Replace(@"/_Stateless", @"");

				if (Directory.Exists(logDirPath))
				{
					DirectoryInfo di = new DirectoryInfo(logDirPath);

					// Age counts whole days since creation, so with N = 30 a file 29.9 days old is
					// kept. Each file that cannot be deleted is skipped silently.
					di.GetFiles().Where(w => (DateTime.Now - w.CreationTime).Days >= sessionretained).ToList()
						.ForEach(f =>
					{
						try
						{
							f.Delete();
						}
						catch (Exception ex)
						{							
						}
					});
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			Logger.Information("End Remove old log files");
			
			Logger.Information("End Maintenance RDR");
			return Task.CompletedTask;
		}
	}
}
