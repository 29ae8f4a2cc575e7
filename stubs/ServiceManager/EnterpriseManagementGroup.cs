// Stand-in for the Service Manager SDK (Microsoft.EnterpriseManagement): the management group and its
// pack, type, object and template services, answered from the stand-in server (Server.cs). Names
// that denote this machine connect; any other throws ServiceNotRunningException. Not the real SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Packaging;

namespace Microsoft.EnterpriseManagement
{
    public class EnterpriseManagementConnectionSettings
    {
        public EnterpriseManagementConnectionSettings(string serverName)
        {
            ServerName = serverName;
        }

        public string ServerName { get; private set; }
    }

    public class EnterpriseManagementGroup : IDisposable
    {
        public EnterpriseManagementGroup(string serverName) : this(new EnterpriseManagementConnectionSettings(serverName))
        {
        }

        public EnterpriseManagementGroup(EnterpriseManagementConnectionSettings settings)
        {
            var name = settings.ServerName ?? string.Empty;
            // This stub accepts only names of the local machine and throws
            // ServiceNotRunningException for any other name, whereas the SDK's group connects over
            // the network to the Data Access service on whichever server is named.
            if (!new[] { "localhost", "127.0.0.1", Environment.MachineName, Dns.GetHostName() }.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                throw new ServiceNotRunningException("The Data Access service is not running on '" + name + "'");
            }
            Name = name.ToLowerInvariant();
            IsConnected = true;
            ManagementPacks = new ManagementPackManagement(this);
            EntityTypes = new EntityTypeManagement(this);
            EntityObjects = new EntityObjectsManagement(this);
            Templates = new TemplateManagement(this);
        }

        internal string Name { get; private set; }
        public bool IsConnected { get; private set; }
        public ManagementPackManagement ManagementPacks { get; private set; }
        public EntityTypeManagement EntityTypes { get; private set; }
        public EntityObjectsManagement EntityObjects { get; private set; }
        public TemplateManagement Templates { get; private set; }

        internal Server Load()
        {
            return Server.Load(Name);
        }

        internal void Change(Action<Server> change)
        {
            var server = Load();
            change(server);
            server.Save();
        }

        public void Dispose()
        {
            IsConnected = false;
        }
    }

    public class ManagementPackManagement
    {
        private readonly EnterpriseManagementGroup _group;

        internal ManagementPackManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public IList<ManagementPack> GetManagementPacks()
        {
            return _group.Load().Packs;
        }

        public IList<ManagementPack> GetManagementPacks(ManagementPackCriteria criteria)
        {
            return _group.Load().Packs.Where(criteria.Matches).ToList();
        }

        public IList<ManagementPack> GetDependentManagementPacks(ManagementPack pack)
        {
            return _group.Load().Dependents(pack).ToList();
        }

        /// <summary>
        /// A null key token finds an unsealed pack only.
        /// </summary>
        public ManagementPack GetManagementPack(string name, string keyToken, Version version)
        {
            var pack = _group.Load().Packs.FirstOrDefault(p => p.Name == name && p.Version == version
                && string.Equals(p.KeyToken, keyToken, StringComparison.OrdinalIgnoreCase));
            if (pack == null)
            {
                throw new ObjectNotFoundException("Management pack '" + name + "' (" + keyToken + ", " + version + ") not found");
            }
            return pack;
        }

        public void ImportManagementPack(ManagementPack pack)
        {
            _group.Change(s => s.Import(pack));
        }

        public void UninstallManagementPack(ManagementPack pack)
        {
            _group.Change(s => s.Uninstall(pack));
        }

        public void ImportBundle(ManagementPackBundle bundle)
        {
            _group.Change(s => bundle.Packs.ForEach(s.Import));
        }

        public ManagementPackBundle GetBundle(IList<ManagementPack> packs)
        {
            var bundle = new ManagementPackBundle();
            bundle.Packs.AddRange(packs);
            return bundle;
        }

        public void UninstallBundle(ManagementPackBundle bundle)
        {
            _group.Change(s => Enumerable.Reverse(bundle.Packs).ToList().ForEach(s.Uninstall));
        }
    }

    public class EntityTypeManagement
    {
        private readonly EnterpriseManagementGroup _group;

        internal EntityTypeManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public ManagementPackClass GetClass(string name, ManagementPack pack)
        {
            return _group.Load().Find<ManagementPackClass>(name, pack);
        }

