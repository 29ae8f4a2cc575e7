/*
 * Command-line driver that runs the workflow's setup and synchronisation code without its usual
 * hosts. install lays the payload into a folder and fills a Session from NAME=value arguments, or
 * from the dialog. It then runs the immediate custom actions, copies the properties into custom
 * action data for the deferred ones, and rolls back the packs if those fail. uninstall runs the
 * reference check and then pack removal for one host. sync reads a site file, registers its
 * applications, creates missing users, runs the application catalogue steps, checks the listed
 * requests and prints each result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.ApplicationApprovalWorkflow.Orchestrator.BusinessLogic;
using Microsoft.ApplicationApprovalWorkflow.Setup;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.ECAL.SystemCenter.Deployment.Helper;
using Microsoft.EnterpriseManagement.Internal;

namespace Example
{
    /// <summary>
    /// Plays the hosts of the program: Windows Installer (install, uninstall) and the Orchestrator
    /// runbooks (sync).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// These names are copied from the immediate session into the deferred custom action data,
        /// so the install arguments or the dialog must supply each of them.
        /// </summary>
        private static readonly string[] SetupProperties =
        {
            "ServiceManagerHost", "RunAsSM_Username", "ConfigurationManagerHost", "RunAsCM_Username",
            "ConfigurationManagerSite", "OrchestratorHost", "ApplicationCatalogPollFrequency", "ApplicationRequestPollFrequency"
        };

        public static int Main(string[] args)
        {
            // Commands are matched by exact argument count. sync and uninstall need exactly two
            // arguments, and install needs at least two, where every argument after the folder is
            // a NAME=value property. Anything else prints the usage text and returns 1.
            if (args.Length == 2 && args[0] == "sync")
            {
                Sync(args[1]);
                return 0;
            }
            if (args.Length >= 2 && args[0] == "install")
            {
                return Install(args[1], args.Skip(2).ToList()) ? 0 : 1;
            }
            if (args.Length == 2 && args[0] == "uninstall" && args[1].StartsWith("ServiceManagerHost=", StringComparison.Ordinal))
            {
                // Only args[1] can start with ServiceManagerHost=, so Values yields exactly one
                // item and Single cannot throw here.
                return Uninstall(Values(args, "ServiceManagerHost").Single()) ? 0 : 1;
            }
            Console.Error.WriteLine("usage: example install <root folder> [NAME=value ...] | uninstall ServiceManagerHost=<host> | sync <site file>");
            return 1;
        }

        private static List<ServiceManager.ManagementPackImport> Imports(params string[] names)
        {
            // With no names this gives an empty list. LayPayload uses that to mean no unsealed
            // packs.
            return names.Select(n => new ServiceManager.ManagementPackImport { ManagementPackName = n }).ToList();
        }

        /// <summary>
        /// Lays the setup's payload into the root folder: the management packs sealed and bundled
        /// from their sources with the project's key, and the runbook export.
        /// </summary>
        public static void LayPayload(string rootFolder)
        {
            // The sources come from a Payload folder beside the running executable, not from the
            // root folder.
            var payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Payload");
            var packs = Directory.CreateDirectory(Path.Combine(rootFolder, "Management Packs")).FullName;
            foreach (var source in Directory.GetFiles(Path.Combine(payload, "Management Packs"), "*.xml"))
            {
                // The XML sources are copied into the target folder first, overwriting older
                // copies, because the builder uses the same folder as both source and target.
                File.Copy(source, Path.Combine(packs, Path.GetFileName(source)), true);
            }
            var builder = new ServiceManager(string.Empty)
            {
                CommonMPPrefix = "Microsoft.ApplicationApprovalWorkflow",
                SourceFolder = packs,
                TargetFolder = packs,
                KeyFilePath = Path.Combine(payload, "Management Packs", "Microsoft.ApplicationApprovalWorkflow.snk"),
                ManagementPacksSealed = Imports("Core"),
                ManagementPacksBundled = Imports("UI"),
                ManagementPacksUnsealed = Imports()
            };
            // If the build fails, the method throws before the runbook export is copied, so the
            // root folder is left with the packs only.
            if (!builder.BuildManagementPacks())
            {
                throw new InvalidOperationException("The management packs could not be built");
            }
            Directory.CreateDirectory(Path.Combine(rootFolder, "Runbooks"));
            File.Copy(Path.Combine(payload, "Runbooks", "Runbooks.OIS_export"), Path.Combine(rootFolder, "Runbooks", "Runbooks.OIS_export"), true);
        }

        private static bool Run(string name, Session session, Func<Session, ActionResult> action)
        {
            // Prints the action's name and result. Only ActionResult.Success counts as success;
            // every other result counts as failure.
            var result = action(session);
            Console.WriteLine("{0}: {1}", name, result);
            return result == ActionResult.Success;
        }

        private static void PrintLog(Session session)
        {
            // Prints all log lines first, then the value of each message stored under
            // InstallMessage.Error.
            session.LogLines.ForEach(Console.WriteLine);
            foreach (var error in session.Messages.Where(m => m.Key == InstallMessage.Error))
            {
                Console.WriteLine("[ERROR] " + error.Value);
            }
        }

        /// <summary>
        /// The dialog is shown only when no properties are given, as a silent install skips
        /// dialogs. The deferred actions get the properties as custom action data.
        /// </summary>
        private static bool Install(string rootFolder, List<string> properties)
        {
            // The payload is laid down before any check runs, so the root folder is written even
            // when the server check fails.
            LayPayload(rootFolder);
            var session = new Session();
            foreach (var property in properties)
            {
                // The argument is split at its first '=', so a value may itself contain '='. For
                // example, A=b=c sets A to b=c. An argument with no '=' makes IndexOf return -1,
                // and Substring then throws.
                session[property.Substring(0, property.IndexOf('='))] = property.Substring(property.IndexOf('=') + 1);
            }
            // Because && short-circuits, the dialog action runs only when the server check
            // succeeds and no properties were given. When properties are given, that step is
            // skipped and counts as passed.
            var succeeded = Run("CheckSetupIsRunningOnServer", session, AAWCustomActions.CheckSetupIsRunningOnServer)
                && (properties.Any() || Run("GetInstallationInformationFromUser", session, AAWCustomActions.GetInstallationInformationFromUser));
            PrintLog(session);
            if (succeeded)
            {
                // The deferred actions get a new session and read only its CustomActionData, as
                // deferred Windows Installer actions do. RootFolder is made absolute so it no
                // longer depends on the current directory.
                var deferred = new Session();
                deferred.CustomActionData["RootFolder"] = Path.GetFullPath(rootFolder);
                foreach (var name in SetupProperties)
                {
                    deferred.CustomActionData[name] = session[name];
                }
                // The criteria instance is created only after the import succeeds. If either step
                // fails, RollbackManagementPacks runs on the same data, and its result does not
                // change the false that is returned.
                succeeded = Run("ImportSystemCenterProductItems", deferred, AAWCustomActions.ImportSystemCenterProductItems)
                    && Run("CreateDefaultCriteriaInstance", deferred, AAWCustomActions.CreateDefaultCriteriaInstance);
                if (!succeeded)
                {
                    Run("RollbackManagementPacks", deferred, AAWCustomActions.RollbackManagementPacks);
                }
                PrintLog(deferred);
            }
            return succeeded;
        }

        private static bool Uninstall(string serviceManagerHost)
        {
            var session = new Session();
            session.CustomActionData["ServiceManagerHost"] = serviceManagerHost;
            // The packs are removed only if CheckReferences succeeds. The log is printed in either
            // case.
            var succeeded = Run("CheckReferences", session, AAWCustomActions.CheckReferences)
                && Run("RemoveManagementPacks", session, AAWCustomActions.RemoveManagementPacks);
            PrintLog(session);
            return succeeded;
        }

        private static IEnumerable<string> Values(IEnumerable<string> lines, string name)
        {
            // Yields the text after name= from each line that starts with it, in order. For
            // example, name User and the lines User=a, SiteCode=X, User=b give a and b. Matching
            // is ordinal and case-sensitive. Because the '=' is part of the match, User does not
            // match UserName=x.
            return lines.Where(l => l.StartsWith(name + "=", StringComparison.Ordinal)).Select(l => l.Substring(name.Length + 1));
        }

        private static string[] Split(string ids)
        {
            // Empty pieces are dropped but spaces are kept. For example, "a,,b," gives a and b,
            // while "a, b" gives a and " b".
            return ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The site file: SiteCode=, ServiceManagerHost=, a User= line for each user of the
        /// directory and a Request= line for each request id; then for each application an
        /// [Application] section with its properties as Name=Value lines, followed by a [Document]
        /// section with its document.
        /// </summary>
        private static void Sync(string siteFile)
        {
            // current points at the list that receives the next non-blank line. It starts at the
            // header. [Application] starts a new application and points current at its property
            // list, and [Document] points it at that application's document lines.
            var header = new List<string>();
            var applications = new List<KeyValuePair<List<string>, List<string>>>();
            var current = header;
            foreach (var line in File.ReadAllLines(siteFile))
            {
                if (line == "[Application]")
                {
                    applications.Add(new KeyValuePair<List<string>, List<string>>(new List<string>(), new List<string>()));
                    current = applications.Last().Key;
                }
                else if (line == "[Document]")
                {
                    // A [Document] before any [Application] makes Last throw. A later [Document]
                    // in the same application keeps adding to that application's document.
                    current = applications.Last().Value;
                }
                else if (line.Trim().Length > 0)
                {
                    // Blank lines are dropped, but other lines are not trimmed, so leading spaces
                    // become part of a name or value.
                    current.Add(line);
                }
            }
            // Single needs exactly one SiteCode line and exactly one ServiceManagerHost line in
            // the header. None or two of either throws.
            var siteCode = Values(header, "SiteCode").Single();
            var host = Values(header, "ServiceManagerHost").Single();

            foreach (var application in applications)
            {
                var id = Values(application.Key, "CI_ID").Single();
                // The application is added to the site's namespace; for example, host sm01 and
                // site code ABC give \\sm01\root\sms\site_ABC. Its property lines become a
                // name-to-value dictionary, and a repeated name makes ToDictionary throw. A line
                // without '=' becomes a property whose name and value are both the whole line. The
                // document lines, joined by newlines, go under Document_ followed by the CI_ID.
                ManagementScope.AddInstances(@"\\" + host + @"\root\sms\site_" + siteCode, new ManagementObject("SMS_Application",
                    application.Key.ToDictionary(l => l.Split('=')[0], l => (object)l.Substring(l.IndexOf('=') + 1)),
                    new Dictionary<string, string> { { "Document_" + id, string.Join("\n", application.Value) } }));
            }

            // One provider for the host serves both the user creation and the request checks that
            // follow.
            var provider = DataAccessFactory.GetDataAccessProvider(host);
            var system = provider.GetMpAccess("System.Library");
            foreach (var userName in Values(header, "User"))
            {
                var criteria = new CriteriaBuilder();
                criteria.Add(criteria.SimpleExpression("System.Domain.User", "UserName", CriteriaOperatorType.Equals, userName));
                // A user is created only when no System.Domain.User with that UserName exists, so
                // running sync again adds no duplicates. The user name also becomes the display
                // name.
                if (!system.ObjectQuery("System.Domain.User", criteria).Any())
                {
                    var user = system.CreateObject("System.Domain.User");
                    user["UserName"] = userName;
                    user["DisplayName"] = userName;
                    user.Commit();
                    Console.WriteLine("User {0} made", userName);
                }
            }

            foreach (var application in applications)
            {
                var catalog = new ApplicationCatalog(host, siteCode);
                var contactsRead = catalog.GetApplicationOwnerAndSupportContact(Values(application.Key, "CI_ID").Single());
                string error;
                // The owner and support strings are read from the catalog after the contact
                // lookup, then split at commas and passed in. The application's property lines,
                // joined by newlines with a final newline added, are passed alongside them.
                var processed = catalog.ProcessApplicationInstance(string.Join("\n", application.Key) + "\n",
                    Split(catalog.ApplicationOwnersAsString), Split(catalog.ApplicationSupportAsString), out error);
                Console.WriteLine("Application {0}: contacts read: {1}, owners [{2}], support [{3}]; processed: {4} {5}",
                    Values(application.Key, "ModelName").FirstOrDefault(), contactsRead, catalog.ApplicationOwnersAsString,
                    catalog.ApplicationSupportAsString, processed, error);
            }

            // Each application's property block ends in a newline, and all the blocks are
            // concatenated into one text for the deleted-application check.
            var allApplications = string.Concat(applications.Select(a => string.Join("\n", a.Key) + "\n"));
            Console.WriteLine("Catalogue entries missing from the site marked deleted: {0}",
                new ApplicationCatalog(host, siteCode).CheckForDeletedCMApplications(allApplications));

            var requests = new ApplicationRequests(provider);
            // Messages the requests object sends to its observers are printed as they arrive,
            // between the existence results.
            requests.Subscribe(new ConsoleObserver());
            foreach (var request in Values(header, "Request"))
            {
                Console.WriteLine("Request {0} exists: {1}", request, requests.DoesApplicationRequestExist(request));
            }
        }

        /// <summary>
        /// Writes each message on its own line. OnError and OnCompleted do nothing.
        /// </summary>
        private class ConsoleObserver : IObserver<string>
        {
            public void OnNext(string value)
            {
                Console.WriteLine(value);
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }
    }
}
