// Stand-in for the project host behind the project service: opens project files, keeps each open
// project's states and answers the messages of its opened tools.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.VeriStand;

namespace Gateway
{
    public partial class Gateway
    {
        partial void WireProjects()
        {
            var host = new ProjectHost();
            var projects = Factory.GetIProjectServiceCallbacks();
            projects.EOpen += host.Open;
            projects.EClose += (int id, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => host.Remove(id));
            projects.ESetVisibility += (int id, bool visible, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => { p.Visible = visible; return null; });
            projects.EGetVisibility += host.GetVisibility;
            projects.ERun += (int id, bool progress, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.Deployed ? p.Set(running: true) : NotDeployed(p));
            projects.EDeploy += (int id, bool progress, bool noModels, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.Deploy(!noModels));
            projects.EUndeploy += (int id, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.Set(deployed: false, running: false, connected: false));
            projects.EConnect += (int id, bool progress, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.Deployed ? p.Set(connected: true) : NotDeployed(p));
            projects.EDisconnect += (int id, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.Set(connected: false));
            projects.EOpenWorkspace += (int id, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.Set(workspace: true));
            projects.ECloseWorkspace += (int id, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.Set(workspace: false));
            projects.EOpenTool += (int id, string tool, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => p.OpenTool(tool));
            projects.ESendToolMessageString += host.SendToolMessage;
            projects.ESendToolMessageByteArray += host.SendToolMessage;
            projects.EQuit += (int id, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => host.Remove(id));
            projects.EGetActiveProjects += host.GetActiveProjects;
            projects.EConnectUIManager += (int id, out int code, out string source, out string message) =>
                host.Do(id, out code, out source, out message, p => { p.UIManager = true; return null; });
        }

        private static Error NotDeployed(HostedProject project)
        {
            return new Error(ErrorCode.VSFEErrorNoConfigurationDeployed, project.Path, "The project is not deployed.");
        }
    }

    /// <summary>
    /// An open project: its file, system definition, tools and states.
    /// </summary>
    public class HostedProject
    {
        public string Path, SystemDefinition;
        public List<string> Tools = new List<string>();
        public HashSet<string> OpenTools = new HashSet<string>();
        public bool Visible, Deployed, Running, Connected, Workspace, UIManager, ModelsStarted;

        /// <summary>Sets the states given; returns no error.</summary>
        public Error Set(bool? deployed = null, bool? running = null, bool? connected = null, bool? workspace = null)
        {
            Deployed = deployed ?? Deployed;
            Running = running ?? Running;
            Connected = connected ?? Connected;
            Workspace = workspace ?? Workspace;
            return null;
        }

        /// <summary>Deploys the project's system definition, which must exist, and connects to it.</summary>
        public Error Deploy(bool startModels)
        {
            // Deploying here only checks that the system definition file exists and sets the
            // flags; VeriStand itself downloads the system definition to its targets and starts
            // them there.
            if (!File.Exists(SystemDefinition))
            {
                return new Error(ErrorCode.VSFEErrorFileNotFound, SystemDefinition, "The project's system definition does not exist.");
            }
            ModelsStarted = startModels;
            return Set(deployed: true, connected: true);
        }

        /// <summary>Opens a tool the project lists.</summary>
        public Error OpenTool(string tool)
        {
            if (!Tools.Contains(tool))
            {
                return new Error(ErrorCode.VSFEErrorFileNotFound, tool, "The project has no such tool.");
            }
            OpenTools.Add(tool);
            return null;
        }

        /// <summary>The states as "Name=Value" pairs.</summary>
        public string State()
        {
            return string.Format("Visible={0};Deployed={1};Running={2};Connected={3};Workspace={4};UIManager={5};ModelsStarted={6};Tools={7}",
                Visible, Deployed, Running, Connected, Workspace, UIManager, ModelsStarted, string.Join(",", OpenTools));
        }
    }

