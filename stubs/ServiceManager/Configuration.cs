// Stand-in for the Service Manager SDK (Microsoft.EnterpriseManagement.Configuration): management
// packs and their elements, read from the management pack XML format. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public class ManagementPackElement
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        internal ManagementPack Pack { get; set; }

        // Ids stay the same for the same pack and name, in every run.
        internal static Guid IdOf(string pack, string name)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(pack + "!" + name)));
            }
        }
    }

    public class ManagementPackType : ManagementPackElement
    {
    }

    internal class ManagementPackProperty
    {
        public string Name;
        public string Type;
    }

    public class ManagementPackClass : ManagementPackType
    {
        internal Guid? BaseId;
        internal List<ManagementPackProperty> Properties = new List<ManagementPackProperty>();
    }

    public class ManagementPackEnumeration : ManagementPackElement
    {
        internal Guid? ParentId;
    }

    public class ManagementPackRelationshipEndpoint : ManagementPackElement
    {
        internal Guid Type;
        internal bool IsSource;
        internal ManagementPackRelationship Relationship;
    }

    public class ManagementPackRelationship : ManagementPackType
    {
        internal ManagementPackRelationshipEndpoint Source { get; set; }
        public ManagementPackRelationshipEndpoint Target { get; internal set; }
    }

    public class ManagementPackTypeProjection : ManagementPackElement
    {
        internal Guid TypeId;
        // Alias, relationship and whether the seed is that relationship's target.
        internal List<Tuple<string, Guid, bool>> Components = new List<Tuple<string, Guid, bool>>();
    }

    public class ManagementPackObjectTemplate : ManagementPackElement
    {
        internal Guid TypeId;
        internal Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    public class ManagementPackResource : ManagementPackElement
    {
        public string FileName { get; internal set; }
    }

    public class ManagementPackException : Exception
    {
        public ManagementPackException(string message) : base(message)
        {
        }
    }

    public class ManagementPackCriteria
    {
        private static readonly Regex Clause = new Regex(@"(\w+)\s*=\s*'((?:[^']|'')*)'");
        private readonly string _text;

        public ManagementPackCriteria(string criteria)
        {
            _text = criteria;
        }

        // Every "Field = 'value'" clause, joined by and, must hold; text compares ignore case.
        internal bool Matches(ManagementPackElement element)
        {
            // Only "Field = 'value'" clauses are read, and the text between them is skipped. So
            // "or" behaves as "and", and a clause written with any operator but = is never
            // checked. A field other than Name, TypeConstraint or Id compares null, so its clause
            // never holds. The SDK's criteria supports those operators, "or" and other fields.
            return Clause.Matches(_text).Cast<Match>().All(m =>
            {
                var field = m.Groups[1].Value;
                var actual = field == "Name" ? element.Name
                    : field == "TypeConstraint" ? ((ManagementPackObjectTemplate)element).TypeId.ToString()
                    : field == "Id" ? element.Id.ToString() : null;
                return string.Equals(actual, m.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    public class ManagementPackObjectTemplateCriteria : ManagementPackCriteria
    {
        public ManagementPackObjectTemplateCriteria(string criteria) : base(criteria)
        {
        }
    }

    public class ManagementPack : ManagementPackElement
    {
        internal static readonly Regex PathPattern = new Regex(@"Relationship='([^']+)'(?:\s+SeedRole='(\w+)')?");
        internal static readonly Regex PropertyPattern = new Regex(@"Property\[Type='[^']*'\]/(\w+)\$");
        private readonly Dictionary<string, string> _references = new Dictionary<string, string>();

        internal readonly List<ManagementPackElement> Elements = new List<ManagementPackElement>();
        internal XElement Xml;

        /// <summary>
        /// Reads a pack from its XML file (.xml) or from a file that the packaging stand-in sealed
        /// (.mp).
        /// </summary>
        public ManagementPack(string fileName) : this(XDocument.Load(fileName).Root)
        {
        }

        internal ManagementPack(XElement root)
        {
            if (root.Name.LocalName == "SealedManagementPack")
            {
                KeyToken = (string)root.Attribute("KeyToken");
                root = root.Elements().First();
            }
            Xml = root;
            var manifest = root.Element("Manifest");
            Name = manifest.Element("Identity").Element("ID").Value;
            Version = new Version(manifest.Element("Identity").Element("Version").Value);
            Id = IdOf(Name, Name);
            foreach (var reference in manifest.Elements("References").Elements("Reference"))
            {
                _references[(string)reference.Attribute("Alias")] = reference.Element("ID").Value;
            }

            foreach (var c in root.Descendants("ClassType"))
            {
                Add(new ManagementPackClass
                {
                    BaseId = Ref((string)c.Attribute("Base")),
                    Properties = c.Elements("Property").Select(p => new ManagementPackProperty
                    {
                        Name = (string)p.Attribute("ID"),
                        Type = (string)p.Attribute("Type")
                    }).ToList()
                }, c);
            }
            foreach (var e in root.Descendants("EnumerationValue"))
            {
                Add(new ManagementPackEnumeration { ParentId = Ref((string)e.Attribute("Parent")) }, e);
            }
            foreach (var r in root.Descendants("RelationshipType"))
            {
                var relationship = Add(new ManagementPackRelationship(), r);
                relationship.Source = Endpoint(r.Element("Source"), relationship, true);
                relationship.Target = Endpoint(r.Element("Target"), relationship, false);
            }
            foreach (var t in root.Descendants("TypeProjection"))
            {
                var projection = Add(new ManagementPackTypeProjection { TypeId = Ref((string)t.Attribute("Type")).Value }, t);
                foreach (var component in t.Elements("Component"))
                {
                    var path = PathPattern.Match((string)component.Attribute("Path"));
                    projection.Components.Add(Tuple.Create((string)component.Attribute("Alias"),
                        Ref(path.Groups[1].Value).Value, path.Groups[2].Value == "Target"));
                }
            }
            foreach (var t in root.Descendants("ObjectTemplate"))
            {
                var template = Add(new ManagementPackObjectTemplate { TypeId = Ref((string)t.Attribute("TypeID")).Value }, t);
                foreach (var property in t.Elements("Property"))
                {
                    template.Values[PropertyPattern.Match((string)property.Attribute("Path")).Groups[1].Value] = property.Value;
                }
            }
            foreach (var r in root.Elements("Resources").Elements())
            {
                Add(new ManagementPackResource { FileName = (string)r.Attribute("FileName") }, r);
            }
        }

        internal IEnumerable<string> References
        {
            get { return _references.Values; }
        }

        public string KeyToken { get; internal set; }
        public Version Version { get; private set; }

        public ManagementPackEnumeration GetEnumeration(string name)
        {
            var enumeration = Elements.OfType<ManagementPackEnumeration>().FirstOrDefault(e => e.Name == name);
            if (enumeration == null)
            {
                throw new ObjectNotFoundException(string.Format(CultureInfo.InvariantCulture, "Enumeration '{0}' not found in '{1}'", name, Name));
            }
            return enumeration;
        }

        public IList<T> GetResources<T>() where T : ManagementPackResource
        {
            return Elements.OfType<T>().ToList();
        }

        /// <summary>
        /// The pack's XML, inside a SealedManagementPack element with its key token when sealed.
        /// </summary>
        internal XElement ToXml()
        {
            return KeyToken == null ? new XElement(Xml) : new XElement("SealedManagementPack", new XAttribute("KeyToken", KeyToken), Xml);
        }

        private T Add<T>(T element, XElement xml) where T : ManagementPackElement
        {
            element.Name = (string)xml.Attribute("ID");
            element.Id = IdOf(Name, element.Name);
            element.Pack = this;
            Elements.Add(element);
            return element;
        }

        private ManagementPackRelationshipEndpoint Endpoint(XElement xml, ManagementPackRelationship relationship, bool isSource)
        {
            return new ManagementPackRelationshipEndpoint
            {
                Name = (string)xml.Attribute("ID"),
                Type = Ref((string)xml.Attribute("Type")).Value,
                IsSource = isSource,
                Relationship = relationship,
                Pack = this
            };
        }

        // "Alias!Name" names an element of a referenced pack, a bare name one of this pack.
        private Guid? Ref(string reference)
        {
            if (string.IsNullOrEmpty(reference))
            {
                return null;
            }
            var parts = reference.Split('!');
            return parts.Length == 2 ? IdOf(_references[parts[0]], parts[1]) : IdOf(Name, reference);
        }
    }
}
