// Stand-in for the stats server, the product's own web site, which is not in this repository.
// It receives the snapshots that StatsRecorder posts to /Home/PutData and prints them.
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace StatsRecorder
{
    class StatsServer
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:5000/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/Home/PutData")
                {
                    string form;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        form = reader.ReadToEnd();
                    string data = form.Split('&').Where(f => f.StartsWith("data=")).Select(f => WebUtility.UrlDecode(f.Substring(5))).FirstOrDefault();
                    var stats = JsonConvert.DeserializeObject<AllData>(Utils.Decompress(data));
                    Console.Out.WriteLine("ClientID " + stats.ClientID + " MachineID " + stats.MachineID);
                    if (stats.Error != null)
                        Console.Out.WriteLine("Error " + stats.Error);
                    foreach (var res in stats.Data)
                        Console.Out.WriteLine(res.Resource + " " + res.Value + " " + res.MaxValue + " " + string.Join(" ", res.Processes.Select(f => f.Name + "=" + f.Value)));
                    context.Response.StatusCode = 200;
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }
    }
}