    /// <summary>
    /// The project host: open projects by id.
    /// </summary>
    public class ProjectHost
    {
        private readonly Dictionary<int, HostedProject> _projects = new Dictionary<int, HostedProject>();
        private int _lastId;

        /// <summary>Opens a project file (a Project element naming its system definition and tools).</summary>
        public void Open(string path, string username, string password, out int id, out int code, out string source, out string message)
        {
            id = 0;
            var project = new HostedProject { Path = path };
            Error error = null;
            try
            {
                XElement root = XDocument.Load(path).Root;
                if (root.Name != "Project")
                {
                    throw new FormatException("The file is no project file.");
                }
                project.SystemDefinition = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), (string)root.Attribute("SystemDefinition") ?? "");
                project.Tools.AddRange(root.Elements("Tool").Select(t => (string)t.Attribute("Path")));
                lock (_projects)
                {
                    id = ++_lastId;
                    _projects.Add(id, project);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                error = new Error(ErrorCode.VSFEErrorFileNotFound, path, e.Message);
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is FormatException)
            {
                error = new Error(ErrorCode.SystemDefinitionFileServerError, path, e.Message);
            }
            Split(error, out code, out source, out message);
        }

        /// <summary>Runs an action on an open project; an unknown id gives an error.</summary>
        public void Do(int id, out int code, out string source, out string message, Func<HostedProject, Error> action)
        {
            Error error;
            lock (_projects)
            {
                HostedProject project;
                error = _projects.TryGetValue(id, out project)
                    ? action(project)
                    : new Error(ErrorCode.VSFEErrorIDTranslationMissing, "project " + id, "No open project has this id.");
            }
            Split(error, out code, out source, out message);
        }

        /// <summary>Closes a project.</summary>
        public Error Remove(int id)
        {
            _projects.Remove(id);
            return null;
        }

        public void GetVisibility(int id, out bool visible, out int code, out string source, out string message)
        {
            bool shown = false;
            Do(id, out code, out source, out message, p => { shown = p.Visible; return null; });
            visible = shown;
        }

        /// <summary>A text message to an opened tool: Echo returns the data, State the project's states.</summary>
        public void SendToolMessage(int id, string tool, string command, string data, uint timeout, out string response, out int code, out string source, out string message)
        {
            string answer = string.Empty;
            Do(id, out code, out source, out message, p => ToolCheck(p, tool, command, command == "Echo" || command == "State")
                ?? Answer(() => answer = command == "Echo" ? data : p.State()));
            response = answer;
        }

        /// <summary>A binary message to an opened tool: Echo returns the data.</summary>
        public void SendToolMessage(int id, string tool, string command, byte[] data, uint timeout, out byte[] response, out int code, out string source, out string message)
        {
            byte[] answer = new byte[0];
            Do(id, out code, out source, out message, p => ToolCheck(p, tool, command, command == "Echo") ?? Answer(() => answer = data ?? new byte[0]));
            response = answer;
        }

        /// <summary>The files of the open projects.</summary>
        public void GetActiveProjects(out string[] active, out int code, out string source, out string message)
        {
            lock (_projects)
            {
                active = _projects.OrderBy(p => p.Key).Select(p => p.Value.Path).ToArray();
            }
            Split(null, out code, out source, out message);
        }

        private static Error ToolCheck(HostedProject project, string tool, string command, bool known)
        {
            return !project.OpenTools.Contains(tool) ? new Error(ErrorCode.BadCallback, tool, "The tool is not open.")
                : known ? null : new Error(ErrorCode.FunctionNotRegisteredError, command, "The tool knows no such command.");
        }

        private static Error Answer(Action answer)
        {
            answer();
            return null;
        }

        private static void Split(Error error, out int code, out string source, out string message)
        {
            code = error?.Code ?? 0;
            source = error?.Source ?? string.Empty;
            message = error?.Message ?? string.Empty;
        }
    }
}
