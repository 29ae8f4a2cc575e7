/*
 * Makes sure a ProvisioningCriteria object named Default exists in the Core management pack,
 * working through the data access provider passed to the constructor. It first builds a criteria
 * that matches Name equal to Default. That query decides whether to stop early. Otherwise a new
 * object is created, named Default and committed.
 */
using System.Linq;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.EnterpriseManagement.Internal;

namespace Microsoft.ApplicationApprovalWorkflow.ServiceManager.Server.BusinessLogic
{
    /// <summary>
    /// Keeps the provisioning criteria in Service Manager.
    /// </summary>
    public class ProvisioningCriteriaEngine
    {
        private const string _mpName = "Microsoft.ApplicationApprovalWorkflow.Core";
        private const string _className = "Microsoft.ApplicationApprovalWorkflow.Core.ProvisioningCriteria";
        private const string _defaultName = "Default";
        private readonly IDataAccessProvider _dataAccessProvider;

        public ProvisioningCriteriaEngine(IDataAccessProvider dataAccessProvider)
        {
            _dataAccessProvider = dataAccessProvider;
        }

        /// <summary>
        /// Creates and commits the provisioning criteria named Default, unless skipIfExists is set
        /// and one already exists.
        /// </summary>
        public void CreateDefaultProvisioningCriteria(bool skipIfExists)
        {
            IManagementPackAccess mpAccess = _dataAccessProvider.GetMpAccess(_mpName);
            CriteriaBuilder cb = new CriteriaBuilder();
            cb.Add(cb.SimpleExpression(_className, "Name", CriteriaOperatorType.Equals, _defaultName));
            // The && short-circuits, so with skipIfExists false the query never runs. A new
            // Default object is then created and committed whatever already exists.
            if (skipIfExists && mpAccess.ObjectQuery(_className, cb).Any())
            {
                return;
            }

            IWrappedManagementObject defaultCriteria = mpAccess.CreateObject(_className);
            defaultCriteria["Name"] = _defaultName;
            defaultCriteria.Commit();
        }
    }
}
