// Stand-in for the real-time engine's stimulus profile manager: one task at a time reserves it and
// runs a test file (steps that write, hold and check channels), recording a result and result file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    /// <summary>State of the stimulus profile manager (as a byte).</summary>
    public enum StimulusState : byte { Idle, Reserved, Running }

    /// <summary>Result of the last test file run (as a byte).</summary>
    public enum StimulusResult : byte { None, Passed, Failed, Aborted }

    public partial class Gateway
    {
        partial void WireStimulus()
        {
            var data = Factory.GetIDataServiceCallbacks();
            data.ECreateStimulusTask += Engine.ReserveStimulus;
            data.EDestroyStimulusTask += Engine.UnreserveStimulus;
            data.EGetStimulusState += Engine.GetStimulusState;
            data.EStartStimulusGeneration += Engine.StartStimulus;
            data.EStopStimulusGeneration += Engine.StopStimulus;
            data.EGetStimulusInfo += Engine.GetStimulusFile;
            data.EGetStimulusResult += Engine.GetStimulusResult;
            Engine.Undeploying += () => Engine.UnreserveStimulus(Engine.StimulusTask, out int code, out string source);
        }
    }

    public unsafe partial class Engine
    {
        private readonly object _stimulusSync = new object();
        private uint _lastStimulusTask;
        private StimulusState _stimulusState;
        private StimulusResult _stimulusResult;
        private string _stimulusFile = string.Empty, _stimulusResultFile = string.Empty;
        private Thread _stimulusRun;
        private ManualResetEventSlim _stimulusStop;

        /// <summary>The task that holds the stimulus profile manager, 0 when none.</summary>
        public uint StimulusTask { get; private set; }

        /// <summary>Hands out a new task id when no task holds the manager.</summary>
        public void ReserveStimulus(out uint taskID, out int errcode, out string errsource)
        {
            lock (_stimulusSync)
            {
                taskID = 0;
                if (StimulusTask != 0)
                {
                    StimulusError(ErrorCode.StimulusProfileManagerInUse, "Reserved by task " + StimulusTask, out errcode, out errsource);
                    return;
                }
                taskID = StimulusTask = ++_lastStimulusTask;
                _stimulusState = StimulusState.Reserved;
                errcode = 0;
                errsource = string.Empty;
            }
        }

        /// <summary>Releases the manager, stopping a run of the task first.</summary>
        public void UnreserveStimulus(uint taskID, out int errcode, out string errsource)
        {
            StopStimulus(taskID, out errcode, out errsource);
            lock (_stimulusSync)
            {
                if (errcode == 0)
                {
                    StimulusTask = 0;
                    _stimulusState = StimulusState.Idle;
                }
            }
        }

        /// <summary>The manager's state.</summary>
        public void GetStimulusState(out byte state, out int errcode, out string errsource)
        {
            state = (byte)_stimulusState;
            errcode = 0;
            errsource = string.Empty;
        }

        /// <summary>The test file of the current or last run.</summary>
        public void GetStimulusFile(out string file_path, out int errcode, out string errsource)
        {
            file_path = _stimulusFile;
            errcode = 0;
            errsource = string.Empty;
        }

        /// <summary>The result and result file of the last run (None while running).</summary>
        public void GetStimulusResult(out byte result, out string result_file, out int errcode, out string errsource)
        {
            lock (_stimulusSync)
            {
                result = (byte)_stimulusResult;
                result_file = _stimulusResultFile;
                errcode = 0;
                errsource = string.Empty;
            }
        }

        /// <summary>
        /// Loads a test file and runs it for the holding task. A test file is a system-storage
        /// document whose top-level nodes are steps, run in order: "Channel" (Node) names the
        /// channel; "Value" (Double) is written to it; the step then holds for "Duration" (Double,
        /// seconds); "Low Limit"/"High Limit" (Double) check the channel's value at the step's end.
        /// The result file, "&lt;test name&gt; Results.txt" in base_log_path (the test file's
        /// folder when empty), lists each step's value and check.
        /// </summary>
        public void StartStimulus(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, out int errcode, out string errsource)
        {
            // This stub never reads timeout, auto_start or stop_on_disconnect, so a run starts at
            // once and continues after the calling client disconnects. The real engine stops the
            // profile on a lost connection when stop_on_disconnect is true.
            lock (_stimulusSync)
            {
                if (!StimulusHolder(taskID, out errcode, out errsource))
                {
                    return;
                }
                if (_stimulusState == StimulusState.Running)
                {
                    StimulusError(ErrorCode.StimulusProfileManagerInUse, "A test file is running", out errcode, out errsource);
                    return;
                }
                var steps = new List<BaseNodeType>();
                string error;
                using (var document = new DocumentType(file_path))
                {
                    if (!File.Exists(file_path) || !document.LoadSystemStorageFile(file_path, null, out error))
                    {
                        StimulusError(ErrorCode.VSFEErrorFileNotFound, file_path, out errcode, out errsource);
                        return;
                    }
                    foreach (BaseNodeType step in document.Item.GetNodeChildren(false, TraversalMode.TopLevelOnly))
                    {
                        string channel;
                        if (!step.GetDependentNodeValue("Channel", out channel) || FindChannelPlace(channel) == null)
                        {
                            StimulusError(ErrorCode.SpecifiedChannelNotFound, step.Name + ": " + channel, out errcode, out errsource);
                            return;
                        }
                        steps.Add(step);
                    }
                }
                string folder = string.IsNullOrEmpty(base_log_path) ? Path.GetDirectoryName(Path.GetFullPath(file_path)) : base_log_path;
                string resultFile = Path.Combine(folder, Path.GetFileNameWithoutExtension(file_path) + " Results.txt");
                _stimulusFile = file_path;
                _stimulusResult = StimulusResult.None;
                _stimulusResultFile = string.Empty;
                _stimulusState = StimulusState.Running;
                var stop = _stimulusStop = new ManualResetEventSlim();
                _stimulusRun = new Thread(() => RunStimulus(steps, resultFile, stop)) { IsBackground = true };
                _stimulusRun.Start();
            }
        }

        /// <summary>Aborts the holding task's run, if any, and waits for its result.</summary>
        public void StopStimulus(uint taskID, out int errcode, out string errsource)
        {
            Thread run;
            lock (_stimulusSync)
            {
                if (!StimulusHolder(taskID, out errcode, out errsource))
                {
                    return;
                }
                run = _stimulusRun;
                _stimulusStop?.Set();
            }
            run?.Join();
        }

        private void RunStimulus(List<BaseNodeType> steps, string resultFile, ManualResetEventSlim stop)
        {
            var lines = new List<string>();
            var result = StimulusResult.Passed;
            foreach (BaseNodeType step in steps)
            {
                string channel;
                step.GetDependentNodeValue("Channel", out channel);
                double value, duration, low, high;
                lock (Sync)
                {
                    int[] place = FindChannelPlace(channel);
                    if (place == null)
                    {
                        result = StimulusResult.Aborted;
                        break;
                    }
                    if (step.GetDoubleProperty("Value", out value))
                    {
                        Write(place[0], place[1], value);
                        Changed(place[0]);
                    }
                }
                step.GetDoubleProperty("Duration", out duration);
                if (stop.Wait(TimeSpan.FromSeconds(duration)))
                {
                    result = StimulusResult.Aborted;
                    break;
                }
                string check = string.Empty;
                lock (Sync)
                {
                    int[] place = FindChannelPlace(channel);
                    value = place == null ? double.NaN : Read(place[0], place[1]);
                }
                bool hasLow = step.GetDoubleProperty("Low Limit", out low), hasHigh = step.GetDoubleProperty("High Limit", out high);
                if (hasLow || hasHigh)
                {
                    bool passed = (!hasLow || value >= low) && (!hasHigh || value <= high);
                    check = passed ? "\tpassed" : "\tfailed";
                    result = passed ? result : StimulusResult.Failed;
                }
                lines.Add(step.Name + "\t" + channel + "\t" + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + check);
            }
            lines.Add("Result: " + result);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(resultFile));
                File.WriteAllLines(resultFile, lines);
            }
            catch (Exception)
            {
                resultFile = string.Empty;
            }
            lock (_stimulusSync)
            {
                _stimulusResult = result;
                _stimulusResultFile = resultFile;
                _stimulusRun = null;
                _stimulusState = StimulusTask != 0 ? StimulusState.Reserved : StimulusState.Idle;
            }
        }

        private bool StimulusHolder(uint taskID, out int errcode, out string errsource)
        {
            errcode = 0;
            errsource = string.Empty;
            if (StimulusTask == 0)
            {
                StimulusError(ErrorCode.StimulusProfileManagerNotReserved, "Task " + taskID, out errcode, out errsource);
            }
            else if (taskID != StimulusTask)
            {
                StimulusError(ErrorCode.StimulusProfileManagerInUse, "Reserved by task " + StimulusTask, out errcode, out errsource);
            }
            return errcode == 0;
        }

        private static void StimulusError(ErrorCode code, string source, out int errcode, out string errsource)
        {
            errcode = (int)code;
            errsource = source;
        }
    }
}