        public ManagementPackEnumeration GetEnumeration(string name, ManagementPack pack)
        {
            return _group.Load().Find<ManagementPackEnumeration>(name, pack);
        }

        public ManagementPackEnumeration GetEnumeration(Guid id)
        {
            return _group.Load().Find<ManagementPackEnumeration>(id);
        }

        /// <summary>
        /// This stub ignores the depth and always returns direct children only, whereas the SDK
        /// with TraversalDepth.Recursive also returns the children's descendants.
        /// </summary>
        public IList<ManagementPackEnumeration> GetChildEnumerations(Guid parentId, TraversalDepth depth)
        {
            return _group.Load().All<ManagementPackEnumeration>().Where(e => e.ParentId == parentId).ToList();
        }

        public ManagementPackTypeProjection GetTypeProjection(string name, ManagementPack pack)
        {
            return _group.Load().Find<ManagementPackTypeProjection>(name, pack);
        }

        public ManagementPackRelationship GetRelationshipClass(string name, ManagementPack pack)
        {
            return _group.Load().Find<ManagementPackRelationship>(name, pack);
        }
    }

    public class EntityObjectsManagement
    {
        private readonly EnterpriseManagementGroup _group;

        internal EntityObjectsManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        /// <summary>
        /// This stub ignores the query options and reads every instance of the class with all its
        /// properties, whereas the SDK's reader applies options such as the properties to retrieve.
        /// </summary>
        public IObjectReader<T> GetObjectReader<T>(ManagementPackClass type, ObjectQueryOptions options) where T : EnterpriseManagementObject
        {
            var reader = new ObjectReader<T>();
            reader.AddRange(_group.Load().Query(type, _group).Cast<T>());
            return reader;
        }

        public IObjectReader<T> GetObjectReader<T>(EnterpriseManagementObjectCriteria criteria, ObjectQueryOptions options) where T : EnterpriseManagementObject
        {
            var server = _group.Load();
            var reader = new ObjectReader<T>();
            reader.AddRange(server.Query(criteria.Type, _group).Where(o => Criteria.Matches(criteria.Xml, o, server)).Cast<T>());
            return reader;
        }

        /// <summary>
        /// Each projection holds the seed object and, under each component's alias, the objects
        /// that the component's relationship leads to.
        /// </summary>
        public IObjectProjectionReader<T> GetObjectProjectionReader<T>(ObjectProjectionCriteria criteria, ObjectQueryOptions options) where T : EnterpriseManagementObject
        {
            var server = _group.Load();
            var reader = new ObjectProjectionReader<T>();
            foreach (var seed in server.Query(server.Find<ManagementPackClass>(criteria.Type.TypeId), _group).Where(o => Criteria.Matches(criteria.Xml, o, server)))
            {
                var projection = new EnterpriseManagementObjectProjection(seed);
                foreach (var component in criteria.Type.Components)
                {
                    var relationship = server.Find<ManagementPackRelationship>(component.Item2);
                    foreach (var related in server.Related(seed.Id, relationship.Id, component.Item3, _group))
                    {
                        projection.Add(component.Item1, new EnterpriseManagementObjectProjection(related), component.Item3 ? relationship.Source : relationship.Target);
                    }
                }
                reader.Add(projection);
            }
            return reader;
        }

        public T GetObject<T>(Guid id, ObjectQueryOptions options) where T : EnterpriseManagementObject
        {
            return (T)_group.Load().Materialize(id, _group);
        }

        /// <summary>
        /// This stub ignores the depth and options, so only objects one relationship away are
        /// returned, even for TraversalDepth.Recursive, unlike the SDK.
        /// </summary>
        public IList<T> GetRelatedObjects<T>(Guid id, ManagementPackRelationship relationship, TraversalDepth depth, ObjectQueryOptions options) where T : EnterpriseManagementObject
        {
            return _group.Load().Related(id, relationship.Id, false, _group).Cast<T>().ToList();
        }
    }

    public class TemplateManagement
    {
        private readonly EnterpriseManagementGroup _group;

        internal TemplateManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public IList<ManagementPackObjectTemplate> GetObjectTemplates(ManagementPackObjectTemplateCriteria criteria)
        {
            return _group.Load().All<ManagementPackObjectTemplate>().Where(criteria.Matches).ToList();
        }
    }
}
