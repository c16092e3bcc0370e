/*
 * Takes one snapshot of machine statistics and tags it with the client and machine identifiers
 * from the application settings. It then serializes the snapshot to JSON, packs it with
 * Utils.Compress and posts it as a single form field named data to the configured server.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;

namespace StatsRecorder
{
    class Program
    {
        static void Main(string[] args)
        {
            // Monitor catches its own exceptions, so a failed run still posts an object that
            // carries the Error message and the two identifiers.
            var stats = Work.Monitor();
            stats.ClientID = System.Configuration.ConfigurationManager.AppSettings["ClientId"];
            stats.MachineID = System.Configuration.ConfigurationManager.AppSettings["MachineId"];
            
            string url = System.Configuration.ConfigurationManager.AppSettings["Url"];
            string json = JsonConvert.SerializeObject(stats);
            string data = Utils.Compress(json);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(url);
                var dict = new System.Collections.Generic.Dictionary<string, string>();
                dict["data"] = data;
                var encodedContent = new FormUrlEncodedContent(dict);                    
                // Blocking on Result keeps Main from returning before the POST completes; the
                // response text is read and then left unused.
                var result = client.PostAsync(url + "/Home/PutData", encodedContent).Result;
                string resultContent = result.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
