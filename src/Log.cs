using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Layout;
using Zalnenia.Services;

namespace Zalnenia
{
    /// <summary>
    /// Writes every line to the log file in the Zalnenia folder. Remote lines also go to each
    /// registered control channel and into a queue that a timer uploads through the API object
    /// that MainController hands over.
    /// </summary>
    static class Log
    {
        private const int UPLOAD_PERIOD_MS = 5000;

        private static readonly ILog s_log = createLogger();
        private static readonly List<ControlChannelService> s_channels = new List<ControlChannelService>();
        private static readonly object s_pendingLock = new object();
        private static List<API.LogLine> s_pendingLines = new List<API.LogLine>();
        private static readonly Timer s_uploadTimer = new Timer(uploadPendingLines, null, UPLOAD_PERIOD_MS, UPLOAD_PERIOD_MS);
        private static int s_uploading = 0;
        [ThreadStatic] private static bool t_inUpload;

        /// <summary>
        /// The API object that uploads the queued lines; nothing is uploaded until it is set.
        /// </summary>
        internal static API Api { get; set; }

        public static void debug(string text, bool remote = true)
        {
            s_log.Debug(text);

            if (!remote)
            {
                return;
            }

            ControlChannelService[] channels;
            lock (s_channels)
            {
                channels = s_channels.ToArray();
            }
            foreach (ControlChannelService channel in channels)
            {
                channel.addLogLine(text);
            }

            // A line that the upload itself logs (its own request) is not queued for upload again.
            if (t_inUpload)
            {
                return;
            }
            lock (s_pendingLock)
            {
                s_pendingLines.Add(new API.LogLine() { Level = "debug", Text = text, Time = DateTime.Now });
            }
        }

        public static void RegisterRemoteControlChannel(ControlChannelService channel)
        {
            lock (s_channels)
            {
                s_channels.Add(channel);
            }
        }

        public static void UnregisterRemoteControlChannel(ControlChannelService channel)
        {
            lock (s_channels)
            {
                s_channels.Remove(channel);
            }
        }

        /// <summary>
        /// Posts what was queued before this tick; lines logged while the post runs wait for the
        /// next one.
        /// </summary>
        private static void uploadPendingLines(object state)
        {
            API api = Api;
            if (api == null || Interlocked.Exchange(ref s_uploading, 1) == 1)
            {
                return;
            }

            try
            {
                List<API.LogLine> lines;
                lock (s_pendingLock)
                {
                    lines = s_pendingLines;
                    s_pendingLines = new List<API.LogLine>();
                }
                if (lines.Count > 0)
                {
                    t_inUpload = true;
                    api.PostLogLines(lines);
                }
            }
            catch (Exception e)
            {
                s_log.Debug("Log::uploadPendingLines: " + e.ToString());
            }
            finally
            {
                t_inUpload = false;
                Interlocked.Exchange(ref s_uploading, 0);
            }
        }

        private static ILog createLogger()
        {
            PatternLayout layout = new PatternLayout("%date [%thread] %message%newline");
            layout.ActivateOptions();

            RollingFileAppender appender = new RollingFileAppender();
            appender.File = Path.Combine(Utilities.GetZalneniaPath(), "zalnenia.log");
            appender.AppendToFile = true;
            appender.MaxSizeRollBackups = 1;
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Layout = layout;
            appender.ActivateOptions();

            log4net.Config.BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), appender);
            return LogManager.GetLogger(typeof(Log));
        }
    }
}
