// Stand-in for the real-time engine's data logging: each session samples its channels at its rate
// into the plain log file form of TdmsLogFile and reports the file, state and completed file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.ClientAPI.Logging;
using NationalInstruments.VeriStand.ServerAPI.Logging;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireLogging()
        {
            IDataLoggingServiceCallbacks logging = Factory.GetIDataLoggingServiceCallbacks();
            logging.EStartDataLoggingSession += name => Engine.StartLogging(logging, name);
            logging.EStopDataLoggingSession += name => Engine.StopLogging(logging, name);
            Engine.Undeploying += () =>
            {
                foreach (string name in Engine.LoggingSessionNames())
                {
                    Engine.StopLogging(logging, name);
                }
                logging.ClearSessionTable();
            };
        }
    }

    public unsafe partial class Engine
    {
        private readonly Dictionary<string, LogSession> _logSessions = new Dictionary<string, LogSession>();

        /// <summary>
        /// Starts a logging session: resolves its channels, opens its file and samples at its rate.
        /// </summary>
        public Error StartLogging(IDataLoggingServiceCallbacks logging, string name)
        {
            DataLoggingSpecification spec;
            Error error = logging.GetDataLoggingSessionSpecification(name, out spec);
            if (error)
            {
                return error;
            }
            var session = new LogSession { Name = name, Spec = spec, Logging = logging, Started = DateTime.UtcNow };
            foreach (TdmsChannel channel in spec.LogFile.ChannelGroups.SelectMany(g => g.Channels))
            {
                int[] place = FindChannelPlace(channel.Path);
                if (place == null)
                {
                    return new Error(VeriStandGatewayErrors.ChannelNotFound, channel.Path);
                }
                session.Places.Add(place);
            }
            foreach (InRangeTrigger trigger in new[] { spec.StartTrigger, spec.StopTrigger }.OfType<InRangeTrigger>())
            {
                if (FindChannelPlace(trigger.Channel) == null)
                {
                    return new Error(VeriStandGatewayErrors.ChannelNotFound, trigger.Channel);
                }
            }
            try
            {
                session.Writer = spec.LogFile.Open();
            }
            catch (Exception e)
            {
                return new Error(e);
            }
            lock (_logSessions)
            {
                _logSessions[name] = session;
            }
            logging.SetCurrentLogFile(name, spec.LogFile.FilePath);
            session.Report(Fires(spec.StartTrigger) ? DataLoggingSessionState.Logging : DataLoggingSessionState.WaitingForStartTrigger);
            // A thread of its own: pool threads (timers) start late while the pool is busy.
            var period = TimeSpan.FromSeconds(1 / (spec.Rate > 0 ? spec.Rate : 1));
            new Thread(() => { do { Sample(session); } while (!session.Stop.Wait(period)); }) { IsBackground = true }.Start();
            return Error.NoError;
        }

        /// <summary>Stops a session: closes its file and reports it completed.</summary>
        public Error StopLogging(IDataLoggingServiceCallbacks logging, string name)
        {
            LogSession session;
            lock (_logSessions)
            {
                if (!_logSessions.TryGetValue(name, out session))
                {
                    return Error.NoError;
                }
                _logSessions.Remove(name);
            }
            session.Stop.Set();
            lock (session)
            {
                session.Writer.Dispose();
                session.Writer = null;
            }
            logging.AddCompletedLogFile(name, session.Spec.LogFile.FilePath);
            logging.NotifyNewLogFilesComplete(new[] { session.Spec.LogFile.FilePath }, string.Empty, string.Empty);
            session.Report(DataLoggingSessionState.Stopped);
            return Error.NoError;
        }

        /// <summary>The names of the running sessions.</summary>
        public List<string> LoggingSessionNames()
        {
            lock (_logSessions)
            {
                return _logSessions.Keys.ToList();
            }
        }

        private void Sample(LogSession session)
        {
            lock (session)
            {
                if (session.Writer == null)
                {
                    return;
                }
                try
                {
                    double[] values;
                    bool start, stop;
                    lock (Sync)
                    {
                        if (Root == null)
                        {
                            return;
                        }
                        values = session.Places.Select(p => Read(p[0], p[1])).ToArray();
                        start = Fires(session.Spec.StartTrigger);
                        stop = Fires(session.Spec.StopTrigger);
                    }
                    if (session.State == DataLoggingSessionState.WaitingForStartTrigger && start)
                    {
                        session.Report(DataLoggingSessionState.Logging);
                    }
                    else if (session.State == DataLoggingSessionState.Logging && stop)
                    {
                        session.Report(session.Spec.RearmStartTrigger ? DataLoggingSessionState.WaitingForStartTrigger : DataLoggingSessionState.Stopped);
                    }
                    if (session.State == DataLoggingSessionState.Logging)
                    {
                        double time = (DateTime.UtcNow - session.Started).TotalSeconds;
                        // Each sample becomes one tab-separated text line: seconds since the
                        // session started, then the channel values. VeriStand itself logs to TDMS
                        // files.
                        session.Writer.WriteLine(string.Join("\t", new[] { time }.Concat(values).Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                        session.Writer.Flush();
                    }
                }
                catch (Exception e)
                {
                    session.Logging.SetLogError(session.Name, new Error(e));
                    session.Report(DataLoggingSessionState.Error);
                }
            }
        }

        private bool Fires(Trigger trigger)
        {
            var range = trigger as InRangeTrigger;
            int[] place = range == null ? null : FindChannelPlace(range.Channel);
            return range != null ? place != null && range.IsMet(Read(place[0], place[1])) : ((DefaultTrigger)trigger).FiresImmediately;
        }

        /// <summary>
        /// The target index and data offset of a channel (or alias) path, searched from the root,
        /// then within each top-level section (targets, aliases); null when it is not a channel.
        /// </summary>
        private int[] FindChannelPlace(string path)
        {
            string[] pieces = StringArrayToNodePathUtils.NodePathToStringArray(path);
            BaseNodeType node = null;
            if (Root == null || !Root.FindNode(pieces, out node) &&
                !Root.GetNodeChildren(false, TraversalMode.TopLevelOnly).Any(section => section.FindNode(pieces, out node)))
            {
                return null;
            }
            node = (node as AliasType)?.ResolveAliasReference ?? node;
            int target, offset;
            return node is ChannelType && node.GetI32Property("_rt.Target.Index", out target) && node.GetI32Property(DataOffsetProperty, out offset)
                ? new[] { target, offset } : null;
        }

        private class LogSession
        {
            public string Name;
            public DataLoggingSpecification Spec;
            public IDataLoggingServiceCallbacks Logging;
            public DateTime Started;
            public List<int[]> Places = new List<int[]>();
            public TextWriter Writer;
            public ManualResetEventSlim Stop = new ManualResetEventSlim();
            public DataLoggingSessionState State = DataLoggingSessionState.Error;

            public void Report(DataLoggingSessionState state)
            {
                State = state;
                Logging.SetSessionState(Name, state);
            }
        }
    }
}
