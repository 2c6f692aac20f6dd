/*
 * Reads every *.json file in apptests/json under the application base directory and adds one
 * deserialized AppTestGroupDto per file to the shared static groups list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using zenmerio.rdr.domain.dtos;
using Newtonsoft.Json;
using Serilog;

namespace rdrd.DAL
{
    public static class AppTestsData
    {
        public static List<zenmerio.rdr.domain.dtos.AppTestGroupDto> groups = new List<zenmerio.rdr.domain.dtos.AppTestGroupDto>();

        public static void LoadfromFile()
        {
            var filelist = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apptests/json"), "*.json");

            foreach (var file in filelist)
            {
                var jsonData = File.ReadAllText(file);
                var one = JsonConvert.DeserializeObject<AppTestGroupDto>(jsonData);
                // The list is never cleared, so each extra call appends duplicate groups.
                groups.Add(one);
            }
        }
    }
}
