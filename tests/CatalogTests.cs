using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.ApplicationApprovalWorkflow.Orchestrator.BusinessLogic;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Internal;
using Xunit;

namespace Tests
{
    public class CatalogTests : ServerTest
    {
        private const string Core = "Microsoft.ApplicationApprovalWorkflow.Core";
        private const string HasOwner = Core + ".Relationship.ApplicationHasOwner";
        private readonly string _site = "T" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private readonly IDataAccessProvider _provider;
        private readonly IManagementPackAccess _core;
        private readonly IWrappedManagementObject _alice;
        private readonly IWrappedManagementObject _bob;

        public CatalogTests()
        {
            Import(Data(Core + ".xml"));
            _provider = DataAccessFactory.GetDataAccessProvider("localhost");
            _core = _provider.GetMpAccess(Core);
            _alice = User("alice");
            _bob = User("bob");
        }

        private IWrappedManagementObject User(string name)
        {
            var user = _provider.GetMpAccess("System.Library").CreateObject("System.Domain.User");
            user["UserName"] = name;
            user.Commit();
            return user;
        }

        private static string Record(string modelId, string modified, string manufacturer = "Contoso", bool superseded = false, bool expired = false)
        {
            return string.Join("\n", "ApplicabilityCondition=", "CI_ID=" + modelId, "DateCreated=20260101090000.000000+000",
                "DateLastModified=" + modified, "IsExpired=" + expired, "IsSuperseded=" + superseded, "LocalizedCategoryInstanceNames=Tools",
                "LocalizedDescription=An editor", "LocalizedDisplayName=Editor " + modelId, "Manufacturer=" + manufacturer,
                "ModelID=" + modelId, "ModelName=ScopeId_1/Application_" + modelId, "SoftwareVersion=1.0", "SourceSite=T01") + "\n";
        }

        private bool Process(string record, string[] owners = null, string[] support = null)
        {
            string error;
            var result = new ApplicationCatalog("localhost", _site).ProcessApplicationInstance(record, owners ?? new string[0], support ?? new string[0], out error);
            Assert.True(result, error);
            return result;
        }

        private IWrappedManagementObject App(string modelId)
        {
            var criteria = new CriteriaBuilder();
            criteria.Add(criteria.SimpleExpression(Core + ".Application", "CM_Unique_ID", CriteriaOperatorType.Equals, modelId));
            return _core.ObjectQuery(Core + ".Application", criteria).SingleOrDefault();
        }

        private static string Status(IWrappedManagementObject app)
        {
            return ((ManagementPackEnumeration)app["Status"]).Name;
        }

        private static string Digest(string owner, string contact)
        {
            return "<model xmlns=\"http://www.w3.org/2008/03/sml-if\"><instances><document documentType=\"" + (owner == null ? 1 : 0) + "\"><data>"
                + "<AppMgmtDigest xmlns=\"http://schemas.microsoft.com/SystemCenterConfigurationManager/2009/AppMgmtDigest\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
                + "<Application><Owners><User Id=\"" + owner + "\" /></Owners><Contacts><User Id=\"" + contact + "\" /></Contacts></Application>"
                + "</AppMgmtDigest></data></document></instances></model>";
        }

        [Fact]
        public void SyncsAnApplicationThroughInsertSkipUpdateAndDelete()
        {
            Process(Record("101", "20260102090000.000000+000"), new[] { "alice" }, new[] { "bob" });
            var app = App("101");
            Assert.Equal("Editor 101", app.DisplayName);
            Assert.Equal("T01", app["CM_SiteCode"]);
            Assert.True(_core.DoObjectsRelate(HasOwner, app, _alice));
            Assert.True(_core.DoObjectsRelate(Core + ".Relationship.ApplicationHasSupportUser", app, _bob));

            app["Manufacturer"] = "Changed in the catalogue";
            app.Commit();
            Process(Record("101", "20260102090000.000000+000"), new[] { "alice" });
            Assert.Equal("Changed in the catalogue", App("101")["Manufacturer"]);

            Process(Record("101", "20260103090000.000000+000", "Fabrikam"));
            Assert.Equal("Fabrikam", App("101")["Manufacturer"]);
            Assert.Equal("ApplicationStatus.Available", Status(App("101")));

            Process(Record("101", "20260104090000.000000+000", superseded: true));
            Assert.Equal("ApplicationStatus.Deleted", Status(App("101")));
            Process(Record("102", "20260105090000.000000+000", expired: true));
            Assert.Null(App("102"));
        }

