/*
 * Looks up management-pack elements (management packs, classes, enumerations, relationships, type
 * projections) by name or id, and queries, deletes, updates and creates object instances. Most
 * methods fill a string-keyed parameter dictionary and hand it to a new DataAccessQuery through
 * QueryAdapter, naming an adapter type and adapter name, and get back a list of IDataItem. Name
 * lookups return the first match or throw ElementNotFound, and the Guid helpers read "Id" from
 * that item. The query and create methods resolve names to ids through those helpers first, so an
 * unknown name fails before any instance work starts. Single-instance reads, updates and creation
 * go instead to the ConsoleContextHelper singleton or the management group session, and no state
 * is kept between calls.
 */
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.EnterpriseManagement.UI.WpfControls;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.UI.Core.DataSources;

namespace Microsoft.ECAL.ServiceManager.Client.DataAccess
{
    /// <summary>
    /// Has no fields: every call builds its own parameters and query object, so calls do not depend
    /// on each other's order.
    /// </summary>
    internal class DataAccessProvider : IDataAccessProvider
    {
        /// <summary>
        /// To Retrieve a MP Instance
        /// </summary>
        /// <param name="mpName"></param>
        /// <returns></returns>
        public IDataItem GetManagementPack(string mpName)
        {
            // In the designer, returns an empty bindable ManagementPackClass item without
            // querying.
            if (IsInDesignMode)
                return new BindableDataItem<ManagementPackClass>();
            var query = new DataAccessQuery();

            var managementPackParameters = new Dictionary<string, object>();
            managementPackParameters.Add("MangementPackName", mpName);

            // The null second argument passes no input items; only the parameter dictionary drives
            // the lookup, and the dictionary key is passed through unchanged.
            var managementPackList = query.QueryAdapter(managementPackParameters, null,
                typeof(ManagementPackAdapter), ManagementPackAdapter.AdapterName);

            // Only the first match is returned; a null or empty result throws ElementNotFound
            // carrying the requested name.
            if (managementPackList != null && managementPackList.Count != 0)
                return managementPackList[0];

            throw new ElementNotFound(mpName);
        }

        public IDataItem GetClass(string className)
        {
            var query = new DataAccessQuery();

            var classParameter = new Dictionary<string, object>();
            classParameter.Add("ManagementPackClassName", className);

            var classList = query.QueryAdapter(classParameter, null,
                typeof(ManagementPackClassAdapter), ManagementPackClassAdapter.AdapterName);

            // The first class found is returned; an empty result throws ElementNotFound with the
            // class name.
            if (classList.Count != 0)
                return classList[0];
            else throw new ElementNotFound(className);

        }

        /// <summary>
        /// Retrieve the GUID of the class
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        public Guid GetClassGuid(string className)
        {
            // In the designer, returns a new default Guid instead of resolving the class.
            if (IsInDesignMode)
                return new Guid();
            var item = GetClass(className);
            // The "Id" value is unboxed straight to Guid, so the adapter's item must hold a Guid
            // under that key.
            return (Guid)item["Id"];

        }

        public IDataItem GetEnumeration(string enumerationName)
        {
            var query = new DataAccessQuery();

            var enumParameter = new Dictionary<string, object>();
            enumParameter.Add("EnumerationName", enumerationName);

            var enumItemList = query.QueryAdapter(enumParameter, null,
                typeof(ManagementPackEnumerationAdapter), ManagementPackEnumerationAdapter.AdapterName);

            // As with management packs, a null or empty result throws ElementNotFound with the
            // enumeration name.
            if (enumItemList != null && enumItemList.Count != 0)
                return enumItemList[0];

            throw new ElementNotFound(enumerationName);
        }

        public Guid GetEnumerationGuid(string enumerationName)
        {
            // In the designer, returns a new default Guid without a lookup.
            if (IsInDesignMode)
                return new Guid();
            var item = GetEnumeration(enumerationName);
            return (Guid)item["Id"];

        }

        public IDataItem GetRelationship(Guid relationshipGuid)
        {
            var query = new DataAccessQuery();

            var relationshipParameter = new Dictionary<string, object>();
            // Relationships are looked up by id, not name, so the Guid is passed as the parameter
            // value and converted to a string only for the exception.
            relationshipParameter.Add("ManagementPackRelationshipId", relationshipGuid);

            var relationshipList = query.QueryAdapter(relationshipParameter, null,
                typeof(ManagementPackRelationshipAdapter), ManagementPackRelationshipAdapter.AdapterName);

            if (relationshipList != null && relationshipList.Count != 0)
                return relationshipList[0];

            throw new ElementNotFound(relationshipGuid.ToString());
        }

