/*
 * Wrapped object projection that exposes root properties by name, related components by key, and a
 * Commit for the whole projection.
 */
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public interface IWrappedProjection
    {
        object this[string propertyName] { get; set; }
        IComposableProjection Projection { get; }
        IList<IComposableProjection> GetRelated(string key);
        void Commit();
    }
}
