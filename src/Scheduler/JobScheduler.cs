/*
 * Keeps one process-wide Quartz scheduler that runs recurring work: per-job schedules built from a
 * schedule record, plus a nightly maintenance job and a midnight compliance report. StartScheduler
 * must run first, because every other method uses the shared QuartzScheduler property that it
 * sets. Each registration first deletes any job already under the same key and then builds a job
 * detail and a trigger, so calling it again replaces the schedule instead of duplicating it. Day
 * lists are parsed by GetDaysOfWeek, and GetNextRunTime reports the next firing of each registered
 * trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using zenmerio.rdr.common;
using zenmerio.rdr.domain.models;
using IntervalUnit = zenmerio.rdr.domain.models.IntervalUnit;

namespace rdrd.Scheduler
{
    public static class JobScheduler
    {
        /// <summary>
        /// Set only by StartScheduler and null until then.
        /// </summary>
        private static IScheduler QuartzScheduler { get; set; }

        public static void StartScheduler()
        {
            ISchedulerFactory schedulerFactory = new StdSchedulerFactory();
            // GetScheduler is asynchronous, and .Result blocks until the scheduler instance is
            // available.
            QuartzScheduler = schedulerFactory.GetScheduler().Result;
            QuartzScheduler.Start();
        }

        public static void StopScheduler()
        {
            // Passing false means Shutdown does not wait for running jobs to finish.
            QuartzScheduler.Shutdown(false);
        }

        public static void AddJobSchedule(int jobId, schedule schedule)
        {
            // The old schedule is dropped before the day list is checked, so a schedule with an
            // empty day list removes the job's previous schedule and adds nothing.
            if (QuartzScheduler.CheckExists(new JobKey("job_" + jobId)).Result)
            {
                RemoveSchedule(jobId);
            }

            if (string.IsNullOrEmpty(schedule.days_of_week))
            {
                Logger.Warning(string.Format("Ignoring schedule for jobid={0} because it contains an empty list of days of week", jobId));
                return;
            }

            // The job key is "job_" plus the id, the same key RemoveSchedule deletes, and
            // ScheduledJob reads the id back from the "jobid" entry.
            IJobDetail job = JobBuilder.Create<ScheduledJob>()
                .WithIdentity("job_" + jobId)
                .UsingJobData("jobid", jobId)
                .Build();

            // The trigger is named by the bare id, so GetNextRunTime reports it under that number.
            // A start_time in the past is replaced by the current time.
            TriggerBuilder triggerBuilder = TriggerBuilder.Create()
                .WithIdentity(jobId.ToString())
                .UsingJobData("jobid", jobId)
                .StartAt(schedule.start_time > DateTime.Now ? schedule.start_time : DateTime.Now);

            // Non-interval schedules fire once on each selected day at the hour and minute of
            // start_time. For example, start_time 14:05 with "Monday,Friday" fires at 14:05 on
            // Mondays and Fridays.
            if (!schedule.is_interval)
            {
                triggerBuilder.WithSchedule(CronScheduleBuilder
                    .AtHourAndMinuteOnGivenDaysOfWeek(schedule.start_time.TimeOfDay.Hours, schedule.start_time.TimeOfDay.Minutes, GetDaysOfWeek(schedule.days_of_week).ToArray())
                    .WithMisfireHandlingInstructionIgnoreMisfires());
            }
            else
            {
                // Interval schedules repeat between the clock times of start_time and end_time on
                // the selected days. Any unit other than Minutes is treated as hours, so
                // interval_value 2 in hours becomes every 120 minutes.
                triggerBuilder.WithDailyTimeIntervalSchedule(x =>
                {
                    x.WithMisfireHandlingInstructionIgnoreMisfires()
                        .OnDaysOfTheWeek(GetDaysOfWeek(schedule.days_of_week).ToArray())
                        .StartingDailyAt(new TimeOfDay(schedule.start_time.Hour, schedule.start_time.Minute))
                        .EndingDailyAt(new TimeOfDay(schedule.end_time.Hour, schedule.end_time.Minute))
                        .WithIntervalInMinutes(schedule.interval_unit == IntervalUnit.Minutes ? schedule.interval_value : schedule.interval_value * 60);
                });
            }

            ITrigger trigger = triggerBuilder.Build();

            // A scheduling failure is only logged, and the caller gets no signal that the job has
            // no schedule.
            try
            {
                QuartzScheduler.ScheduleJob(job, trigger).Wait();
            }
            catch (Exception ex)
            {
                Logger.Warning(string.Format("Error scheduling job {0} : {1}", jobId, ex.GetFullMessage()));
            }
        }

        public static void RemoveSchedule(int jobid)
        {
            QuartzScheduler.DeleteJob(new JobKey("job_" + jobid));
        }

        /// <summary>
        /// Maps each trigger's name to its next fire time, converted from UTC to local time and
        /// formatted as a string. Job triggers appear under their numeric id and the built-in ones
        /// under their fixed names.
        /// </summary>
        public static Dictionary<string, string> GetNextRunTime()
        {
            return QuartzScheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup()).Result
                .Select(triggerKey => QuartzScheduler.GetTrigger(triggerKey).Result)
                .ToDictionary(
                    trigger => trigger.Key.Name,
                    trigger => TimeZone.CurrentTimeZone.ToLocalTime(trigger.GetNextFireTimeUtc().Value.DateTime).ToString());
        }

        /// <summary>
        /// Splits the list on commas and matches each token exactly and case-sensitively. Unknown
        /// tokens, including ones with spaces around them, are skipped, so "Monday, Friday" yields
        /// only Monday. "*" adds all seven days and repeats are kept, so "*,Monday" gives eight
        /// entries.
        /// </summary>
        private static List<DayOfWeek> GetDaysOfWeek(string days)
        {
            List<DayOfWeek> daysOfWeek = new List<DayOfWeek>();

            foreach (string day in days.Split(','))
            {
                switch (day)
                {
                    case "*":
                        daysOfWeek.Add(DayOfWeek.Sunday);
                        daysOfWeek.Add(DayOfWeek.Monday);
                        daysOfWeek.Add(DayOfWeek.Tuesday);
                        daysOfWeek.Add(DayOfWeek.Wednesday);
                        daysOfWeek.Add(DayOfWeek.Thursday);
                        daysOfWeek.Add(DayOfWeek.Friday);
                        daysOfWeek.Add(DayOfWeek.Saturday);
                        break;
                    case "Sunday":
                        daysOfWeek.Add(DayOfWeek.Sunday);
                        break;
                    case "Monday":
                        daysOfWeek.Add(DayOfWeek.Monday);
                        break;
                    case "Tuesday":
                        daysOfWeek.Add(DayOfWeek.Tuesday);
                        break;
                    case "Wednesday":
                        daysOfWeek.Add(DayOfWeek.Wednesday);
                        break;
                    case "Thursday":
                        daysOfWeek.Add(DayOfWeek.Thursday);
                        break;
                    case "Friday":
                        daysOfWeek.Add(DayOfWeek.Friday);
                        break;
                    case "Saturday":
                        daysOfWeek.Add(DayOfWeek.Saturday);
                        break;
                }
            }

            return daysOfWeek;
        }

        /// <summary>
        /// Registers the maintenance job under the fixed key MaintenanceRdr, replacing any earlier
        /// one, to run every day at 23:30.
        /// </summary>
        public static void AddMaintenanceTask()
        {
            if (QuartzScheduler.CheckExists(new JobKey("MaintenanceRdr")).Result)
            {
                QuartzScheduler.DeleteJob(new JobKey("MaintenanceRdr"));
            }

            IJobDetail job = JobBuilder.Create<ScheduledMaintenance>()
                .WithIdentity("MaintenanceRdr")
                .Build();

            TriggerBuilder triggerBuilder = TriggerBuilder.Create()
                .WithIdentity("MaintenanceRdr")
                .StartAt(DateTime.Now);

            triggerBuilder.WithSchedule(CronScheduleBuilder
                .AtHourAndMinuteOnGivenDaysOfWeek(23, 30, GetDaysOfWeek("*").ToArray())
                .WithMisfireHandlingInstructionIgnoreMisfires());

            ITrigger trigger = triggerBuilder.Build();
            QuartzScheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// Uses the same steps as AddMaintenanceTask with the key ReportRdr and fires every day at
        /// 00:00.
        /// </summary>
        public static void AddComplianceReport()
        {
            if (QuartzScheduler.CheckExists(new JobKey("ReportRdr")).Result)
            {
                QuartzScheduler.DeleteJob(new JobKey("ReportRdr"));
            }

            IJobDetail job = JobBuilder.Create<ScheduledReport>()
                .WithIdentity("ReportRdr")
                .Build();

            TriggerBuilder triggerBuilder = TriggerBuilder.Create()
                .WithIdentity("ReportRdr")
                .StartAt(DateTime.Now);

            triggerBuilder.WithSchedule(CronScheduleBuilder
                .AtHourAndMinuteOnGivenDaysOfWeek(0, 0, GetDaysOfWeek("*").ToArray())
                .WithMisfireHandlingInstructionIgnoreMisfires());

            ITrigger trigger = triggerBuilder.Build();
            QuartzScheduler.ScheduleJob(job, trigger);
        }
    }
}
