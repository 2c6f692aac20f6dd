using System;
using System.Net;

namespace zenmerio.rdr.common
{
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    /// <summary>
    /// What an attempt to start or control a job process came to; the API answers its text.
    /// </summary>
    public enum RunJobResult
    {
        [StringValue("Success")]
        Success,
        [StringValue("Fail")]
        Fail,
        [StringValue("Job is already running")]
        AlreadyRunning,
        [StringValue("Job canceled")]
        Canceled,
        [StringValue("UB/RS not licensed to run this job or license expired.")]
        Unlicensed,
        [StringValue("Job process no longer exists")]
        ProcessNoLongerExists
    }

    /// <summary>
    /// An error that carries the HTTP status the API answers with.
    /// </summary>
    public class RDRException : Exception
    {
        public RDRException(string message, HttpStatusCode httpStatusCode) : base(message)
        {
            HttpStatusCode = httpStatusCode;
        }

        public HttpStatusCode HttpStatusCode { get; }
    }
}