        public IList<IDataItem> GetEnumerationValues(string enumerationName)
        {
            // The name is first resolved to an id, which throws ElementNotFound if absent, and
            // PickerUtility then lists the child enumerations of that id.
            return PickerUtility.GetChildEnumerations(this.GetEnumerationGuid(enumerationName));
        }

        /// <summary>
        /// To retrieve a type projection
        /// </summary>
        /// <param name="typeProjectionName"></param>
        /// <returns></returns>
        public IDataItem GetTypeProjection(string typeProjectionName)
        {
            // In the designer, returns the same placeholder type as GetManagementPack, an empty
            // ManagementPackClass item.
            if (IsInDesignMode)
                return new BindableDataItem<ManagementPackClass>();
            var query = new DataAccessQuery();

            var typeProjectionParameters = new Dictionary<string, object>();
            typeProjectionParameters.Add("ManagementPackTypeProjectionName", typeProjectionName);

            var typeProjectionList = query.QueryAdapter(typeProjectionParameters, null,
                typeof(ManagementPackTypeProjectionAdapter), ManagementPackTypeProjectionAdapter.AdapterName);

            // The first projection found is returned; an empty result throws ElementNotFound with
            // the projection name.
            if (typeProjectionList.Count != 0)
                return typeProjectionList[0];
            else throw new ElementNotFound(typeProjectionName);

        }

        public Guid GetTypeProjectionGuid(string typeProjectionName)
        {
            // In the designer, returns a new default Guid; ObjectProjectionQuery and
            // CreateProjectionInstance then receive that value.
            if (IsInDesignMode)
                return new Guid();
            var item = GetTypeProjection(typeProjectionName);
            return (Guid)item["Id"];

        }

        public IList<IDataItem> ObjectQuery(string className)
        {
            var parameters = new Dictionary<string, object>();
            // The class name is resolved to its id first; instances of that class are then read
            // through EnterpriseManagementObjectAdapter.
            parameters.Add("ManagementPackClassId", this.GetClassGuid(className));

            var query = new DataAccessQuery();
            var queryResult = query.QueryAdapter(parameters, null,
                    typeof(EnterpriseManagementObjectAdapter), EnterpriseManagementObjectAdapter.AdapterName);

            return queryResult;
        }

        public IList<IDataItem> ObjectQuery(string className, CriteriaBuilder criteriaBuilder)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("ManagementPackClassId", this.GetClassGuid(className));
            // The criteria reach the adapter as the CriteriaBuilder's string form, not as the
            // builder object.
            parameters.Add("InstanceCriteria", criteriaBuilder.ToString());

            var query = new DataAccessQuery();
            var queryResult = query.QueryAdapter(parameters, null,
                    typeof(EnterpriseManagementObjectAdapter), EnterpriseManagementObjectAdapter.AdapterName);

            return queryResult;
        }

        public IList<IDataItem> ObjectQuery(string className, CriteriaBuilder criteriaBuilder, string sortingProperty, SortingOrder sortingOrder, List<string> properties)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("ManagementPackClassId", this.GetClassGuid(className));
            parameters.Add("InstanceCriteria", criteriaBuilder.ToString());

            // Sorting and the property list are added only together and only when properties is
            // non-null; with null properties, sortingProperty and sortingOrder are ignored.
            if (properties != null)
            {
                parameters.Add("SortingProperty", sortingProperty);
                parameters.Add("SortingOrder", sortingOrder);
                parameters.Add("PropertyList", properties);
            }
            var query = new DataAccessQuery();
            var queryResult = query.QueryAdapter(parameters, null,
                    typeof(EnterpriseManagementObjectAdapter), EnterpriseManagementObjectAdapter.AdapterName);

