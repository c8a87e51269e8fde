// Stand-in for the real-time engine's waveform acquisition: keeps each deployed waveform's dt and
// samples (a 5 Hz cosine; complex ones cos + i sin) and pushes the new samples of the started streams,
// as their stream conditions allow, to the waveform streaming service on a short timer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts.WaveformStreaming;
using NationalInstruments.VeriStand.ServerAPI.WaveformStreaming;
using NationalInstruments.VeriStand.SystemDefinitionAPI;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireWaveforms()
        {
            var service = Factory.GetIWaveformStreamingServiceCallbacks();
            var waveforms = new WaveformEngine(Engine, service);
            service.EStartStopWaveformStreams += waveforms.StartStop;
            service.EGetWaveformDtValues += waveforms.GetDtValues;
        }
    }

    /// <summary>A deployed waveform: where it is, its dt and how many samples it has produced.</summary>
    public class EngineWaveform
    {
        public EngineTarget Target;
        public int Offset;
        public WaveformTypeDataType DataType;
        public double Dt;
        public long Produced;
    }

    /// <summary>The waveforms of the deployed system definition and their started streams.</summary>
    public class WaveformEngine
    {
        /// <summary>The frequency of the signal every waveform carries.</summary>
        public const double Frequency = 5;

        private const int TickMilliseconds = 50;
        private readonly object _sync = new object();
        private readonly Engine _engine;
        private readonly IWaveformStreamingServiceCallbacks _service;
        private readonly List<EngineWaveform> _waveforms = new List<EngineWaveform>();
        private readonly Dictionary<uint, Stream> _streams = new Dictionary<uint, Stream>();
        private DateTime _start;
        private Timer _timer;

        private class Stream
        {
            public EngineWaveform Waveform;
            public object Condition;
            public long First;
        }

        public WaveformEngine(Engine engine, IWaveformStreamingServiceCallbacks service)
        {
            _engine = engine;
            _service = service;
            engine.Deployed += Load;
            engine.Undeploying += Clear;
        }

        /// <summary>Sample k of a waveform: the real part, and the imaginary part of a complex one.</summary>
        public static double Sample(long k, double dt, bool imaginary = false)
        {
            double phase = 2 * Math.PI * Frequency * k * dt;
            return imaginary ? Math.Sin(phase) : Math.Cos(phase);
        }

        /// <summary>Starts or stops the streams by their ids.</summary>
        public Error StartStop(WaveformStreamMetaData[] streams, bool start)
        {
            lock (_sync)
            {
                foreach (WaveformStreamMetaData stream in streams)
                {
                    EngineWaveform waveform = Find(stream.TargetName, stream.Offset);
                    if (waveform == null)
                    {
                        return NotFound(stream.TargetName, stream.Offset);
                    }
                    if (start)
                    {
                        _streams[stream.StreamID] = new Stream { Waveform = waveform, Condition = stream.StreamSpecification.StreamCondition, First = waveform.Produced };
                    }
                    else
                    {
                        _streams.Remove(stream.StreamID);
                    }
                }
            }
            return Error.NoError;
        }

        /// <summary>The dt of each waveform asked for.</summary>
        public Error GetDtValues(WaveformQueryMetaData[] queries, out double[] dtValues)
        {
            dtValues = new double[queries.Length];
            lock (_sync)
            {
                for (int i = 0; i < queries.Length; i++)
                {
                    EngineWaveform waveform = Find(queries[i].TargetName, queries[i].Offset);
                    if (waveform == null)
                    {
                        return NotFound(queries[i].TargetName, queries[i].Offset);
                    }
                    dtValues[i] = waveform.Dt;
                }
            }
            return Error.NoError;
        }

        private EngineWaveform Find(string target, int offset)
        {
            return _waveforms.Find(w => w.Target.Name == target && w.Offset == offset);
        }

        private static Error NotFound(string target, int offset)
        {
            return new Error((ErrorCode)ServiceErrorCodes.WaveformStreamingPathDoesNotExist, target, "No waveform at offset " + offset + ".");
        }

        private void Load()
        {
            Clear();
            lock (_sync)
            {
                foreach (EngineTarget target in _engine.Targets)
                {
                    double rate;
                    double targetDt = target.Node.GetDoubleProperty("Engine Rate", out rate) && rate > 0 ? 1 / rate : 0.001;
                    foreach (WaveformType node in target.Node.GetNodeChildren(true, TraversalMode.Normal).OfType<WaveformType>())
                    {
                        var waveform = new EngineWaveform { Target = target, DataType = node.DataType, Dt = targetDt };
                        node.GetI32Property("_rt.Wave.Offset", out waveform.Offset);
                        double dt;
                        if (node.GetDoubleProperty("dt", out dt) && dt > 0)
                        {
                            waveform.Dt = dt;
                        }
                        _waveforms.Add(waveform);
                    }
                }
                _start = DateTime.UtcNow;
                _timer = new Timer(Tick, null, TickMilliseconds, TickMilliseconds);
            }
        }

        private void Clear()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
                _streams.Clear();
                _waveforms.Clear();
                _service.ClearActiveWFMs();
            }
        }

        private void Tick(object state)
        {
            lock (_sync)
            {
                double elapsed = (DateTime.UtcNow - _start).TotalSeconds;
                foreach (EngineWaveform waveform in _waveforms)
                {
                    long from = waveform.Produced;
                    waveform.Produced = Math.Max(from, (long)(elapsed / waveform.Dt));
                    if (waveform.Target.State != TargetState.Active)
                    {
                        continue;
                    }
                    foreach (var stream in _streams.Where(s => s.Value.Waveform == waveform))
                    {
                        Push(stream.Key, stream.Value, from, waveform.Produced);
                    }
                }
            }
        }

        /// <summary>Pushes samples [from, to) of a stream that its condition lets through, one run at a time.</summary>
        private void Push(uint id, Stream stream, long from, long to)
        {
            EngineWaveform waveform = stream.Waveform;
            bool complex = waveform.DataType == WaveformTypeDataType.WF_CDB;
            for (long k = from; k < to;)
            {
                long end = k;
                while (end < to && Passes(stream, end))
                {
                    end++;
                }
                if (end == k)
                {
                    k++;
                    continue;
                }
                double[] real = new double[end - k];
                double[] imaginary = new double[complex ? end - k : 0];
                for (long i = k; i < end; i++)
                {
                    real[i - k] = Sample(i, waveform.Dt);
                    if (complex)
                    {
                        imaginary[i - k] = Sample(i, waveform.Dt, true);
                    }
                }
                double time = (_start - new DateTime(1970, 1, 1)).TotalSeconds + k * waveform.Dt;
                long seconds = (long)Math.Floor(time);
                ulong fractions = (ulong)((time - seconds) * 4294967296.0) << 32;
                if (complex)
                {
                    _service.NotifyCDBWaveformData(real, imaginary, id, seconds, fractions, waveform.Dt, (ulong)k);
                }
                else
                {
                    _service.NotifyDBLWaveformData(real, id, seconds, fractions, waveform.Dt, (ulong)k);
                }
                k = end;
            }
        }

        private static bool Passes(Stream stream, long k)
        {
            double t = (k - stream.First) * stream.Waveform.Dt;
            switch (stream.Condition)
            {
                case StreamFirstNSeconds first:
                    return t < first.N;
                case StreamNOfMSeconds period:
                    return period.M <= 0 || t % period.M < period.N;
                case StreamInRangeDBL range:
                    return range.Contains(Sample(k, stream.Waveform.Dt));
                default:
                    return true;
            }
        }
    }
}
