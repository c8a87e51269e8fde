// Stand-in for the real-time engine's stimulus profile sessions: keeps each deployed session and runs its
// compiled sequences on command, reporting state changes and completion to the session service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Data;
using NationalInstruments.VeriStand.ServerAPI;
using NationalInstruments.VeriStand.SystemStorage;
using RealTimeSequenceDefinitionApi;

namespace Gateway
{
    /// <summary>The execution state of a deployed sequence, as reported to clients.</summary>
    public enum SequenceState : byte
    {
        /// <summary>Deployed, not running (before the first run and after completing).</summary>
        Stopped = 0,

        /// <summary>Running.</summary>
        Running = 1,

        /// <summary>Paused, or halted after a single step.</summary>
        Paused = 2,
    }

    public partial class Gateway
    {
        partial void WireSessions()
        {
            var sessions = Factory.GetIStimulusProfileSessionServiceCallbacks();
            sessions.ECreateSessionDataCache += Engine.CreateSession;
            sessions.EDeploySequence += Engine.DeploySequence;
            sessions.EUndeploySession += Engine.UndeploySession;
            sessions.ERemoveSessionDataCache += Engine.RemoveSession;
            sessions.ERunSession += (targets, id) => Engine.CommandSession(targets, id, SequenceCommand.Run);
            sessions.EPauseSession += (targets, id) => Engine.CommandSession(targets, id, SequenceCommand.Pause);
            sessions.ESingleStepSession += (targets, id) => Engine.CommandSession(targets, id, SequenceCommand.Step);
            sessions.EStopSession += (targets, id) => Engine.CommandSession(targets, id, SequenceCommand.Stop);
            sessions.EAbortSession += (targets, id) => Engine.CommandSession(targets, id, SequenceCommand.Abort);
            sessions.ERunSequence += (target, id, name) => Engine.CommandSequence(target, id, name, SequenceCommand.Run);
            sessions.EPauseSequence += (target, id, name) => Engine.CommandSequence(target, id, name, SequenceCommand.Pause);
            sessions.ESingleStepSequence += (target, id, name) => Engine.CommandSequence(target, id, name, SequenceCommand.Step);
            sessions.EStopSequence += (target, id, name) => Engine.CommandSequence(target, id, name, SequenceCommand.Stop);
            sessions.EAbortSequence += (target, id, name) => Engine.CommandSequence(target, id, name, SequenceCommand.Abort);
            sessions.EGetSequenceValue += Engine.GetSequenceValue;
            sessions.EGetSequenceState += Engine.GetSequenceState;
            sessions.EGetSequenceTime += Engine.GetSequenceTime;
            sessions.ELockSession += Engine.LockSession;
            sessions.EUnlockSession += (target, id, password) => Engine.LockSession(target, id, password, string.Empty);
            sessions.EIsSessionLocked += Engine.IsSessionLocked;
            sessions.EGetSessionData += Engine.GetSessionData;
            sessions.EGetAllDeployedSessions += Engine.GetAllDeployedSessions;
            sessions.ERegisterDataSessionForChannel += Engine.RegisterDataSession;
            sessions.EUnregisterDataSessions += Engine.UnregisterDataSessions;
            Engine.Undeploying += Engine.ClearSessions;
        }
    }

    /// <summary>A command to a deployed sequence.</summary>
    public enum SequenceCommand
    {
        /// <summary>Run from the start, or resume.</summary>
        Run,

        /// <summary>Pause a running sequence.</summary>
        Pause,

        /// <summary>Execute one step, then stay paused.</summary>
        Step,

        /// <summary>End the sequence.</summary>
        Stop,

        /// <summary>End the sequence, reported as aborted.</summary>
        Abort,
    }

    public partial class Engine
    {
        private class Session
        {
            public string Id;
            public StimulusProfileSessionData Data;
            public Dictionary<string, string> Passwords = new Dictionary<string, string>(); // by hosting target; "" = unlocked
            public List<Sequence> Sequences = new List<Sequence>();
        }

