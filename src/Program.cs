/*
 * Runs the daemon. It sets up logging, applies database migrations and loads app tests. It then
 * hosts the REST API on localhost port 8085 and starts the Quartz scheduler with the maintenance
 * task, the compliance report and each enabled job schedule. The main thread blocks on ShutDown
 * until it is signalled, after which the web host is disposed. Unhandled exceptions are logged and
 * forwarded as JSON through Helper.Run_Elkcollect.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using rdrd.DAL;
using zenmerio.rdr.domain.models;
using rdrjob.Management;
using Serilog;
using System.Linq;
using Quartz;
using Quartz.Impl;
using rdrd.Scheduler;
using Microsoft.EntityFrameworkCore;
using zenmerio.rdr.common;


namespace rdrd
{
	internal class Program
	{

		/// <summary>
		/// Any code that calls Set on this releases Main, which then ends the daemon.
		/// </summary>
		public static ManualResetEvent ShutDown = new ManualResetEvent(false);


		private static void Main(string[] args)
		{

			Thread.CurrentThread.Name = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;


			// Fixed path on Unix; other platforms log to a logs folder under the current
			// directory.
			var LogsPath = "/usr/bp/logs.dir/rdr/";

			if (Environment.OSVersion.Platform != PlatformID.Unix)
			{
				LogsPath = Path.Combine(Directory.GetCurrentDirectory(), "logs");
			}

			var logName = "rdrd-{Date}.log";
			logName = Path.Combine(LogsPath, logName);

			zenmerio.rdr.common.Logger.Init(logName, true);
			// Serilog's static Log uses the same logger instance as Logger.
			Log.Logger = Logger._logger;

			Logger.Information("Seeding Database");
			// Migrations must finish before anything reads tables, including schedule loading and
			// the API.
			SeedData();

			Logger.Information("Loading AppTests");

			AppTestsData.LoadfromFile();


			Logger.Information("Starting ReliableDR daemon");

			using (WebApp.Start<Startup>("http://localhost:8085"))
			{

				Logger.Information("REST API Listening on http://localhost:8085");

				// Starts Quartz Scheduler
				JobScheduler.StartScheduler();

				// Schedule Maintenance Task
				JobScheduler.AddMaintenanceTask();
				JobScheduler.AddComplianceReport();

				// Add Job Schedules
				LoadSchedulerJobs();

				// Blocks here; leaving the using block disposes WebApp, which stops the listener.
				ShutDown.WaitOne();

				Logger.Information("Exiting rdrd daemon...");
			}
		}

		/// <summary>
		/// Loads every job with its schedule, then keeps the enabled jobs that have one; the filter
		/// runs in memory after the first ToList.
		/// </summary>
		private static void LoadSchedulerJobs()
		{
			using (var context = new DAL.RdrContext())
			{
				context.jobs
					.Include(x => x.schedule)
					.ToList()
					.Where(w => w.schedule != null && w.is_enabled)
					.ToList()
					.ForEach(f => JobScheduler.AddJobSchedule(f.id, f.schedule));

			}
		}

		private static void SeedData()
		{
			using (var context = new DAL.RdrContext())
			{
				// Applies pending EF Core migrations, creating the database if it does not exist.
				context.Database.Migrate();
				context.SaveChanges();
			}
		}


		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Logger.Error("CurrentDomain_UnhandledException()");
			Logger.Error((Exception) e.ExceptionObject);
			Invoke_ElkCollect_Exception((Exception) e.ExceptionObject);
		}
		
		/// <summary>
		/// Serializes an object with exception and module properties through Json.NET and passes it
		/// to Helper.Run_Elkcollect under the rdr_exception name.
		/// </summary>
		private static void Invoke_ElkCollect_Exception(Exception ex)
		{
			var rdr_exception = "rdr_exception";
			dynamic messageStore = new System.Dynamic.ExpandoObject();
		    messageStore.exception = ex;
		    messageStore.module = "rdrd";

		    var jsonObject = JsonConvert.SerializeObject(messageStore);

		    var id = $"rdrd_exception.elkcollect";

		    Helper.Run_Elkcollect(jsonObject, id, rdr_exception);
		}
	}
}
