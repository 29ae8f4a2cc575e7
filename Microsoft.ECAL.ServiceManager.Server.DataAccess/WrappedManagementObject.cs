/*
 * Wraps one management object together with its management group, reads and writes its properties
 * by name, and records whether any write happened. Commit saves only after at least one write
 * through the indexer. IsInstanceOf can resolve the class either from a pack name and class name
 * or from a class definition.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    internal class WrappedManagementObject : IWrappedManagementObject
    {
        private readonly EnterpriseManagementObject _managementObject;
        private readonly EnterpriseManagement.EnterpriseManagementGroup _enterpriseManagementGroup;
        /// <summary>
        /// Set by the indexer setter and read by Commit, which uses it to skip unchanged objects.
        /// </summary>
        private bool _modified;

        public WrappedManagementObject(EnterpriseManagementObject objectToWrap, EnterpriseManagement.EnterpriseManagementGroup enterpriseManagementGroup)
        {
            _enterpriseManagementGroup = enterpriseManagementGroup;
            _managementObject = objectToWrap;
        }

        public Guid Id
        {
            get { return _managementObject.Id; }
        }

        public string DisplayName
        {
            get { return _managementObject.DisplayName; }
        }

        public object this[string propertyName]
        {
            get
            {
                // Properties are looked up by name, with the type argument left null.
                return _managementObject[((ManagementPackType)null), propertyName].Value;
            }
            set
            {
                _managementObject[((ManagementPackType)null), propertyName].Value = value;
                _modified = true;
            }
        }

        /// <summary>
        /// Lets ManagementPackAccess pass the underlying object to relationship and projection
        /// calls.
        /// </summary>
        public EnterpriseManagementObject BaseObject
        {
            get { return _managementObject; }
        }

        public bool ContainsProperty(string propertyName)
        {
            return _managementObject.ContainsProperty((ManagementPackType)null, propertyName);
        }

        public bool IsInstanceOf(string mpName, string className)
        {
            // Finds the pack with the same quote doubling as ManagementPackAccess. Unlike there, a
            // missing pack is not turned into an ArgumentException but is passed on to GetClass as
            // null.
            var managementPack =
                _enterpriseManagementGroup.ManagementPacks.GetManagementPacks(new ManagementPackCriteria("Name = '" + (mpName ?? string.Empty).Replace("'", "''") + "'"))
                    .FirstOrDefault(o => true);

            return _managementObject.IsInstanceOf(_enterpriseManagementGroup.EntityTypes.GetClass(className, managementPack));
        }

        public bool IsInstanceOf(ManagementPackClass classInstance)
        {
            return _managementObject.IsInstanceOf(classInstance);
        }

        public void Commit()
        {
            // An object that was never written through the indexer is not saved, even if it was
            // newly created.
            if (!_modified)
            {
                Trace.WriteLine("No modification was detected so no COMMIT was done");
                return;
            }
            _managementObject.Commit();

        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
