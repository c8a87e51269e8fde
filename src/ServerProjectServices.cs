/*
 * Exposes project operations such as opening, deploying, running, connecting, tool messaging and
 * quitting as a service, and hands each one to the handler attached to the matching event. Every
 * method follows the same pattern. With no handler it returns ErrorCode.CSCNotDeployed; otherwise
 * the handler reports its outcome through out code, source and description, which the method packs
 * into an Error. Out values such as project_id or response are preset so they have a value when no
 * handler is attached. The class holds no state apart from its event handlers.
 */
using System.ServiceModel;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.InternalContracts;

using Vs = NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ServerAPI
{
    internal class ServerProjectServices : ServiceServer<Vs.IProjectServices>, Vs.IProjectServices, Vs.IServiceStatusSubscription, IProjectServiceCallbacks
    {
        public static ServerProjectServices TheInstance
        {
            get { return SingletonCreator.theInstance;}
        }

        private class SingletonCreator
        {
            /// <summary>
            /// The explicit static constructor defers creating the instance until TheInstance is
            /// first read.
            /// </summary>
            static SingletonCreator() {}
            internal static readonly ServerProjectServices theInstance = new ServerProjectServices();
        }

        private ServerProjectServices()
        {}

        /// <summary>
        /// Each event's delegate reports its outcome through out parameters rather than returning
        /// an Error, so the methods below build the Error themselves.
        /// </summary>
        public event DOpen EOpen;

        public event DClose EClose;

        public event DSetVisibility ESetVisibility;

        public event DGetVisibility EGetVisibility;

        public event DRun ERun;

        public event DDeploy EDeploy;

        public event DUndeploy EUndeploy;

        public event DConnect EConnect;

        public event DDisconnect EDisconnect;

        public event DOpenWorkspace EOpenWorkspace;

        public event DCloseWorkspace ECloseWorkspace;

        public event DOpenTool EOpenTool;

        public event DSendToolMessageString ESendToolMessageString;

        public event DSendToolMessageByteArray ESendToolMessageByteArray;

        public event DQuit EQuit;

        public event DGetActiveProjects EGetActiveProjects;

        public event DConnectUIManager EConnectUIManager;

        #region IService Implementation
        public Error StartService()
        {
            // Registered at the Project location, unlike the other services here, which use
            // the server location.
            return RegisterService("ProjectServer", ServerServiceLocation.VeriStandProject);
        }

        public Error StopService() { return UnRegisterService(); }
        #endregion
        #region IProject Implementation
        /// <summary>
        /// Opens a project and returns its id from the handler. If several handlers are attached,
        /// all of them run, and the caller receives the out values left by the last one.
        /// </summary>
        public Error Open(string project_path, string username, string password, out int project_id)
        {
            // project_id stays 0 until the handler writes it, so with no handler the caller gets 0
            // together with CSCNotDeployed.
            project_id = 0;
            Error error = Error.NoError;
            int code;
            string source;
            string description;

            if (EOpen != null)
            {
                EOpen(project_path, username, password, out project_id, out code, out source, out description);
                // The handler's signed code is cast to uint. In the default unchecked context a
                // negative code keeps its bit pattern, so -1 becomes 4294967295.
                error = new Error((uint)code, source, description);
            }
            else
            {
                return ErrorCode.CSCNotDeployed;
            }
            return error;
        }

        /// <summary>
        /// Close and the single-id methods after it follow the same pattern without out values of
        /// their own, building the Error straight from the handler's code, source and description.
        /// </summary>
        public Error Close(int project_id)
        {
            if (EClose != null)
            {
                int code;
                string source;
                string description;

                EClose(project_id, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error SetVisibility(int project_id, bool visible)
        {
            if (ESetVisibility != null)
            {
                int code;
                string source;
                string description;

                ESetVisibility(project_id, visible, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        /// <summary>
        /// visible is set to false only when no handler exists; otherwise the handler's out
        /// parameter supplies it.
        /// </summary>
        public Error GetVisibility(int project_id, out bool visible)
        {
            if (EGetVisibility != null)
            {
                int code;
                string source;
                string description;

                EGetVisibility(project_id, out visible, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                visible = false;
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error Run(int project_id, bool show_progress)
        {
            if (ERun != null)
            {
                int code;
                string source;
                string description;

                ERun(project_id, show_progress, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        /// <summary>
        /// do_not_start_models and show_progress are passed straight to the handler without any
        /// checks here.
        /// </summary>
        public Error Deploy(int project_id, bool show_progress, bool do_not_start_models)
        {
            if (EDeploy != null)
            {
                int code;
                string source;
                string description;

                EDeploy(project_id, show_progress, do_not_start_models, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error Undeploy(int project_id)
        {
            if (EUndeploy != null)
            {
                int code;
                string source;
                string description;

                EUndeploy(project_id, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error Connect(int project_id, bool show_progress)
        {
            if (EConnect != null)
            {
                int code;
                string source;
                string description;

                EConnect(project_id, show_progress, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error Disconnect(int project_id)
        {
            if (EDisconnect != null)
            {
                int code;
                string source;
                string description;

                EDisconnect(project_id, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error OpenWorkspace(int project_id)
        {
            if (EOpenWorkspace != null)
            {
                int code;
                string source;
                string description;

                EOpenWorkspace(project_id, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error CloseWorkspace(int project_id)
        {
            if (ECloseWorkspace != null)
            {
                int code;
                string source;
                string description;

                ECloseWorkspace(project_id, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error OpenTool(int project_id, string tool_path)
        {
            if (EOpenTool != null)
            {
                int code;
                string source;
                string description;

                EOpenTool(project_id, tool_path, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        /// <summary>
        /// In the string overload of the tool message call, response starts empty and is replaced
        /// by the handler's value.
        /// </summary>
        public Error SendToolMessage(int project_id, string tool_path, string command, string data, uint timeout, out string response)
        {
            response = string.Empty;
            if (ESendToolMessageString != null)
            {
                int code;
                string source;
                string description;

                ESendToolMessageString(project_id, tool_path, command, data, timeout, out response, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        /// <summary>
        /// In the byte array overload, the caller gets an empty array rather than null when no
        /// handler is attached.
        /// </summary>
        public Error SendToolMessage(int project_id, string tool_path, string command, byte[] data, uint timeout, out byte[] response)
        {
            response = new byte[0];
            if (ESendToolMessageByteArray != null)
            {
                int code;
                string source;
                string description;

                ESendToolMessageByteArray(project_id, tool_path, command, data, timeout, out response, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        public Error Quit(int project_id)
        {
            if (EQuit != null)
            {
                int code;
                string source;
                string description;

                EQuit(project_id, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        /// <summary>
        /// Lists the open projects through the handler. Without a handler the caller gets an empty
        /// array and CSCNotDeployed.
        /// </summary>
        public Error GetActiveProjects(out string[] active_projects)
        {
            active_projects = new string[0];
            if (EGetActiveProjects != null)
            {
                int code;
                string source;
                string description;

                EGetActiveProjects(out active_projects, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }

        /// <summary>
        /// Follows the same single-id pattern: the handler's code, source and description become
        /// the returned Error.
        /// </summary>
        public Error ConnectUIManager(int project_id)
        {
            if (EConnectUIManager != null)
            {
                int code;
                string source;
                string description;

                EConnectUIManager(project_id, out code, out source, out description);
                return new Error((uint)code, source, description);
            }
            else
            {
                return new Error(ErrorCode.CSCNotDeployed);
            }
        }
        #endregion
    }
}