        private class Sequence
        {
            public string Name;
            public EngineTarget Target;
            public RealTimeSequence Compiled;
            public Dictionary<string, Func<double[]>> Arguments = new Dictionary<string, Func<double[]>>();
            public Dictionary<string, double[]> Values;
            public SequenceState State;
            public int Step;
            public double WaitEnd = double.NaN;
            public Stopwatch Clock = new Stopwatch();
            public DataValue ReturnValue = new VoidValue();
        }

        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly HashSet<ulong> _dataSessions = new HashSet<ulong>();
        private readonly BlockingCollection<Action> _sessionNotices = new BlockingCollection<Action>();
        private ulong _lastDataSession;
        private bool _sequencesStarted;

        private IStimulusProfileSessionServiceCallbacks SessionService => Factory.GetIStimulusProfileSessionServiceCallbacks();

        /// <summary>Creates a session's data cache on a target.</summary>
        public Error CreateSession(string target, StimulusProfileSessionData data, string id)
        {
            lock (Sync)
            {
                if (FindTarget(target) == null)
                {
                    return new Error(ErrorCode.TargetNotFound, target);
                }
                if (!_sessions.TryGetValue(id, out Session session))
                {
                    _sessions[id] = session = new Session { Id = id };
                    if (!_sequencesStarted)
                    {
                        // Own threads, not the busy thread pool: sequences advance every 10 ms, and pushes go
                        // out in order without holding them up.
                        _sequencesStarted = true;
                        new Thread(TickSequences) { IsBackground = true }.Start();
                        new Thread(SendNotices) { IsBackground = true }.Start();
                    }
                }
                session.Data = data;
                session.Passwords[target] = string.Empty;
                return Error.NoError;
            }
        }

        /// <summary>Deploys a compiled sequence call into a session, with its parameter values.</summary>
        public Error DeploySequence(string id, string name, SequenceCallInfoType call, Compiler compiler, out ulong[] dataSessions)
        {
            dataSessions = new ulong[0];
            lock (Sync)
            {
                var target = FindTarget(call.Target);
                if (!_sessions.TryGetValue(id, out Session session) || target == null || !session.Passwords.ContainsKey(target.Name))
                {
                    return new Error(ErrorCode.StimulusProfileSessionNotFound, id);
                }
                if (session.Sequences.Any(s => s.Name == name && s.Target == target))
                {
                    return new Error(ErrorCode.StimulusProfileSessionCustomDeploymentError, name, "The session has two sequences named " + name + ".");
                }

                var sequence = new Sequence { Name = name, Target = target, Compiled = compiler.SequenceIndex[0].Sequence };
                foreach (var assignment in call.ParameterAssignments)
                {
                    if (sequence.Compiled.Variables.Parameters.Find<ParameterDeclaration>(p => p.Identifier == assignment.ParameterName) == null)
                    {
                        return new Error(ErrorCode.StimulusProfileSessionCompileError, assignment.ParameterName, "The sequence " + name + " has no parameter " + assignment.ParameterName + ".");
                    }
                    Error error = Argument(assignment.ParameterValue, out Func<double[]> argument);
                    if (error.IsError)
                    {
                        return error;
                    }
                    sequence.Arguments[assignment.ParameterName] = argument;
                }
                session.Sequences.Add(sequence);
                return Error.NoError;
            }
        }

        /// <summary>Ends and removes a session's sequences on the targets.</summary>
        public Error UndeploySession(string[] targets, string id)
        {
            lock (Sync)
            {
                if (!_sessions.TryGetValue(id, out Session session))
                {
                    return new Error(ErrorCode.StimulusProfileSessionNotFound, id);
                }
                foreach (var sequence in session.Sequences.Where(s => targets.Contains(s.Target.Name) && s.State != SequenceState.Stopped))
                {
                    Complete(session, sequence, true);
                }
                session.Sequences.RemoveAll(s => targets.Contains(s.Target.Name));
                return Error.NoError;
            }
        }

