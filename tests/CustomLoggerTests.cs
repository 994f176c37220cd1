#region Imported Namespaces

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Infrastructure.Common.Enums;
using Logging;
using Xunit;

#endregion

namespace Logging.Tests
{
    /// <summary>
    /// The tests share the logger's static queue and the environment variables, so they stay in
    /// this one class, which xunit runs one test at a time.
    /// </summary>
    public class CustomLoggerTests : IDisposable
    {
        #region Private Fields (Created By)

        private Process mStandIn;
        /// <summary>
        /// Filled on the process's output-reading thread and emptied by waitForLine on the test
        /// thread.
        /// </summary>
        private readonly BlockingCollection<string> mStandInLines = new BlockingCollection<string>();

        #endregion

        #region Constructors (Created By)

        /// <summary>
        /// xunit builds a new instance for each test, so this runs before every test.
        /// </summary>
        public CustomLoggerTests()
        {
            // A previous test may have set IsHosted to true, which would send the local tests'
            // entries online.
            Environment.SetEnvironmentVariable("IsHosted", null);
            Environment.SetEnvironmentVariable("LogsAPI", null);
        }

        public void Dispose()
        {
            if (mStandIn != null)
            {
                mStandIn.Kill();
                mStandIn.Dispose();
            }
        }

        #endregion

        #region Local File Tests (Created By)

        [Fact]
        public void LocalEntryWritesItsBlockWithUpToFiveInnerExceptions()
        {
            string file = logFile(LordaliaLogType.Error);
            Exception exception = null;
            // Each pass wraps the previous exception, so "level 1" is outermost and "level 7" is
            // innermost: the outer exception plus six inner ones. The expected lines show "level
            // 1" through "level 6", so "level 7" is not written.
            for (int level = 7; level >= 1; level--)
                exception = new Exception("level " + level, exception);

            CustomLogger.CreateLog(5, LordaliaLogType.Error, "local entry", exception);

            string[] lines = File.ReadAllLines(file);
            // The header line is expected to be the date and the entry assembly's version, joined
            // by " - ".
            string[] header = lines[0].Split(" - ");
            Assert.InRange(DateTime.Parse(header[0]), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Version.ToString(), header[1]);
            // Exceptions that were never thrown have no stack trace, so each writes an empty line.
            Assert.Equal(new[] { "local entry", "level 1", "", "level 2", "", "level 3", "", "level 4", "", "level 5", "", "level 6", "", "" }, lines.Skip(1));
        }

        [Fact]
        public void GuestApiUrlEntryGetsItsPrefix()
        {
            string file = logFile(LordaliaLogType.GuestAPIUrlMessage);

            CustomLogger.CreateLog(5, LordaliaLogType.GuestAPIUrlMessage, "guest url");

            // Index 1 is the line after the header.
            Assert.Equal("Guest API URL -- guest url", File.ReadAllLines(file)[1]);
        }

        [Theory]
        [InlineData("   ")]
        [InlineData(null)]
        public void BlankMessageWithoutExceptionWritesNothing(string pMessage)
        {
            string file = logFile(LordaliaLogType.Error);

            CustomLogger.CreateLog(5, LordaliaLogType.Error, pMessage);

            // Not even a header may be written, so the file must not exist.
            Assert.False(File.Exists(file));
        }

        [Theory]
        [InlineData("   ")]
        [InlineData(null)]
        public void BlankMessageWithExceptionLogsTheException(string pMessage)
        {
            string file = logFile(LordaliaLogType.Error);

            CustomLogger.CreateLog(5, LordaliaLogType.Error, pMessage, new Exception("only the exception"));

            // Contains on the string array needs one whole line equal to the exception message.
            Assert.Contains("only the exception", File.ReadAllLines(file));
        }

        #endregion

        #region Online Tests (Created By)