            return queryResult;
        }

        public IList<IDataItem> ObjectProjectionQuery(string typeProjectionName)
        {
            var parameters = new Dictionary<string, object>();
            // Resolves the type projection name to its id, so an unknown name throws
            // ElementNotFound before the projection query runs.
            parameters.Add("TypeProjectionId", this.GetTypeProjectionGuid(typeProjectionName));

            var query = new DataAccessQuery();
            var queryResult = query.QueryAdapter(parameters, null,
                    typeof(EnterpriseManagementObjectProjectionAdapter), EnterpriseManagementObjectProjectionAdapter.AdapterName);

            return queryResult;
        }

        public IList<IDataItem> ObjectProjectionQuery(string typeProjectionName, string criteria)
        {
            var parameters = new Dictionary<string, object>();
            parameters.Add("TypeProjectionId", this.GetTypeProjectionGuid(typeProjectionName));
            // The criteria string is passed as given, with no quoting or validation here.
            parameters.Add("TypeProjectionCriteria", criteria);

            var query = new DataAccessQuery();
            var queryResult = query.QueryAdapter(parameters, null,
                    typeof(EnterpriseManagementObjectProjectionAdapter), EnterpriseManagementObjectProjectionAdapter.AdapterName);

            return queryResult;
        }

        /// <summary>
        /// To get the list of a related item
        /// </summary>
        /// <param name="currentItem">Source Item</param>
        /// <param name="relationshipName">Relationship Name between the two items</param>
        /// <returns></returns>
        public IList<IDataItem> GetRelatedItems(IDataItem currentItem, string relationshipName)
        {
            // Null is rejected up front because the next lines index into the item.
            if (currentItem == null)
                throw new ArgumentNullException("currentItem");

            // An item flagged "$IsNew$" returns an empty collection without querying; the cast
            // needs that entry to hold a boolean.
            if ((bool)currentItem["$IsNew$"])
                return new System.Collections.ObjectModel.Collection<IDataItem>();

            var parameters = new Dictionary<string, object>();
            // The item's "$Id$" value is sent as a string under "SourceID" alongside the
            // relationship name.
            parameters.Add("SourceID", currentItem["$Id$"].ToString());
            parameters.Add("RelationShipType", relationshipName);

            var query = new DataAccessQuery();
            var relatedObjects = query.QueryAdapter(EnterpriseManagementRelationshipObjectAdapter.AdapterName, typeof(EnterpriseManagementRelationshipObjectAdapter),
                ManagementGroupDataSource.DataSourceName, parameters, null);

            IList<IDataItem> data = new System.Collections.ObjectModel.Collection<IDataItem>();
            // Each relationship object's "Target" is collected; a value that is not an IDataItem
            // becomes a null entry because of the as cast.
            foreach (var item in relatedObjects)
            { data.Add(item["Target"] as IDataItem); }

            return data;
        }

        public IList<IDataItem> GetRelatedItemsWhereTarget(IDataItem currentItem, string relationshipName)
        {
            if (currentItem == null)
                throw new ArgumentNullException("currentItem");

            if ((bool)currentItem["$IsNew$"])
                return new System.Collections.ObjectModel.Collection<IDataItem>();

            var parameters = new Dictionary<string, object>();
            parameters.Add("SourceID", currentItem["$Id$"].ToString());
            parameters.Add("RelationShipType", relationshipName);
            // Same request as GetRelatedItems plus "SeedType" set to "false", and below it the
            // "Source" end of each result is collected instead of "Target".
            parameters.Add("SeedType", "false");

            var query = new DataAccessQuery();
            var relatedObjects = query.QueryAdapter(EnterpriseManagementRelationshipObjectAdapter.AdapterName, typeof(EnterpriseManagementRelationshipObjectAdapter),
                ManagementGroupDataSource.DataSourceName, parameters, null);

            IList<IDataItem> data = new System.Collections.ObjectModel.Collection<IDataItem>();
            foreach (var item in relatedObjects)
            { data.Add(item["Source"] as IDataItem); }

            return data;
        }

        /// <summary>
        /// To get the list of a related item
        /// </summary>
        /// <param name="currentItem">Source Item</param>
        /// <param name="relationshipName">Relationship Name between the two items</param>
        /// <returns></returns>
        public IList<IDataItem> GetRelationshipItems(IDataItem currentItem, string relationshipName)
        {
            if (currentItem == null)
                throw new ArgumentNullException("currentItem");

            if ((bool)currentItem["$IsNew$"])
                return new System.Collections.ObjectModel.Collection<IDataItem>();

            var parameters = new Dictionary<string, object>();
            parameters.Add("SourceID", currentItem["$Id$"].ToString());
            parameters.Add("RelationShipType", relationshipName);

            var query = new DataAccessQuery();
            var relatedObjects = query.QueryAdapter(EnterpriseManagementRelationshipObjectAdapter.AdapterName, typeof(EnterpriseManagementRelationshipObjectAdapter),
                ManagementGroupDataSource.DataSourceName, parameters, null);

            // Returns the relationship objects themselves rather than one of their endpoints, so
            // callers can read both "Source" and "Target".
            return relatedObjects;
        }

        /// <summary>
        /// To get the object item using id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public IDataItem GetObject(Guid id)
        {
            // Delegates to the ConsoleContextHelper singleton; no query object is built here.
            return ConsoleContextHelper.Instance.GetInstance(id);
        }

        public IList<IDataItem> GetObjectTemplates(string typeProjectionName)
        {
            // GetTypeProjection throws ElementNotFound for an unknown name, and its "Id" is cast
            // to Guid before templates for that projection are fetched.
            var objectTemplates = ConsoleContextHelper.Instance.GetObjectTemplates((Guid)GetTypeProjection(typeProjectionName)["Id"]);

            return objectTemplates;
        }

        public IList<ManagementPackObjectTemplate> GetObjectTemplates(string templateId, Guid typeConstraintId)
        {
            // Uses the framework's management group session and throws InvalidOperationException
            // when it is not connected, before any criteria are built.
            var session = FrameworkServices.GetService<IManagementGroupSession>();

            if (!session.ManagementGroup.IsConnected)
                throw new InvalidOperationException("Connection failed");

            // Single quotes are doubled so the id cannot close the quoted literal; for example a'b
            // becomes a''b, giving Name = 'a''b'. A null templateId stays null and String.Format
            // renders it as empty text.
            var safeTemplateId = templateId == null ? null : templateId.Replace("'", "''");
            var criteria = new ManagementPackObjectTemplateCriteria(String.Format("Name = '{0}' and TypeConstraint = '{1}'", safeTemplateId, typeConstraintId));
            // Matches both the template name and the type constraint id, and returns every
            // template that matches.
            var templates = session.ManagementGroup.Templates.GetObjectTemplates(criteria);

            return templates;
        }

        public void DeleteObject(IDataItem instance)
        {
            if (instance == null)
                throw new ArgumentNullException("instance");

            // Wraps the single item in a one-element list so deletion follows the same batch path.
            this.DeleteObjects(new List<IDataItem> { instance });
        }

        public void DeleteObjects(IEnumerable<IDataItem> instances)
        {
            // One null element rejects the whole batch before anything is deleted; the reported
            // parameter name is "instance".
            if (instances.Any(instance => instance == null))
                throw new ArgumentNullException("instance");

            // The write adapter's operation is chosen by the DeleteObject method-name key with a
            // null value, and the items to delete travel as the input list.
            var parameters = new Dictionary<string, object> { { EnterpriseManagementObjectWriteAdapter.MethodNames.DeleteObject, null } };
            var query = new DataAccessQuery();
            query.QueryAdapter(parameters, instances.ToList(), typeof(EnterpriseManagementObjectWriteAdapter), EnterpriseManagementObjectWriteAdapter.AdapterName);
        }

        public void DeleteObjects(IEnumerable<Guid> ids)
        {
            // The Select is lazy, so DeleteObjects enumerates it twice, once in Any and once in
            // ToList, calling GetObject for each id in each pass; if any lookup yields null, the
            // batch throws instead.
            DeleteObjects(ids.Select(GetObject));
        }

        /// <summary>
        /// To update an instance
        /// </summary>
        /// <param name="instance"></param>
        public void UpdateInstance(IDataItem instance)
        {
            // Persists the item through the ConsoleContextHelper singleton.
            ConsoleContextHelper.Instance.UpdateInstance(instance);
        }

        public void UpdateInstances(IList<IDataItem> instances)
        {
            // Hands the whole list to ConsoleContextHelper in one call.
            ConsoleContextHelper.Instance.UpdateEnterpriseManagementObjectInstances(instances);
        }

        /// <summary>
        /// To create an instance of class for a typeProjection
        /// </summary>
        /// <param name="typeProjectionName"></param>
        /// <param name="className"></param>
        /// <returns></returns>
        public IDataItem CreateProjectionInstance(string typeProjectionName, string className)
        {
            // Both names are resolved before creation, so a missing projection or class throws
            // ElementNotFound and nothing is created.
            var typeProjectionId = this.GetTypeProjectionGuid(typeProjectionName);
            var classId = this.GetClassGuid(className);
            return ConsoleContextHelper.Instance.CreateProjectionInstance(typeProjectionId, classId);
        }

        /// <summary>
        /// Returns true if the code is executing within the Designer.
        /// </summary>
        private bool IsInDesignMode
        {
            get
            {
                var iDesignMode = DesignerProperties.IsInDesignModeProperty;
                // Reads the default metadata value of the IsInDesignMode property registered for
                // FrameworkElement, so no element instance is needed; outside a WPF designer this
                // default is false.
                return (Boolean)DependencyPropertyDescriptor.FromProperty(iDesignMode, typeof(FrameworkElement)).Metadata.DefaultValue;
            }
        }
    }
}