        /// <summary>Removes a session's data cache from a target; the session goes with its last target.</summary>
        public Error RemoveSession(string target, string id)
        {
            lock (Sync)
            {
                if (!_sessions.TryGetValue(id, out Session session) || !session.Passwords.Remove(target))
                {
                    return new Error(ErrorCode.StimulusProfileSessionNotFound, id);
                }
                if (session.Passwords.Count == 0)
                {
                    _sessions.Remove(id);
                }
                return Error.NoError;
            }
        }

        /// <summary>Applies a command to every sequence of a session on the targets.</summary>
        public Error CommandSession(string[] targets, string id, SequenceCommand command)
        {
            lock (Sync)
            {
                if (!_sessions.TryGetValue(id, out Session session))
                {
                    return new Error(ErrorCode.StimulusProfileSessionNotFound, id);
                }
                foreach (var sequence in session.Sequences.Where(s => targets.Contains(s.Target.Name)))
                {
                    Apply(session, sequence, command);
                }
                return Error.NoError;
            }
        }

        /// <summary>Applies a command to one sequence.</summary>
        public Error CommandSequence(string target, string id, string name, SequenceCommand command)
        {
            lock (Sync)
            {
                Error error = FindSequence(target, id, name, out Session session, out Sequence sequence);
                if (!error.IsError)
                {
                    Apply(session, sequence, command);
                }
                return error;
            }
        }

        /// <summary>The value a sequence returned (VoidValue before it returned one).</summary>
        public Error GetSequenceValue(string target, string id, string name, long dataSet, long variable, out DataValue value)
        {
            lock (Sync)
            {
                Error error = FindSequence(target, id, name, out Session session, out Sequence sequence);
                value = sequence?.ReturnValue ?? new VoidValue();
                return error;
            }
        }

        /// <summary>A sequence's state (a <see cref="SequenceState"/>).</summary>
        public Error GetSequenceState(string target, string id, string name, out byte state)
        {
            lock (Sync)
            {
                Error error = FindSequence(target, id, name, out Session session, out Sequence sequence);
                state = (byte)(sequence?.State ?? SequenceState.Stopped);
                return error;
            }
        }

        /// <summary>The seconds a sequence has run in its current or last run.</summary>
        public Error GetSequenceTime(string target, string id, string name, out double[] time)
        {
            lock (Sync)
            {
                Error error = FindSequence(target, id, name, out Session session, out Sequence sequence);
                time = sequence == null ? new double[0] : new[] { sequence.Clock.Elapsed.TotalSeconds };
                return error;
            }
        }

        /// <summary>Sets a session's password on a target (empty unlocks); the old one must match a set one.</summary>
        public Error LockSession(string target, string id, string oldPassword, string newPassword)
        {
            lock (Sync)
            {
                if (!_sessions.TryGetValue(id, out Session session))
                {
                    return new Error(ErrorCode.StimulusProfileSessionNotFound, id);
                }
                if (!session.Passwords.TryGetValue(target, out string password))
                {
                    return Error.NoError;
                }
                if (password.Length > 0 && password != oldPassword)
                {
                    return new Error(ErrorCode.StimulusProfileSessionWrongPassword, id);
                }
                session.Passwords[target] = newPassword ?? string.Empty;
                return Error.NoError;
            }
        }

        /// <summary>Whether a session is on a target, and locked there.</summary>
        public Error IsSessionLocked(string target, string id, out bool locked, out bool found)
        {
            lock (Sync)
            {
                string password = null;
                found = _sessions.TryGetValue(id, out Session session) && session.Passwords.TryGetValue(target, out password);
                locked = found && password.Length > 0;
                return Error.NoError;
            }
        }

        /// <summary>The data a session was deployed with, if it is on the target.</summary>
        public Error GetSessionData(string target, string id, out StimulusProfileSessionData data, out bool found)
        {
            lock (Sync)
            {
                found = _sessions.TryGetValue(id, out Session session) && session.Passwords.ContainsKey(target);
                data = found ? session.Data : null;
                return Error.NoError;
            }
        }

        /// <summary>The ids of the sessions on a target.</summary>
        public Error GetAllDeployedSessions(string target, out string[] ids)
        {
            lock (Sync)
            {
                ids = _sessions.Values.Where(s => s.Passwords.ContainsKey(target)).Select(s => s.Id).ToArray();
                return Error.NoError;
            }
        }

