/*
 * Gathers a one-shot snapshot of CPU, RAM, disk I/O, network, disk space, process and thread
 * figures on a Mono host, using performance counters, /proc files and DriveInfo. Monitor wraps
 * TakeStats, so any exception becomes an AllData holding only the message. TakeStats adds one
 * ResData per resource to AllData.Data, and most of them carry a top-ten ProcessValue list. Disk
 * I/O rates need state across runs: each run writes per-name byte totals to a helper file in the
 * working directory and compares them with the previous run's file. As a result, the DISK entry
 * appears only when an earlier snapshot exists and is at most two minutes old. Utils packs a
 * string as a 4-byte length prefix plus gzip data in Base64, and Decompress reverses that layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using System.IO.Compression;
using Mono.Unix;
using Mono.Unix.Native;

namespace StatsRecorder
{
    public class Work
    {
        public static AllData Monitor()
        {
            try
            {
                return TakeStats();
            }
            catch (Exception ex)
            {
                // The stack trace goes only to the console; the returned object carries the
                // message alone and an empty Data list.
                Console.Out.WriteLine(ex.Message + " " + ex.StackTrace);
                return new AllData { Error = ex.Message };
            }
        }
        
        /// <summary>
        /// Sleeps one second for total CPU, one for per-process CPU and one more per network
        /// interface, so a single call takes several seconds.
        /// </summary>
        private static AllData TakeStats()
        {
            AllData data = new AllData();
            float cpuScore = 0;
                       
            // Give the procc some time to do stuff
            using (var cpuCounter = new PerformanceCounter())
            {
                cpuCounter.CategoryName = "Processor";
                cpuCounter.CounterName = "% Processor Time";
                cpuCounter.InstanceName = "_Total";
                // The first NextValue on a rate counter only sets a baseline; the reading after
                // the one-second sleep is the average over that interval.
                cpuCounter.NextValue();
                System.Threading.Thread.Sleep(1000);
                // The cast to int drops the fraction before the later Math.Round, so 37.9 becomes
                // 37.
                cpuScore = (int)cpuCounter.NextValue();
            }
            var dictionary = new Dictionary<string, PerformanceCounter>(); // This holds a pointer to the counters so you can keep using them
            List<ProcessValue> processTime = new List<ProcessValue>();
            
            try
            {
                var cat = new PerformanceCounterCategory("Process");
                var instances = cat.GetInstanceNames();
                foreach (var instance in instances)
                {
                    // Can't do a total of all instances because it returns over 100% most of the time
                    var processCounter = new PerformanceCounter("Process", "% Processor Time", instance, true);
                    dictionary[instance] = processCounter;

                    processCounter.NextValue(); // The first value is always 0 so we do that here to not do it later on
                }
                System.Threading.Thread.Sleep(1000); // Give the procc some time to do stuff
                instances = cat.GetInstanceNames();
                foreach (var instance in instances)
                {
                    // Only instances that had a primed counter from the first pass are read, so
                    // processes that started during the sleep are skipped.
                    if (dictionary.ContainsKey(instance))
                    {
                        double val = dictionary[instance].NextValue();

                        processTime.Add(new ProcessValue() { Name = GetName(instance), Value = (long)Math.Round(val, 0) });
                    }
                }
                
                // Counts lines in /proc/cpuinfo that begin with processor, one per logical CPU.
                var cores = System.IO.File.ReadAllText("/proc/cpuinfo").Split('\n').ToList().Count(f => f.StartsWith("processor"));
                // Sums the percentages per name and divides by cores * 2. For example, 4 cores
                // with two instances at 120 and 40 give 160 / 8 = 20. Names that round to 0 are
                // dropped, and the ten highest are kept.
                processTime = processTime.GroupBy(f => f.Name).Select(f => new ProcessValue() { Name = f.Key, Value = (int)Math.Round((double)f.Sum(z => z.Value) / (cores * 2), 0) }).Where(f => f.Value > 0).OrderByDescending(f => f.Value).Take(10).ToList();

            }
            finally
            {
                // Disposes every counter from the first pass, even when reading or grouping threw.
                foreach (var closer in dictionary)
                    closer.Value.Dispose(); // close the counters
            }
            data.Data.Add(new ResData() { Value = (long)Math.Round(cpuScore, 0), Processes = processTime, Resource = Resource.CPU });
            
            var memProcesses = new List<ProcessValue>();

            long totalRAM = 0;
            // The counter value is divided by 1048576 to give whole megabytes, and that figure
            // becomes MaxValue for RAM.
            using (var ramCounter = new PerformanceCounter("Mono Memory", "Total Physical Memory"))
                totalRAM = (long)Math.Round(ramCounter.NextValue() / 1048576, 0);

            var processCategory = new PerformanceCounterCategory("Process");
            var memoryInstances = processCategory.GetInstanceNames();
            foreach (var instance in memoryInstances)
            {
                // Each instance gets a counter that is read once and disposed; Working Set is an
                // instantaneous value, so no priming read or sleep is needed.
                using (var processCounter = new PerformanceCounter("Process", "Working Set", instance, true))
                {
                    double val = processCounter.NextValue();
                    
                    memProcesses.Add(new ProcessValue() { Name = GetName(instance), Value = (long)Math.Round(val, 0) });
                }
            }
            // Byte values are summed per name and converted to MB: 3145728 + 1048576 = 4194304
            // bytes gives 4. Names with half a megabyte or less round to 0 and are dropped.
            memProcesses = memProcesses.GroupBy(f => f.Name).Select(f => new ProcessValue() { Name = f.Key, Value = (long)Math.Round(f.Sum(z => z.Value) / 1048576.0, 0) }).Where(f => f.Value > 0).OrderByDescending(f => f.Value).Take(10).ToList();
            
            double ramUsedMb = 0;
            string meminfo = "/proc/meminfo";
            using (TextReader tr = new StreamReader(meminfo))
            {
                var result = tr.ReadLine();
                while (result != null)
                {
                    // Only the MemFree line is used, and its kB value divided by 1024 is taken
                    // from totalRAM. For example, 8192 MB total and MemFree 2097152 kB give 8192 -
                    // 2048 = 6144 MB used. If the line is never found, ramUsedMb stays 0.
                    if (result.StartsWith("MemFree:"))
                    {
                        string[] values = result.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        ramUsedMb = totalRAM - Convert.ToDouble(values[1]) / 1024;
                        break;
                    }
                    result = tr.ReadLine();
                }
            }

            data.Data.Add(new ResData()
            {
                Value = (int)Math.Round(ramUsedMb, 0),
                MaxValue = totalRAM,
                Processes = memProcesses,
                Resource = Resource.RAM
            });
            
            var diskProcess = new List<ProcessValue>();

            // This one process list serves both the /proc/<pid>/io reads and the rate pass below.
            var procs = Process.GetProcesses();
            
            // Must be read before InsertDiskData overwrites the helper file with this run's
            // totals.
            var previous = GetDiskData();

            var current = new DiskData();

            foreach(Process p in procs)
            {
                try
                {
                    var nm = "/proc/" + (p.Id) + "/io";

                    UnixFileSystemInfo info = null;
                    // Files the current user cannot read are skipped, and any other failure for
                    // one process is swallowed by the empty catch so the loop continues.
                    if (File.Exists(nm) && UnixFileSystemInfo.TryGetFileSystemEntry(nm, out info) && info.CanAccess(AccessModes.R_OK)) // check if we have access to the file
                    {
                        using (StreamReader file = new StreamReader(nm))
                        {
                            string line;
                            while ((line = file.ReadLine()) != null)
                            {
                                if (line.StartsWith("read_bytes"))
                                {
                                    string[] spl = line.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                                    var rr = Convert.ToInt64(spl[1]);

                                    // Totals are keyed by GetName, so processes that share a name
                                    // add into one entry; read_bytes of 1000 and 500 store 1500.
                                    current.ReadBytes[GetName(p.ProcessName)] = (current.ReadBytes.ContainsKey(GetName(p.ProcessName)) ? current.ReadBytes[GetName(p.ProcessName)] : 0) + rr;
                                }
                                if (line.StartsWith("write_bytes"))
                                {
                                    string[] spl = line.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                                    var rr = Convert.ToInt64(spl[1]);

                                    current.WrittenBytes[GetName(p.ProcessName)] = (current.WrittenBytes.ContainsKey(GetName(p.ProcessName)) ? current.WrittenBytes[GetName(p.ProcessName)] : 0) + rr;
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
                
            }
            // Saved at once so the next run compares against this snapshot, whether or not a DISK
            // entry is produced now.
            InsertDiskData(current);
            if(previous != null)
            {
                var time = (current.RecordData - previous.RecordData);
                // Rates are reported only when the stored snapshot is at most two minutes old; a
                // stale or missing snapshot yields no DISK entry.
                if (time.TotalMinutes <= 2)
                {
                    // Takes one process per derived name, because the byte totals are already
                    // aggregated by name.
                    foreach (Process p in procs.GroupBy(f => GetName(f.ProcessName)).Select(f => f.First()))
                    {
                        if (previous.ReadBytes.ContainsKey(GetName(p.ProcessName)) && current.ReadBytes.ContainsKey(GetName(p.ProcessName)))
                        {
                            // Read bytes per second over the interval: totals of 5000000 and then
                            // 8000000 over 60 s give 50000.
                            var processValue = new ProcessValue() { Name = GetName(p.ProcessName), Value = (long)Math.Round(((current.ReadBytes[GetName(p.ProcessName)] - previous.ReadBytes[GetName(p.ProcessName)]) / (current.RecordData - previous.RecordData).TotalSeconds), 0) };


                            // Write bytes per second are added, so Value is combined
                            // read-plus-write throughput in bytes per second.
                            processValue.Value += (long)Math.Round(((current.WrittenBytes[GetName(p.ProcessName)] - previous.WrittenBytes[GetName(p.ProcessName)]) / (current.RecordData - previous.RecordData).TotalSeconds), 0);


                            diskProcess.Add(processValue);
                        }
                    }
                    
                    // Converted to kilobytes per second, so 51200 B/s gives 50. Zeros are dropped,
                    // the top ten are kept, and the DISK Value is the sum of those ten only.
                    diskProcess = diskProcess.GroupBy(f => f.Name).Select(f => new ProcessValue() { Name = f.Key, Value = (long)Math.Round(f.Sum(z => z.Value) / 1024.0, 0) }).Where(f => f.Value > 0).OrderByDescending(f => f.Value).Take(10).ToList();
                    
                    data.Data.Add(new ResData()
                    {
                        Value = diskProcess.Sum(f => f.Value),
                        Processes = diskProcess,
                        Resource = Resource.DISK,
                    });
                }
            }

            var networkCategory = new PerformanceCounterCategory("Network Interface");
            var networkInstances = networkCategory.GetInstanceNames();
            double bytesSent = 0;
            double bytesReceived = 0;
            foreach (var instance in networkInstances)
            {
                // Each interface is sampled in its own one-second window, one after another, so
                // the total wait grows with the interface count.
                using (var sentCounter = new PerformanceCounter("Network Interface", "Bytes Sent/sec", instance))
                using (var receivedCounter = new PerformanceCounter("Network Interface", "Bytes Received/sec", instance))
                {
                    sentCounter.NextValue();
                    receivedCounter.NextValue();
                    System.Threading.Thread.Sleep(1000);
                    bytesSent += sentCounter.NextValue();
                    bytesReceived += receivedCounter.NextValue();
                }
            }
            // Sums the per-second rates of all interfaces and converts them to KB/s: 1536 sent
            // plus 512 received bytes/s give 2.
            double networkKb = (bytesSent + bytesReceived) / 1024;

            data.Data.Add(new ResData()
            {
                Value = (long)Math.Round(networkKb, 0),
                Processes = new List<ProcessValue>(),
                Resource = Resource.NETWORK
            });

            long totalSpace = 0;
            long usedSpaceMb = 0;
            var driveUsage = new List<ProcessValue>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready or report zero size are skipped, which also keeps the
                // division below from dividing by zero.
                if (drive.IsReady && drive.TotalSize != 0)
                {
                    // Percent used with integer division: 333 free of 1000 gives 33 percent free,
                    // so 67 percent used. Truncating the free share rounds the used share up.
                    driveUsage.Add(new ProcessValue() { Name = drive.Name, Value = 100 - drive.TotalFreeSpace * 100 / drive.TotalSize });
                    // Each drive is truncated to whole MB before the totals are summed.
                    totalSpace += drive.TotalSize / 1048576;
                    usedSpaceMb += (drive.TotalSize - drive.TotalFreeSpace) / 1048576;
                }
            }

            data.Data.Add(new ResData()
            {
                MaxValue = totalSpace,
                Value = usedSpaceMb,
                Processes = driveUsage,
                Resource = Resource.DISK_SPACE
            });

            var threadProcesses = new List<ProcessValue>();
            Process[] allProcesses = null;
            try
            {
                // A fresh process list, separate from procs above; every Process in it is disposed
                // in the finally block.
                allProcesses = Process.GetProcesses();
                data.Data.Add(new ResData()
                {
                    Value = allProcesses.Count(),
                    Processes = new List<ProcessValue>(),
                    Resource = Resource.PROCESSES
                });

                // Thread counts group by the raw ProcessName rather than GetName, and the THREADS
                // value is the sum of the top ten only.
                foreach (Process p in allProcesses)
                    threadProcesses.Add(new ProcessValue() { Name = p.ProcessName, Value = p.Threads.Count });

                threadProcesses = threadProcesses.GroupBy(f => f.Name).Select(f => new ProcessValue() { Name = f.Key, Value = f.Sum(z => z.Value) }).Where(f => f.Value > 0).OrderByDescending(f => f.Value).Take(10).ToList();

                data.Data.Add(new ResData()
                {
                    Value = threadProcesses.Sum(f => f.Value),
                    Processes = threadProcesses,
                    Resource = Resource.THREADS
                });
            }
            finally
            {
                if (allProcesses != null)
                {
                    foreach (Process p in allProcesses)
                        p.Dispose();
                }
            }

            return data;
        }

        /// <summary>
        /// With a slash, returns the second '/'-separated segment, so /usr/bin/x gives usr and
        /// a/b/c gives b; otherwise the name is returned unchanged.
        /// </summary>
        private static string GetName(string p)
        {
            if (p.Contains("/"))
                return p.Split('/')[1]; //- Yes, this might not be the correct name, but means we don't get a load of genric mono.exe's in the list.. although in centos6, this gets "mono"
            return p;
        }

        /// <summary>
        /// Overwrites the helper file in the current working directory with the JSON snapshot,
        /// including its RecordData timestamp.
        /// </summary>
        public static void InsertDiskData(DiskData data)
        {
            using (TextWriter tw = new StreamWriter("StatsRecorder_helper_data.txt"))
            {
                tw.Write(JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// Returns null when no earlier run has written the helper file, which TakeStats treats as
        /// having no baseline.
        /// </summary>
        public static DiskData GetDiskData()
        {
            if (File.Exists("StatsRecorder_helper_data.txt"))
            {
                using (TextReader tw = new StreamReader("StatsRecorder_helper_data.txt"))
                {
                    return JsonConvert.DeserializeObject<DiskData>(tw.ReadToEnd());
                }
            }
            else
                return null;
        }
    }

    /// <summary>
    /// The root object that is serialized and posted. Data starts empty so TakeStats can add to it
    /// directly, and Error is set only in Monitor's catch.
    /// </summary>
    public class AllData
    {
        public AllData()
        {
            Data = new List<ResData>();
        }

        public List<ResData> Data { get; set; }
        public string Error { get; set; }
        public string ClientID { get; set; }
        public string MachineID { get; set; }
    }

    /// <summary>
    /// Per-name cumulative byte counts plus the time they were taken. The constructor stamps local
    /// time, and deserialization replaces it with the stored value.
    /// </summary>
    public class DiskData
    {
        public DiskData()
        {
            this.RecordData = DateTime.Now;
            this.ReadBytes = new Dictionary<string, long>();
            this.WrittenBytes = new Dictionary<string, long>();
        }
        public DateTime RecordData { get; set; }
        public Dictionary<string, long> ReadBytes { get; set; }
        public Dictionary<string, long> WrittenBytes { get; set; }
    }

    /// <summary>
    /// One resource reading. MaxValue stays 0 except for RAM and DISK_SPACE, where it holds the
    /// capacity in MB. Processes is a public field, which Json.NET still serializes.
    /// </summary>
    public class ResData
    {
        public ResData()
        {
            Processes = new List<ProcessValue>();
        }

        public long Value { get; set; }
        public Resource Resource { get; set; }
        public List<ProcessValue> Processes;
        public long MaxValue { get; set; }
    }

    public class ProcessValue
    {
        public ProcessValue() { }
        public long Value { get; set; }
        public string Name { get; set; }
    }

    public class Utils
    {
        /// <summary>
        /// Compresses the string.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string Compress(string text)
        {
            // Null or empty input returns an empty string rather than an encoded empty payload.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var ms = new MemoryStream();
            // With leaveOpen set to true, ms stays usable after the GZipStream is disposed, and
            // that disposal flushes the final gzip data before the bytes are read back.
            using (GZipStream zip = new GZipStream(ms,CompressionMode.Compress, true))
            { 
                zip.Write(buffer, 0, buffer.Length);
            }

            ms.Position = 0;

            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            // Layout is a 4-byte uncompressed length in BitConverter's native byte order, then the
            // gzip bytes; a 1000-byte UTF-8 text gets a prefix encoding 1000.
            var gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
        }

        /// <summary>
        /// Decompresses the string.
        /// </summary>
        /// <param name="compressedText">The compressed text.</param>
        /// <returns></returns>
        public static string Decompress(string compressedText)
        {
            if (string.IsNullOrEmpty(compressedText))
                return string.Empty;

            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                // The length prefix sizes the output buffer exactly, so the read loop stops once
                // that many bytes are filled or the stream ends.
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                // Rewinds after the write so the GZipStream reads from the start of the gzip data.
                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;
                    while (offset < buffer.Length && (read = zip.Read(buffer, offset, buffer.Length - offset)) > 0)
                        offset += read;
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }


    }

    public enum Interval
    {
        Hour = 0, Day = 1, Week = 2, Month = 3, Year = 4
    }

    /// <summary>
    /// Json.NET writes these as their numeric values by default, so the numbers are what the server
    /// receives.
    /// </summary>
    public enum Resource
    {
        CPU = 0,
        RAM = 1, 
        DISK = 2, 
        NETWORK = 3, 
        DISK_SPACE = 4,
        PROCESSES = 5,
        THREADS = 6,
    }
}
