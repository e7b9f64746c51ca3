using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using TaldaNo.Connector.Core.Library;
using Xunit;
using ZENMEZO.Core.Helpers.Log4net;

namespace TaldaNo.Connector.Core.Tests
{
    /// <summary>
    /// An async appender as a product would write one: it keeps the batches it is handed.
    /// </summary>
    public class BatchKeepingAppender : CustomAppenderBaseAsync
    {
        public readonly List<List<string>> Batches = new List<List<string>>();
        public Func<LoggingEvent, bool> Filter = e => true;

        public BatchKeepingAppender(long maxMessageLength)
        {
            MaxMessageStrLength = maxMessageLength;
        }

        protected override void AsyncOutput(IEnumerable<Tuple<Level, string>> messages)
        {
            lock (Batches)
            {
                Batches.Add(messages.Select(m => m.Item1 + "|" + m.Item2).ToList());
            }
        }

        protected override void InsertCustomProperties(LoggingEvent loggingEvent)
        {
            loggingEvent.Properties["custom"] = "C";
        }

        protected override bool ShouldAppend(LoggingEvent loggingEvent)
        {
            return Filter(loggingEvent);
        }
    }

    public class Log4netHelperTests : IDisposable
    {
        private readonly Hierarchy m_hierarchy = (Hierarchy)LogManager.GetRepository();
        private readonly MemoryAppender m_memory = new MemoryAppender();

        public Log4netHelperTests()
        {
            TestEnvironment.ClearSettings();
            m_hierarchy.ResetConfiguration();
            BasicConfigurator.Configure(m_hierarchy, m_memory);
        }

        public void Dispose()
        {
            m_hierarchy.ResetConfiguration();
        }

        private string[] Logged(string loggerName)
        {
            return m_memory.GetEvents().Where(e => e.LoggerName == loggerName).Select(e => e.RenderedMessage).ToArray();
        }

        [Fact]
        public void AppenderOverridesStampThreadTimeAndTransactionId()
        {
            var file = Path.Combine(Path.GetTempPath(), "taldano-override-" + Guid.NewGuid().ToString("N") + ".log");
            var rolling = new RollingFileAppenderOverride
            {
                File = file,
                AppendToFile = false,
                Layout = new PatternLayout("%property{zalmevik:TxId} %property{zalmevik:ThreadMs} %message%newline")
            };
            rolling.ActivateOptions();
            BasicConfigurator.Configure(m_hierarchy, rolling);
            var console = new ColoredConsoleAppenderOverride { Layout = new PatternLayout("%property{zalmevik:TxId} %message%newline") };
            console.ActivateOptions();
            BasicConfigurator.Configure(m_hierarchy, console);

            string txId = null;
            var thread = new Thread(() =>
            {
                CommonAppenderHelper.InitThreadInfo("tx-1");
                CommonAppenderHelper.InitThreadInfo("ignored once initialised");
                LogManager.GetLogger("Override").Info("first");
                CommonAppenderHelper.SetTxId("tx-2");
                txId = CommonAppenderHelper.GetTxId();
                Thread.Sleep(30);
                LogManager.GetLogger("Override").Info("second");
            });
            thread.Start();
            thread.Join();
            rolling.Close();

            var lines = File.ReadAllLines(file);
            Assert.Equal("tx-2", txId);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("tx-1 ", lines[0]);
            Assert.EndsWith(" first", lines[0]);
            Assert.StartsWith("tx-2 ", lines[1]);
            Assert.True(long.Parse(lines[1].Split(' ')[1]) >= 30);

            // a thread that never set one gets a generated transaction id
            string generated = null;
            var other = new Thread(() =>
            {
                LogManager.GetLogger("Override").Info("third");
                generated = CommonAppenderHelper.GetTxId();
            });
            other.Start();
            other.Join();
            Assert.Matches("^[0-9a-f]{32}$", generated);
            Assert.Equal(generated, m_memory.GetEvents().Last().Properties["zalmevik:TxId"]);

            // the debug string override stamps the event before the appenders after it see it
            m_hierarchy.ResetConfiguration();
            var debug = new OutputDebugStringAppenderOverride { Layout = new PatternLayout("%message") };
            debug.ActivateOptions();
            BasicConfigurator.Configure(m_hierarchy, debug);
            var after = new MemoryAppender();
            BasicConfigurator.Configure(m_hierarchy, after);
            CommonAppenderHelper.InitThreadInfo();
            CommonAppenderHelper.SetTxId("tx-3");
            LogManager.GetLogger("Override").Info("fourth");
            Assert.Equal("tx-3", after.GetEvents().Single().Properties["zalmevik:TxId"]);
            Assert.NotNull(after.GetEvents().Single().Properties["zalmevik:ThreadMs"]);
        }

