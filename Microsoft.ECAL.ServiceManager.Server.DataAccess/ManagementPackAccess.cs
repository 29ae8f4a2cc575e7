/*
 * Resolves every name against one management pack that is loaded at construction, and uses the
 * provider's management group for type lookups, paged object and projection queries, object and
 * relationship creation, and edits to composable projections. The pack is fetched once in the
 * constructor, so a missing pack fails there with an ArgumentException, and all later calls reuse
 * the cached instance. Query results become wrapped objects lazily through LINQ Select.
 * Relationships either commit immediately as standalone objects or are only added to a projection,
 * which its own Commit saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    internal class ManagementPackAccess : IManagementPackAccess
    {
        private readonly DataAccessProvider _dataAccessProvider;
        private readonly string _managementPackName;
        /// <summary>
        /// Cached pack that scopes the GetClass, GetEnumeration, GetTypeProjection and
        /// GetRelationship calls; the constructor sets it once.
        /// </summary>
        private readonly ManagementPack _managementPack;
        #region Impl

        public ManagementPackAccess(DataAccessProvider dataAccessProvider, string managementPackName)
        {
            _dataAccessProvider = dataAccessProvider;
            _managementPackName = managementPackName;
            // Must run after the two fields above are set, because GetManagementPack reads both of
            // them.
            _managementPack = GetManagementPack();
        }

        protected ManagementPack GetManagementPack()
        {
            // Builds a name criteria with single quotes doubled, so a name A'B becomes Name =
            // 'A''B' and a null name becomes Name = ''. FirstOrDefault(o => true) then takes the
            // first match, or null when there is none.
            ManagementPack managementPack =
                _dataAccessProvider.EnterpriseManagementGroup.ManagementPacks
                    .GetManagementPacks(new ManagementPackCriteria("Name = '" + (_managementPackName ?? string.Empty).Replace("'", "''") + "'"))
                    .FirstOrDefault(
                        o => true);
            // No pack has that name, so construction fails here and no instance ever exists
            // without a pack.
            if (managementPack == null)
            {
                throw new ArgumentException(string.Format("Management Pack '{0}' not found", _managementPackName));
            }
            return managementPack;
        }
        #endregion

        public ManagementPackClass GetClass(string className)
        {
            return _dataAccessProvider.EnterpriseManagementGroup.EntityTypes.GetClass(className, _managementPack);
        }

        public ManagementPackEnumeration GetEnumeration(string enumName)
        {
            return _dataAccessProvider.EnterpriseManagementGroup.EntityTypes.GetEnumeration(enumName, _managementPack);
        }
        /// <summary>
        /// Returns only the direct children of the named enumeration, because traversal stops at
        /// one level.
        /// </summary>
        public IList<ManagementPackEnumeration> GetEnumerationValues(string enumName)
        {
            return
                _dataAccessProvider.EnterpriseManagementGroup.EntityTypes.GetChildEnumerations(
                    GetEnumeration(enumName).Id,
                    TraversalDepth.OneLevel);
        }
        public ManagementPackTypeProjection GetTypeProjection(string typeProjectionName)
        {
            return _dataAccessProvider.EnterpriseManagementGroup.EntityTypes.GetTypeProjection(typeProjectionName, _managementPack);
        }

        public IEnumerable<IWrappedManagementObject> ObjectQuery(string className)
        {
            // Reads every instance of the class with the default query options. The Select below
            // is deferred, so each object is wrapped only when the caller enumerates it.
            IObjectReader<EnterpriseManagementObject> allReader = _dataAccessProvider.EnterpriseManagementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(GetClass(className), Defaults.GetDefaultQueryOptions());
            // The page size comes from Defaults, as it does in the other query methods.
            allReader.PageSize = Defaults.PageSize;
            return allReader.Select(o => DataAccessProvider.Wrap(o, _dataAccessProvider.EnterpriseManagementGroup));
        }

        public IObjectProjectionReader<EnterpriseManagementObject> ObjectProjectionQuery(string typeProjection,
            CriteriaBuilder criteriaBuilder)
        {
            return ObjectProjectionQuery(typeProjection, criteriaBuilder, Defaults.GetDefaultQueryOptions());
        }

        public IObjectProjectionReader<EnterpriseManagementObject> ObjectProjectionQuery(string typeProjection,
            CriteriaBuilder criteriaBuilder, ObjectQueryOptions queryOptions)
        {
            // The builder's text becomes projection criteria, evaluated against the named type
            // projection in this pack.
            ObjectProjectionCriteria criteria = new ObjectProjectionCriteria(criteriaBuilder.ToString(),
                GetTypeProjection(typeProjection), _managementPack,
                _dataAccessProvider.EnterpriseManagementGroup);
            IObjectProjectionReader<EnterpriseManagementObject> query = _dataAccessProvider.EnterpriseManagementGroup.
                EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria,
                    queryOptions);
            query.PageSize = Defaults.PageSize;
            return query;
        }

        public IEnumerable<IWrappedManagementObject> ObjectQuery(string className, CriteriaBuilder criteriaBuilder)
        {
            // Works like the class query above, but filters by the builder's criteria text,
            // resolved against this pack.
            EnterpriseManagementObjectCriteria criteria = new EnterpriseManagementObjectCriteria(criteriaBuilder.ToString(), GetClass(className), _managementPack, _dataAccessProvider.EnterpriseManagementGroup);
            IObjectReader<EnterpriseManagementObject> query = _dataAccessProvider.EnterpriseManagementGroup.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, Defaults.GetDefaultQueryOptions());
            query.PageSize = Defaults.PageSize;
            return query.Select(o => DataAccessProvider.Wrap(o, _dataAccessProvider.EnterpriseManagementGroup));
        }

        /// <summary>
        /// Returns a new, unsaved object of the class. It is stored only when the wrapper's Commit
        /// runs, and that Commit saves only after a property has been set.
        /// </summary>
        public IWrappedManagementObject CreateObject(string className)
        {
            return
                DataAccessProvider.Wrap(
                    new CreatableEnterpriseManagementObject(_dataAccessProvider.EnterpriseManagementGroup,
                        GetClass(className)), _dataAccessProvider.EnterpriseManagementGroup);
        }

        /// <summary>
        /// Returns an uncommitted relationship object with no source or target; the caller must set
        /// both and then commit it.
        /// </summary>
        public CreatableEnterpriseManagementRelationshipObject CreateRelationship(string relationshipName)
        {
            return
                new CreatableEnterpriseManagementRelationshipObject(_dataAccessProvider.EnterpriseManagementGroup,
                    GetRelationship(relationshipName));
        }

        public IWrappedProjection CreateObjectProjection(string className)
        {
            // The projection is rooted at a new object of the class, and nothing is saved until
            // Commit is called.
            return new WrappedProjection(new EnterpriseManagementObjectProjection(_dataAccessProvider.EnterpriseManagementGroup, GetClass(className)));
        }

        public CreatableEnterpriseManagementRelationshipObject CreateRelationship(string relationshipName,
            IWrappedManagementObject source, IWrappedManagementObject target)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            // Only the concrete wrapper exposes BaseObject, which SetSource and SetTarget need.
            if (!(source is WrappedManagementObject))
                throw new InvalidOperationException("Source is not supported type of object. WrappedManagementObject is supported only.");
            if (!(target is WrappedManagementObject))
                throw new InvalidOperationException("Target is not supported type of object. WrappedManagementObject is supported only.");

            CreatableEnterpriseManagementRelationshipObject relationshipObject = CreateRelationship(relationshipName);
            relationshipObject.SetSource(((WrappedManagementObject)source).BaseObject);
            relationshipObject.SetTarget(((WrappedManagementObject)target).BaseObject);
            // This overload saves the relationship at once, unlike the single-argument overload.
            relationshipObject.Commit();
            return relationshipObject;
        }

        public bool DoObjectsRelate(string relationshipName, IWrappedManagementObject source, IWrappedManagementObject target)
        {
            // Fetches the source's directly related objects over the relationship and scans them
            // for the target's id; an empty result gives false.
            return
                _dataAccessProvider.EnterpriseManagementGroup.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(source.Id,
                    GetRelationship(relationshipName), TraversalDepth.OneLevel, new ObjectQueryOptions()).FirstOrDefault(
                        o => o.Id == target.Id) != null;
        }

        public IEnumerable<IWrappedManagementObject> GetRelatedObjects(string relationshipName, IWrappedManagementObject sourceObject)
        {
            // All properties are retrieved, so the wrapped related objects carry their full
            // property set.
            var options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
            return
                _dataAccessProvider.EnterpriseManagementGroup.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(sourceObject.Id, GetRelationship(relationshipName), TraversalDepth.OneLevel, options).Select(o=>DataAccessProvider.Wrap(o,_dataAccessProvider.EnterpriseManagementGroup));
        }

        public ManagementPackRelationship GetRelationship(string relationshipName)
        {
            return _dataAccessProvider.EnterpriseManagementGroup.EntityTypes.GetRelationshipClass(relationshipName,
                _managementPack);
        }

        public void AddRelationship(IComposableProjection source, IComposableProjection target, string relationshipName)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");

            // An empty name is rejected with the same exception type as a null name.
            if (String.IsNullOrEmpty(relationshipName))
                throw new ArgumentNullException("relationshipName");

            // Adds target under the relationship's target end of source. This changes only the
            // projection, which is saved by committing it.
            source.Add(target, GetRelationship(relationshipName).Target);
        }
        public void AddRelationship(IComposableProjection source, IComposableProjection target, ManagementPackRelationship relationship)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            if (relationship == null)
                throw new ArgumentNullException("relationship");

            // Works like the name-based overload, but skips the lookup by using the given
            // definition.
            source.Add(target, relationship.Target);
        }

        public void AddRelationship(IComposableProjection source, IWrappedManagementObject target, string relationshipName)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            if (String.IsNullOrEmpty(relationshipName))
                throw new ArgumentNullException("relationshipName");

            // Target must be a WrappedManagementObject, because its BaseObject is what gets added
            // to the projection.
            source.Add(((WrappedManagementObject)target).BaseObject, GetRelationship(relationshipName).Target);
        }

    }
}
