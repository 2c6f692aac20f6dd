/*
 * Turns exceptions thrown by Web API actions into HTTP responses whose body is the exception's
 * full message. The status code depends on the exception type, and only unexpected exceptions are
 * logged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using zenmerio.rdr.common;

namespace rdrd.Tools
{
    public class CustomExceptionFilterAttribute : ExceptionFilterAttribute
    {
        /// <summary>
        /// Type checks run in order and the first match wins, so subclasses such as
        /// ArgumentNullException also get 406.
        /// </summary>
        public override void OnException(HttpActionExecutedContext context)
        {
            HttpResponseMessage response = null;

            if (context.Exception is HttpResponseException)
            {
                // Any HttpResponseException becomes 404, and the response it carries is not used.
                response = new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent(context.Exception.GetFullMessage())
                };
            }
            else if (context.Exception is ArgumentException)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                {
                    Content = new StringContent(context.Exception.GetFullMessage())
                };
            }
            else if (context.Exception is RDRException)
            {
                RDRException ex = (RDRException)context.Exception;
                // RDRException supplies its own status code.
                response = new HttpResponseMessage(ex.HttpStatusCode)
                {
                    Content = new StringContent(context.Exception.GetFullMessage())
                };
            }
            else
            {
                // Only this fallback branch logs, with the stack trace, before returning 500.
                Logger.Error(context.Exception.GetFullMessage() + " - " + context.Exception.StackTrace);
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(context.Exception.GetFullMessage())
                };
            }

            // Setting Response makes Web API send this message in place of the unhandled
            // exception.
            context.Response = response;
        }
    }
}
