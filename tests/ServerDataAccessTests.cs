/*
 * Exercises the server-side data access layer: one shared provider per server, management pack
 * access, object and projection queries, criteria building, and creating, changing and removing
 * objects and relationships. The constructor imports Test.Library and takes the localhost provider
 * together with access objects for Test.Library and System.Library. NewUser and NewItem create and
 * commit objects through those, and Where turns a single clause into a CriteriaBuilder. Tests read
 * results back through the provider to confirm what was committed. Foreign is an object the
 * provider never made, used to show that such objects are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Internal;
using Xunit;

namespace Tests
{
    public class ServerDataAccessTests : ServerTest
    {
        private readonly IDataAccessProvider _provider;
        private readonly IManagementPackAccess _test;
        private readonly IManagementPackAccess _system;

        public ServerDataAccessTests()
        {
            Import(Data("Test.Library.xml"));
            _provider = DataAccessFactory.GetDataAccessProvider("localhost");
            _test = _provider.GetMpAccess("Test.Library");
            _system = _provider.GetMpAccess("System.Library");
        }

        /// <summary>
        /// Committed at once so the user exists on the server and can take part in relationships.
        /// </summary>
        private IWrappedManagementObject NewUser(string name)
        {
            var user = _system.CreateObject("System.Domain.User");
            user["UserName"] = name;
            user.Commit();
            return user;
        }

        /// <summary>
        /// Every item gets High priority; BuildsCriteriaAndComparesObjects relies on this when it
        /// expects three High items and no Low ones.
        /// </summary>
        private IWrappedManagementObject NewItem(string code)
        {
            var item = _test.CreateObject("Test.Item");
            item["Code"] = code;
            item["Priority"] = _test.GetEnumeration("Test.Priority.High");
            item.Commit();
            return item;
        }

        /// <summary>
        /// The clause receives the same builder it is added to, so its XElement is built by that
        /// builder.
        /// </summary>
        private static CriteriaBuilder Where(Func<CriteriaBuilder, System.Xml.Linq.XElement> clause)
        {
            var builder = new CriteriaBuilder();
            builder.Add(clause(builder));
            return builder;
        }

        [Fact]
        public void ConnectsAndReadsPacksEnumerationsAndTemplates()
        {
            Assert.True(_provider.IsConnected);
            Assert.Contains(_provider.GetManagementPacks(), p => p.Name == "Test.Library");
            Assert.Equal("Test.Library", _provider.GetManagementPack("Test.Library").Name);
            // Only the children of Test.Priority come back, sorted by name so the order is fixed.
            Assert.Equal(new[] { "Test.Priority.High", "Test.Priority.Low" }, _test.GetEnumerationValues("Test.Priority").Select(e => e.Name).OrderBy(n => n));
            var high = _test.GetEnumeration("Test.Priority.High");
            Assert.Equal(high.Name, _provider.GetEnumeration(high.Id).Name);
            // As on the client, the template matches its type projection's id but not the class
            // id.
            var template = _provider.GetObjectTemplates("Test.DefaultItem", _test.GetTypeProjection("Test.ItemWithOwner").Id).Single();
            Assert.Equal("Test.DefaultItem", template.Name);
            Assert.Empty(_provider.GetObjectTemplates("Test.DefaultItem", _test.GetClass("Test.Item").Id));
        }

        [Fact]
        public void QueriesObjectsProjectionsAndRelatedObjects()
        {
            var owner = NewUser("alice");
            var item = NewItem("A1");
            NewItem("B2");
            _test.CreateRelationship("Test.ItemHasOwner", item, owner);
            var byCode = Where(cb => cb.SimpleExpression("Test.Item", "Code", CriteriaOperatorType.Equals, "A1"));

            // Two items exist, but byCode selects only A1; the Test.ItemWithOwner projection
            // exposes the owner as an Owner component whose Object is alice.
            Assert.Equal(2, _test.ObjectQuery("Test.Item").Count());
            Assert.Equal(item.Id, _test.ObjectQuery("Test.Item", byCode).Single().Id);
            var projection = _test.ObjectProjectionQuery("Test.ItemWithOwner", byCode).Single();
            Assert.Equal(owner.Id, ((EnterpriseManagementObjectProjection)projection["Owner"].Single()).Object.Id);
            Assert.Equal(owner.Id, _test.GetRelatedObjects("Test.ItemHasOwner", item).Single().Id);
            Assert.True(_test.DoObjectsRelate("Test.ItemHasOwner", item, owner));
            // A user that was never related gives false.
            Assert.False(_test.DoObjectsRelate("Test.ItemHasOwner", item, NewUser("bob")));
        }

        [Fact]
        public void CreatesChangesAndRemovesObjectsRelationshipsAndProjections()
        {
            var item = NewItem("C3");
            var stored = _provider.GetObject(item.Id);
            // The enumeration assigned in NewItem reads back as a ManagementPackEnumeration.
            Assert.Equal("Test.Priority.High", ((ManagementPackEnumeration)stored["Priority"]).Name);
            stored["Due"] = new DateTime(2026, 12, 14, 9, 30, 0);
            // The change is made on a freshly fetched copy and has to survive a second fetch.
            stored.Commit();
            Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), _provider.GetObject(item.Id)["Due"]);

            var owner = NewUser("carol");
            var fromClass = _test.CreateObjectProjection("Test.Item");
            fromClass["Code"] = "P1";
            // The relationship is attached before Commit, so the item and its owner link are saved
            // together.
            _test.AddRelationship(fromClass.Projection, owner, "Test.ItemHasOwner");
            fromClass.Commit();
            var template = _provider.GetObjectTemplates("Test.DefaultItem", _test.GetTypeProjection("Test.ItemWithOwner").Id).Single();
            var fromTemplate = _provider.CreateObjectProjection(template);
            // A projection made from the template starts with the template's Code value.
            Assert.Equal("DEFAULT", fromTemplate["Code"]);
            // This overload takes a projection and a relationship object; the owner shows up in
            // GetRelated before anything is committed.
            _test.AddRelationship(fromTemplate.Projection, _provider.GetObjectProjection(owner.Id), _test.GetRelationship("Test.ItemHasOwner"));
            Assert.Single(fromTemplate.GetRelated("Owner"));
            fromTemplate.Commit();
            var ownedByCarol = Where(cb => cb.In("Test.ItemHasOwner", false, new[] { owner.Id }));
            var owned = _test.ObjectQuery("Test.Item", ownedByCarol).ToList();
            // Both projections match ownedByCarol, whether they were built from the class or from
            // the template.
            Assert.Equal(new[] { "DEFAULT", "P1" }, owned.Select(o => (string)o["Code"]).OrderBy(c => c));

            _provider.Remove(item);
            // owned is unsorted, so either owned item may be the one removed; exactly one must
            // remain, and the removed C3 can no longer be fetched.
            _provider.Remove(owned[0]);
            Assert.Throws<ObjectNotFoundException>(() => _provider.GetObject(item.Id));
            Assert.Single(_test.ObjectQuery("Test.Item", ownedByCarol));
        }

        [Fact]
        public void BuildsCriteriaAndComparesObjects()
        {
            var a = NewItem("A");
            var b = NewItem("B");
            NewItem("C");
            // A is found even though its Code is compared with "a", so the comparison must match
            // it; GenericProperty("Id") compares the object id as text.
            var aOrB = Where(cb => cb.Or(
                cb.And(cb.SimpleExpression("Test.Item", "Code", CriteriaOperatorType.Equals, "a"),
                       cb.SimpleExpression(cb.GenericProperty("Id"), CriteriaOperatorType.Equals, a.Id.ToString())),
                cb.In(new List<IWrappedManagementObject> { b })));
            Assert.Equal(new[] { "A", "B" }, _test.ObjectQuery("Test.Item", aOrB).Select(o => (string)o["Code"]).OrderBy(c => c));
            // Enumeration properties are matched by the enumeration's id in string form.
            var high = Where(cb => cb.SimpleExpression("Test.Item", "Priority", CriteriaOperatorType.Equals, _test.GetEnumeration("Test.Priority.High").Id.ToString()));
            Assert.Equal(3, _test.ObjectQuery("Test.Item", high).Count());
            var low = Where(cb => cb.SimpleExpression("Test.Item", "Priority", CriteriaOperatorType.Equals, _test.GetEnumeration("Test.Priority.Low").Id.ToString()));
            Assert.Empty(_test.ObjectQuery("Test.Item", low));

            // IsEqual holds for a fetched copy of the same object, not for another item, and is
            // false for null. IsInstanceOf follows inheritance, so Test.Item counts as
            // System.Entity but not as System.Domain.User.
            Assert.True(a.IsEqual(_provider.GetObject(a.Id)));
            Assert.False(a.IsEqual(b));
            Assert.False(a.IsEqual(null));
            Assert.True(a.IsInstanceOf("System.Library", "System.Entity"));
            Assert.False(a.IsInstanceOf("System.Library", "System.Domain.User"));
            Assert.True(a.IsInstanceOf(_test.GetClass("Test.Item")));
        }

        [Fact]
        public void CommitSavesOnlyAfterAChange()
        {
            var unset = _system.CreateObject("System.Domain.User");
            // A Commit with no property set saves nothing, so the id cannot be fetched afterwards.
            unset.Commit();
            Assert.Throws<ObjectNotFoundException>(() => _provider.GetObject(unset.Id));

            var user = NewUser("dave");
            var copy = _provider.GetObject(user.Id);
            user["UserName"] = "erin";
            user.Commit();
            // The copy has no changes of its own, so its Commit does not overwrite "erin".
            copy.Commit();
            Assert.Equal("erin", _provider.GetObject(user.Id)["UserName"]);
        }

        [Fact]
        public void RejectsUnknownPacksAndForeignOrMissingObjects()
        {
            // An unknown pack gives ArgumentException and a null object gives
            // ArgumentNullException. An object that did not come from the provider gives
            // InvalidOperationException, and an empty target id list is refused.
            Assert.Throws<ArgumentException>(() => _provider.GetMpAccess("No.Such.Pack"));
            Assert.Throws<ArgumentNullException>(() => _provider.Remove(null));
            Assert.Throws<InvalidOperationException>(() => _provider.Remove(new Foreign()));
            Assert.Throws<ArgumentNullException>(() => _test.CreateRelationship("Test.ItemHasOwner", NewItem("D"), null));
            Assert.Throws<InvalidOperationException>(() => _test.CreateRelationship("Test.ItemHasOwner", new Foreign(), NewUser("frank")));
            Assert.Throws<ArgumentNullException>(() => new CriteriaBuilder().In("Test.ItemHasOwner", false, new Guid[0]));
        }

        [Fact]
        public void SharesOneProviderPerServer()
        {
            // The server name is compared without case, so LOCALHOST gets the cached instance,
            // while any other name throws as long as one is cached.
            Assert.Same(_provider, DataAccessFactory.GetDataAccessProvider("LOCALHOST"));
            Assert.Throws<InvalidOperationException>(() => DataAccessFactory.GetDataAccessProvider("127.0.0.1"));
            // Clearing the private static field through reflection empties the cache, so an
            // unreachable server can be tried; finally puts the provider back so the rest of the
            // test class still shares it.
            var shared = typeof(DataAccessFactory).GetField("_dataAccessProvider", BindingFlags.NonPublic | BindingFlags.Static);
            shared.SetValue(null, null);
            try
            {
                Assert.Throws<ServiceNotRunningException>(() => DataAccessFactory.GetDataAccessProvider("sm.example.invalid"));
            }
            finally
            {
                DataAccessFactory.SetDefaultDataAccessProvider(_provider);
            }
        }

        /// <summary>
        /// Each read of Id gives a new Guid, and the object has no properties, so it never matches
        /// anything the provider holds.
        /// </summary>
        private class Foreign : IWrappedManagementObject
        {
            public Guid Id { get { return Guid.NewGuid(); } }
            public string DisplayName { get { return null; } }
            public object this[string propertyName] { get { return null; } set { } }
            public bool ContainsProperty(string propertyName) { return false; }
            public bool IsInstanceOf(string mpName, string className) { return false; }
            public bool IsInstanceOf(ManagementPackClass classInstance) { return false; }
            public void Commit() { }
        }
    }
}
