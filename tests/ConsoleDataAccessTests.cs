/*
 * Exercises the client-side data access provider against a server seeded with Test.Library, and
 * checks its answers against the server-side provider. The constructor imports the pack and
 * registers a ConsoleSession as the IManagementGroupSession service before it takes the client
 * provider, so client calls reach the localhost group through that session. The server-side
 * Test.Library access in _test creates fixtures and supplies expected ids. Create and Codes write
 * and read Test.Item objects through the server path, so each test can change data on one side and
 * verify it on the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ECAL.ServiceManager.Client.DataAccess;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.Internal;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Xunit;
using Server = Microsoft.ECAL.ServiceManager.Server.DataAccess;

namespace Tests
{
    public class ConsoleDataAccessTests : ServerTest
    {
        /// <summary>
        /// Relationship used by every relationship test; it links a Test.Item source to a
        /// System.Domain.User target.
        /// </summary>
        private const string HasOwner = "Test.ItemHasOwner";
        private readonly IDataAccessProvider _client;
        private readonly Server.IManagementPackAccess _test;

        public ConsoleDataAccessTests()
        {
            Import(Data("Test.Library.xml"));
            // This has to happen before GetDataAccessProvider, since the client reaches the server
            // through the registered session; FindsObjectTemplatesByNameAndType later replaces
            // this registration with a disconnected session.
            FrameworkServices.RegisterService<IManagementGroupSession>(new ConsoleSession("localhost"));
            _client = DataAccessFactory.GetDataAccessProvider();
            _test = Server.DataAccessFactory.GetDataAccessProvider("localhost").GetMpAccess("Test.Library");
        }

        /// <summary>
        /// Minimal session that opens its own management group for the given server; disposing that
        /// group is how a test makes the session unusable.
        /// </summary>
        private class ConsoleSession : IManagementGroupSession
        {
            public ConsoleSession(string server)
            {
                ManagementGroup = new EnterpriseManagementGroup(server);
            }

            public EnterpriseManagementGroup ManagementGroup { get; private set; }
        }

        /// <summary>
        /// The pack is chosen from the class name: only Test.Item is looked up in Test.Library, and
        /// every other class in System.Library. One property is set and committed, so the object
        /// exists on the server before a test reads it through the client.
        /// </summary>
        private Server.IWrappedManagementObject Create(string className, string property, string value)
        {
            var created = Server.DataAccessFactory.GetDataAccessProvider("localhost")
                .GetMpAccess(className == "Test.Item" ? "Test.Library" : "System.Library").CreateObject(className);
            created[property] = value;
            created.Commit();
            return created;
        }

        /// <summary>
        /// Codes are sorted so that assertions can compare against a fixed array whatever order the
        /// server returns.
        /// </summary>
        private string[] Codes()
        {
            return _test.ObjectQuery("Test.Item").Select(o => (string)o["Code"]).OrderBy(c => c).ToArray();
        }

        [Fact]
        public void LooksUpClassesEnumerationsAndRelationships()
        {
            // The client hands back ids as untyped item properties, hence the Guid casts; looking
            // a relationship up by id has to give back its name.
            Assert.Equal(_test.GetClass("Test.Item").Id, (Guid)_client.GetClass("Test.Item")["Id"]);
            Assert.Equal(_test.GetEnumeration("Test.Priority.Low").Id, (Guid)_client.GetEnumeration("Test.Priority.Low")["Id"]);
            Assert.Equal(HasOwner, _client.GetRelationship(_test.GetRelationship(HasOwner).Id)["Name"]);
            // An unknown name raises ElementNotFound with the message "Element not found: "
            // followed by the name; an unknown enumeration name and a random relationship id fail
            // the same way.
            Assert.Equal("Element not found: No.Such.Class", Assert.Throws<ElementNotFound>(() => _client.GetClass("No.Such.Class")).Message);
            Assert.Throws<ElementNotFound>(() => _client.GetEnumeration("No.Such.Enumeration"));
            Assert.Throws<ElementNotFound>(() => _client.GetRelationship(Guid.NewGuid()));
        }

        [Fact]
        public void FollowsRelationshipsBothWays()
        {
            var item = Create("Test.Item", "Code", "A");
            var owner = Create("System.Domain.User", "UserName", "alice");
            // Item A becomes the source and alice the target of HasOwner.
            _test.CreateRelationship(HasOwner, item, owner);
            var itemData = _client.GetObject(item.Id);
            var ownerData = _client.GetObject(owner.Id);

            // Direction matters: GetRelatedItems from the source finds the owner but finds nothing
            // from the target, while GetRelatedItemsWhereTarget walks from the target back to the
            // source.
            Assert.Equal(owner.Id, _client.GetRelatedItems(itemData, HasOwner).Single()["$Id$"]);
            Assert.Empty(_client.GetRelatedItems(ownerData, HasOwner));
            Assert.Equal(item.Id, _client.GetRelatedItemsWhereTarget(ownerData, HasOwner).Single()["$Id$"]);
            // GetRelationshipItems yields the relationship instance itself, whose Source and
            // Target properties are data items in their own right.
            var relationship = _client.GetRelationshipItems(itemData, HasOwner).Single();
            Assert.Equal(item.Id, ((IDataItem)relationship["Source"])["$Id$"]);
            Assert.Equal("alice", ((IDataItem)relationship["Target"])["UserName"]);

            // An item flagged $IsNew$ has never been saved, so all three lookups give empty
            // results; a null item throws ArgumentNullException instead.
            var fresh = new BindableDataItem<object>();
            fresh["$IsNew$"] = true;
            Assert.Empty(_client.GetRelatedItems(fresh, HasOwner));
            Assert.Empty(_client.GetRelatedItemsWhereTarget(fresh, HasOwner));
            Assert.Empty(_client.GetRelationshipItems(fresh, HasOwner));
            Assert.Throws<ArgumentNullException>(() => _client.GetRelatedItems(null, HasOwner));
            Assert.Throws<ArgumentNullException>(() => _client.GetRelatedItemsWhereTarget(null, HasOwner));
            Assert.Throws<ArgumentNullException>(() => _client.GetRelationshipItems(null, HasOwner));
        }

        [Fact]
        public void GetsUpdatesAndDeletesInstances()
        {
            // Ids stay in creation order, so ids[0] is A and ids[3] is D.
            var ids = new[] { "A", "B", "C", "D", "E" }.Select(code => Create("Test.Item", "Code", code).Id).ToArray();
            var a = _client.GetObject(ids[0]);
            Assert.Equal("A", a["Code"]);
            // The change reaches the server only through UpdateInstance; UpdateInstances saves a
            // batch, and D and E stay unchanged because they were not passed.
            a["Code"] = "A2";
            _client.UpdateInstance(a);
            var several = new List<IDataItem> { _client.GetObject(ids[1]), _client.GetObject(ids[2]) };
            several[0]["Code"] = "B2";
            several[1]["Code"] = "C2";
            _client.UpdateInstances(several);
            Assert.Equal(new[] { "A2", "B2", "C2", "D", "E" }, Codes());

            // Three ways to delete: one item, several items, and by id (ids[3], which is D), which
            // leaves only E. A null item, or a null inside the array, throws
            // ArgumentNullException.
            _client.DeleteObject(_client.GetObject(ids[0]));
            _client.DeleteObjects(new[] { _client.GetObject(ids[1]), _client.GetObject(ids[2]) });
            _client.DeleteObjects(new[] { ids[3] });
            Assert.Equal(new[] { "E" }, Codes());
            Assert.Throws<ArgumentNullException>(() => _client.DeleteObject(null));
            Assert.Throws<ArgumentNullException>(() => _client.DeleteObjects(new IDataItem[] { null }));
        }

        [Fact]
        public void FindsObjectTemplatesByNameAndType()
        {
            var projection = _test.GetTypeProjection("Test.ItemWithOwner").Id;
            // The template is found when asked with the type projection's id but not with the
            // class's id, so a match needs both the name and the type it targets.
            Assert.Equal("Test.DefaultItem", _client.GetObjectTemplates("Test.DefaultItem", projection).Single().Name);
            Assert.Empty(_client.GetObjectTemplates("Test.DefaultItem", _test.GetClass("Test.Item").Id));

            // The provider was obtained earlier, yet the lookup fails once a disposed session is
            // registered, which shows the session is resolved when the call is made.
            var disconnected = new ConsoleSession("localhost");
            disconnected.ManagementGroup.Dispose();
            FrameworkServices.RegisterService<IManagementGroupSession>(disconnected);
            Assert.Throws<InvalidOperationException>(() => _client.GetObjectTemplates("Test.DefaultItem", projection));
        }

        [Fact]
        public void BuildsCriteriaTheServerEvaluates()
        {
            var a = Create("Test.Item", "Code", "A");
            var b = Create("Test.Item", "Code", "B");
            Create("Test.Item", "Code", "C");
            // Only A gets an owner; C is there so both criteria have something to exclude.
            _test.CreateRelationship(HasOwner, a, Create("System.Domain.User", "UserName", "alice"));
            var aOrB = new CriteriaBuilder();
            // Combines a property comparison with an In over client data items, so the result
            // should be A and B but not C.
            aOrB.Add(aOrB.Or(aOrB.SimpleExpression("Test.Item", "Code", CriteriaOperatorType.Equals, "A"), aOrB.In(new List<IDataItem> { _client.GetObject(b.Id) })));
            var owned = new CriteriaBuilder();
            // Restricts Test.Item to items whose HasOwner targets are in the given list, here
            // alice as found from A through the client.
            owned.Add(owned.In(HasOwner, false, _client.GetRelatedItems(_client.GetObject(a.Id), HasOwner)));

            // The criteria are passed to the SDK query adapter in string form together with the
            // class id, so the server does the filtering; the sorted codes come back.
            Func<CriteriaBuilder, string[]> query = criteria => new DataAccessQuery().QueryAdapter(
                new Dictionary<string, object> { { "ManagementPackClassId", _test.GetClass("Test.Item").Id }, { "InstanceCriteria", criteria.ToString() } },
                null, typeof(EnterpriseManagementObjectAdapter), EnterpriseManagementObjectAdapter.AdapterName).Select(o => (string)o["Code"]).OrderBy(c => c).ToArray();
            Assert.Equal(new[] { "A", "B" }, query(aOrB));
            Assert.Equal(new[] { "A" }, query(owned));
            // An empty target list is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => owned.In(HasOwner, true, new Guid[0]));
        }

        [Fact]
        public void SharesTheProviderThatWasSet()
        {
            // The factory keeps handing out the instance the constructor got. The provider class
            // is non-public, so reflection creates it with nonPublic set to true. Setting null
            // throws and keeps the previous provider.
            Assert.Same(_client, DataAccessFactory.GetDataAccessProvider());
            var other = (IDataAccessProvider)Activator.CreateInstance(typeof(DataAccessFactory).Assembly.GetType("Microsoft.ECAL.ServiceManager.Client.DataAccess.DataAccessProvider"), true);
            DataAccessFactory.SetDefaultDataAccessProvider(other);
            Assert.Same(other, DataAccessFactory.GetDataAccessProvider());
            Assert.Throws<ArgumentNullException>(() => DataAccessFactory.SetDefaultDataAccessProvider(null));
            Assert.Same(other, DataAccessFactory.GetDataAccessProvider());
        }
    }
}
