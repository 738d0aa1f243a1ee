/*
 * Calls Client.Invoke with call strings as the host sends them. The tests cover writing log files,
 * editing ban.txt, reading background web jobs in packets, facts about the process, and unknown
 * calls. They run one at a time because they share Client's static state, including the gate that
 * Calls.Open sets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BravoZa;
using Xunit;
using static BravoZa.Tests.Calls;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravoZa.Tests
{
    // The jobs that need no outside server, called as the server calls them.
    public class ClientTests
    {
        [Fact]
        public void LogLinesAreWrittenBesideTheLibraryAndNowhereElse()
        {
            // The gate is static and another test may have closed it, so each test opens it first.
            Calls.Open();
            var basePath = Path.GetDirectoryName(typeof(Client).Assembly.Location);
            var logname = "test_" + Guid.NewGuid().ToString("N");
            // The log name gets "__", the day, month and year, and ".log" appended.
            var filename = string.Format("{0}__{1:dd_MM_yyyy}.log", logname, DateTime.Now);
            var logfile = Path.Combine(basePath, filename);
            // This is where a "../" name would land, one folder above the library.
            var escaped = Path.Combine(Path.GetDirectoryName(basePath), filename);

            // A name that climbs out of the folder still answers success, but must write nothing
            // outside (checked below).
            Assert.Equal(Success(), Client.Invoke(string.Format("2../{0}|outside", logname)));
            // Everything after the first bar is the entry, and later bars stay in the text.
            Assert.Equal(Success(), Client.Invoke(string.Format("2{0}|first entry|with a bar", logname)));
            // The write happens asynchronously, so the file is polled for up to about ten seconds.
            Assert.Equal("True", WaitFor(() => File.Exists(logfile).ToString(), a => a == "True"));
            Assert.EndsWith(": first entry|with a bar", File.ReadAllText(logfile).Trim());
            Assert.False(File.Exists(escaped));

            Assert.Equal(Error("Can not write Log with input: no bar"), Client.Invoke("2no bar"));
        }

        [Fact]
        public void BansAreAddedAndRemovedInBanTxtBesideTheExecutable()
        {
            Calls.Open();
            // ban.txt sits beside the host executable, not beside the library.
            var banFile = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "ban.txt");
            // "7656" plus 13 digits of the tick count gives a 17-character ID that differs between
            // runs.
            var uid = "7656" + DateTime.Now.Ticks.ToString().Substring(0, 13);

            // Only the first 17 characters after the bar are used, so the trailing "extra" is
            // ignored.
            Assert.Equal(uid + " - Ban added", Client.Invoke(string.Format("xban|{0}extra", uid)));
            Assert.Contains(uid, File.ReadAllLines(banFile));
            // Banning an ID that is already listed, or unbanning one that is absent, answers "".
            Assert.Equal("", Client.Invoke("xban|" + uid));
            Assert.Equal(uid + " - Ban removed", Client.Invoke("xunban|" + uid));
            Assert.DoesNotContain(uid, File.ReadAllLines(banFile));
            Assert.Equal("", Client.Invoke("xunban|" + uid));

            // An ID that is too short gives an error text with no control-character prefix.
            Assert.StartsWith("ERROR while adding Ban for 123: ", Client.Invoke("xban|123"));
            Assert.StartsWith("ERROR while removing Ban for 123: ", Client.Invoke("xunban|123"));
            Assert.Equal(Error("HandleBan: kick is unknown. -> kick|" + uid), Client.Invoke("xkick|" + uid));
        }

        [Fact]
        public void WebRequestIsReadBackInPackets()
        {
            Calls.Open();
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            // 1524 characters: one full 1024-character packet, then 500.
            var text = new string('a', 1024) + new string('b', 500);
            File.WriteAllText(file, text);

            var started = Client.Invoke("6" + new Uri(file).AbsoluteUri);
            Assert.StartsWith(Success(), started);
            var id = started.Substring(1);
            // A lone (char)2 means the job has not finished, so keep polling.
            var first = WaitFor(() => Client.Invoke("4" + id), a => a != ((char)2).ToString());
            Assert.Equal(Success((char)2 + new string('a', 1024)), first);
            Assert.Equal(Success((char)2 + new string('b', 500)), Client.Invoke(string.Format("4{0}|1", id)));
            // Asking for a packet past the end gives an empty success.
            Assert.Equal(Success(), Client.Invoke(string.Format("4{0}|2", id)));
            File.Delete(file);

            var failed = Client.Invoke("6file:///no/such/file");
            Assert.StartsWith(Error(""), WaitFor(() => Client.Invoke("4" + failed.Substring(1)), a => a != ((char)2).ToString()));
            // A lone '#' counts as no input.
            Assert.Equal(Error("WebRequest: no input"), Client.Invoke("6#"));
            Assert.Equal(Error("WebRequestResponse: could not parse job id"), Client.Invoke("4x"));
            Assert.Equal(Error("WebRequestResponse: could not parse job part"), Client.Invoke(string.Format("4{0}|x", id)));
            Assert.Equal(Error("WebRequestResponse: could not get job"), Client.Invoke("4999999"));
        }

        [Fact]
        public void FactsOfTheServerProcess()
        {
            Calls.Open();
            // Day.month.year hours:minutes:seconds.
            var time = @"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d$";
            Assert.Matches(time, Client.Invoke("time"));
            Assert.Matches(time, Client.Invoke("timeutc"));
            Assert.Matches(time, Client.Invoke("starttime"));
            Assert.True(TimeSpan.Parse(Client.Invoke("runtime")) > TimeSpan.Zero);
            Assert.Equal(Environment.ProcessId.ToString(), Client.Invoke("pid"));
            // The answer holds the arguments after the program name.
            Assert.Contains(string.Join(" ", Environment.GetCommandLineArgs().Skip(1)), Client.Invoke("commandline"));
        }

        [Fact]
        public void UnknownAndTooShortCalls()
        {
            Calls.Open();
            Assert.Equal(Error("Invoke: zzz is unknown."), Client.Invoke("zzz"));
            // A one-character unknown call answers "" rather than an error.
            Assert.Equal("", Client.Invoke("t"));
        }
    }
}