        [Fact]
        public void ReportsAnOwnerWhoIsNotAUser()
        {
            string error;
            Assert.False(new ApplicationCatalog("localhost", _site).ProcessApplicationInstance(Record("111", "20260102090000.000000+000"), new[] { "nobody" }, new string[0], out error));
            Assert.Contains("User 'nobody' not found in Service Manager", error);
        }

        [Fact]
        public void MarksEntriesMissingFromTheSiteDeleted()
        {
            Process(Record("201", "20260102090000.000000+000"));
            Process(Record("202", "20260102090000.000000+000"));
            Process(Record("203", "20260102090000.000000+000"));
            var site = Record("201", "20260102090000.000000+000") + Record("203", "20260102090000.000000+000");
            Assert.True(new ApplicationCatalog("localhost", _site).CheckForDeletedCMApplications(site));
            Assert.Equal("ApplicationStatus.Deleted", Status(App("202")));
            Assert.Null(App("201")["Status"]);
            Assert.Null(App("203")["Status"]);
        }

        [Fact]
        public void ReadsOwnersAndContactsFromEveryDocument()
        {
            ManagementScope.AddInstances(@"\\localhost\root\sms\site_" + _site,
                new ManagementObject("SMS_Application", new Dictionary<string, object> { { "CI_ID", 301 } },
                    new Dictionary<string, string> { { "a", Digest(null, null) }, { "b", Digest("alice", "bob") }, { "c", Digest("carol", "dave") } }),
                new ManagementObject("SMS_Application", new Dictionary<string, object> { { "CI_ID", 302 } },
                    new Dictionary<string, string> { { "unreadable", null } }));
            var catalog = new ApplicationCatalog("localhost", _site);
            Assert.True(catalog.GetApplicationOwnerAndSupportContact("301"));
            Assert.Equal("alice,carol", catalog.ApplicationOwnersAsString);
            Assert.Equal("bob,dave", catalog.ApplicationSupportAsString);

            Assert.True(catalog.GetApplicationOwnerAndSupportContact("302"));
            Assert.True(catalog.GetApplicationOwnerAndSupportContact("303"));
            Assert.Equal(string.Empty, catalog.ApplicationOwnersAsString + catalog.ApplicationSupportAsString);
        }

        [Fact]
        public void LooksUpUsersAndApplications()
        {
            var catalog = new ApplicationCatalog("localhost", _site);
            Assert.Equal(_alice.Id, catalog.GetUserGuidFromUserId("alice"));
            Assert.Contains("'nobody' not found", Assert.Throws<Exception>(() => catalog.GetUserGuidFromUserId("nobody")).Message);
            Process(Record("401", "20260102090000.000000+000"));
            Assert.Equal("401", catalog.GetApplicationGuidFromModelName("ScopeId_1/Application_401"));
            Assert.Equal(string.Empty, catalog.GetApplicationGuidFromModelName("ScopeId_1/Application_999"));
        }

        [Fact]
        public void TellsObserversHowManyRequestsExist()
        {
            foreach (var id in new[] { "REQ-1", "REQ-2" })
            {
                var request = _core.CreateObject(Core + ".ApplicationRequest");
                request["RequestId"] = id;
                request["ApprovalResult"] = id == "REQ-1" ? _core.GetEnumeration("RequestStatus.Requested") : null;
                request.Commit();
            }
            var requests = new ApplicationRequests(_provider);
            var observer = new Collector();
            requests.Subscribe(observer);
            Assert.True(requests.DoesApplicationRequestExist("REQ-1"));
            Assert.False(requests.DoesApplicationRequestExist("REQ-2"));
            Assert.Equal(new[] { "Existing SM requests count: 1", "Existing SM requests count: 0" }, observer.Messages);
            Assert.Equal("REQ-1", requests.GetPropertyValue(new[] { "ParentRequestId=REQ-0", "RequestId=REQ-1", "Title=RequestId" }, "RequestId"));
        }

        private class Collector : IObserver<string>
        {
            public readonly List<string> Messages = new List<string>();
            public void OnNext(string value) { Messages.Add(value); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
