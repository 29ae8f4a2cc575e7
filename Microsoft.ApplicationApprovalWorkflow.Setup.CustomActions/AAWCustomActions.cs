/*
 * Windows Installer custom actions that set up and remove the Application Approval Workflow on a
 * Service Manager server. An immediate action shows a dialog and stores its answers as session
 * properties. Deferred actions read the same keys back from CustomActionData to import management
 * packs, fill in and rewrite an Orchestrator runbook export, create default provisioning criteria,
 * check for references from other packs, or remove the packs. The import, runbook and removal
 * steps hand pack lists to the deployment helper's ServiceManager class. The helpers report
 * progress through events that append to the shared static _progressMessage buffer, which the
 * import step logs and then clears. Progress and action text reach the installer UI through Record
 * messages built by small wrappers that trace and swallow their own exceptions.
 */
using Microsoft.ApplicationApprovalWorkflow.ServiceManager.Server.BusinessLogic;
using Microsoft.ApplicationApprovalWorkflow.Setup.CustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.ECAL.SystemCenter.Deployment.Helper;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Microsoft.ApplicationApprovalWorkflow.Setup
{
    using ServiceManager = Microsoft.ECAL.SystemCenter.Deployment.Helper.ServiceManager;
    using ManagementPackImport = Microsoft.ECAL.SystemCenter.Deployment.Helper.ServiceManager.ManagementPackImport;
    using Properties = Microsoft.ECAL.SystemCenter.Deployment.Helper.Properties;

    /// <summary>
    /// Every member is static, so state kept between calls in one installer process lives only in
    /// _progressMessage.
    /// </summary>
    public class AAWCustomActions
    {
        /// <summary>
        /// Passed as field 1 (the action name) of each ActionStart record that
        /// InstallerProgressMessage sends.
        /// </summary>
        private const string DmSetupKey = "callAddProgressInfo";
        private const string DataAccessServiceName = "System Center Data Access Service";
        private const string SystemCenterManagementServiceName = "System Center Management";
        /// <summary>
        /// Text buffer filled by the two progress handlers. It starts null, and concatenating null
        /// gives an empty string, so the first append still works.
        /// </summary>
        private static string _progressMessage;


        /// <summary>
        /// Resets the bar to one operation, shows the checking message, then advances one tick. It
        /// returns Success in every case.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckSetupIsRunningOnServer(Session session)
        {
            ResetProgressBar(session, 1);
            InstallerProgressMessage(session, Properties.Resources.Message_CheckingServiceManagerConfiguration);
            IncrementProgressBar(session);
            return ActionResult.Success;
        }

        /// <summary>
        /// Action To Get Installation Information From Users.
        /// </summary>
        /// <param name="session">The installation session.</param>
        [CustomAction]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static ActionResult GetInstallationInformationFromUser(Session session)
        {
            ActionResult result = ActionResult.Success;
            InstallerConfiguration smInstallerForm = new InstallerConfiguration();
            // ShowDialog blocks until the form closes. The values below are copied even when the
            // user cancels, and only FormResult decides the return value.
            smInstallerForm.ShowDialog();
            // These property names match the CustomActionData keys that the deferred actions read,
            // such as ServiceManagerHost and RunAsSM_Username.
            session["ServiceManagerHost"] = smInstallerForm.ServiceManagerHost;
            session["RunAsSM_Username"] = smInstallerForm.RunAsSM_Username;
            
            session["ConfigurationManagerHost"] = smInstallerForm.ConfigurationManagerHost;
            session["RunAsCM_Username"] = smInstallerForm.RunAsUserCM_Username;
            session["ConfigurationManagerSite"] = smInstallerForm.ConfigurationManagerSite;
            
            session["OrchestratorHost"] = smInstallerForm.OrchestratorHost;
            session["ApplicationCatalogPollFrequency"] = smInstallerForm.ApplicationCatalogPollFrequency;
            session["ApplicationRequestPollFrequency"] = smInstallerForm.ApplicationRequestPollFrequency;

            // UserExit makes the installer end the installation as a user cancellation instead of
            // reporting an error.
            if (!smInstallerForm.FormResult)
            {
                result = ActionResult.UserExit;
            }
            return result;
        }

        [CustomAction]
        public static ActionResult ImportSystemCenterProductItems(Session session)
        {
            ActionResult result;
            try
            {
                // The lists hold "Core" as a sealed pack, "UI" as a bundle, and no unsealed packs.
                List<ManagementPackImport> managementPacks = GetManagementPacks();
                List<ManagementPackImport> managementPackBundles = GetBundles();
                List<ManagementPackImport> individualManagementPacks = GetUnsealed();

                // The CustomActionData indexer throws for a missing key, and the outer catch turns
                // that into Failure.
                string rootFolder = session.CustomActionData["RootFolder"].ToString();
                // For example, RootFolder C:\AAW gives C:\AAW\Runbooks, C:\AAW\Assemblies and
                // C:\AAW\Management Packs below.
                string runBookFolder = rootFolder + "\\Runbooks";
                string serviceManagerHost = session.CustomActionData["ServiceManagerHost"].ToString();
                string userNameSM = session.CustomActionData["RunAsSM_Username"].ToString();
                string cmHost = session.CustomActionData["ConfigurationManagerHost"].ToString();
                string cmSite = session.CustomActionData["ConfigurationManagerSite"].ToString();
                string userNameCM = session.CustomActionData["RunAsCM_Username"].ToString();
                string orchestratorHost = session.CustomActionData["OrchestratorHost"].ToString();
                string assemblyFolderLocation = rootFolder + "\\Assemblies";
                // %TEMP% is expanded for the account that runs the deferred action. The resulting
                // path is written into the runbook as its log location.
                string logFolderLocation = Environment.ExpandEnvironmentVariables("%TEMP%") + "\\Application Approval Workflow Logs";
                string enableLogging = "False";
                string enableVerboseLogging = "False";
                string catalogPoll = session.CustomActionData["ApplicationCatalogPollFrequency"].ToString();
                string requestPoll = session.CustomActionData["ApplicationRequestPollFrequency"].ToString();

                ServiceManager smHelper = new ServiceManager(serviceManagerHost);
                // Progress text from the import is appended to _progressMessage so it can be
                // logged in one block after the import.
                smHelper.ProgressMessage += Delegate_HandleImportProgressMessage;
                smHelper.CommonMPPrefix = "Microsoft.ApplicationApprovalWorkflow";
                smHelper.ManagementPacksUnsealed = individualManagementPacks;
                smHelper.ManagementPacksSealed = managementPacks;
                smHelper.ManagementPacksBundled = managementPackBundles;
                // Source and target are the same folder.
                smHelper.SourceFolder = session.CustomActionData["RootFolder"] + @"\Management Packs";
                smHelper.TargetFolder = session.CustomActionData["RootFolder"] + @"\Management Packs";

                InstallerProgressMessage(session, Properties.Resources.Message_ImportingManagementPacks);
                bool importResult = true;

                try
                {
                    // A failed or thrown import is logged, and the runbook step does not run.
                    importResult = smHelper.ImportManagementPacks(true);
                    // _progressMessage holds every line the helper reported through
                    // Delegate_HandleImportProgressMessage during the import. It is cleared right
                    // after, so the runbook step starts with an empty buffer.
                    session.Log(_progressMessage + "\r\n\r\n");
                }
                catch (Exception ex)
                {
                    session.Log(_progressMessage + "\r\n\r\n" + ex.ToString());
                    importResult = false;
                }
                _progressMessage = string.Empty;
                // A failed import skips the runbook step entirely and leaves the runbook file on
                // disk as it was.
                if (importResult)
                {
                    InstallerProgressMessage(session, "Configuring and Importing Orchestrator Runbooks");

                    // The export is loaded from the same path that WriteRunbookToDisk overwrites
                    // below, so the file is rewritten in place.
                    OrchestratorEncrypted scoDeployHelper = new OrchestratorEncrypted(runBookFolder + "\\Runbooks.OIS_export");

                    InstallerProgressMessage(session, "Sensitive Values Encrypted");

                    scoDeployHelper.ProgressMessage += Delegate_HandleRunbookProgressMessage;

                    InstallerProgressMessage(session, "Configuring Runbook Environment");
                    // Each call replaces one named value in the loaded runbook. None of them
                    // reaches disk until WriteRunbookToDisk runs.
                    scoDeployHelper.ReplaceRunbookValue("SMServerName", serviceManagerHost);
                    scoDeployHelper.ReplaceRunbookValue("RunAsUser_SM", userNameSM);
                    scoDeployHelper.ReplaceRunbookValue("RunAsPassword_SM", string.Empty);

                    scoDeployHelper.ReplaceRunbookValue("CMServerName", cmHost);
                    scoDeployHelper.ReplaceRunbookValue("CM_Site", cmSite);
                    scoDeployHelper.ReplaceRunbookValue("RunAsUser_CM", userNameCM);
                    scoDeployHelper.ReplaceRunbookValue("RunAsPassword_CM", string.Empty);

                    scoDeployHelper.ReplaceRunbookValue("OrchestratorHost", orchestratorHost);
                    scoDeployHelper.ReplaceRunbookValue("CustomSCOAssemblyFolder", assemblyFolderLocation);
                    scoDeployHelper.ReplaceRunbookValue("SCORunbookFolder", runBookFolder);

                    scoDeployHelper.ReplaceRunbookValue("LogFileLocation", logFolderLocation);
                    scoDeployHelper.ReplaceRunbookValue("EnableLogging", enableLogging);
                    scoDeployHelper.ReplaceRunbookValue("EnableLoggingVerbose", enableVerboseLogging);
                    scoDeployHelper.ReplaceRunbookValue("PollFrequency_ApplicationCatalog", catalogPoll);
                    scoDeployHelper.ReplaceRunbookValue("PollFrequency_ApplicationRequests", requestPoll);

                    InstallerProgressMessage(session, "Saving Runbook.");
                    scoDeployHelper.WriteRunbookToDisk(runBookFolder + "\\Runbooks.OIS_export");

                    // Because the buffer was cleared after the import, this message carries only
                    // what the runbook helper reported.
                    InstallerProgressMessage(session, "Runbook Configuration Complete: " + _progressMessage);

                    result = ActionResult.Success;
                }
                else
                {
                    result = ActionResult.Failure;
                }
            }
            catch (ManagementPackException ex)
            {
                ex.ToString();
                InstallerProgressMessage(session, Properties.Resources.Message_ImportingProblem);
                result = ActionResult.Failure;
            }
            catch (Exception ex)
            {
                ex.ToString();
                InstallerProgressMessage(session, Properties.Resources.Message_ImportingProblem);
                result = ActionResult.Failure;
            }
            return result;
        }


        /// <summary>
        /// Needs a non-empty ServiceManagerHost. An empty value gives Failure without connecting.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateDefaultCriteriaInstance(Session session)
        {
            ActionResult result = ActionResult.Success;
            string serviceManagerHost = session.CustomActionData["ServiceManagerHost"].ToString();
            if (!string.IsNullOrEmpty(serviceManagerHost))
            {
                ProvisioningCriteriaEngine engine = new ProvisioningCriteriaEngine(Microsoft.ECAL.ServiceManager.Server.DataAccess.DataAccessFactory.GetDataAccessProvider(serviceManagerHost));
                try
                {
                    // Any exception from creating the criteria is swallowed and reported only as
                    // Failure.
                    engine.CreateDefaultProvisioningCriteria(true);
                }
                catch
                {
                    result = ActionResult.Failure;
                }
            }
            else
            {
                result = ActionResult.Failure;
            }

            return result;
        }


        /// <summary>
        /// Both handlers append the message and a CRLF, so lines from the import and the runbook
        /// step share one buffer in the order they arrive.
        /// </summary>
        private static void Delegate_HandleRunbookProgressMessage(string message)
        {
            _progressMessage += message + "\r\n";
        }

        private static void Delegate_HandleImportProgressMessage(string message)
        {
            _progressMessage += message + "\r\n";
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        static bool IsProcessCancelled(Session session)
        {
            Record message = null;
            bool bRetValue = false;

            try
            {
                // Re-check whether the user has canceled
                message = new Record(3);
                message[1] = string.Empty;
                message[2] = string.Empty;
                message[3] = string.Empty;

                session.Message(InstallMessage.ActionStart, message);
                message = null;
                bRetValue = false;
            }
            catch (InstallCanceledException)
            {
                System.Diagnostics.Trace.WriteLine("Process cancelled");
                message = null;
                bRetValue = true;
            }
            finally
            {
                if (message != null) message.Close();
            }

            return bRetValue;
        }

        [CustomAction]
        public static ActionResult RollbackManagementPacks(Session session)
        {
            // Waits ten seconds before the same removal that uninstall uses.
            System.Threading.Thread.Sleep(10000);
            return DeleteManagementPacks(session, true);
        }

        [CustomAction]
        public static ActionResult RemoveManagementPacks(Session session)
        {
            return DeleteManagementPacks(session, false);
        }

        /// <summary>
        /// Connects first so that an unreachable server is reported as an installer error before
        /// any removal is attempted.
        /// </summary>
        private static ActionResult DeleteManagementPacks(Session session, bool skipIfNotExist)
        {
            session.Log("[TRACE] Begin ApplicationApprovalWorkflow 'Remove Management Packs' Action");
            ActionResult result;

            string serviceManagerHost = session.CustomActionData["ServiceManagerHost"].ToString();
            EnterpriseManagementGroup smGroup;
            Record errorMessage;
            // On failure, errorMessage carries the resource text chosen by
            // ConnectToServiceManager, which is shown as an Error message.
            if (!ConnectToServiceManager(serviceManagerHost, out smGroup, out errorMessage))
            {
                InstallerError(session, errorMessage);
                return ActionResult.Failure;
            }


            List<ManagementPackImport> managementPacks = GetManagementPacks();
            List<ManagementPackImport> managementPackBundles = GetBundles();
            // Returns an empty list, the same as the installing overload.
            List<ManagementPackImport> individualManagementPacks = GetUnsealed(false);

            // uninstall application 
            ResetProgressBar(session, 1);
            InstallerProgressMessage(session, Properties.Resources.Message_BuildingListForRemoving);


            ServiceManager aawHelper = new ServiceManager(serviceManagerHost);
            aawHelper.ManagementPacksBundled = managementPackBundles;
            aawHelper.ManagementPacksSealed = managementPacks;
            aawHelper.ManagementPacksUnsealed = individualManagementPacks;
            // KeyToken is set only for removal. The import path never sets it. It is the token of
            // the key the packs are sealed with, Microsoft.ApplicationApprovalWorkflow.snk.
            aawHelper.KeyToken = "38377bceecc34182";
            aawHelper.CommonMPPrefix = "Microsoft.ApplicationApprovalWorkflow";
            bool removalResult = true;


            InstallerProgressMessage(session, "[TRACE] Performing Removal...");
            try
            {
                // A thrown exception is logged and the action reports Failure.
                removalResult = aawHelper.RemoveManagementPacks(true);
            }
            catch (Exception ex)
            {
                session.Log("[ERROR] " + _progressMessage + "\r\n\r\n" + ex.ToString());
                removalResult = false;
            }
            // Success only when the helper returned true and did not throw.
            if (!removalResult)
            {
                result = ActionResult.Failure;
            }
            else
            {
                result = ActionResult.Success;
            }

            return result;
        }

        [CustomAction]
        public static ActionResult CheckReferences(Session session)
        {
            InstallerProgressMessage(session, Properties.Resources.Message_CheckingReferences);

            List<ManagementPackImport> managementPacks = GetManagementPacks();
            List<ManagementPackImport> managementPackBundles = GetBundles();
            List<ManagementPackImport> individualManagementPacks = GetUnsealed();

            // The combined list covers sealed packs, bundles and unsealed packs. The action fails
            // when an installed pack outside the list references one of them.
            List<ManagementPackImport> wholeList = new List<ManagementPackImport>(managementPacks);
            wholeList.AddRange(managementPackBundles);
            wholeList.AddRange(individualManagementPacks);

            // Failure here keeps the packs installed so that packs which depend on them are not
            // broken.
            if (ReferencesFound(wholeList, session))
            {
                InstallerProgressMessage(session, Properties.Resources.Message_ReferencesFound);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        private static bool ReferencesFound(List<ManagementPackImport> wholeList, Session session)
        {
            ServiceManager aawHelper = new ServiceManager(session.CustomActionData["ServiceManagerHost"].ToString());
            // All packs go into the sealed list, and the other two lists are emptied, so the
            // helper checks them as a single set.
            aawHelper.ManagementPacksSealed = wholeList;
            aawHelper.ManagementPacksBundled = new List<ManagementPackImport>();
            aawHelper.ManagementPacksUnsealed = new List<ManagementPackImport>();
            aawHelper.CommonMPPrefix = "Microsoft.ApplicationApprovalWorkflow";
            // Negated: ReferencesFound is true when the helper's CheckReferences returns false.
            bool result = !aawHelper.CheckReferences();

            return result;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static MessageResult ResetProgressBar(Session session, int totalOperations)
        {
            try
            {
                Record message = new Record(3);
                message[1] = 0; // reset the progress bar
                message[2] = totalOperations; //Total Length
                message[3] = 0; // Forwards

                return session.Message(InstallMessage.Progress, message);
            }
            catch (Exception ex)
            { System.Diagnostics.Trace.WriteLine(ex.Message); }

            return MessageResult.OK;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static MessageResult IncrementProgressBar(Session session)
        {
            MessageResult result = MessageResult.OK;

            try
            {
                Record message = new Record(3);
                message[1] = 2;
                message[2] = 1;
                message[3] = 0;


                result = session.Message(InstallMessage.Progress, message);
            }
            catch (Exception ex)
            { System.Diagnostics.Trace.WriteLine(ex.Message); }

            return result;
        }


        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private static void InstallerProgressMessage(Session installerSession, string messageText)
        {
            try
            {
                installerSession.Log("[TRACE] " + messageText);
                Record message = new Record(3);
                message[1] = DmSetupKey;
                message[2] = messageText;
                message[3] = string.Empty;
                installerSession.Message(InstallMessage.ActionStart, message);
            }
            catch (Exception ex)
            { System.Diagnostics.Trace.WriteLine(ex.Message); }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private static void InstallerMessage(Session installerSession, string messageText)
        {
            try
            {
                Record message = new Record(1);
                message[1] = messageText;
                installerSession.Message(InstallMessage.ActionData, message);
            }
            catch (Exception ex)
            { System.Diagnostics.Trace.WriteLine(ex.Message); }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private static void InstallerError(Session installerSession, string messageText)
        {
            try
            {
                Record message = new Record(1);
                message[1] = messageText;
                installerSession.Message(InstallMessage.Error, message);
            }
            catch (Exception ex)
            { System.Diagnostics.Trace.WriteLine(ex.Message); }
        }

        /// <summary>
        /// Overload for a record already built, as ConnectToServiceManager returns with its text in
        /// field 0.
        /// </summary>
        private static void InstallerError(Session installerSession, Record messageRecord)
        {
            try
            {
                installerSession.Message(InstallMessage.Error, messageRecord);
            }
            catch (Exception ex)
            { System.Diagnostics.Trace.WriteLine(ex.Message); }
        }

        /// <summary>
        /// Only logs the text. Nothing is shown in the UI.
        /// </summary>
        private static void PopoutErrorMessage(Session installerSession, string messageText)
        {
            installerSession.Log("[TRACE] " + messageText);
        }

        /// <summary>
        /// Returns true when no listed pack name is installed on the server yet, and false as soon
        /// as one match is found. For example, an installed pack named Core gives false.
        /// </summary>
        private static bool CheckManagementPackImportStatus(EnterpriseManagementGroup smGroup)
        {
            // see whether we need to import
            var managementPacks = new List<ManagementPackImport>(GetManagementPacks());
            managementPacks.AddRange(GetBundles());
            managementPacks.AddRange(GetUnsealed());

            IList<ManagementPack> allManagementPacks = smGroup.ManagementPacks.GetManagementPacks();
            // Names are compared exactly and case-sensitively by List.Contains.
            List<string> mpList = allManagementPacks.Select(anMP => anMP.Name).ToList();

            bool alreadyImported = false;

            foreach (var managementPack in managementPacks)
            {
                if (mpList.Contains(managementPack.ManagementPackName))
                {
                    alreadyImported = true;
                    break;
                }
            }

            return !alreadyImported;
        }

        /// <summary>
        /// On success, smGroup is set and errorMessage stays null. On failure, smGroup stays null
        /// and errorMessage holds a one-field record.
        /// </summary>
        private static bool ConnectToServiceManager(string smInstanceName, out EnterpriseManagementGroup smGroup, out Record errorMessage)
        {
            bool connectionResult = false;
            EnterpriseManagementConnectionSettings settings = new EnterpriseManagementConnectionSettings(smInstanceName);
            smGroup = null;
            errorMessage = null;
            try
            {
                smGroup = new EnterpriseManagementGroup(settings);
                connectionResult = true;
            }
            catch (ServiceNotRunningException)
            {
                errorMessage = new Record(1);
                // Field 0 is the record's format template, which the installer uses as the
                // displayed error text.
                errorMessage[0] = Properties.Resources.Message_InstallationMustRunOnSM;
            }
            catch (Exception)
            {
                errorMessage = new Record(1);
                errorMessage[0] = Properties.Resources.Message_CheckingEnvironmentError;
            }
            return connectionResult;
        }

        private static List<ManagementPackImport> GetManagementPacks()
        {
            List<ManagementPackImport> managementPacks = new List<ManagementPackImport>(new ManagementPackImport[] 
            { 
                new ManagementPackImport { ManagementPackName = "Core", RemoveDependents = false, SkipIfExists = false } 
            });
            return managementPacks;
        }

        private static List<ManagementPackImport> GetBundles()
        {
            List<ManagementPackImport> managementPacks = new List<ManagementPackImport>(new ManagementPackImport[] 
            { 
                new ManagementPackImport { ManagementPackName = "UI", RemoveDependents = false, SkipIfExists = false }
            });
            return managementPacks;
        }


        private static List<ManagementPackImport> GetUnsealed()
        {
            return GetUnsealed(true);
        }
        /// <summary>
        /// Returns a new empty list whether installing is true or false.
        /// </summary>
        private static List<ManagementPackImport> GetUnsealed(bool installing)
        {
            List<ManagementPackImport> managementPacks = new List<ManagementPackImport>();
            return managementPacks;
        }

        /// <summary>
        /// Strips the last extension: Core.mp gives Core, and A.B.mpb gives A.B. A name with no dot
        /// makes LastIndexOf return -1, and Substring then throws ArgumentOutOfRangeException.
        /// </summary>
        private static string ExtractMPName(string mpFileName)
        {
            if (string.IsNullOrEmpty(mpFileName))
            { throw new ArgumentNullException("mpFileName"); }

            return mpFileName.Substring(0, mpFileName.LastIndexOf('.'));
        }
    }
}
