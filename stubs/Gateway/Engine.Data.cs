// Stand-in for the real-time engine's side of the data service: connecting, disconnecting and
// locking the system, target states and restarts, and reading and writing channel values.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ServerAPI;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireData()
        {
            var data = Factory.GetIDataServiceCallbacks();
            data.EConnectToSystem += Engine.ConnectToSystem;
            data.EReconnectToSystem += Engine.ReconnectTarget;
            data.EDisconnectFromSystem += Engine.DisconnectFromSystem;
            data.EAsyncDisconnectFromSystem += (password, undeploy) => Engine.DisconnectFromSystem(password, undeploy, out int code, out string source);
            data.ELockRunningConfiguration += Engine.Lock;
            data.EDisconnectTarget += Engine.DisconnectTarget;
            data.ERestartEngine += Engine.Restart;
            data.EGetSystemDefinitionMD5Checksum += Engine.Checksum;
            data.EGetChannelsValues += Engine.ReadScalars;
            data.EGetChannelValues += Engine.ReadValues;
            data.ESetChannelsValues += Engine.WriteScalars;
            data.ESetChannelVectorValues += Engine.WriteVector;
            Engine.Deployed += Engine.HashDeployedFile;
        }
    }

    public unsafe partial class Engine
    {
        private string _password = string.Empty;
        private string _md5;

        private IDataServiceCallbacks DataService => Factory.GetIDataServiceCallbacks();

        private static void Fail(ErrorCode code, string source, out int errcode, out string errsource)
        {
            errcode = (int)code;
            errsource = source;
        }

        /// <summary>Deploys the file when asked to or when another is deployed, then connects the targets.</summary>
        internal void ConnectToSystem(string file, DeployOptions options, ref int errcode, ref string errsource)
        {
            if (Root == null || options.DeploySystemDefinition || !File.Exists(file) || Path.GetFullPath(file) != Path.GetFullPath(FilePath))
            {
                string error = File.Exists(file) ? null : "No such file: " + file;
                if (error == null)
                {
                    Undeploy();
                    error = Deploy(file);
                }
                if (error != null)
                {
                    Fail(VeriStandGatewayErrors.DataServiceFailed, error, out errcode, out errsource);
                    DataService.NotifyGatewayError(new Error(errcode, errsource));
                    return;
                }
                _password = string.Empty;
                DataService.NotifySystemStateChange(1);
            }
            string[] only = options.FilteredTargets;
            foreach (EngineTarget target in Targets.Where(t => !t.Disabled))
            {
                bool wanted = only == null || only.Length == 0 || only.Contains(target.Name);
                SetTargetState(target, wanted ? TargetState.Active : TargetState.Unconnected);
            }
            DataService.NotifyGatewayStatus("Connected to " + FilePath);
        }

        /// <summary>Disconnects every target, undeploying the system definition if asked to.</summary>
        internal void DisconnectFromSystem(string password, bool undeploy, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            if (Root == null)
            {
                Fail(VeriStandGatewayErrors.NotDeployed, string.Empty, out errcode, out errsource);
            }
            else if ((password ?? string.Empty) != _password)
            {
                Fail(VeriStandGatewayErrors.DataServiceFailed, "The password does not unlock the connection.", out errcode, out errsource);
            }
            else if (undeploy)
            {
                Undeploy();
                _password = string.Empty;
                DataService.NotifySystemStateChange(0);
                DataService.NotifyGatewayStatus("Disconnected and undeployed");
            }
            else
            {
                foreach (EngineTarget target in Targets.Where(t => !t.Disabled))
                {
                    SetTargetState(target, TargetState.Unconnected);
                }
                DataService.NotifyGatewayStatus("Disconnected");
            }
        }

        /// <summary>Replaces the connection's password when the old one matches.</summary>
        internal void Lock(string oldPassword, string newPassword, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            if ((oldPassword ?? string.Empty) != _password)
            {
                Fail(VeriStandGatewayErrors.DataServiceFailed, "The old password does not match.", out errcode, out errsource);
                return;
            }
            _password = newPassword ?? string.Empty;
        }

        internal Error DisconnectTarget(string name, bool undeploy)
        {
            EngineTarget target = FindTarget(name);
            if (target == null)
            {
                return new Error(VeriStandGatewayErrors.TargetNotFound, name);
            }
            SetTargetState(target, TargetState.Unconnected);
            return Error.NoError;
        }

        internal void ReconnectTarget(string name, DeployOptions options, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            EngineTarget target = FindTarget(name);
            if (target == null || target.Disabled)
            {
                Fail(target == null ? VeriStandGatewayErrors.TargetNotFound : VeriStandGatewayErrors.DisabledTarget, name, out errcode, out errsource);
                return;
            }
            SetTargetState(target, TargetState.Active);
        }

        /// <summary>Restarts the enabled targets at the address: the engine stops and starts again.</summary>
        internal void Restart(string ip, string os, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            var targets = Targets.Where(t => !t.Disabled && t.Node.GetStringProperty("IP Address", out string address) && address == ip).ToList();
            if (targets.Count == 0)
            {
                Fail(VeriStandGatewayErrors.TargetNotFound, ip, out errcode, out errsource);
                return;
            }
            DataService.NotifySystemStateChange(0);
            foreach (EngineTarget target in targets)
            {
                SetTargetState(target, TargetState.Starting);
                SetTargetState(target, TargetState.Active);
            }
            DataService.NotifySystemStateChange(1);
        }

        internal void HashDeployedFile()
        {
            using (var md5 = MD5.Create())
            {
                _md5 = string.Concat(md5.ComputeHash(File.ReadAllBytes(FilePath)).Select(b => b.ToString("x2")));
            }
        }

        internal Error Checksum(out string md5)
        {
            md5 = Root == null ? string.Empty : _md5;
            return Root == null ? new Error(VeriStandGatewayErrors.NotDeployed) : Error.NoError;
        }

        /// <summary>Reads scalars; the service passes offset -1 for a channel it could not resolve.</summary>
        internal void ReadScalars(int[] targetIndices, int[] offsets, bool[] readable, out double[] values, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            values = new double[offsets.Length];
            lock (Sync)
            {
                for (int i = 0; i < offsets.Length; i++)
                {
                    if (offsets[i] < 0 || !readable[i])
                    {
                        values[i] = double.NaN;
                        Fail(offsets[i] < 0 ? VeriStandGatewayErrors.ChannelNotFound : VeriStandGatewayErrors.NoReadableChannels, "channel " + i, out errcode, out errsource);
                        continue;
                    }
                    values[i] = Read(targetIndices[i], offsets[i]);
                }
            }
        }

        /// <summary>Reads each channel's rows by columns values into one flat buffer.</summary>
        internal void ReadValues(int[] targetIndices, int[] offsets, int[] rowDims, int[] colDims, int size, out double[] buffer)
        {
            buffer = new double[size];
            int k = 0;
            lock (Sync)
            {
                for (int i = 0; i < offsets.Length; i++)
                {
                    for (int j = 0; j < rowDims[i] * colDims[i] && k < size; j++)
                    {
                        buffer[k++] = Read(targetIndices[i], offsets[i] + j);
                    }
                }
            }
        }

        internal void WriteScalars(string[] targets, int[] offsets, double[] values, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            if (values.Length != offsets.Length)
            {
                Fail(VeriStandGatewayErrors.IncorrectChannelSize, string.Empty, out errcode, out errsource);
                return;
            }
            var changed = new System.Collections.Generic.HashSet<int>();
            lock (Sync)
            {
                for (int i = 0; i < offsets.Length; i++)
                {
                    int index = FindTarget(targets[i]).Index;
                    Write(index, offsets[i], values[i]);
                    changed.Add(index);
                }
            }
            foreach (int index in changed)
            {
                Changed(index);
            }
        }

        internal void WriteVector(string targetName, int offset, int rowDim, int colDim, double[] values, out int errcode, out string errsource)
        {
            Fail(0, string.Empty, out errcode, out errsource);
            EngineTarget target = FindTarget(targetName);
            if (values.Length != rowDim * colDim)
            {
                Fail(VeriStandGatewayErrors.IncorrectChannelSize, targetName, out errcode, out errsource);
                return;
            }
            lock (Sync)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    Write(target.Index, offset + i, values[i]);
                }
            }
            Changed(target.Index);
        }
    }
}
