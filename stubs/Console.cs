// Stand-in for the Service Manager console (Microsoft.EnterpriseManagement.UI.* and
// .ConsoleFramework): data items, the data adapters, the picker and the context helper, answering
// from the management group of the console session registered with FrameworkServices, that is the
// Service Manager stand-in. Data items carry Id, $Id$, $IsNew$ and the property values. Not the
// real console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.UI.DataModel
{
    public interface IDataItem
    {
        object this[string propertyName] { get; set; }
    }

    internal interface IDataItemValues
    {
        Dictionary<string, object> Values { get; }
    }

    public class BindableDataItem<T> : IDataItem, IDataItemValues
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A name that the item does not hold reads as null.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return _values.TryGetValue(propertyName, out value) ? value : null;
            }
            set { _values[propertyName] = value; }
        }

        Dictionary<string, object> IDataItemValues.Values
        {
            get { return _values; }
        }
    }

    public enum SortingOrder
    {
        Ascending,
        Descending
    }

    internal static class DataItems
    {
        internal static BindableDataItem<T> Item<T>(Guid id, bool isNew)
        {
            var item = new BindableDataItem<T>();
            item["Id"] = id;
            item["$Id$"] = id;
            item["$IsNew$"] = isNew;
            return item;
        }

        internal static IDataItem Of(ManagementPackElement element)
        {
            var item = Item<ManagementPackElement>(element.Id, false);
            item["Name"] = element.Name;
            item["DisplayName"] = element.Name;
            return item;
        }

        internal static IDataItem Of(EnterpriseManagementObject managementObject)
        {
            var item = Item<EnterpriseManagementObject>(managementObject.Id, false);
            item["DisplayName"] = managementObject.DisplayName;
            foreach (var value in managementObject.Values)
            {
                item[value.Key] = value.Value;
            }
            return item;
        }

        internal static EnterpriseManagementGroup Group()
        {
            return FrameworkServices.GetService<IManagementGroupSession>().ManagementGroup;
        }
    }
}

namespace Microsoft.EnterpriseManagement.UI.Core.Connection
{
    public interface IManagementGroupSession
    {
        EnterpriseManagementGroup ManagementGroup { get; }
    }
}

namespace Microsoft.EnterpriseManagement.ConsoleFramework
{
    public static class FrameworkServices
    {
        private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        /// <summary>
        /// The stand-in's own call: registers a service that the console would provide.
        /// </summary>
        public static void RegisterService<T>(T service)
        {
            Services[typeof(T)] = service;
        }

