// Stand-in for the real-time engine's channel streaming: hands each active target's channel buffer
// to the channel service when values change and on a short timer, and keeps UDP channel streams.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireChannels()
        {
            var data = Factory.GetIDataServiceCallbacks();
            data.EDeployUDPChannelStreamSession += Engine.DeployStream;
            data.EUndeployUDPChannelStreamSession += Engine.UndeployStreams;
            data.EGetUDPInfo += Engine.GetStreamGroup;
            Engine.ValuesChanged += Engine.PushValues;
            Engine.Deployed += Engine.StartStreaming;
            Engine.Undeploying += Engine.StopStreaming;
        }
    }

    /// <summary>A deployed UDP channel stream: what the engine sends, where and how often.</summary>
    public class UdpStream
    {
        public int Target;
        public int[] Offsets;
        public int[] Ids;
        public int PacketId;
        public ulong Step;
        public string Address;
        public ushort Port;
    }

    public unsafe partial class Engine
    {
        /// <summary>How often each active target's values are pushed to the channel service.</summary>
        public const int PushPeriodMilliseconds = 100;

        private ManualResetEventSlim _stopPushing;
        private UdpClient _streamSocket;
        private int _lastId;

        /// <summary>The deployed UDP channel streams by stream id.</summary>
        public Dictionary<long, UdpStream> Streams { get; } = new Dictionary<long, UdpStream>();

        internal void StartStreaming()
        {
            StopStreaming();
            _streamSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var stop = _stopPushing = new ManualResetEventSlim();
            // A thread of its own: the thread pool's timers starve while the services' listeners hold its threads.
            new Thread(() => { while (!stop.Wait(PushPeriodMilliseconds)) for (int i = 0; i < Targets.Count; i++) PushValues(i); }) { IsBackground = true }.Start();
        }

        internal void StopStreaming()
        {
            _stopPushing?.Set();
            _streamSocket?.Close();
            lock (Sync)
            {
                Streams.Clear();
            }
        }

        /// <summary>Hands an active target's channel buffer to the channel service.</summary>
        internal void PushValues(int targetIndex)
        {
            lock (Sync)
            {
                if (targetIndex < Targets.Count && Targets[targetIndex].State == TargetState.Active)
                {
                    Factory.GetIChannelServiceCallbacks().OnNewData((uint)Targets[targetIndex].Values, targetIndex);
                }
            }
        }

        /// <summary>The group multicast streams go to: the engine's stream socket.</summary>
        internal void GetStreamGroup(out string address, out ushort port)
        {
            var endPoint = (IPEndPoint)_streamSocket.Client.LocalEndPoint;
            address = endPoint.Address.ToString();
            port = (ushort)endPoint.Port;
        }

        /// <summary>Keeps a stream of a target's channels and issues an id for each channel, its packets and itself.</summary>
        internal void DeployStream(int targetIndex, int[] offsets, ulong step, bool multicast, string address, ushort port, byte byteOrder,
                                   out int[] ids, out int packetId, out long streamId, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            ids = new int[0];
            packetId = 0;
            streamId = 0;
            lock (Sync)
            {
                if (targetIndex >= Targets.Count || Targets[targetIndex].State != TargetState.Active)
                {
                    Fail(VeriStandGatewayErrors.TargetNotFound, "target " + targetIndex, out errcode, out errsource);
                    return;
                }
                ids = offsets.Select(o => ++_lastId).ToArray();
                packetId = ++_lastId;
                streamId = ++_lastId;
                Streams.Add(streamId, new UdpStream { Target = targetIndex, Offsets = offsets, Ids = ids, PacketId = packetId, Step = step, Address = address, Port = port });
            }
        }

        internal void UndeployStreams(long[] streamIds, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            lock (Sync)
            {
                foreach (long id in streamIds.Where(id => !Streams.Remove(id)))
                {
                    Fail(VeriStandGatewayErrors.DataServiceFailed, "No UDP channel stream " + id, out errcode, out errsource);
                }
            }
        }
    }
}
