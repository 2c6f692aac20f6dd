using System;
using System.IO;
using Newtonsoft.Json;

namespace zenmerio.rdr.common
{
    public static class Helper
    {
        /// <summary>
        /// One settings object shared by the API's JSON formatter and the Extensions' (de)serializers.
        /// </summary>
        public static JsonSerializerSettings GetJsonSerializerSettings { get; } = new JsonSerializerSettings();

        /// <summary>
        /// Hands a JSON record to the appliance's log collector: one line with the type and the
        /// JSON, appended to the file named id in the log folder given to Logger.Init.
        /// </summary>
        public static void Run_Elkcollect(string json, string id, string type)
        {
            Directory.CreateDirectory(Logger.LogsPath);
            File.AppendAllText(Path.Combine(Logger.LogsPath, id), $"{DateTime.Now:o} {type} {json}{Environment.NewLine}");
        }
    }
}