        public static T GetService<T>()
        {
            object service;
            return Services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}

namespace Microsoft.EnterpriseManagement.UI.Core.DataSources
{
    public static class ManagementGroupDataSource
    {
        public const string DataSourceName = "ManagementGroupDataSource";
    }
}

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common
{
    using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;

    public class DataAccessQuery
    {
        public IList<IDataItem> QueryAdapter(Dictionary<string, object> parameters, IList<IDataItem> items, Type adapterType, string adapterName)
        {
            return ((DataAdapter)Activator.CreateInstance(adapterType)).Query(DataItems.Group(), parameters, items);
        }

        public IList<IDataItem> QueryAdapter(string adapterName, Type adapterType, string dataSourceName, Dictionary<string, object> parameters, IList<IDataItem> items)
        {
            return QueryAdapter(parameters, items, adapterType, adapterName);
        }
    }
}

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters
{
    public abstract class DataAdapter
    {
        internal abstract IList<IDataItem> Query(EnterpriseManagementGroup group, Dictionary<string, object> parameters, IList<IDataItem> items);
    }

    /// <summary>
    /// Answers the elements of type T (packs included) whose name or id is the parameter's value.
    /// </summary>
    public abstract class ElementAdapter<T> : DataAdapter where T : ManagementPackElement
    {
        private readonly string _parameter;

        internal ElementAdapter(string parameter)
        {
            _parameter = parameter;
        }

        internal override IList<IDataItem> Query(EnterpriseManagementGroup group, Dictionary<string, object> parameters, IList<IDataItem> items)
        {
            var server = group.Load();
            var key = parameters[_parameter];
            return server.Packs.Concat(server.All<ManagementPackElement>()).OfType<T>()
                .Where(e => Equals(key, e.Name) || Equals(key, e.Id)).Select(DataItems.Of).ToList();
        }
    }

    public class ManagementPackAdapter : ElementAdapter<ManagementPack>
    {
        public const string AdapterName = "ManagementPackAdapter";

        public ManagementPackAdapter() : base("MangementPackName")
        {
        }
    }

    public class ManagementPackClassAdapter : ElementAdapter<ManagementPackClass>
    {
        public const string AdapterName = "ManagementPackClassAdapter";

        public ManagementPackClassAdapter() : base("ManagementPackClassName")
        {
        }
    }

    public class ManagementPackEnumerationAdapter : ElementAdapter<ManagementPackEnumeration>
    {
        public const string AdapterName = "ManagementPackEnumerationAdapter";

        public ManagementPackEnumerationAdapter() : base("EnumerationName")
        {
        }
    }

    public class ManagementPackRelationshipAdapter : ElementAdapter<ManagementPackRelationship>
    {
        public const string AdapterName = "ManagementPackRelationshipAdapter";

        public ManagementPackRelationshipAdapter() : base("ManagementPackRelationshipId")
        {
        }
    }

    public class ManagementPackTypeProjectionAdapter : ElementAdapter<ManagementPackTypeProjection>
    {
        public const string AdapterName = "ManagementPackTypeProjectionAdapter";

        public ManagementPackTypeProjectionAdapter() : base("ManagementPackTypeProjectionName")
        {
        }
    }

    /// <summary>
    /// Objects of the class (ManagementPackClassId) that meet the criteria (InstanceCriteria),
    /// sorted by SortingProperty when it is given.
    /// </summary>
    public class EnterpriseManagementObjectAdapter : DataAdapter
    {
        public const string AdapterName = "EnterpriseManagementObjectAdapter";

        internal override IList<IDataItem> Query(EnterpriseManagementGroup group, Dictionary<string, object> parameters, IList<IDataItem> items)
        {
            var server = group.Load();
            object criteria, sorting;
            var objects = server.Query(server.Find<ManagementPackClass>((Guid)parameters["ManagementPackClassId"]), group)
                .Where(o => !parameters.TryGetValue("InstanceCriteria", out criteria) || Criteria.Matches(XElement.Parse((string)criteria), o, server))
                .Select(DataItems.Of);
            if (parameters.TryGetValue("SortingProperty", out sorting))
            {
                objects = objects.OrderBy(o => Convert.ToString(o[(string)sorting]), StringComparer.OrdinalIgnoreCase);
                if ((SortingOrder)parameters["SortingOrder"] == SortingOrder.Descending)
                {
                    objects = objects.Reverse();
                }
            }
            return objects.ToList();
        }
    }

    /// <summary>
    /// Projections of the type projection (TypeProjectionId) that meet the criteria
    /// (TypeProjectionCriteria): the seed's item with each component's items under its alias.
    /// </summary>
    public class EnterpriseManagementObjectProjectionAdapter : DataAdapter
    {
        public const string AdapterName = "EnterpriseManagementObjectProjectionAdapter";

        internal override IList<IDataItem> Query(EnterpriseManagementGroup group, Dictionary<string, object> parameters, IList<IDataItem> items)
        {
            object criteria;
            var type = group.Load().Find<ManagementPackTypeProjection>((Guid)parameters["TypeProjectionId"]);
            var projections = group.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(new ObjectProjectionCriteria(
                parameters.TryGetValue("TypeProjectionCriteria", out criteria) ? (string)criteria : "<Criteria />", type, null, group), null);
            return projections.Select(p =>
            {
                var item = DataItems.Of(p.Object);
                foreach (var alias in type.Components.Select(c => c.Item1))
                {
                    item[alias] = p[alias].Select(c => DataItems.Of(((EnterpriseManagementObjectProjection)c).Object)).ToList();
                }
                return item;
            }).ToList();
        }
    }

    /// <summary>
    /// The relationships of the type (RelationShipType) whose source is the object (SourceID), or
    /// whose target it is when SeedType is "false"; each with its Source and Target items.
    /// </summary>
    public class EnterpriseManagementRelationshipObjectAdapter : DataAdapter
    {
        public const string AdapterName = "EnterpriseManagementRelationshipObjectAdapter";

        internal override IList<IDataItem> Query(EnterpriseManagementGroup group, Dictionary<string, object> parameters, IList<IDataItem> items)
        {
            var server = group.Load();
            var id = new Guid((string)parameters["SourceID"]);
            var type = server.Find<ManagementPackRelationship>((string)parameters["RelationShipType"], null);
            object seedType;
            var isTarget = parameters.TryGetValue("SeedType", out seedType) && (string)seedType == "false";
            return server.Relationships.Where(r => r.TypeId == type.Id && (isTarget ? r.TargetId : r.SourceId) == id).Select(r =>
            {
                IDataItem item = DataItems.Item<ManagementPackRelationship>(r.Id, false);
                item["Source"] = DataItems.Of(server.Materialize(r.SourceId, group));
                item["Target"] = DataItems.Of(server.Materialize(r.TargetId, group));
                return item;
            }).ToList();
        }
    }

    /// <summary>
    /// Deletes the given items' objects, with their relationships.
    /// </summary>
    public class EnterpriseManagementObjectWriteAdapter : DataAdapter
    {
        public const string AdapterName = "EnterpriseManagementObjectWriteAdapter";

        public static class MethodNames
        {
            public const string DeleteObject = "DeleteObject";
        }

        internal override IList<IDataItem> Query(EnterpriseManagementGroup group, Dictionary<string, object> parameters, IList<IDataItem> items)
        {
            if (!parameters.ContainsKey(MethodNames.DeleteObject))
            {
                throw new NotSupportedException(string.Join(", ", parameters.Keys));
            }
            group.Change(s => items.ToList().ForEach(i => s.Delete((Guid)i["$Id$"])));
            return items;
        }
    }
}

namespace Microsoft.EnterpriseManagement.UI.WpfControls
{
    public static class PickerUtility
    {
        public static IList<IDataItem> GetChildEnumerations(Guid enumerationId)
        {
            return DataItems.Group().EntityTypes.GetChildEnumerations(enumerationId, TraversalDepth.OneLevel).Select(DataItems.Of).ToList();
        }
    }
}

namespace Microsoft.EnterpriseManagement.UI.Extensions.Shared
{
    /// <summary>
    /// Gets, updates and creates instances, and lists a type projection's templates.
    /// </summary>
    public class ConsoleContextHelper
    {
        private static readonly ConsoleContextHelper Helper = new ConsoleContextHelper();

