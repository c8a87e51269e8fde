/*
 * Forwards custom device messages from service clients to handlers attached to its two events, one
 * for byte array payloads and one for string payloads. Each call first requires a deployed
 * configuration and then a handler, returning ConfigNotDeployed or CSCNotDeployed otherwise. The
 * handler's Error is returned as is. A single shared instance is reached through TheInstance and
 * registered as CustomDeviceServer.
 */
using System.ServiceModel;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.InternalContracts;

using Vs = NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class ServerCustomDeviceServices : ServiceServer<Vs.ICustomDeviceServices>, Vs.ICustomDeviceServices, Vs.IServiceStatusSubscription, ICustomDeviceServiceCallbacks
    {
        public static ServerCustomDeviceServices TheInstance
        {
            get { return SingletonCreator.TheInstance; }
        }

        private class SingletonCreator
        {
            /// <summary>
            /// The explicit static constructor defers creating the instance until TheInstance is
            /// first read.
            /// </summary>
            static SingletonCreator() {}
            internal static readonly ServerCustomDeviceServices TheInstance = new ServerCustomDeviceServices();
        }

        private ServerCustomDeviceServices()
        {}

        public event DSendMessageByteArray ESendMessageByteArray;

        public event DSendMessageString ESendMessageString;

        #region IService Implementation
        public Error StartService()
        {
            return RegisterService("CustomDeviceServer", ServerServiceLocation.VeriStandServer);
        }

        public Error StopService() { return UnRegisterService(); }
        #endregion
        #region ICustomDevice Implementation
        public Error SendMessage(string device_path, string command, byte[] data, uint timeout, out byte[] response)
        {
            // response is set to an empty array first, so the out parameter has a value on every
            // early return.
            response = new byte[0];
            Error error = Error.NoError;

            // The deployment check comes before the handler check, so with neither in place the
            // caller sees ConfigNotDeployed.
            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (ESendMessageByteArray != null)
                {
                    error = ESendMessageByteArray(device_path, command, data, timeout, out response);
                }
                else
                {
                    return ErrorCode.CSCNotDeployed;
                }
            }
            else
            {
                return new Error(ErrorCode.ConfigNotDeployed);
            }
            return error;
        }

        public Error SendMessage(string device_path, string command, string data, uint timeout, out string response)
        {
            // Uses the same order of checks as the byte array overload, and response starts as an
            // empty string.
            response = string.Empty;
            Error error = Error.NoError;

            if (ServerSystemDefinitionLookup.TheInstance.ConfigurationDeployed)
            {
                if (ESendMessageString != null)
                {
                    error = ESendMessageString(device_path, command, data, timeout, out response);
                }
                else
                {
                    return ErrorCode.CSCNotDeployed;
                }
            }
            else
            {
                return new Error(ErrorCode.ConfigNotDeployed);
            }
            return error;
        }
        #endregion
    }
}
