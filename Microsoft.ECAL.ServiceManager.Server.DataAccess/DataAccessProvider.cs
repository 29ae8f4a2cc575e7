/*
 * Holds one connection to a management group and is the entry point for reading, creating and
 * removing management objects and management pack data. The constructor creates the
 * EnterpriseManagementGroup for the server, and every query method uses that shared connection.
 * Per-pack access objects are created on first use, cached by upper-cased pack name, and each
 * receives this provider. Objects come back as wrappers, and Remove accepts only the concrete
 * wrapper type so it can reach the underlying object. Dispose releases the group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    /// <summary>
    /// OpsMgr DataAccess Provider
    /// </summary>
    internal class DataAccessProvider : IDataAccessProvider, IDisposable
    {
        /// <summary>
        /// Keyed by the upper-cased pack name, so names that differ only in case share one
        /// instance.
        /// </summary>
        private readonly Dictionary<string, IManagementPackAccess> _managementPackAccessInstances = new Dictionary<string, IManagementPackAccess>();
        private readonly EnterpriseManagementGroup _managementGroup;

        /// <summary>
        /// Pairs the object with the group it was read from; GetObject uses it.
        /// </summary>
        public static IWrappedManagementObject Wrap(EnterpriseManagementObject enterpriseManagementObject, EnterpriseManagementGroup enterpriseManagementGroup)
        {
            return new WrappedManagementObject(enterpriseManagementObject, enterpriseManagementGroup);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataAccessProvider"/> class.
        /// </summary>
        /// <param name="managementServerName">Name of the management server.</param>
        public DataAccessProvider(string managementServerName)
        {
            ServerName = managementServerName;
            // Created once here and shared by every method until Dispose.
            _managementGroup = new EnterpriseManagementGroup(ServerName);
        }

        /// <summary>
        /// Gets the enterprise management group.
        /// </summary>
        /// <value>The enterprise management group.</value>
        public EnterpriseManagementGroup EnterpriseManagementGroup
        {
            get { return _managementGroup; }
        }

        /// <summary>
        /// Gets the name of the connected server.
        /// </summary>
        /// <value>Name of the server.</value>
        public string ServerName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="DataAccessProvider"/> is initialized.
        /// </summary>
        /// <value><c>true</c> if initialized; otherwise, <c>false</c>.</value>
        public bool IsConnected
        {
            get { return _managementGroup != null && _managementGroup.IsConnected; }
        }

        /// <summary>
        /// Gets or init DataAccess component for management pack <paramref name="managementPackName"/>
        /// </summary>
        /// <param name="managementPackName">Management pack name</param>
        /// <returns>IManagementPackAccess component</returns>
        private IManagementPackAccess GetOrInitManagementPackAccess(string managementPackName)
        {
            // The cache is checked first and RegisterMpAccess runs only on a miss, so its
            // duplicate check never fires on this path. A null name throws NullReferenceException
            // in GetMpKey, and an empty name reaches RegisterMpAccess and gets
            // ArgumentNullException.
            string mpKey = GetMpKey(managementPackName);
            return _managementPackAccessInstances.ContainsKey(mpKey) ? _managementPackAccessInstances[mpKey] : RegisterMpAccess(managementPackName);
        }

        /// <summary>
        /// Registers IManagementPackAccess for String instance.
        /// </summary>
        /// <param name="managementPackName">Management pack name.</param>
        private IManagementPackAccess RegisterMpAccess(string managementPackName)
        {
            if (string.IsNullOrEmpty(managementPackName)) 
            {
                throw new ArgumentNullException("managementPackName");
            }

            string mpKey = GetMpKey(managementPackName);

            if (_managementPackAccessInstances.ContainsKey(mpKey)) 
            {
                throw new InvalidOperationException(string.Format("The management pack '{0}' is already registered", mpKey));
            }

            // The access object gets the name as given, while the cache key is the upper-cased
            // form.
            _managementPackAccessInstances.Add(mpKey, new ManagementPackAccess(this, managementPackName));

            return _managementPackAccessInstances[mpKey];
        }

        public IManagementPackAccess GetMpAccess(string managementPackName)
        {
            return GetOrInitManagementPackAccess(managementPackName);
        }

        private static string GetMpKey(string managementPackName)
        {
            // ToUpper uses the current culture, so the key follows the thread's culture; for
            // example, Pack.A becomes PACK.A.
            return managementPackName.ToUpper();
        }

        private static string EscapeCriteriaValue(string value)
        {
            // Doubles each single quote so the value stays inside its quoted literal in the
            // criteria text; for example, a'b becomes a''b. Null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        public IWrappedManagementObject GetObject(Guid objectId)
        {
            // Reads with ObjectQueryOptions.Default, not the options from
            // Defaults.GetDefaultQueryOptions.
            var managementObject = _managementGroup.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default);
            return DataAccessProvider.Wrap(managementObject, _managementGroup);
        }

        public IComposableProjection GetObjectProjection(Guid objectId)
        {
            return new EnterpriseManagementObjectProjection(_managementGroup.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default));
        }

        public void Remove(IWrappedManagementObject objectToRemove)
        {
            if (objectToRemove == null) 
            {
                throw new ArgumentNullException("objectToRemove");
            }

            // Removal needs the underlying EnterpriseManagementObject, which only the concrete
            // wrapper exposes through BaseObject.
            if (!(objectToRemove is WrappedManagementObject))
            {
                throw new InvalidOperationException("Not supported type of object. WrappedManagementObject is supported only.");
            }

            // The removal goes through an incremental discovery batch that is committed to this
            // group at once.
            IncrementalDiscoveryData discoveryData = new IncrementalDiscoveryData();
            discoveryData.Remove(((WrappedManagementObject)objectToRemove).BaseObject);
            discoveryData.Commit(_managementGroup);
        }

        public ManagementPack GetManagementPack(string managementPackName)
        {
            // FirstOrDefault with an always-true predicate returns the first matching pack, or
            // null when no pack has that name.
            return _managementGroup.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + EscapeCriteriaValue(managementPackName) + "'")).FirstOrDefault(o => true);
        }

        public IList<ManagementPackObjectTemplate> GetObjectTemplates(string templateId, Guid typeConstraintId)
        {
            // Both conditions must match; the escaped template name and the type Guid are put into
            // the quoted literals.
            var objectTemplateCriteria = new ManagementPackObjectTemplateCriteria(
                string.Format("Name = '{0}' and TypeConstraint = '{1}'",
                    EscapeCriteriaValue(templateId), typeConstraintId));
            return _managementGroup.Templates.GetObjectTemplates(objectTemplateCriteria);
        }

        public IList<ManagementPack> GetManagementPacks()
        {
            return _managementGroup.ManagementPacks.GetManagementPacks();
        }

        public ManagementPackEnumeration GetEnumeration(Guid enumId)
        {
            return _managementGroup.EntityTypes.GetEnumeration(enumId);
        }

        public IWrappedProjection CreateObjectProjection(ManagementPackObjectTemplate template)
        {
            // Builds a new projection from the template; nothing is committed to the group here.
            return new WrappedProjection(new EnterpriseManagementObjectProjection(_managementGroup, template));
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path does work, releasing the management group connection.
            if (disposing)
            {
                _managementGroup.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
