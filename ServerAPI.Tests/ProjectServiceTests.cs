/*
 * Drives the project service with the example Project.xml. Opening returns an id, and that id is
 * the key for every later call: deploy, run, connect, tools, visibility, workspace, quit and
 * close. Project state is read through the Console tool's State message. It answers with text such
 * as "Deployed=True;Running=True;Connected=True", which tests search with Contains. Most tests
 * open their own project and close it in a finally block. Closed or quit ids are no longer known
 * and give IDTranslationMissing.
 */
using System;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The project service at the project location, backed by the gateway's project host.
    /// </summary>
    public class ProjectServiceTests
    {
        /// <summary>
        /// Path of the tool that answers the Echo and State messages; it has to be opened with
        /// OpenTool before it receives messages.
        /// </summary>
        private const string Tool = "Tools/Console";

        private static IProjectServices Client()
        {
            return TestGateway.Client<IProjectServices>("ProjectServer", new QuietCallback());
        }

        /// <summary>
        /// Opens the example project and fails the test at once if that errors, so later calls
        /// always get a valid id.
        /// </summary>
        private static int Open(IProjectServices projects)
        {
            Error error = projects.Open(TestGateway.ExampleFile("Project.xml"), "user", "", out int id);
            Assert.False(error.IsError, error.ToString());
            return id;
        }

        private static string State(IProjectServices projects, int id)
        {
            // The tool is opened on every call, so OpenTool must succeed even when the tool is
            // already open.
            Assert.False(projects.OpenTool(id, Tool).IsError);
            Error error = projects.SendToolMessage(id, Tool, "State", "", 1000u, out string state);
            Assert.False(error.IsError, error.ToString());
            return state;
        }

        [Fact]
        public void AnOpenedProjectIsDeployedRunTalkedToAndActiveUntilClosed()
        {
            IProjectServices projects = Client();
            string file = TestGateway.ExampleFile("Project.xml");
            int first = Open(projects);
            // Opening the same file twice gives two projects, and the second id is larger than the
            // first.
            int second = Open(projects);
            Assert.True(second > first);
            Assert.False(projects.GetActiveProjects(out string[] active).IsError);
            // The active list holds project file paths, so the example file must be in it.
            Assert.Contains(file, active);

            Assert.False(projects.Deploy(first, false, false).IsError);
            Assert.False(projects.Run(first, false).IsError);
            Assert.False(projects.OpenTool(first, Tool).IsError);
            // The string Echo message must return its text unchanged.
            Error error = projects.SendToolMessage(first, Tool, "Echo", "ping", 1000u, out string answer);
            Assert.False(error.IsError, error.ToString());
            Assert.Equal("ping", answer);
            Assert.Contains("Deployed=True;Running=True;Connected=True", State(projects, first));

            Assert.False(projects.Close(first).IsError);
            projects.GetActiveProjects(out string[] after);
            // Closing the first project removes exactly one entry from the active list.
            Assert.Equal(active.Length - 1, after.Length);
            // A closed id is no longer known, so Run on it gives IDTranslationMissing.
            Assert.Equal(new Error(ErrorCode.VSFEErrorIDTranslationMissing), projects.Run(first, false));
            Assert.False(projects.Close(second).IsError);
        }

        [Fact]
        public void VisibilityFollowsSetVisibility()
        {
            IProjectServices projects = Client();
            int id = Open(projects);
            try
            {
                projects.GetVisibility(id, out bool before);
                Assert.False(projects.SetVisibility(id, true).IsError);
                Assert.False(projects.GetVisibility(id, out bool after).IsError);
                // The project is expected to open hidden and become visible after
                // SetVisibility(true).
                Assert.False(before);
                Assert.True(after);
            }
            finally
            {
                projects.Close(id);
            }
        }

        [Fact]
        public void ConnectDisconnectUndeployAndModelsFollowTheCalls()
        {
            IProjectServices projects = Client();
            int id = Open(projects);
            try
            {
                // Connect before any deploy is refused with NoConfigurationDeployed.
                Assert.Equal(new Error(ErrorCode.VSFEErrorNoConfigurationDeployed), projects.Connect(id, false));
                Assert.False(projects.Deploy(id, false, true).IsError);
                Assert.False(projects.Disconnect(id).IsError);
                // After Disconnect the project stays deployed but is neither running nor
                // connected, and its models have not been started.
                Assert.Contains("Deployed=True;Running=False;Connected=False", State(projects, id));
                Assert.Contains("ModelsStarted=False", State(projects, id));
                Assert.False(projects.Connect(id, false).IsError);
                Assert.Contains("Connected=True", State(projects, id));
                // Undeploy clears all three flags.
                Assert.False(projects.Undeploy(id).IsError);
                Assert.Contains("Deployed=False;Running=False;Connected=False", State(projects, id));
            }
            finally
            {
                projects.Close(id);
            }
        }

        [Fact]
        public void WorkspaceAndUIManagerFollowTheCalls()
        {
            IProjectServices projects = Client();
            int id = Open(projects);
            try
            {
                Assert.False(projects.OpenWorkspace(id).IsError);
                Assert.False(projects.ConnectUIManager(id).IsError);
                Assert.Contains("Workspace=True;UIManager=True", State(projects, id));
                // Closing the workspace turns only its flag off; the UI manager flag is not
                // checked afterwards.
                Assert.False(projects.CloseWorkspace(id).IsError);
                Assert.Contains("Workspace=False", State(projects, id));
            }
            finally
            {
                projects.Close(id);
            }
        }

        [Fact]
        public void ABinaryToolMessageIsAnsweredByTheOpenedToolOnly()
        {
            IProjectServices projects = Client();
            int id = Open(projects);
            try
            {
                byte[] data = { 1, 2, 3 };
                // Before the tool is opened, the binary message gives BadCallback.
                Assert.Equal(new Error(ErrorCode.BadCallback), projects.SendToolMessage(id, Tool, "Echo", data, 1000u, out byte[] answer));
                // A tool path that does not exist gives FileNotFound and leaves the real tool
                // unopened.
                Assert.Equal(new Error(ErrorCode.VSFEErrorFileNotFound), projects.OpenTool(id, "Tools/Missing"));
                Assert.False(projects.OpenTool(id, Tool).IsError);
                Error error = projects.SendToolMessage(id, Tool, "Echo", data, 1000u, out answer);
                Assert.False(error.IsError, error.ToString());
                // The binary Echo returns the same three bytes.
                Assert.Equal(data, answer);
                // A Format message with binary data gives FunctionNotRegisteredError.
                Assert.Equal(new Error(ErrorCode.FunctionNotRegisteredError), projects.SendToolMessage(id, Tool, "Format", data, 1000u, out answer));
            }
            finally
            {
                projects.Close(id);
            }
        }

        [Fact]
        public void QuitClosesTheProject()
        {
            IProjectServices projects = Client();
            int id = Open(projects);
            // Quit ends the project the way Close does: afterwards the id is unknown to
            // GetVisibility and to a second Quit.
            Assert.False(projects.Quit(id).IsError);
            Assert.Equal(new Error(ErrorCode.VSFEErrorIDTranslationMissing), projects.GetVisibility(id, out bool visible));
            Assert.Equal(new Error(ErrorCode.VSFEErrorIDTranslationMissing), projects.Quit(id));
        }

        [Fact]
        public void AMissingOrForeignProjectFileGivesAnError()
        {
            IProjectServices projects = Client();
            Error missing = projects.Open(TestGateway.ExampleFile("NoSuchProject.xml"), "", "", out int missingId);
            // A system definition file exists but is not a project, so it gives a different error
            // from a missing file.
            Error foreign = projects.Open(TestGateway.ExampleFile("SystemDefinition.xml"), "", "", out int foreignId);
            Assert.Equal(new Error(ErrorCode.VSFEErrorFileNotFound), missing);
            Assert.Equal(new Error(ErrorCode.SystemDefinitionFileServerError), foreign);
            // Neither failed open gives a project id; the two ids must add up to 0.
            Assert.Equal(0, missingId + foreignId);
        }
    }
}
