using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using BravoZa;
using Xunit;
using static BravoZa.Tests.Calls;

namespace BravoZa.Tests
{
    // The jobs that reach the service, the download server and the BattlEye master: stubs/start runs their stand-ins.
    public class ServiceTests
    {
        private static readonly string Stubs = Path.Combine(FindRoot(AppContext.BaseDirectory), "stubs", "server");

        private static string FindRoot(string folder)
        {
            // Walks up from the test binaries until a folder holds "stubs". Past the root,
            // GetDirectoryName gives null and Path.Combine throws.
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder));
        }

        // The line of received.log that holds the tag, once the service has it.
        private static string Received(string tag)
        {
            // Takes the last matching line, so older runs in the log don't interfere. It gives ""
            // if the tag never shows up while polling.
            return WaitFor(() => File.ReadLines(Path.Combine(Stubs, "received.log")).LastOrDefault(l => l.Contains(tag)) ?? "", l => l != "");
        }

        [Fact]
        public void RefusedLicenceStartKeepsTheCallsClosed()
        {
            // The calls are closed so that the licence answer decides whether they open.
            Calls.Open(false);
            var customer = Guid.NewGuid().ToString("N").Substring(0, 12);
            // The call is "1", the customer, "---", a 32-character licence, "----", then a
            // bracketed number list.
            var start = string.Format("1{0}---{1}----[83,101,114,118,101,114]", customer, new string('L', 32));

            Assert.Equal(Error("ERROR: License was not found"), Client.Invoke(start));
            Assert.Equal(Error("Not initiated."), Client.Invoke("time"));
            var request = Received("customerid=" + customer);
            Assert.StartsWith("POST /starts.php?id=" + customer, request);
            // ident is the 32-hex-digit machine hash.
            Assert.Matches(" ident=[0-9a-f]{32} ", request);
            Assert.Contains(" productlicense=" + new string('L', 32), request);
            Assert.Contains(" servername=Server", request);
        }

        [Fact]
        public void ReportsReachTheServiceWithTheirFields()
        {
            Calls.Open();
            var tag = Guid.NewGuid().ToString("N");

            // "0" sends the rest as sid to report_uid.php by GET.
            Assert.Equal(Success(), Client.Invoke("0" + tag));
            Assert.StartsWith("GET /report_uid.php ", Received("sid=" + tag));
            Assert.Equal(Success(), Client.Invoke(string.Format("3#http://logs.example/fired?tag={0}#", tag)));
            Assert.StartsWith("GET /fired?tag=" + tag, Received("fired?tag=" + tag));

            // "8" fields split on ";;" in this order: mod, log name, entry, version.
            Assert.Equal(Success(), Client.Invoke(string.Format("8Exile;;kills;;{0};;1.2", tag)));
            var remoteLog = Received("logentry=" + tag);
            Assert.StartsWith("POST /RemoteLog.php ", remoteLog);
            Assert.Contains(" mod=Exile ", remoteLog);
            Assert.Contains(" valderiaversion=1.2 ", remoteLog);
            Assert.Contains(" logname=kills ", remoteLog);

            // "9" fields split on "§§". The first, second, third, fifth and sixth fields become
            // mod, log name, entry, version and owner.
            Assert.Equal(Success(), Client.Invoke(string.Format("9Epoch§§trades§§{0}x§§unused§§1.3§§owner7", tag)));
            var reportLog = Received(string.Format("logentry={0}x", tag));
            Assert.StartsWith("POST /report_log.php ", reportLog);
            Assert.Contains(" mod=Epoch ", reportLog);
            Assert.Contains(" valderiaversion=1.3 ", reportLog);
            Assert.Contains(" owner=owner7 ", reportLog);
            Assert.Contains(" logname=trades ", reportLog);
        }

        [Fact]
        public void ServicePathIsFetchedInTheBackground()
        {
            Calls.Open();
            // "7" takes a path under the service address and starts a job that "4" reads back.
            var id = Client.Invoke("7bans.php").Substring(1);
            var answer = WaitFor(() => Client.Invoke("4" + id), a => a != ((char)2).ToString());
            // The finished answer here carries (char)1 after the success mark, followed by the
            // whole file.
            Assert.Equal(Success((char)1 + File.ReadAllText(Path.Combine(Stubs, "bans.txt"))), answer);
        }

        [Fact]
        public void BanListAndBattlEyeGlobalBans()
        {
            Calls.Open();
            var banned = "76561198000000001";
            // The ban list may still be loading, so this polls until the answer is not empty.
            Assert.Equal("[1,\"76561198000000001\",\"Cheating\"]", WaitFor(() => Client.Invoke("5" + banned), a => a != ""));
            Assert.Equal("", Client.Invoke("576561198000000009"));

            Assert.Equal("", Client.Invoke("b" + banned));
            // "a" joins the local ban answer and the global ban answer with "|". The right side
            // fills in later, so this polls until it is no longer empty.
            Assert.Equal("[1,\"76561198000000001\",\"Cheating\"]|[1,\"76561198000000001\",\"A3\",\"Global Ban #a1b2c3\"]", WaitFor(() => Client.Invoke("a" + banned), a => !a.EndsWith("|")));

            // An ID with neither kind of ban gives just the separator.
            Assert.Equal("|", Client.Invoke("a76561198000000009"));
            Thread.Sleep(1000);
            Assert.Equal("", Client.Invoke("b76561198000000009"));
        }

        [Fact]
        public void UpdateIsDownloadedBesideTheLibraryAtStart()
        {
            // Any call triggers the start-up work, which includes the update download.
            Client.Invoke("time");
            var name = Environment.Is64BitProcess ? "updatearmalog_x64.dll" : "updatearmalog.dll";
            var update = Path.Combine(Path.GetDirectoryName(typeof(Client).Assembly.Location), name);
            var served = new HttpClient().GetByteArrayAsync("https://downloads.example/" + name).Result;
            Assert.Equal("True", WaitFor(() => (File.Exists(update) && File.ReadAllBytes(update).SequenceEqual(served)).ToString(), a => a == "True"));

            // A download that fails leaves no file behind, so that the next start downloads again.
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The example program and the library are copied into an empty folder, so no earlier
            // update file is present.
            foreach (var file in new[] { "example.dll", "example.deps.json", "example.runtimeconfig.json", "BravoZa.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }
            var unreachable = new ProcessStartInfo("dotnet", "example.dll") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            unreachable.Environment["HTTPS_PROXY"] = "http://127.0.0.1:9";
            using (var process = Process.Start(unreachable))
            {
                process.StandardInput.WriteLine("time");
                string line;
                // The child's output is read until its download report appears.
                while (!(line = process.StandardOutput.ReadLine()).StartsWith("Download "))
                { }
                process.Kill();
                Assert.StartsWith("Download failed: ", line);
            }
            Assert.False(File.Exists(Path.Combine(folder, name)));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ServerStartedWithDebugCallExtensionEnds()
        {
            // Started with -debugcallextension, the example must end within 30 seconds with exit
            // code 255.
            var example = new ProcessStartInfo("dotnet", "example.dll -debugcallextension") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(example))
            {
                process.StandardInput.WriteLine("time");
                // Closing input ends the example's read loop.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(255, process.ExitCode);
            }
        }
    }
}
