/*
 * Contract for a connection-level data source. It reports the server and connection state, fetches
 * objects, projections, packs, templates and enumerations by id or name, and hands out access
 * scoped to one pack through GetMpAccess.
 */
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public interface IDataAccessProvider
    {
        string ServerName { get; }
        bool IsConnected { get; }
        /// <summary>
        /// Returns an accessor whose class, enumeration, relationship and query lookups all resolve
        /// within the named management pack.
        /// </summary>
        IManagementPackAccess GetMpAccess(string managementPackName);

        IWrappedManagementObject GetObject(Guid objectId);
        EnterpriseManagement.Common.IComposableProjection GetObjectProjection(Guid objectId);
        void Remove(IWrappedManagementObject objectToRemove);
        ManagementPack GetManagementPack(string managementPackName);
        IList<ManagementPackObjectTemplate> GetObjectTemplates(string templateId, Guid typeConstraintId);
        IList<ManagementPack> GetManagementPacks();
        ManagementPackEnumeration GetEnumeration(Guid enumId);
        IWrappedProjection CreateObjectProjection(ManagementPackObjectTemplate template);
    }
}
