// Stand-in for the Service Manager SDK (Microsoft.EnterpriseManagement.Common, .ConnectorFramework
// and .Internal): objects, relationships, projections, readers and criteria, kept by the stand-in
// server (Server.cs). Criteria XML is evaluated for real. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public class ServiceNotRunningException : Exception
    {
        public ServiceNotRunningException(string message) : base(message)
        {
        }
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }

    public enum TraversalDepth
    {
        OneLevel
    }

    public enum ObjectPropertyRetrievalBehavior
    {
        All
    }

    public enum ObjectRetrievalOptions
    {
        NonBuffered
    }

    /// <summary>
    /// Accepted as given; the stand-in always returns every property of every object.
    /// </summary>
    public class ObjectQueryOptions
    {
        public ObjectQueryOptions()
        {
        }

        public ObjectQueryOptions(ObjectPropertyRetrievalBehavior behavior)
        {
        }

        public static ObjectQueryOptions Default
        {
            get { return new ObjectQueryOptions(); }
        }

        public ObjectRetrievalOptions ObjectRetrievalMode { get; set; }
    }

    public interface IObjectReader<T> : IEnumerable<T>
    {
        int PageSize { get; set; }
    }

    public interface IObjectProjectionReader<T> : IEnumerable<EnterpriseManagementObjectProjection>
    {
        int PageSize { get; set; }
    }

    internal class ObjectReader<T> : List<T>, IObjectReader<T>
    {
        /// <summary>
        /// PageSize is stored but never read: the whole result is already in this list when the
        /// reader is returned. The SDK's reader instead fetches objects from the server in pages of
        /// this size.
        /// </summary>
        public int PageSize { get; set; }
    }

    internal class ObjectProjectionReader<T> : List<EnterpriseManagementObjectProjection>, IObjectProjectionReader<T>
    {
        public int PageSize { get; set; }
    }

    public class EnterpriseManagementObjectCriteria
    {
        /// <summary>
        /// Only the criteria XML is parsed. The pack, which the SDK uses to resolve references
        /// named in the criteria, is ignored here, and so is the group.
        /// </summary>
        public EnterpriseManagementObjectCriteria(string criteria, ManagementPackClass type, ManagementPack pack, EnterpriseManagementGroup group)
        {
            Xml = XElement.Parse(criteria);
            Type = type;
        }

        internal XElement Xml { get; private set; }
        internal ManagementPackClass Type { get; private set; }
    }

    public class ObjectProjectionCriteria
    {
        public ObjectProjectionCriteria(string criteria, ManagementPackTypeProjection type, ManagementPack pack, EnterpriseManagementGroup group)
        {
            Xml = XElement.Parse(criteria);
            Type = type;
        }

        internal XElement Xml { get; private set; }
        internal ManagementPackTypeProjection Type { get; private set; }
    }

    /// <summary>
    /// One property of an object; the generic property Id reads the object's id.
    /// </summary>
    public class EnterpriseManagementSimpleObject
    {
        private readonly EnterpriseManagementObject _owner;
        private readonly ManagementPackProperty _property;

        internal EnterpriseManagementSimpleObject(EnterpriseManagementObject owner, ManagementPackProperty property)
        {
            _owner = owner;
            _property = property;
        }

        public object Value
        {
            get
            {
                object value;
                return _property == null ? _owner.Id : _owner.Values.TryGetValue(_property.Name, out value) ? value : null;
            }
            set
            {
                if (_property == null)
                {
                    throw new InvalidOperationException("Id is read-only");
                }
                _owner.Values[_property.Name] = value == null || _property.Type == "enum" ? value : Server.Typed(_property.Type, Server.Text(value));
            }
        }
    }

    public class EnterpriseManagementObject
    {
        internal readonly EnterpriseManagementGroup Group;
        internal readonly List<ManagementPackClass> Classes;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal EnterpriseManagementObject(EnterpriseManagementGroup group, List<ManagementPackClass> classes, Guid id)
        {
            Group = group;
            Classes = classes;
            Id = id;
        }

        public Guid Id { get; private set; }

        public string DisplayName
        {
            get
            {
                object value;
                return Values.TryGetValue("DisplayName", out value) ? value as string : null;
            }
        }

        /// <summary>
        /// The property is found by name in the object's class and its bases; an unknown name
        /// throws.
        /// </summary>
        public EnterpriseManagementSimpleObject this[ManagementPackType type, string name]
        {
            get
            {
                var property = Property(name);
                if (property == null && name != "Id")
                {
                    throw new ObjectNotFoundException(string.Format(CultureInfo.InvariantCulture, "Property '{0}' not found on '{1}'", name, Classes[0].Name));
                }
                return new EnterpriseManagementSimpleObject(this, property);
            }
        }

        public bool ContainsProperty(ManagementPackType type, string name)
        {
            return Property(name) != null;
        }

        public bool IsInstanceOf(ManagementPackClass type)
        {
            return Classes.Any(c => c.Id == type.Id);
        }

        public void Commit()
        {
            Group.Change(s => s.Objects[Id] = new StoredObject
            {
                Id = Id,
                ClassId = Classes[0].Id,
                Values = Values.Where(v => v.Value != null).ToDictionary(v => v.Key, v => Server.Text(v.Value), StringComparer.OrdinalIgnoreCase)
            });
        }

        internal ManagementPackProperty Property(string name)
        {
            return Classes.SelectMany(c => c.Properties).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A new object of the class; the server holds it only after Commit.
    /// </summary>
    public class CreatableEnterpriseManagementObject : EnterpriseManagementObject
    {
        public CreatableEnterpriseManagementObject(EnterpriseManagementGroup group, ManagementPackClass type)
            : base(group, group.Load().Chain(type.Id), Guid.NewGuid())
        {
        }
    }

    public class CreatableEnterpriseManagementRelationshipObject
    {
        private readonly EnterpriseManagementGroup _group;
        private readonly ManagementPackRelationship _type;
        private readonly Guid _id = Guid.NewGuid();
        private EnterpriseManagementObject _source;
        private EnterpriseManagementObject _target;

        public CreatableEnterpriseManagementRelationshipObject(EnterpriseManagementGroup group, ManagementPackRelationship type)
        {
            _group = group;
            _type = type;
        }

        public void SetSource(EnterpriseManagementObject source)
        {
            _source = source;
        }

        public void SetTarget(EnterpriseManagementObject target)
        {
            _target = target;
        }

        public void Commit()
        {
            _group.Change(s => s.Relate(_id, _type.Id, _source.Id, _target.Id));
        }
    }

    public interface IComposableProjection
    {
        IList<IComposableProjection> this[string key] { get; }
        void Add(IComposableProjection projection, ManagementPackRelationshipEndpoint endpoint);
        void Add(EnterpriseManagementObject managementObject, ManagementPackRelationshipEndpoint endpoint);
    }

    /// <summary>
    /// A seed object with component projections, each kept under a key: the endpoint's name when
    /// added, the component's alias when read from the server.
    /// </summary>
    public class EnterpriseManagementObjectProjection : IComposableProjection
    {
        private readonly List<Tuple<string, EnterpriseManagementObjectProjection, ManagementPackRelationshipEndpoint>> _components =
            new List<Tuple<string, EnterpriseManagementObjectProjection, ManagementPackRelationshipEndpoint>>();

        public EnterpriseManagementObjectProjection(EnterpriseManagementObject managementObject)
        {
            Object = managementObject;
        }

        public EnterpriseManagementObjectProjection(EnterpriseManagementGroup group, ManagementPackClass type)
            : this(new CreatableEnterpriseManagementObject(group, type))
        {
        }

        /// <summary>
        /// The seed is a new object of the template's class, or of its type projection's seed
        /// class, with the template's values.
        /// </summary>
        public EnterpriseManagementObjectProjection(EnterpriseManagementGroup group, ManagementPackObjectTemplate template)
            : this(group, SeedClass(group.Load(), template.TypeId))
        {
            foreach (var value in template.Values)
            {
                Object[null, value.Key].Value = value.Value;
            }
        }

        public EnterpriseManagementObject Object { get; private set; }

        public IList<IComposableProjection> this[string key]
        {
            get { return _components.Where(c => c.Item1 == key).Select(c => (IComposableProjection)c.Item2).ToList(); }
        }

        public void Add(IComposableProjection projection, ManagementPackRelationshipEndpoint endpoint)
        {
            Add(endpoint.Name, (EnterpriseManagementObjectProjection)projection, endpoint);
        }

        public void Add(EnterpriseManagementObject managementObject, ManagementPackRelationshipEndpoint endpoint)
        {
            Add(new EnterpriseManagementObjectProjection(managementObject), endpoint);
        }

        internal void Add(string key, EnterpriseManagementObjectProjection projection, ManagementPackRelationshipEndpoint endpoint)
        {
            _components.Add(Tuple.Create(key, projection, endpoint));
        }

        /// <summary>
        /// Stores the seed, each component and the relationship between them; a component added
        /// under a source endpoint is the relationship's source.
        /// </summary>
        public void Commit()
        {
            Object.Commit();
            foreach (var component in _components)
            {
                component.Item2.Commit();
                var relationship = new CreatableEnterpriseManagementRelationshipObject(Object.Group, component.Item3.Relationship);
                relationship.SetSource(component.Item3.IsSource ? component.Item2.Object : Object);
                relationship.SetTarget(component.Item3.IsSource ? Object : component.Item2.Object);
                relationship.Commit();
            }
        }

        private static ManagementPackClass SeedClass(Server server, Guid typeId)
        {
            return server.All<ManagementPackClass>().FirstOrDefault(c => c.Id == typeId)
                ?? server.Find<ManagementPackClass>(server.Find<ManagementPackTypeProjection>(typeId).TypeId);
        }
    }

    /// <summary>
    /// Evaluates criteria XML: SimpleExpression (operator Equals) on a property or on Id, And, Or,
    /// and In on Id, each optionally reached through a relationship Path.
    /// </summary>
    internal static class Criteria
    {
        private static readonly XNamespace Ns = "http://Microsoft.EnterpriseManagement.Core.Criteria/";

        internal static bool Matches(XElement criteria, EnterpriseManagementObject o, Server server)
        {
            switch (criteria.Name.LocalName)
            {
                case "Criteria":
                case "Expression":
                case "And":
                    return criteria.Elements().All(c => Matches(c, o, server));
                case "Or":
                    return criteria.Elements().Any(c => Matches(c, o, server));
                case "SimpleExpression":
                    var op = criteria.Element(Ns + "Operator").Value;
                    // The SDK's criteria schema also defines operators such as NotEqual, Like,
                    // Greater and Less. Here each of them throws NotSupportedException instead of
                    // being evaluated.
                    if (op != "Equals")
                    {
                        throw new NotSupportedException("Operator " + op);
                    }
                    var expected = criteria.Element(Ns + "ValueExpressionRight").Element(Ns + "Value").Value;
                    return Values(criteria.Element(Ns + "ValueExpressionLeft").Elements().First(), o, server).Any(v => Same(v, expected));
                case "In":
                    var ids = criteria.Element(Ns + "Values").Elements().Select(v => v.Value).ToList();
                    return Values(criteria.Element(Ns + "GenericProperty"), o, server).Any(v => ids.Any(id => Same(v, id)));
                default:
                    // Other elements that the SDK's criteria schema allows throw here. One example
                    // is UnaryExpression with IsNull or IsNotNull.
                    throw new NotSupportedException(criteria.Name.LocalName);
            }
        }

        private static IEnumerable<object> Values(XElement left, EnterpriseManagementObject o, Server server)
        {
            var generic = left.Name.LocalName == "GenericProperty";
            var text = generic ? (string)left.Attribute("Path") ?? string.Empty : left.Value;
            var name = generic ? left.Value : ManagementPack.PropertyPattern.Match(text).Groups[1].Value;
            var objects = new[] { o }.AsEnumerable();
            var path = ManagementPack.PathPattern.Match(text);
            if (path.Success)
            {
                var relationship = server.Find<ManagementPackRelationship>(path.Groups[1].Value, null);
                objects = server.Related(o.Id, relationship.Id, path.Groups[2].Value == "Target", o.Group);
            }
            return objects.Where(x => name == "Id" || x.ContainsProperty(null, name)).Select(x => x[null, name].Value);
        }

        private static bool Same(object actual, string expected)
        {
            var enumeration = actual as ManagementPackEnumeration;
            Guid id;
            DateTime date;
            if (enumeration != null)
            {
                return Guid.TryParse(expected, out id) ? enumeration.Id == id : enumeration.Name == expected;
            }
            if (actual is DateTime)
            {
                return DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) && date == (DateTime)actual;
            }
            return string.Equals(Server.Text(actual), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Microsoft.EnterpriseManagement.ConnectorFramework
{
    using Microsoft.EnterpriseManagement.Common;

    /// <summary>
    /// Removes objects, with their relationships, at Commit.
    /// </summary>
    public class IncrementalDiscoveryData
    {
        private readonly List<Guid> _removed = new List<Guid>();

        public void Remove(EnterpriseManagementObject managementObject)
        {
            _removed.Add(managementObject.Id);
        }

        public void Commit(EnterpriseManagementGroup group)
        {
            group.Change(s => _removed.ForEach(s.Delete));
        }
    }
}

namespace Microsoft.EnterpriseManagement.Internal
{
    public enum CriteriaOperatorType
    {
        Equals
    }
}

namespace Microsoft.EnterpriseManagement.Configuration.IO
{
    /// <summary>
    /// The SDK's pack file stores live here; the stand-in reads pack files in ManagementPack itself.
    /// </summary>
    internal static class ManagementPackFileStore
    {
    }
}
