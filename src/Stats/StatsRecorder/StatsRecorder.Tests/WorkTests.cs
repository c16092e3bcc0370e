/*
 * Tests the recorder against real local resources. The first test runs the program's entry point
 * with no arguments and captures, on an HttpListener at the configured Url, the form it posts; the
 * payload is URL-encoded, compressed JSON of an AllData snapshot. The other tests call
 * Work.Monitor directly, sometimes after seeding a disk baseline or a helper file, and the last
 * one checks that Utils.Compress and Utils.Decompress round-trip.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace StatsRecorder
{
    public class WorkTests
    {
        [Fact]
        public async Task MainPostsSnapshotToPutData()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(ConfigurationManager.AppSettings["Url"] + "/");
            listener.Start();
            try
            {
                var request = listener.GetContextAsync();
                var run = Task.Run(() => typeof(Work).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
                // If Main returned or threw before posting, run would finish first and this
                // assertion fails instead of waiting on a request that never comes.
                Assert.Same(request, await Task.WhenAny(request, run));
                var context = await request;
                string form;
                using (var reader = new StreamReader(context.Request.InputStream))
                    form = reader.ReadToEnd();
                // The response is closed before awaiting run, so the program's post gets its reply
                // and Main can return.
                context.Response.Close();
                await run;

                Assert.Equal("/Home/PutData", context.Request.Url.AbsolutePath);
                Assert.StartsWith("data=", form);
                // Substring(5) drops the "data=" prefix; the payload is then URL-decoded,
                // decompressed and deserialized, in that order.
                var stats = JsonConvert.DeserializeObject<AllData>(Utils.Decompress(WebUtility.UrlDecode(form.Substring(5))));
                Assert.Equal("test-client", stats.ClientID);
                Assert.Equal("test-machine", stats.MachineID);
                var resources = stats.Data.Select(f => f.Resource).ToList();
                foreach (var resource in new[] { Resource.CPU, Resource.RAM, Resource.NETWORK, Resource.DISK_SPACE, Resource.PROCESSES, Resource.THREADS })
                    Assert.Contains(resource, resources);
                Assert.True(stats.Data.Single(f => f.Resource == Resource.RAM).MaxValue > 0);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void SecondRunAddsDiskEntry()
        {
            // The first Monitor call's result is discarded; only the second call's snapshot is
            // checked.
            Work.Monitor();
            var stats = Work.Monitor();

            Assert.Null(stats.Error);
            Assert.Contains(stats.Data, f => f.Resource == Resource.DISK);
            var drives = DriveInfo.GetDrives().Where(f => f.IsReady && f.TotalSize != 0);
            // Sizes are summed in MiB, with integer division per drive, so a 1,610,612,736-byte
            // drive adds 1536.
            Assert.Equal(drives.Sum(f => f.TotalSize / 1048576), stats.Data.Single(f => f.Resource == Resource.DISK_SPACE).MaxValue);
        }

        [Fact]
        public void SameNamedProcessesCountOnceInDisk()
        {
            // Copies of /bin/sleep give processes known names, so this test needs a Unix-like
            // system.
            File.Copy("/bin/sleep", "statsdup", true);
            File.Copy("/bin/sleep", "statsone", true);
            var started = new[] { "statsdup", "statsdup", "statsone" }.Select(f => Process.Start(Path.GetFullPath(f), "60")).ToList();
            try
            {
                var before = new DiskData { RecordData = DateTime.Now.AddSeconds(-60) };
                foreach (var name in new[] { "statsdup", "statsone" })
                {
                    // Both names get identical minute-old baseline values, so any difference
                    // between their DISK entries comes only from how the processes are counted.
                    before.ReadBytes[name] = -1000000000000;
                    before.WrittenBytes[name] = 0;
                }
                Work.InsertDiskData(before);

                var disk = Work.Monitor().Data.Single(f => f.Resource == Resource.DISK).Processes;

                long one = disk.Single(f => f.Name == "statsone").Value;
                // With one = 1,000,000 the allowed range is 990,000 to 1,010,000; summing the two
                // statsdup processes would give roughly twice that. Single also requires exactly
                // one entry per name.
                Assert.InRange(disk.Single(f => f.Name == "statsdup").Value, one - one / 100, one + one / 100);
            }
            finally
            {
                foreach (var process in started)
                    process.Kill();
            }
        }

        [Fact]
        public void BrokenHelperFileGivesError()
        {
            File.WriteAllText("StatsRecorder_helper_data.txt", "not json");
            try
            {
                var stats = Work.Monitor();

                Assert.NotNull(stats.Error);
                Assert.Empty(stats.Data);
            }
            finally
            {
                // The file is deleted even when an assertion fails, so the other tests never read
                // it.
                File.Delete("StatsRecorder_helper_data.txt");
            }
        }

        [Fact]
        public void CompressRoundTrips()
        {
            // Multi-byte UTF-8 characters repeated 200 times; the empty string is checked
            // separately below.
            string text = string.Concat(Enumerable.Repeat("Größe ½ — данные 数据 ", 200));

            Assert.Equal(text, Utils.Decompress(Utils.Compress(text)));
            Assert.Equal(string.Empty, Utils.Decompress(Utils.Compress(string.Empty)));
        }
    }
}
