/*
 * Lookups and queries scoped to one management pack. Type definitions are found by name within
 * that pack, and object and projection queries take a CriteriaBuilder. Relationships are either
 * created as standalone relationship objects or added into composable projections.
 */
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public interface IManagementPackAccess
    {
        ManagementPackClass GetClass(string className);
        ManagementPackEnumeration GetEnumeration(string enumName);
        /// <summary>
        /// Returns the child values of the named enumeration, not the enumeration itself.
        /// </summary>
        IList<ManagementPackEnumeration> GetEnumerationValues(string enumName);
        ManagementPackTypeProjection GetTypeProjection(string typeProjectionName);
        IEnumerable<IWrappedManagementObject> ObjectQuery(string className);
        /// <summary>
        /// The overload without options falls back to default query options; the other overload
        /// lets the caller supply them.
        /// </summary>
        IObjectProjectionReader<EnterpriseManagementObject> ObjectProjectionQuery(string typeProjection, CriteriaBuilder criteriaBuilder);
        IObjectProjectionReader<EnterpriseManagementObject> ObjectProjectionQuery(string typeProjection, CriteriaBuilder criteriaBuilder, ObjectQueryOptions queryOptions);
        IEnumerable<IWrappedManagementObject> ObjectQuery(string className, CriteriaBuilder criteriaBuilder);
        IWrappedManagementObject CreateObject(string className);
        CreatableEnterpriseManagementRelationshipObject CreateRelationship(string relationshipName);
        /// <summary>
        /// Unlike the single-argument overload, this one links the two given objects as the source
        /// and target of the new relationship.
        /// </summary>
        CreatableEnterpriseManagementRelationshipObject CreateRelationship(string relationshipName, IWrappedManagementObject source, IWrappedManagementObject target);
        IWrappedProjection CreateObjectProjection(string className);
        bool DoObjectsRelate(string relationshipName, IWrappedManagementObject source, IWrappedManagementObject target);
        IEnumerable<IWrappedManagementObject> GetRelatedObjects(string relationshipName, IWrappedManagementObject sourceObject);
        ManagementPackRelationship GetRelationship(string relationshipName);
        /// <summary>
        /// The AddRelationship overloads attach target to source inside a projection, naming the
        /// relationship either by name or by its definition.
        /// </summary>
        void AddRelationship(IComposableProjection source, IComposableProjection target, string relationshipName);
        void AddRelationship(IComposableProjection source, IComposableProjection target, ManagementPackRelationship relationship);
        void AddRelationship(IComposableProjection source, IWrappedManagementObject target, string relationshipName);
    }
}
