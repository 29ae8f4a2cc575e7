// Stand-in for a Service Manager management server: its installed packs, objects and relationships,
// kept in one XML file per server name under the folder that SERVICEMANAGER_STATE_FOLDER names (the
// temp folder by default). The file is read at each call and written at each change. Not the real
// server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement
{
    internal class StoredObject
    {
        public Guid Id;
        public Guid ClassId;
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal class StoredRelationship
    {
        public Guid Id;
        public Guid TypeId;
        public Guid SourceId;
        public Guid TargetId;
    }

    internal class Server
    {
        internal const string FolderSetting = "SERVICEMANAGER_STATE_FOLDER";

        private const string SystemLibrary =
            "<ManagementPack><Manifest><Identity><ID>System.Library</ID><Version>1.0.0.0</Version></Identity></Manifest>" +
            "<TypeDefinitions><EntityTypes><ClassTypes>" +
            "<ClassType ID='System.Entity' Abstract='true'><Property ID='DisplayName' Type='string'/></ClassType>" +
            "<ClassType ID='System.Domain.User' Base='System.Entity'><Property ID='UserName' Type='string'/></ClassType>" +
            "</ClassTypes></EntityTypes></TypeDefinitions></ManagementPack>";

        private readonly string _file;
        internal readonly List<ManagementPack> Packs = new List<ManagementPack>();
        internal readonly Dictionary<Guid, StoredObject> Objects = new Dictionary<Guid, StoredObject>();
        internal readonly List<StoredRelationship> Relationships = new List<StoredRelationship>();

        private Server(string file)
        {
            _file = file;
        }

        internal static Server Load(string name)
        {
            var folder = Environment.GetEnvironmentVariable(FolderSetting);
            var server = new Server(Path.Combine(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, "servicemanager-" + name + ".xml"));
            server.Packs.Add(new ManagementPack(XElement.Parse(SystemLibrary)));
            if (!File.Exists(server._file))
            {
                return server;
            }
            var root = XDocument.Load(server._file).Root;
            foreach (var pack in root.Elements("Pack"))
            {
                server.Packs.Add(new ManagementPack(pack.Elements().First()));
            }
            foreach (var o in root.Elements("Object"))
            {
                var stored = new StoredObject { Id = (Guid)o.Attribute("Id"), ClassId = (Guid)o.Attribute("Class") };
                foreach (var value in o.Elements("V"))
                {
                    stored.Values[(string)value.Attribute("N")] = value.Value;
                }
                server.Objects[stored.Id] = stored;
            }
            server.Relationships.AddRange(root.Elements("Relationship").Select(r => new StoredRelationship
            {
                Id = (Guid)r.Attribute("Id"),
                TypeId = (Guid)r.Attribute("Type"),
                SourceId = (Guid)r.Attribute("Source"),
                TargetId = (Guid)r.Attribute("Target")
            }));
            return server;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            new XElement("Server",
                Packs.Skip(1).Select(p => new XElement("Pack", p.ToXml())),
                Objects.Values.Select(o => new XElement("Object", new XAttribute("Id", o.Id), new XAttribute("Class", o.ClassId),
                    o.Values.Select(v => new XElement("V", new XAttribute("N", v.Key), v.Value)))),
                Relationships.Select(r => new XElement("Relationship", new XAttribute("Id", r.Id), new XAttribute("Type", r.TypeId),
                    new XAttribute("Source", r.SourceId), new XAttribute("Target", r.TargetId)))).Save(_file);
        }

        internal IEnumerable<T> All<T>() where T : ManagementPackElement
        {
            return Packs.SelectMany(p => p.Elements).OfType<T>();
        }

        internal T Find<T>(Guid id) where T : ManagementPackElement
        {
            return Found(All<T>().FirstOrDefault(e => e.Id == id), id.ToString());
        }

        /// <summary>
        /// An element by name in the given pack, or in any pack when none is given.
        /// </summary>
        internal T Find<T>(string name, ManagementPack pack) where T : ManagementPackElement
        {
            return Found(All<T>().FirstOrDefault(e => e.Name == name && (pack == null || e.Pack.Name == pack.Name)), name);
        }

        private static T Found<T>(T element, string key)
        {
            if (element == null)
            {
                throw new ObjectNotFoundException(string.Format(CultureInfo.InvariantCulture, "{0} '{1}' not found", typeof(T).Name, key));
            }
            return element;
        }

        /// <summary>
        /// The class and its bases, the class first.
        /// </summary>
        internal List<ManagementPackClass> Chain(Guid classId)
        {
            var chain = new List<ManagementPackClass>();
            for (Guid? id = classId; id != null; id = chain.Last().BaseId)
            {
                chain.Add(Find<ManagementPackClass>(id.Value));
            }
            return chain;
        }

        internal EnterpriseManagementObject Materialize(Guid id, EnterpriseManagementGroup group)
        {
            StoredObject stored;
            if (!Objects.TryGetValue(id, out stored))
            {
                throw new ObjectNotFoundException(string.Format(CultureInfo.InvariantCulture, "Object '{0}' not found", id));
            }
            var o = new EnterpriseManagementObject(group, Chain(stored.ClassId), id);
            foreach (var value in stored.Values)
            {
                var property = o.Property(value.Key);
                o.Values[value.Key] = property.Type == "enum"
                    ? All<ManagementPackEnumeration>().FirstOrDefault(e => e.Id == new Guid(value.Value))
                    : Typed(property.Type, value.Value);
            }
            return o;
        }

        internal IEnumerable<EnterpriseManagementObject> Query(ManagementPackClass type, EnterpriseManagementGroup group)
        {
            return Objects.Keys.ToList().Select(id => Materialize(id, group)).Where(o => o.IsInstanceOf(type));
        }

        /// <summary>
        /// The objects at the other end of the relationship: its targets, or its sources when the
        /// object is the target.
        /// </summary>
        internal IEnumerable<EnterpriseManagementObject> Related(Guid id, Guid relationshipId, bool objectIsTarget, EnterpriseManagementGroup group)
        {
            return Relationships.Where(r => r.TypeId == relationshipId && (objectIsTarget ? r.TargetId : r.SourceId) == id)
                .Select(r => Materialize(objectIsTarget ? r.SourceId : r.TargetId, group)).ToList();
        }

        internal void Relate(Guid id, Guid typeId, Guid sourceId, Guid targetId)
        {
            Relationships.RemoveAll(r => r.Id == id || (r.TypeId == typeId && r.SourceId == sourceId && r.TargetId == targetId));
            Relationships.Add(new StoredRelationship { Id = id, TypeId = typeId, SourceId = sourceId, TargetId = targetId });
        }

        internal void Delete(Guid id)
        {
            Objects.Remove(id);
            Relationships.RemoveAll(r => r.SourceId == id || r.TargetId == id);
        }

        internal void Import(ManagementPack pack)
        {
            var missing = pack.References.FirstOrDefault(r => Packs.All(p => p.Name != r));
            if (missing != null)
            {
                throw new ManagementPackException(string.Format(CultureInfo.InvariantCulture, "'{0}' references '{1}', which is not installed", pack.Name, missing));
            }
            Packs.RemoveAll(p => p.Name == pack.Name);
            Packs.Add(pack);
        }

        /// <summary>
        /// The installed packs whose manifests reference the pack.
        /// </summary>
        internal IEnumerable<ManagementPack> Dependents(ManagementPack pack)
        {
            return Packs.Where(p => p.References.Contains(pack.Name));
        }

        /// <summary>
        /// Removes the pack with its objects and their relationships; a pack that another installed
        /// pack references stays.
        /// </summary>
        internal void Uninstall(ManagementPack pack)
        {
            var dependent = Dependents(pack).FirstOrDefault();
            if (dependent != null)
            {
                throw new ManagementPackException(string.Format(CultureInfo.InvariantCulture, "'{0}' is referenced by '{1}'", pack.Name, dependent.Name));
            }
            var installed = Packs.Single(p => p.Name == pack.Name);
            var ids = new HashSet<Guid>(installed.Elements.Select(e => e.Id));
            foreach (var o in Objects.Values.Where(o => ids.Contains(o.ClassId)).ToList())
            {
                Delete(o.Id);
            }
            Relationships.RemoveAll(r => ids.Contains(r.TypeId));
            Packs.Remove(installed);
        }

        internal static object Typed(string type, string text)
        {
            var culture = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "datetime": return DateTime.Parse(text, culture, DateTimeStyles.RoundtripKind);
                case "int": return int.Parse(text, culture);
                case "double": return double.Parse(text, culture);
                case "decimal": return decimal.Parse(text, culture);
                case "bool": return bool.Parse(text);
                case "guid": return new Guid(text);
                default: return text;
            }
        }

        internal static string Text(object value)
        {
            var enumeration = value as ManagementPackEnumeration;
            if (enumeration != null)
            {
                return enumeration.Id.ToString();
            }
            return value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