        /// <summary>Registers a data session for a channel of another (active) target; its index is the channel's offset there.</summary>
        public Error RegisterDataSession(TargetType target, ChannelType channel, out ulong id, out int dataIndex)
        {
            lock (Sync)
            {
                id = ulong.MaxValue;
                dataIndex = -1;
                var owner = Targets.Find(t => channel.IsNodeRelative(t.Node));
                if (owner == null || owner.State != NationalInstruments.VeriStand.ClientAPI.TargetState.Active || !channel.GetI32Property(DataOffsetProperty, out dataIndex))
                {
                    return new Error(ErrorCode.DistributedComponentTargetIsNotActive, channel.NodePath);
                }
                id = ++_lastDataSession;
                _dataSessions.Add(id);
                return Error.NoError;
            }
        }

        /// <summary>The number of registered data sessions.</summary>
        public int DataSessionCount
        {
            get
            {
                lock (Sync)
                {
                    return _dataSessions.Count;
                }
            }
        }

        /// <summary>Unregisters data sessions.</summary>
        public Error UnregisterDataSessions(ulong[] ids)
        {
            lock (Sync)
            {
                foreach (ulong id in ids)
                {
                    _dataSessions.Remove(id);
                }
                return Error.NoError;
            }
        }

        /// <summary>Drops every session (the system definition is undeployed).</summary>
        public void ClearSessions()
        {
            lock (Sync)
            {
                _sessions.Clear();
                _dataSessions.Clear();
            }
        }

        private Error FindSequence(string target, string id, string name, out Session session, out Sequence sequence)
        {
            sequence = null;
            if (!_sessions.TryGetValue(id ?? string.Empty, out session))
            {
                return new Error(ErrorCode.StimulusProfileSessionNotFound, id);
            }
            sequence = session.Sequences.Find(s => s.Name == name && s.Target.Name == target);
            return sequence == null ? new Error(ErrorCode.StimulusProfileSequenceNotFound, target + "/" + name) : Error.NoError;
        }

        private Error Argument(object value, out Func<double[]> argument)
        {
            argument = null;
            try
            {
                if (value is SystemDefinitionChannelResource resource)
                {
                    // A parameter mapped to a channel takes the channel's value when the sequence starts.
                    var target = Targets.Find(t => t.Channels.Any(c => c.NodePath == resource.Channel));
                    int offset = -1;
                    if (target == null || !target.Channels.First(c => c.NodePath == resource.Channel).GetI32Property(DataOffsetProperty, out offset))
                    {
                        return new Error(ErrorCode.SpecifiedChannelNotFound, resource.Channel);
                    }
                    argument = () => new[] { Read(target.Index, offset) };
                }
                else
                {
                    // An imported array is read now: a remote session's files are removed after deployment.
                    double[] values = value is ImportedDoubleValueArray file
                        ? File.ReadAllText(file.FilePath).Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()
                        : new[] { Convert.ToDouble(value, CultureInfo.InvariantCulture) };
                    argument = () => values;
                }
                return Error.NoError;
            }
            catch (Exception e)
            {
                return new Error(ErrorCode.StimulusProfileSessionCustomDeploymentError, e.Message);
            }
        }

        private void Apply(Session session, Sequence sequence, SequenceCommand command)
        {
            switch (command)
            {
                case SequenceCommand.Run:
                    if (sequence.State == SequenceState.Stopped)
                    {
                        Reset(sequence);
                    }
                    SetState(session, sequence, SequenceState.Running);
                    sequence.Clock.Start();
                    break;
                case SequenceCommand.Pause:
                    if (sequence.State == SequenceState.Running)
                    {
                        sequence.Clock.Stop();
                        SetState(session, sequence, SequenceState.Paused);
                    }
                    break;
                case SequenceCommand.Step:
                    if (sequence.State == SequenceState.Stopped)
                    {
                        Reset(sequence);
                    }
                    sequence.Clock.Stop();
                    SetState(session, sequence, SequenceState.Paused);
                    Advance(session, sequence, true);
                    break;
                default:
                    if (sequence.State != SequenceState.Stopped)
                    {
                        Complete(session, sequence, command == SequenceCommand.Abort);
                    }
                    break;
            }
        }

