using System;
using System.Linq;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Internal;
using Microsoft.ApplicationApprovalWorkflow.Common;

namespace Microsoft.ApplicationApprovalWorkflow.Orchestrator.BusinessLogic
{
    /// <summary>
    /// Class used to update application state change requests
    /// </summary>
    public class ApplicationRequests : Observable
    {
        private readonly IDataAccessProvider _dataAccessProvider;

        /// <summary>
        /// Create an instance of the application request
        /// </summary>
        /// <param name="dataAccessProvider"></param>
        public ApplicationRequests(IDataAccessProvider dataAccessProvider)
        {
            _dataAccessProvider = dataAccessProvider;
        }

        /// <summary>
        /// Gets the property value for request from change packet value array
        /// </summary>
        /// <param name="valueArray"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public string GetPropertyValue(string[] valueArray, string propertyName)
        {
            string returnValue = string.Empty;

            //Get the value array whose name is the property name
            var propertyValuePairs = valueArray.Where(aPropertyValuePair => aPropertyValuePair.Split('=')[0].Trim().ToUpperInvariant() == propertyName.ToUpperInvariant());

            //If there is only one matching
            if (propertyValuePairs.Count() == 1)
            {
                //Get the property value
                string propertyValuePair = propertyValuePairs.First();
                if (propertyValuePair.Contains('='))
                {
                    if (propertyValuePair.Split('=').Length == 2)
                    {
                        returnValue = propertyValuePair.Split('=')[1].Trim();
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Checks if change packets exists in System Center Service Manager for the specified request guid
        /// </summary>
        /// <param name="requestGuid"></param>
        /// <returns></returns>
        public bool DoesApplicationRequestExist(string requestGuid)
        {
            CriteriaBuilder cb = new CriteriaBuilder();
            IManagementPackAccess mpAccess = _dataAccessProvider.GetMpAccess("Microsoft.ApplicationApprovalWorkflow.Core");
            ManagementPackEnumeration requestStatusRequested = mpAccess.GetEnumeration("RequestStatus.Requested");
            cb.Add(cb.And(cb.SimpleExpression("Microsoft.ApplicationApprovalWorkflow.Core.ApplicationRequest", "RequestId", CriteriaOperatorType.Equals, requestGuid),
                                     cb.SimpleExpression("Microsoft.ApplicationApprovalWorkflow.Core.ApplicationRequest", "ApprovalResult", CriteriaOperatorType.Equals, requestStatusRequested.Id.ToString())));
            var objects = mpAccess.ObjectQuery("Microsoft.ApplicationApprovalWorkflow.Core.ApplicationRequest", cb);

            // Count and Any each run the query again, so the query runs twice.
            NotifyObservers(string.Format("Existing SM requests count: {0}", objects.Count()));
            return objects.Any();
        }
    }
}
