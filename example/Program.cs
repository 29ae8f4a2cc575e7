using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.ApplicationApprovalWorkflow.Orchestrator.BusinessLogic;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.EnterpriseManagement.Internal;

namespace Example
{
    /// <summary>
    /// Plays the hosts of the program: the Orchestrator runbooks (sync).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "sync")
            {
                Sync(args[1]);
                return 0;
            }
            Console.Error.WriteLine("usage: example sync <site file>");
            return 1;
        }

        private static IEnumerable<string> Values(IEnumerable<string> lines, string name)
        {
            return lines.Where(l => l.StartsWith(name + "=", StringComparison.Ordinal)).Select(l => l.Substring(name.Length + 1));
        }

        private static string[] Split(string ids)
        {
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
                    current = applications.Last().Value;
                }
                else if (line.Trim().Length > 0)
                {
                    current.Add(line);
                }
            }
            var siteCode = Values(header, "SiteCode").Single();
            var host = Values(header, "ServiceManagerHost").Single();

            foreach (var application in applications)
            {
                var id = Values(application.Key, "CI_ID").Single();
                ManagementScope.AddInstances(@"\\" + host + @"\root\sms\site_" + siteCode, new ManagementObject("SMS_Application",
                    application.Key.ToDictionary(l => l.Split('=')[0], l => (object)l.Substring(l.IndexOf('=') + 1)),
                    new Dictionary<string, string> { { "Document_" + id, string.Join("\n", application.Value) } }));
            }

            var provider = DataAccessFactory.GetDataAccessProvider(host);
            var system = provider.GetMpAccess("System.Library");
            foreach (var userName in Values(header, "User"))
            {
                var criteria = new CriteriaBuilder();
                criteria.Add(criteria.SimpleExpression("System.Domain.User", "UserName", CriteriaOperatorType.Equals, userName));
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
                var processed = catalog.ProcessApplicationInstance(string.Join("\n", application.Key) + "\n",
                    Split(catalog.ApplicationOwnersAsString), Split(catalog.ApplicationSupportAsString), out error);
                Console.WriteLine("Application {0}: contacts read: {1}, owners [{2}], support [{3}]; processed: {4} {5}",
                    Values(application.Key, "ModelName").FirstOrDefault(), contactsRead, catalog.ApplicationOwnersAsString,
                    catalog.ApplicationSupportAsString, processed, error);
            }

            var allApplications = string.Concat(applications.Select(a => string.Join("\n", a.Key) + "\n"));
            Console.WriteLine("Catalogue entries missing from the site marked deleted: {0}",
                new ApplicationCatalog(host, siteCode).CheckForDeletedCMApplications(allApplications));

            var requests = new ApplicationRequests(provider);
            requests.Subscribe(new ConsoleObserver());
            foreach (var request in Values(header, "Request"))
            {
                Console.WriteLine("Request {0} exists: {1}", request, requests.DoesApplicationRequestExist(request));
            }
        }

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