        private void Reset(Sequence sequence)
        {
            sequence.Step = 0;
            sequence.WaitEnd = double.NaN;
            sequence.Clock.Reset();
            sequence.ReturnValue = new VoidValue();
            sequence.Values = sequence.Compiled.Variables.Parameters.ToDictionary(
                p => p.Identifier, p => sequence.Arguments.TryGetValue(p.Identifier, out Func<double[]> argument) ? argument() : new[] { p.DefaultValue });
        }

        private void SetState(Session session, Sequence sequence, SequenceState state)
        {
            if (sequence.State != state)
            {
                sequence.State = state;
                _sessionNotices.Add(() => SessionService.NotifyOnSequenceStateChange(session.Id, sequence.Name, (byte)state, false));
            }
        }

        private void Complete(Session session, Sequence sequence, bool aborted)
        {
            sequence.Clock.Stop();
            sequence.State = SequenceState.Stopped;
            DataValue value = sequence.ReturnValue;
            _sessionNotices.Add(() => SessionService.NotifyOnSequenceStateChange(session.Id, sequence.Name, (byte)SequenceState.Stopped, aborted));
            _sessionNotices.Add(() => SessionService.NotifyOnSequenceComplete(session.Id, sequence.Name, value, aborted, 0, string.Empty));
        }

        /// <summary>Executes steps until a wait is pending or the sequence ends (one step only when single).</summary>
        private void Advance(Session session, Sequence sequence, bool single)
        {
            var steps = sequence.Compiled.Steps;
            while (sequence.Step < steps.Count)
            {
                var step = steps[sequence.Step];
                double[] values = step.Value == null ? null : step.Value.Literal ?? sequence.Values[step.Value.Parameter];
                if (step.Kind == StepKind.Wait && !single)
                {
                    double time = sequence.Clock.Elapsed.TotalSeconds;
                    sequence.WaitEnd = double.IsNaN(sequence.WaitEnd) ? time + values[0] : sequence.WaitEnd;
                    if (time < sequence.WaitEnd)
                    {
                        return;
                    }
                }
                else if (step.Kind == StepKind.Return)
                {
                    sequence.ReturnValue = values == null ? (DataValue)new VoidValue() : new DoubleValue { Value = values[0] };
                    sequence.Step = steps.Count;
                    break;
                }
                else if (step.Kind != StepKind.Wait)
                {
                    for (int i = 0; i < step.Channel.Count; i++)
                    {
                        if (step.Kind == StepKind.Write)
                        {
                            Write(sequence.Target.Index, step.Channel.DataIndex + i, values[i]);
                        }
                        else
                        {
                            sequence.Target.Faults[step.Channel.DataIndex + i] = values[i];
                        }
                    }
                    int index = sequence.Target.Index;
                    _sessionNotices.Add(() => Changed(index));
                }
                sequence.WaitEnd = double.NaN;
                sequence.Step++;
                if (single)
                {
                    break;
                }
            }
            if (sequence.Step >= steps.Count)
            {
                Complete(session, sequence, false);
            }
        }

        private void TickSequences()
        {
            while (true)
            {
                // Running sequences advance on one background thread about every 10 ms, which is
                // not a fixed period, unlike VeriStand, where real-time sequences execute on the
                // target in step with its control loop.
                Thread.Sleep(10);
                lock (Sync)
                {
                    foreach (var session in _sessions.Values)
                    {
                        foreach (var sequence in session.Sequences.Where(s => s.State == SequenceState.Running))
                        {
                            Advance(session, sequence, false);
                        }
                    }
                }
            }
        }

        private void SendNotices()
        {
            foreach (var notice in _sessionNotices.GetConsumingEnumerable())
            {
                try
                {
                    notice();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Session notice failed: " + e.Message);
                }
            }
        }
    }
}
