/*
 * Quartz job that sends the compliance report through ReportHelper. It skips silently when the
 * license check fails, and any error from sending is logged and not rethrown.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using zenmerio.rdr.common;
using rdrd.Tools;
using zenmerio.rdr.ueb;

namespace rdrd.Scheduler
{
	public class ScheduledReport : IJob
	{

		public Task Execute(IJobExecutionContext context)
		{
			using(var uebWrapper = new UebWrapper())
			{
				if (!uebWrapper.CheckRdrLicense())
				{
					return Task.CompletedTask;
				}
			}

			Logger.Information("Send Compliance Report");

			try
			{
				ReportHelper.SendComplianceReport(null, null);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			return Task.CompletedTask;
		}
	}
}
