// Stand-in for the job runner process (the real runner drives hypervisors and is
// not rebuilt). This stand-in only answers the daemon's job control API.
//
// Usage: mono rdrjob.exe <jobId> <operation>
// Serves http://localhost:(2000 + jobId)/api/jobs/ :
//   GET    monitor  -> JobMonitorDto as JSON
//   GET    status   -> status as a JSON string, e.g. "Running"
//   GET    pause    -> status Paused
//   GET    resume   -> status Running
//   DELETE cancel   -> answers 200, then the process exits
// Progress goes up by 1 per second of running time; at 100 the process exits.
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using zenmerio.rdr.domain.dtos;

namespace rdrjob
{
    /// <summary>
    /// Answers one request at a time on the main thread until a cancel request arrives, while a
    /// background thread exits the process once Progress reaches 100. Progress is the stopwatch's
    /// whole elapsed seconds, capped at 100, and pause stops the stopwatch, so a job paused at 42.7
    /// s reports 42 until it is resumed. stateLock guards the status and the stopwatch across both
    /// threads; Handle's nested Progress call takes the lock again, which Monitor allows. A method
    /// or path outside the five routes gets 404.
    /// </summary>
    public static class Program
    {
        private const string Running = "Running";
        private const string Paused = "Paused";

        private static readonly object stateLock = new object();
        private static readonly Stopwatch runTime = new Stopwatch();
        private static string status = Running;
        private static int jobId;
        private static string operation;

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out jobId) || jobId < 0)
            {
                Console.Error.WriteLine("usage: rdrjob.exe <jobId> <operation>");
                return 1;
            }
            operation = args[1];

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{2000 + jobId}/api/jobs/");
            listener.Start();
            Console.WriteLine($"rdrjob stand-in: job {jobId} ({operation}) on port {2000 + jobId}");

            runTime.Start();
            var watcher = new Thread(WatchProgress) { IsBackground = true };
            watcher.Start();

            bool cancelled = false;
            while (!cancelled)
            {
                cancelled = Handle(listener.GetContext());
            }

            listener.Close();
            Console.WriteLine($"rdrjob stand-in: job {jobId} cancelled");
            Environment.Exit(0);
            return 0;
        }

        private static void WatchProgress()
        {
            while (true)
            {
                if (Progress() >= 100)
                {
                    Console.WriteLine($"rdrjob stand-in: job {jobId} finished");
                    Thread.Sleep(1000);
                    Environment.Exit(0);
                }
                Thread.Sleep(250);
            }
        }

        private static int Progress()
        {
            lock (stateLock)
            {
                return (int)Math.Min(100, runTime.Elapsed.TotalSeconds);
            }
        }

        // Answers one request; returns true when the job was cancelled.
        private static bool Handle(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            string path = context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            bool exitAfter = false;
            object body = null;

            lock (stateLock)
            {
                if (method == "GET" && path == "/api/jobs/monitor")
                {
                    body = new JobMonitorDto
                    {
                        JobId = jobId,
                        Operation = operation,
                        Status = status,
                        Progress = Progress()
                    };
                }
                else if (method == "GET" && path == "/api/jobs/status")
                {
                    body = status;
                }
                else if (method == "GET" && path == "/api/jobs/pause")
                {
                    status = Paused;
                    runTime.Stop();
                    body = status;
                }
                else if (method == "GET" && path == "/api/jobs/resume")
                {
                    status = Running;
                    runTime.Start();
                    body = status;
                }
                else if (method == "DELETE" && path == "/api/jobs/cancel")
                {
                    body = "Cancelled";
                    exitAfter = true;
                }
            }

            try
            {
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                else
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (ObjectDisposedException)
            {
                // The listener already answered this request itself (e.g. 411).
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"rdrjob stand-in: response failed: {e.Message}");
            }

            return exitAfter;
        }
    }
}