        [Fact]
        public void OnlineOrHostedEntryReachesTheLogsApi()
        {
            int port = freePort();
            startStandIn(port);
            Environment.SetEnvironmentVariable("LogsAPI", "http://127.0.0.1:" + port);

            // The last argument asks for online delivery although IsHosted is unset. The test
            // expects the category Exception and a message prefixed with the entry assembly's
            // name.
            CustomLogger.CreateLog(7, LordaliaLogType.GuestAPIUrlError, "online entry", new Exception("online failure"), true);

            string line = waitForLine(mStandInLines, "online entry");
            Assert.Contains("venue=7 type=GuestAPIUrlError category=Exception message=Entry Assembly - (" + Assembly.GetEntryAssembly().GetName().Name + ") online entry exception=System.Exception: online failure", line);

            // The second entry passes no online flag, so IsHosted alone must route it to the
            // LogsAPI, and with no exception its category is Unknown.
            Environment.SetEnvironmentVariable("IsHosted", "true");
            CustomLogger.CreateLog(8, LordaliaLogType.Error, "hosted entry");

            Assert.Contains("venue=8 type=Error category=Unknown", waitForLine(mStandInLines, "hosted entry"));
        }

        [Fact]
        public void EntryQueuedWhileNothingListensArrivesOnRetry()
        {
            int port = freePort();
            Environment.SetEnvironmentVariable("LogsAPI", "http://127.0.0.1:" + port);

            // Nothing listens on the port yet, so the first attempt fails and delivery depends on
            // a later retry.
            CustomLogger.CreateLog(9, LordaliaLogType.Error, "retried entry", null, true);
            Thread.Sleep(1000);
            startStandIn(port);

            Assert.Contains("venue=9", waitForLine(mStandInLines, "retried entry"));
        }

        [Fact]
        public void EntryIsDroppedWithTraceErrorAfterFiveFailedAttempts()
        {
            Environment.SetEnvironmentVariable("LogsAPI", "http://127.0.0.1:" + freePort());
            CollectingListener listener = new CollectingListener();
            Trace.Listeners.Add(listener);
            try
            {
                CustomLogger.CreateLog(10, LordaliaLogType.Error, "undeliverable entry", null, true);

                // The trace message is expected to carry the entry's text as well as the venue,
                // since the wait looks for "undeliverable entry".
                Assert.Contains("dropping log entry after 5 failed delivery attempts to LogsAPI. VenueId=10", waitForLine(listener.Messages, "undeliverable entry"));
            }
            finally
            {
                // Trace.Listeners is process-wide, so the listener is removed even when the
                // assertion fails.
                Trace.Listeners.Remove(listener);
            }
        }

        #endregion

        #region Private Methods (Created By)

        private static string logFile(LordaliaLogType pLogType)
        {
            // The logger joins with '\\', so on Linux this is a file beside the Logs folder.
            string file = AppDomain.CurrentDomain.BaseDirectory + "Logs\\" + pLogType + "-" + DateTime.Now.ToString("MMyyyy") + ".log";
            // File.Delete does nothing when the file is absent, so a missing file is not an error.
            File.Delete(file);
            return file;
        }

        private static int freePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void startStandIn(int pPort)
        {
            // HttpListener needs a prefix ending in "/", unlike the LogsAPI address the tests set.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "LogsApi.dll"), "http://127.0.0.1:" + pPort + "/" })
            {
                RedirectStandardOutput = true
            };
            mStandIn = Process.Start(start);
            mStandIn.OutputDataReceived += delegate (object pSender, DataReceivedEventArgs pLine)
            {
                // A null Data marks the end of the output stream.
                if (pLine.Data != null)
                    mStandInLines.Add(pLine.Data);
            };
            mStandIn.BeginOutputReadLine();
        }

        private static string waitForLine(BlockingCollection<string> pLines, string pText)
        {
            string line;
            // Each TryTake waits up to 15 s, and lines without pText are thrown away. A wait that
            // ends with nothing fails the test with this message.
            do
                Assert.True(pLines.TryTake(out line, 15000), "no line with \"" + pText + "\" within 15 s");
            while (!line.Contains(pText));
            return line;
        }

        #endregion

        #region Structs (Created By)

        /// <summary>
        /// Write is ignored, so only the text passed to WriteLine is collected, one element per
        /// call.
        /// </summary>
        private sealed class CollectingListener : TraceListener
        {
            public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

            public override void Write(string pMessage)
            {
            }

            public override void WriteLine(string pMessage)
            {
                Messages.Add(pMessage);
            }
        }

        #endregion
    }
}