        public static ConsoleContextHelper Instance
        {
            get { return Helper; }
        }

        public IDataItem GetInstance(Guid id)
        {
            var group = DataItems.Group();
            return DataItems.Of(group.Load().Materialize(id, group));
        }

        public IList<IDataItem> GetObjectTemplates(Guid typeProjectionId)
        {
            return DataItems.Group().Load().All<ManagementPackObjectTemplate>().Where(t => t.TypeId == typeProjectionId).Select(DataItems.Of).ToList();
        }

        /// <summary>
        /// A new item becomes a new object of its class, under the item's id; an existing one gets
        /// the item's values for the properties of its class.
        /// </summary>
        public void UpdateInstance(IDataItem instance)
        {
            var group = DataItems.Group();
            var id = (Guid)instance["$Id$"];
            var managementObject = (bool)instance["$IsNew$"]
                ? new EnterpriseManagementObject(group, group.Load().Chain((Guid)instance["$Class$"]), id)
                : group.Load().Materialize(id, group);
            foreach (var value in ((IDataItemValues)instance).Values.Where(v => managementObject.ContainsProperty(null, v.Key)))
            {
                managementObject[null, value.Key].Value = value.Value;
            }
            managementObject.Commit();
            instance["$IsNew$"] = false;
        }

        public void UpdateEnterpriseManagementObjectInstances(IList<IDataItem> instances)
        {
            foreach (var instance in instances)
            {
                UpdateInstance(instance);
            }
        }

        /// <summary>
        /// A new item of the class, saved by UpdateInstance.
        /// </summary>
        public IDataItem CreateProjectionInstance(Guid typeProjectionId, Guid classId)
        {
            var item = DataItems.Item<EnterpriseManagementObjectProjection>(Guid.NewGuid(), true);
            item["$Class$"] = classId;
            return item;
        }
    }
}
