using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace zenmerio.rdr.domain.models
{
    /// <summary>
    /// A job's schedule; its id is its job's id. days_of_week is a comma-separated list of day
    /// names, or "*" for every day.
    /// </summary>
    public class schedule
    {
        [Key, ForeignKey("job"), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int id { get; set; }
        public string days_of_week { get; set; }
        public DateTime end_time { get; set; }
        public IntervalUnit interval_unit { get; set; }
        public short interval_value { get; set; }
        public bool is_interval { get; set; }
        public DateTime start_time { get; set; }

        public job job { get; set; }

        /// <summary>
        /// E.g. "Monday,Friday at 22:30" or "Every day every 15 Minutes from 08:00 to 18:00".
        /// </summary>
        public string Summary()
        {
            var days = days_of_week == "*" ? "Every day" : days_of_week;
            return is_interval
                ? $"{days} every {interval_value} {interval_unit} from {start_time:HH:mm} to {end_time:HH:mm}"
                : $"{days} at {start_time:HH:mm}";
        }
    }
}
