using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.DataModel;
using System;
using System.Collections.Generic;

namespace Microsoft.ECAL.ServiceManager.Client.DataAccess
{
    /// <summary>
    /// Name-based lookups throw ElementNotFound rather than returning null; methods taking an
    /// IDataItem throw ArgumentNullException when it is null.
    /// </summary>
    public interface IDataAccessProvider
    {
        /// <summary>
        /// To Retrieve a MP Instance
        /// </summary>
        /// <param name="mpName"></param>
        /// <returns></returns>
        IDataItem GetManagementPack(string mpName);

        IDataItem GetClass(string className);

        /// <summary>
        /// This is an all-zero Guid when running in design mode.
        /// </summary>
        Guid GetClassGuid(string className);

        IDataItem GetEnumeration(string enumerationName);

        Guid GetEnumerationGuid(string enumerationName);

        IDataItem GetRelationship(Guid relationshipGuid);

        IList<IDataItem> GetEnumerationValues(string enumerationName);

        /// <summary>
        /// To retrieve a type projection
        /// </summary>
        /// <param name="typeProjectionName"></param>
        /// <returns></returns>
        IDataItem GetTypeProjection(string typeProjectionName);

        Guid GetTypeProjectionGuid(string typeProjectionName);

        /// <summary>
        /// Every query in this group resolves the class or projection name first and throws when
        /// that name is unknown.
        /// </summary>
        IList<IDataItem> ObjectQuery(string className);

        IList<IDataItem> ObjectQuery(string className, CriteriaBuilder criteriaBuilder);

        /// <summary>
        /// sortingProperty and sortingOrder only take effect when properties is not null.
        /// </summary>
        IList<IDataItem> ObjectQuery(string className, CriteriaBuilder criteriaBuilder, string sortingProperty, SortingOrder sortingOrder, List<string> properties);

        IList<IDataItem> ObjectProjectionQuery(string typeProjectionName);

        IList<IDataItem> ObjectProjectionQuery(string typeProjectionName, string criteria);

        /// <summary>
        /// To get the list of a related items
        /// </summary>
        /// <param name="currentItem">Source Item</param>
        /// <param name="relationshipName">Relationship Name between the two items</param>
        /// <returns></returns>
        IList<IDataItem> GetRelatedItems(IDataItem currentItem, string relationshipName);

        /// <summary>
        /// This is the reverse of GetRelatedItems: currentItem is matched as the target, and the
        /// sources are returned.
        /// </summary>
        IList<IDataItem> GetRelatedItemsWhereTarget(IDataItem currentItem, string relationshipName);

        /// <summary>
        /// To get the list of a related relationships
        /// </summary>
        /// <param name="currentItem">Source Item</param>
        /// <param name="relationshipName">Relationship Name between the two items</param>
        /// <returns></returns>
        IList<IDataItem> GetRelationshipItems(IDataItem currentItem, string relationshipName);

        /// <summary>
        /// To get the object item using id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        IDataItem GetObject(Guid id);

        IList<IDataItem> GetObjectTemplates(string typeProjectionName);

        /// <summary>
        /// templateId is matched by exact name, and quotes are escaped. Throws
        /// InvalidOperationException when there is no connection.
        /// </summary>
        IList<ManagementPackObjectTemplate> GetObjectTemplates(string templateId, Guid typeConstraintId);

        void DeleteObject(IDataItem instance);
        void DeleteObjects(IEnumerable<IDataItem> instances);
        /// <summary>
        /// Every id is looked up first, and then all of them are deleted in a single batch.
        /// </summary>
        void DeleteObjects(IEnumerable<Guid> ids);

        /// <summary>
        /// To update an instance
        /// </summary>
        /// <param name="instance"></param>
        void UpdateInstance(IDataItem instance);

        void UpdateInstances(IList<IDataItem> instances);

        /// <summary>
        /// To create an instance of class for a typeProjection
        /// </summary>
        /// <param name="typeProjectionName"></param>
        /// <param name="className"></param>
        /// <returns></returns>
        IDataItem CreateProjectionInstance(string typeProjectionName, string className);
    }
}
