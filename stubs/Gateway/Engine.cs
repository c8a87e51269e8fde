// Stand-in for the real-time engine behind the gateway: it holds each target's channel values
// in a buffer below 4 GB (the services read it through a 32-bit address) and deploys the
// system definition to the services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Compiler;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ServerAPI;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    /// <summary>
    /// One deployed target of the engine: its node and its channel values.
    /// </summary>
    public unsafe class EngineTarget
    {
        /// <summary>The target's name.</summary>
        public string Name { get; internal set; }

        /// <summary>The target's position in the targets section.</summary>
        public int Index { get; internal set; }

        /// <summary>The target's node.</summary>
        public TargetType Node { get; internal set; }

        /// <summary>True when the system definition disables the target.</summary>
        public bool Disabled { get; internal set; }

        /// <summary>The target's state as the engine reports it.</summary>
        public TargetState State { get; internal set; }

        /// <summary>The channel values, indexed by each channel's data offset.</summary>
        public double* Values { get; internal set; }

        /// <summary>The number of values.</summary>
        public int Length { get; internal set; }

        /// <summary>The target's channels.</summary>
        public List<ChannelType> Channels { get; } = new List<ChannelType>();

        /// <summary>The fault value of each faulted channel, by data offset.</summary>
        public Dictionary<int, double> Faults { get; } = new Dictionary<int, double>();
    }

    /// <summary>
    /// The engine stand-in: deploys a system definition and keeps the channel values.
    /// </summary>
    public unsafe partial class Engine : IDisposable
    {
        private const string TargetSectionGuid = "eb379619-68d7-4d81-be90-c0bc511cdc10";

        /// <summary>The name of a channel's data offset property.</summary>
        public const string DataOffsetProperty = "_rt.Data.Offset";

        /// <summary>Creates the engine for the services of a factory.</summary>
        public Engine(ServerFactory factory)
        {
            Factory = factory;
        }

        /// <summary>Guards the engine's state.</summary>
        public object Sync { get; } = new object();

        /// <summary>The factory of the services the engine serves.</summary>
        public ServerFactory Factory { get; }

        /// <summary>The deployed system definition, or null.</summary>
        public RootType Root { get; private set; }

        /// <summary>The deployed system definition file, or null.</summary>
        public string FilePath { get; private set; }

        /// <summary>The deployed targets in the order of the targets section.</summary>
        public List<EngineTarget> Targets { get; } = new List<EngineTarget>();

        /// <summary>Raised after a system definition is deployed.</summary>
        public event Action Deployed;

        /// <summary>Raised before the system definition is undeployed.</summary>
        public event Action Undeploying;

        /// <summary>Raised after channel values of a target changed (the target's index).</summary>
        public event Action<int> ValuesChanged;

        /// <summary>Raised after a target's state was set (the target and its previous state).</summary>
        public event Action<EngineTarget, TargetState> TargetStateChanged;

        /// <summary>Finds a deployed target by name, or null.</summary>
        public EngineTarget FindTarget(string name)
        {
            return Targets.Find(t => t.Name == name);
        }

        /// <summary>
        /// Loads a system definition file and deploys it: the lookup table, the deployed state,
        /// the channel buffers, and each enabled target reported Active.
        /// </summary>
        /// <returns>Null, or what went wrong.</returns>
        public string Deploy(string file)
        {
            string error;
            RootType root;
            using (var document = new DocumentType(file))
            {
                if (!document.LoadSystemStorageFile(file, null, out error))
                {
                    return "Could not load '" + file + "': " + error;
                }
                root = document.Item as RootType;
            }

            lock (Sync)
            {
                Release();
                Root = root;
                FilePath = file;
                Factory.SetSystemDefinitionLookupTable(root, new SystemStorageCompiler(root));
                Factory.SetConfigurationDeployedState(true);
                var section = root.FindNodeMatchGUID(TargetSectionGuid, false)[0];
                foreach (BaseNodeType node in section.GetNodeChildren(false, TraversalMode.TopLevelOnly))
                {
                    var target = new EngineTarget { Name = node.Name, Index = Targets.Count, Node = node as TargetType };
                    bool disabled;
                    node.GetBooleanProperty("Disable Target", out disabled);
                    target.Disabled = disabled;
                    target.Channels.AddRange(node.GetNodeChildren(true, TraversalMode.Normal).OfType<ChannelType>());
                    int length = 1;
                    foreach (ChannelType channel in target.Channels)
                    {
                        int offset;
                        if (channel.GetI32Property(DataOffsetProperty, out offset))
                        {
                            length = Math.Max(length, offset + Math.Max(1, channel.RowDim) * Math.Max(1, channel.ColDim));
                        }
                    }
                    target.Values = (double*)AllocateLow(length * sizeof(double));
                    target.Length = length;
                    Targets.Add(target);
                }
            }

            foreach (EngineTarget target in Targets)
            {
                SetTargetState(target, target.Disabled ? TargetState.Stopped : TargetState.Active);
            }
            Deployed?.Invoke();
            return null;
        }

        /// <summary>Undeploys the system definition.</summary>
        public void Undeploy()
        {
            if (Root == null)
            {
                return;
            }
            Undeploying?.Invoke();
            lock (Sync)
            {
                Factory.SetConfigurationDeployedState(false);
                Factory.SetSystemDefinitionLookupTable(null, null);
                Release();
            }
        }

        /// <summary>Sets a target's state and reports it to the data service.</summary>
        public void SetTargetState(EngineTarget target, TargetState state)
        {
            TargetState previous = target.State;
            target.State = state;
            Factory.GetIDataServiceCallbacks().NotifyTargetStateChange(target.Name, state);
            TargetStateChanged?.Invoke(target, previous);
        }

        /// <summary>Reads a value of a target; a faulted channel reads as its fault value.</summary>
        public double Read(int targetIndex, int offset)
        {
            EngineTarget target = Targets[targetIndex];
            double fault;
            if (target.Faults.TryGetValue(offset, out fault))
            {
                return fault;
            }
            return offset >= 0 && offset < target.Length ? target.Values[offset] : 0;
        }

        /// <summary>Writes a value of a target; call <see cref="Changed"/> after a batch of writes.</summary>
        public void Write(int targetIndex, int offset, double value)
        {
            EngineTarget target = Targets[targetIndex];
            if (offset >= 0 && offset < target.Length)
            {
                target.Values[offset] = value;
            }
        }

        /// <summary>Tells the subscribers that values of a target changed.</summary>
        public void Changed(int targetIndex)
        {
            ValuesChanged?.Invoke(targetIndex);
        }

        /// <summary>Undeploys and frees the buffers.</summary>
        public void Dispose()
        {
            Undeploy();
        }

        private void Release()
        {
            foreach (EngineTarget target in Targets)
            {
                munmap((IntPtr)target.Values, (UIntPtr)(ulong)(target.Length * sizeof(double)));
            }
            Targets.Clear();
            Root = null;
            FilePath = null;
        }

        private const int ProtReadWrite = 0x3;
        private const int MapPrivateAnonymous = 0x22;

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

        [DllImport("libc", SetLastError = true)]
        private static extern int munmap(IntPtr address, UIntPtr length);

        /// <summary>
        /// Maps zeroed memory below 4 GB by asking for low addresses, since the services take the
        /// buffer's address as a 32-bit number.
        /// </summary>
        private static IntPtr AllocateLow(int bytes)
        {
            for (long hint = 0x10000000; hint < 0xF0000000; hint += 0x01000000)
            {
                IntPtr memory = mmap((IntPtr)hint, (UIntPtr)(ulong)bytes, ProtReadWrite, MapPrivateAnonymous, -1, IntPtr.Zero);
                if (memory == (IntPtr)(-1))
                {
                    continue;
                }
                if ((ulong)memory.ToInt64() + (ulong)bytes <= uint.MaxValue)
                {
                    return memory;
                }
                munmap(memory, (UIntPtr)(ulong)bytes);
            }
            throw new OutOfMemoryException("No memory below 4 GB for the channel values.");
        }
    }
}
