// Stand-in for the vendor's project service contract (absent assembly): opening and running projects.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// Project service: opens projects and drives them (deploy, run, tools, workspace).
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IProjectServices : IServiceStatusSubscription
    {
        /// <summary>Opens a project.</summary>
        [OperationContract]
        Error Open(string project_path, string username, string password, out int project_id);

        /// <summary>Closes a project.</summary>
        [OperationContract]
        Error Close(int project_id);

        /// <summary>Shows or hides a project.</summary>
        [OperationContract]
        Error SetVisibility(int project_id, bool visible);

        /// <summary>Whether a project is visible.</summary>
        [OperationContract]
        Error GetVisibility(int project_id, out bool visible);

        /// <summary>Runs a project.</summary>
        [OperationContract]
        Error Run(int project_id, bool show_progress);

        /// <summary>Deploys a project.</summary>
        [OperationContract]
        Error Deploy(int project_id, bool show_progress, bool do_not_start_models);

        /// <summary>Undeploys a project.</summary>
        [OperationContract]
        Error Undeploy(int project_id);

        /// <summary>Connects a project.</summary>
        [OperationContract]
        Error Connect(int project_id, bool show_progress);

        /// <summary>Disconnects a project.</summary>
        [OperationContract]
        Error Disconnect(int project_id);

        /// <summary>Opens a project's workspace.</summary>
        [OperationContract]
        Error OpenWorkspace(int project_id);

        /// <summary>Closes a project's workspace.</summary>
        [OperationContract]
        Error CloseWorkspace(int project_id);

        /// <summary>Opens a tool of a project.</summary>
        [OperationContract]
        Error OpenTool(int project_id, string tool_path);

        /// <summary>Sends a text message to a tool.</summary>
        [OperationContract]
        Error SendToolMessage(int project_id, string tool_path, string command, string data, uint timeout, out string response);

        /// <summary>Sends a binary message to a tool.</summary>
        [OperationContract(Name = "SendToolMessageByteArray")]
        Error SendToolMessage(int project_id, string tool_path, string command, byte[] data, uint timeout, out byte[] response);

        /// <summary>Quits a project.</summary>
        [OperationContract]
        Error Quit(int project_id);

        /// <summary>Open projects.</summary>
        [OperationContract]
        Error GetActiveProjects(out string[] active_projects);

        /// <summary>Connects a project's UI manager.</summary>
        [OperationContract]
        Error ConnectUIManager(int project_id);
    }
}
