/*
 * Wraps an object projection so that callers can read and write its root object's properties by
 * name, get related components by key, and commit the whole projection.
 */
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    internal class WrappedProjection : IWrappedProjection
    {
        private readonly EnterpriseManagementObjectProjection _managementObjectProjection;

        public WrappedProjection(EnterpriseManagementObjectProjection managementObjectProjection)
        {
            _managementObjectProjection = managementObjectProjection;
        }

        public object this[string propertyName]
        {
            // Reads and writes act on the projection's root object, not on its components.
            get { return _managementObjectProjection.Object[(ManagementPackType)null, propertyName].Value; }
            set { _managementObjectProjection.Object[(ManagementPackType)null, propertyName].Value = value; }
        }

        public IComposableProjection Projection
        {
            get { return _managementObjectProjection; }
        }

        public IList<IComposableProjection> GetRelated(string key)
        {
            return Projection[key];
        }

        /// <summary>
        /// Unlike WrappedManagementObject, there is no change tracking here, so Commit always
        /// saves.
        /// </summary>
        public void Commit()
        {
            _managementObjectProjection.Commit();
        }
    }
}
