/*
 * Wrapped management object that exposes its id, name and properties by name, checks class
 * membership, and has a Commit that saves changes.
 */
using System;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public interface IWrappedManagementObject
    {
        Guid Id { get; }
        string DisplayName { get; }
        object this[string propertyName] { get; set; }
        bool ContainsProperty(string propertyName);
        bool IsInstanceOf(string mpName, string className);
        bool IsInstanceOf(ManagementPackClass classInstance);
        void Commit();
    }
}
