// Stand-in for the real-time engine's custom devices: each custom device node of the deployed
// system definition gets a plain device that answers commands from the data it is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.SystemStorage;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireCustomDevices()
        {
            var devices = Factory.GetICustomDeviceServiceCallbacks();
            devices.ESendMessageByteArray += (string path, string command, byte[] data, uint timeout, out byte[] response) =>
                Engine.SendMessage(path, command, data ?? new byte[0], out response);
            devices.ESendMessageString += (string path, string command, string data, uint timeout, out string response) =>
            {
                char[] answer;
                Error error = Engine.SendMessage(path, command, (data ?? string.Empty).ToCharArray(), out answer);
                response = new string(answer);
                return error;
            };
            Engine.Deployed += () =>
            {
                lock (Engine.Sync)
                {
                    Engine.Devices.Clear();
                }
            };
        }
    }

    /// <summary>A plain custom device: Echo answers the data sent, Reverse the data reversed.</summary>
    public class EchoDevice
    {
        /// <summary>The device's answer to a command, or null for a command it does not know.</summary>
        public T[] Answer<T>(string command, T[] data)
        {
            switch (command)
            {
                case "Echo":
                    return (T[])data.Clone();
                case "Reverse":
                    return data.Reverse().ToArray();
                default:
                    return null;
            }
        }
    }

    public partial class Engine
    {
        /// <summary>The type GUID of a custom device node.</summary>
        public const string CustomDeviceGuid = "7a1c0e52-3f4b-4d8e-9b61-5c2f8d0a1e10";

        /// <summary>Sends a command to the custom device at a node path and takes its answer.</summary>
        public Error SendMessage<T>(string path, string command, T[] data, out T[] response)
        {
            response = new T[0];
            EchoDevice device;
            lock (Sync)
            {
                BaseNodeType node;
                if (Root == null || path == null || !Root.FindNode(StringArrayToNodePathUtils.NodePathToStringArray(path), out node)
                    || !string.Equals(node.TypeGUID, CustomDeviceGuid, StringComparison.OrdinalIgnoreCase))
                {
                    return new Error(ErrorCode.VSFEErrorIDTranslationMissing, "Could not find custom device '" + path + "'");
                }
                if (!Devices.TryGetValue(node, out device))
                {
                    Devices[node] = device = new EchoDevice();
                }
            }
            response = device.Answer(command, data);
            if (response == null)
            {
                response = new T[0];
                return new Error(ErrorCode.FunctionNotRegisteredError, "Unknown command '" + command + "'");
            }
            return Error.NoError;
        }

        /// <summary>The devices of the deployed custom device nodes, made at their first message.</summary>
        public Dictionary<BaseNodeType, EchoDevice> Devices { get; } = new Dictionary<BaseNodeType, EchoDevice>();
    }
}