        [Fact]
        public void AsyncAppenderBatchesTruncatesAndFlushes()
        {
            var appender = new BatchKeepingAppender(40) { Layout = new PatternLayout("%property{custom} %message") };
            appender.Filter = e => !e.RenderedMessage.StartsWith("skip");
            appender.ActivateOptions();
            BasicConfigurator.Configure(m_hierarchy, appender);
            var logger = LogManager.GetLogger("Async");

            for (int i = 0; i < 5; i++)
            {
                logger.Info("message " + i);
            }
            logger.Info("skip me");
            logger.Warn(new string('x', 100));
            CustomAppenderBase.FlushAll();

            var all = appender.Batches.SelectMany(b => b).ToList();
            Assert.True(appender.Batches.Count < 6, "messages logged together go out in a few batches");
            Assert.Equal(6, all.Count);
            Assert.Equal("INFO|C message 0", all[0]);
            Assert.DoesNotContain(all, m => m.Contains("skip"));
            Assert.StartsWith("WARN|C " + new string('x', 38) + "...", all[5]);
            Assert.Contains("truncated", all[5]);

            appender.Close();
            logger.Info("after close");
            Assert.Equal(6, appender.Batches.SelectMany(b => b).Count());
        }

        [Fact]
        public void AsyncAppenderDropsWhatOverflowsItsQueue()
        {
            var appender = new BatchKeepingAppender(0) { Layout = new PatternLayout("%message") };
            appender.ActivateOptions();
            appender.MaximumQueuedEvents = 2;
            BasicConfigurator.Configure(m_hierarchy, appender);
            var logger = LogManager.GetLogger("Async");

            lock (appender.Batches)
            {
                // the consumer is held up while these are queued
                for (int i = 0; i < 10; i++)
                {
                    logger.Info("m" + i);
                }
            }
            Assert.True(appender.Flush(5000));
            var count = appender.Batches.SelectMany(b => b).Count();
            Assert.InRange(count, 2, 3);
            appender.Close();
        }

        [Fact]
        public void LoggerExtensionsSessionLoggerAndStreamWriter()
        {
            var log = LogManager.GetLogger("Ext");
            log.SecureInfoFormat("user {0}", "alice");
            log.VerboseDebug("detail");
            log.UberVerboseDebugFormat("not {0}", "shown");
            Settings.SetBool("Logging.UberVerbose", true);
            log.UberVerboseDebugFormat("now {0}", "shown");
            log.NotYetError("never");
            Assert.Equal(new[] { "user alice" }, Logged("Secure.Ext"));
            Assert.Equal(new[] { "detail" }, Logged("Verbose.Ext"));
            Assert.Equal(new[] { "now shown" }, Logged("UberVerbose.Ext"));
            Assert.Empty(Logged("Ext"));

            m_hierarchy.Root.Level = Level.Info;
            log.SecureDebug("hidden");
            Assert.Empty(Logged("Secure.Ext").Skip(1));
            m_hierarchy.Root.Level = Level.All;

            // a plain message is logged as it is, braces and all
            log.SecureDebug("{\"id\":1}");
            Assert.Equal("{\"id\":1}", Logged("Secure.Ext").Last());

            var session = new SessionLogger(LogManager.GetLogger("Session"), "s-42");
            session.InfoFormat("step {0}", 1);
            session.Debug((object)"literal {0} kept");
            session.Warn("failed", new Exception("boom"));
            Assert.Equal(new[] { "(s-42) step 1", "(s-42) literal {0} kept", "(s-42) failed" }, Logged("Session"));
            session.Debug("{\"id\":1}");
            Assert.Equal("(s-42) {\"id\":1}", Logged("Session").Last());

            using (var writer = new Log4NetStreamWriter(LogManager.GetLogger("Console")))
            {
                writer.Write("captured output");
            }
            Assert.Equal("captured output", Logged("Console").Last());

            var core = new Log4NetLogger("Core");
            core.WarnFormat("w{0}", 1);
            core.ErrorFormat("e{0}", 2);
            core.UberVerboseFormat("u{0}", 3);
            Assert.Equal(new[] { "w1", "e2" }, Logged("Core"));
            Assert.Equal(new[] { "u3" }, Logged("UberVerbose.Core"));
        }
    }
}
