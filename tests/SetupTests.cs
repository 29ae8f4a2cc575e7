/*
 * Tests the workflow's installer custom actions against a local Service Manager server. Each test
 * builds a Session, fills its CustomActionData through Deferred, calls one AAWCustomActions
 * method, and checks the ActionResult along with the messages, log lines, installed packs or files
 * it leaves behind. The constructor lays the payload under a root folder inside Folder, and Packs
 * and the runbook paths resolve against that root. Installed reads back which packs with the Token
 * key token are on the server. WithDialog answers the setup dialog from an Application.Idle
 * handler while the action is blocked showing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.ApplicationApprovalWorkflow.Setup;
using Microsoft.ApplicationApprovalWorkflow.Setup.CustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.EnterpriseManagement;
using Xunit;

namespace Tests
{
    public class SetupTests : ServerTest
    {
        /// <summary>
        /// Key token that Installed matches to tell this workflow's packs apart from any others on
        /// the server.
        /// </summary>
        private const string Token = "38377bceecc34182";
        /// <summary>
        /// Control names the dialog test fills in; note that the form uses RunAsUserCM_Username
        /// while the session property read back afterwards is RunAsCM_Username.
        /// </summary>
        private static readonly string[] DialogFields =
        {
            "ServiceManagerHost", "RunAsSM_Username", "ConfigurationManagerHost", "RunAsUserCM_Username",
            "ConfigurationManagerSite", "OrchestratorHost", "ApplicationCatalogPollFrequency", "ApplicationRequestPollFrequency"
        };
        private readonly string _root;

        public SetupTests()
        {
            _root = Path.Combine(Folder, "root");
            // Runs once per test, because xUnit creates a new instance for each test.
            Example.Program.LayPayload(_root);
        }

        private string Packs(string file)
        {
            return Path.Combine(_root, "Management Packs", "Microsoft.ApplicationApprovalWorkflow." + file);
        }

        /// <summary>
        /// Builds deferred-action data: RootFolder points at the laid payload and the host defaults
        /// to localhost. The five listed names get "&lt;name&gt; value", while site and request
        /// frequency get the concrete values CM1 and 30 that the runbook test later checks.
        /// </summary>
        private Session Deferred(string host = "localhost")
        {
            var session = new Session();
            session.CustomActionData["RootFolder"] = _root;
            session.CustomActionData["ServiceManagerHost"] = host;
            foreach (var name in new[] { "RunAsSM_Username", "ConfigurationManagerHost", "RunAsCM_Username", "OrchestratorHost", "ApplicationCatalogPollFrequency" })
            {
                session.CustomActionData[name] = name + " value";
            }
            session.CustomActionData["ConfigurationManagerSite"] = "CM1";
            session.CustomActionData["ApplicationRequestPollFrequency"] = "30";
            return session;
        }

        private static string[] Installed()
        {
            using (var group = new EnterpriseManagementGroup("localhost"))
            {
                // Sorted so the assertion can compare against a fixed order; an empty array means
                // no matching pack remains.
                return group.ManagementPacks.GetManagementPacks().Where(p => p.KeyToken == Token).Select(p => p.Name).OrderBy(n => n).ToArray();
            }
        }

        private static ActionResult WithDialog(Action<InstallerConfiguration> drive, Func<ActionResult> action)
        {
            // Declared as null first so the lambda can refer to itself and unsubscribe.
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                // Only a visible form is driven; until the dialog shows, each idle pass finds
                // nothing and the handler stays attached.
                var form = Application.OpenForms.OfType<InstallerConfiguration>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    // Unsubscribing before drive runs keeps later idle events, raised while the
                    // dialog closes, from driving it a second time.
                    Application.Idle -= idle;
                    drive(form);
                }
            };
            Application.Idle += idle;
            try
            {
                return action();
            }
            finally
            {
                // Detaches the handler even if the form never appeared or the action threw, so it
                // cannot fire during later tests.
                Application.Idle -= idle;
            }
        }

        [Fact]
        public void ChecksTheSetupWithProgress()
        {
            var session = new Session();
            Assert.Equal(ActionResult.Success, AAWCustomActions.CheckSetupIsRunningOnServer(session));
            // Expects exactly three messages in this order, compared by message kind.
            Assert.Equal(new[] { "Progress", "ActionStart", "Progress" }, session.Messages.Select(m => m.Key.ToString()));
            // The first Progress message must carry 0 and 1 in its second and third fields, and
            // the last one must carry 2 in its second.
            Assert.Equal(new object[] { 0, 1 }, new[] { session.Messages[0].Value[1], session.Messages[0].Value[2] });
            Assert.Equal("Check Service Manager Configuration...", session.Messages[1].Value[2]);
            Assert.Equal(2, session.Messages[2].Value[1]);
        }

        [Fact]
        public void TheDialogFillsThePropertiesOrEndsTheInstall()
        {
            var session = new Session();
            Assert.Equal(ActionResult.Success, WithDialog(form =>
            {
                foreach (var field in DialogFields)
                {
                    // Find with searchAll true looks through nested containers; Single fails the
                    // test if a name is missing or appears twice.
                    form.Controls.Find(field, true).Single().Text = field + " entered";
                }
                ((Button)form.AcceptButton).PerformClick();
            }, () => AAWCustomActions.GetInstallationInformationFromUser(session)));
            Assert.Equal("ServiceManagerHost entered", session["ServiceManagerHost"]);
            Assert.Equal("RunAsUserCM_Username entered", session["RunAsCM_Username"]);
            Assert.Equal("ApplicationRequestPollFrequency entered", session["ApplicationRequestPollFrequency"]);

            // Cancelling the dialog must end the action with UserExit instead of Success.
            Assert.Equal(ActionResult.UserExit, WithDialog(form => ((Button)form.CancelButton).PerformClick(),
                () => AAWCustomActions.GetInstallationInformationFromUser(new Session())));
        }

        [Fact]
        public void ImportsThePacksFillsTheRunbookAndRemovesThePacks()
        {
            Assert.Equal(ActionResult.Success, AAWCustomActions.ImportSystemCenterProductItems(Deferred()));
            Assert.Equal(new[] { "Microsoft.ApplicationApprovalWorkflow.Core", "Microsoft.ApplicationApprovalWorkflow.UI" }, Installed());
            // Reads the rewritten runbook export, turning each Object element's Name and Value
            // into a dictionary entry; a repeated name would throw here.
            var variables = XDocument.Load(Path.Combine(_root, "Runbooks", "Runbooks.OIS_export")).Descendants("Object")
                .ToDictionary(o => o.Element("Name").Value, o => o.Element("Value").Value);
            Assert.Equal(15, variables.Count);
            Assert.Equal("localhost", variables["SMServerName"]);
            Assert.Equal("CM1", variables["CM_Site"]);
            Assert.Equal("30", variables["PollFrequency_ApplicationRequests"]);
            Assert.Equal(_root + "\\Runbooks", variables["SCORunbookFolder"]);

            var incomplete = Deferred();
            // Removing one required field must make the whole import fail.
            incomplete.CustomActionData.Remove("OrchestratorHost");
            Assert.Equal(ActionResult.Failure, AAWCustomActions.ImportSystemCenterProductItems(incomplete));

            Assert.Equal(ActionResult.Success, AAWCustomActions.RemoveManagementPacks(Deferred()));
            Assert.Empty(Installed());
        }

        [Fact]
        public void CreatesOneDefaultCriteria()
        {
            Import(Packs("Core.xml"));
            Assert.Equal(ActionResult.Success, AAWCustomActions.CreateDefaultCriteriaInstance(Deferred()));
            // A second call must still leave only one criteria instance, which Single below
            // enforces.
            Assert.Equal(ActionResult.Success, AAWCustomActions.CreateDefaultCriteriaInstance(Deferred()));
            var criteria = DataAccessFactory.GetDataAccessProvider("localhost").GetMpAccess("Microsoft.ApplicationApprovalWorkflow.Core")
                .ObjectQuery("Microsoft.ApplicationApprovalWorkflow.Core.ProvisioningCriteria");
            Assert.Equal("Default", criteria.Single()["Name"]);
            // An empty host must make creation fail.
            Assert.Equal(ActionResult.Failure, AAWCustomActions.CreateDefaultCriteriaInstance(Deferred(string.Empty)));
        }

        [Fact]
        public void RollsBackThePacksAndRefusesAnotherHost()
        {
            Import(Packs("Core.mp"), Packs("UI.mp"));
            Assert.Equal(ActionResult.Success, AAWCustomActions.RollbackManagementPacks(Deferred()));
            Assert.Empty(Installed());

            // A host other than localhost is refused; the single Error message holds the
            // unformatted text as its first field.
            var remote = Deferred("sm.example.invalid");
            Assert.Equal(ActionResult.Failure, AAWCustomActions.RemoveManagementPacks(remote));
            var error = remote.Messages.Single(m => m.Key == InstallMessage.Error).Value;
            Assert.Equal("Installation must run on the local SM Management Server: {0}", error[0]);
        }

        [Fact]
        public void ChecksReferencesFromOtherPacks()
        {
            // An extra pack from the test data that references Core blocks the check. Once it is
            // uninstalled, the check passes.
            Import(Packs("Core.mp"), Data("Test.Extension.xml"));
            var session = Deferred();
            Assert.Equal(ActionResult.Failure, AAWCustomActions.CheckReferences(session));
            Assert.Equal(new[] { "[TRACE] Checking for any dependencies on Management Packs.",
                "[TRACE] One or more references to the desired MPs were found. Process aborted." }, session.LogLines);

            Uninstall("Test.Extension");
            Assert.Equal(ActionResult.Success, AAWCustomActions.CheckReferences(Deferred()));
        }
    }
}
