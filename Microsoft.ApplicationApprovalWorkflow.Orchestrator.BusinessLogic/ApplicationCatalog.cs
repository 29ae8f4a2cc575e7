/*
 * Mirrors Configuration Manager applications into Service Manager as records of the Core
 * Application class, and reads each application's owner and support users from its WMI document
 * bodies. The caller passes in the catalog text from the WMI query. ProcessApplicationInstance
 * handles one application record from that text: GetOperationType picks insert, update, delete or
 * skip, and then shared property setting, commit and owner/support relationships follow.
 * CheckForDeletedCMApplications compares every stored CM_Unique_ID with the ModelIDs parsed by
 * BuildApplicationIdListFromQueryResult and marks the missing ones Deleted. Each operation gets a
 * data access provider from DataAccessFactory for _smServerName, and the class keeps per-instance
 * state: the last owner and support strings and a cached Deleted enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ApplicationApprovalWorkflow.Common;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration.IO;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Internal;
using System.IO;
using Microsoft.ECAL.ServiceManager.Server.DataAccess;
using System.Management;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.ApplicationApprovalWorkflow.Orchestrator.BusinessLogic
{
    public class ApplicationCatalog
    {
        private const string _mpName = "Microsoft.ApplicationApprovalWorkflow.Core";
        /// <summary>
        /// All object queries and creations in this class use this class name inside the _mpName
        /// management pack; CM_Unique_ID holds the Configuration Manager ModelID and links the two
        /// systems.
        /// </summary>
        private const string _className = "Microsoft.ApplicationApprovalWorkflow.Core.Application";
        /// <summary>
        /// GetApplicationOwnerAndSupportContact passes this same name as the WMI host, so one
        /// server name serves both Service Manager data access and the SMS site namespace.
        /// </summary>
        private string _smServerName;
        private string _siteCode;
        /// <summary>
        /// Owner and support strings are reset on every call to GetApplicationOwnerAndSupportContact.
        /// </summary>
        private string _applicationOwners = string.Empty;
        private string _applicationSupport = string.Empty;

        public ApplicationCatalog(string smServerName, string siteCode)
        {
            _smServerName = smServerName;
            _siteCode = siteCode;
        }

        private ManagementPackEnumeration _applicationStatusDeleted;
        /// <summary>
        /// Lazily loaded on first use and then cached for the life of this instance, so repeated
        /// deletions fetch the enumeration from the management pack only once.
        /// </summary>
        private ManagementPackEnumeration ApplicationStatusDeleted
        {
            get
            {
                if (_applicationStatusDeleted == null)
                {
                    IDataAccessProvider smdataAccessProvider = DataAccessFactory.GetDataAccessProvider(_smServerName);
                    _applicationStatusDeleted = smdataAccessProvider.GetManagementPack(_mpName).GetEnumeration("ApplicationStatus.Deleted");
                }
                return _applicationStatusDeleted;
            }
        }

        
        /// <summary>
        /// Holds the result of the most recent GetApplicationOwnerAndSupportContact call, or an
        /// empty string before any call.
        /// </summary>
        public string ApplicationOwnersAsString 
        {
            get
            {
                return _applicationOwners;
            }
        }

        public string ApplicationSupportAsString
        {
            get
            {
                return _applicationSupport;
            }
        }

        /// <summary>
        /// Return application owners and support from sccm application body
        /// </summary>
        /// <param name="applicationId"></param>
        /// <returns></returns>
        public bool GetApplicationOwnerAndSupportContact(string applicationId)
        {
            // Stays true unless a document body fails to parse as XML; a missing application or a
            // nonzero ReturnValue does not set it false.
            bool isSuccess = true;

            var appOwnerList = new List<String>();
            var appSupportList = new List<String>();
            _applicationOwners = string.Empty;
            _applicationSupport = string.Empty;

            // When the site connection fails, the id is not an integer, or no single application
            // matches, both strings stay empty and the method returns true.
            ManagementObject cmApp = GetCMApplicationFromWMI(_smServerName, _siteCode, applicationId);
            if (cmApp != null)
            {
                ManagementBaseObject inParams = cmApp.GetMethodParameters("GetCIDocuments");

                ManagementBaseObject outParams = cmApp.InvokeMethod("GetCIDocuments", inParams, null);
                uint[] docCiIds = (uint[])outParams.Properties["DocCIID"].Value;
                // Only the DocumentID array drives the loop below; one document body is fetched
                // per id.
                string[] documentIDs = (string[])outParams.Properties["DocumentID"].Value;
                int[] documentTypes = (int[])outParams.Properties["DocumentType"].Value;

                // The same parameter object is reused for every document, and its DocumentID is
                // overwritten on each pass.
                inParams = cmApp.GetMethodParameters("GetCIDocumentBody");

                foreach (string documentID in documentIDs)
                {
                    inParams["DocumentID"] = documentID;
                    outParams = cmApp.InvokeMethod("GetCIDocumentBody", inParams, null);
                    // A document whose ReturnValue is nonzero is skipped silently, and the other
                    // documents are still processed.
                    if (Convert.ToInt32(outParams.Properties["ReturnValue"].Value) == 0)
                    {
                        try
                        {
                            // Removing the SML-IF default namespace lets the unqualified names in
                            // Elements("model") and the later calls match; without it those
                            // queries would return nothing.
                            XDocument applicationCatalog = XDocument.Parse(outParams.Properties["Document"].Value.ToString().Replace("xmlns=\"http://www.w3.org/2008/03/sml-if\"", string.Empty));

                            // Only document elements whose documentType attribute is "0" are read,
                            // and the first of them holds the application digest in its data
                            // element.
                            var documents = applicationCatalog.Elements("model").Elements("instances").Elements("document").Where(document => document.Attribute("documentType").Value == "0"); 
                            if (documents != null && documents.Count() > 0)
                            {
                                // The first node under data is serialized and parsed again as its
                                // own document, after the digest namespace and xsi declarations
                                // are removed so that unqualified names match.
                                XDocument applicationDigest = XDocument.Parse(documents.First().Element("data").FirstNode.ToString().Replace("xmlns=\"http://schemas.microsoft.com/SystemCenterConfigurationManager/2009/AppMgmtDigest\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", string.Empty));

                                // XDocument.Elements() yields only the root element, so this
                                // sequence has one Owners element per document; only the first
                                // User under it is read, so each document adds at most one owner.
                                var owners = applicationDigest.Elements().Select(properties => properties.Element("Application").Element("Owners"));
                                foreach (var owner in owners)
                                {
                                    appOwnerList.Add(owner.Element("User").Attribute("Id").Value);
                                }

                                var contacts = applicationDigest.Elements().Select(properties => properties.Element("Application").Element("Contacts"));
                                foreach (var contact in contacts)
                                {
                                    // Contacts follow the same rule: at most one support user per
                                    // document, taken from the first User under Contacts.
                                    appSupportList.Add(contact.Element("User").Attribute("Id").Value);
                                }
                            }
                        }
                        catch (XmlException ex)
                        {
                            ex.ToString();
                            // Only XmlException is caught here; the loop goes on with the
                            // remaining documents, so any users already gathered are still joined
                            // into the output strings.
                            isSuccess = false;
                        }
                    }
                }
            }
            // Builds a comma-separated list, then trims the one trailing comma. For owners "a" and
            // "b" the result is "a,b"; with no owners the string stays empty.
            appOwnerList.ForEach(anAppOwner => _applicationOwners = _applicationOwners + anAppOwner + ",");
            appSupportList.ForEach(anAppSupport => _applicationSupport = _applicationSupport + anAppSupport + ",");
            if (_applicationOwners.EndsWith(","))
            {
                _applicationOwners = _applicationOwners.Substring(0, _applicationOwners.Length - 1);
            }
            if (_applicationSupport.EndsWith(","))
            {
                _applicationSupport = _applicationSupport.Substring(0, _applicationSupport.Length - 1);
            }
            return isSuccess;
        }

        /// <summary>
        /// Chooses what to do with one application record. New records are inserted unless already
        /// superseded or expired. Existing ones are skipped when DateLastModified equals the stored
        /// LastModified, and otherwise updated, or deleted if superseded or expired.
        /// </summary>
        private OperationType GetOperationType(IWrappedManagementObject applicationInstanceObject, string[] splitValues)
        {

            // A null instance means no Service Manager record exists for this ModelID yet, so the
            // default is to create one.
            OperationType op = OperationType.Insert;
            if (applicationInstanceObject != null)
            {
                // Stored LastModified is compared against the site's DateLastModified; an empty or
                // malformed DMTF value makes the converter throw.
                DateTime wmiSiteLastModifiedDate = ManagementDateTimeConverter.ToDateTime(GetPropertyValue(splitValues, "DateLastModified"));
                // The stored value is read back through its string form and compared exactly with
                // the site value, so any difference, even in seconds, leads to Update or Delete.
                DateTime miLastModifiedDate = DateTime.Parse(applicationInstanceObject["LastModified"].ToString());
                if (!wmiSiteLastModifiedDate.Equals(miLastModifiedDate))
                {
                    op = OperationType.Update;

                    //Check is superseded or is expired, flag for delete
                    Boolean isSuperseded = false;
                    // Each flag is checked on its own: either one true turns Update into Delete,
                    // and a missing or unparsable flag counts as false.
                    if (Boolean.TryParse(GetPropertyValue(splitValues, "IsSuperseded"), out isSuperseded))
                    {
                        if (isSuperseded)
                        {
                            op = OperationType.Delete;
                        }
                    }

                    Boolean isExpired = false;
                    if (Boolean.TryParse(GetPropertyValue(splitValues, "IsExpired"), out isExpired))
                    {
                        if (isExpired)
                        {
                            op = OperationType.Delete;
                        }
                    }
                }
                else
                {
                    // Equal timestamps mean the site record has not changed since the last sync,
                    // and ProcessApplicationInstance returns without writing.
                    op = OperationType.UpdateNoChanges;
                }
            }
            else
            {
                //Check is superseded or is expired, continue
                bool isSuperseded = false;
                bool isExpired = false;
                // Both flags must parse before either is considered. With IsSuperseded=True and no
                // IsExpired line, the TryParse chain fails and a new record stays Insert.
                if ((Boolean.TryParse(GetPropertyValue(splitValues, "IsSuperseded"), out isSuperseded)) && (Boolean.TryParse(GetPropertyValue(splitValues, "IsExpired"), out isExpired)))
                {
                    if (isSuperseded || isExpired)
                    {
                        op = OperationType.NothingToDo;
                    }
                }
            }
            return op;
        }


        /// <summary>
        /// GetOperationType returns every value here except Unknown; ProcessApplicationInstance
        /// returns early for UpdateNoChanges and NothingToDo.
        /// </summary>
        private enum OperationType
        {
            Insert,
            Update,
            Delete,
            Unknown,
            UpdateNoChanges,
            NothingToDo
        }


        /// <summary>
        /// Makes sure each category name exists as an ApplicationCategory object whose CM_Id is
        /// that name. A missing category is created with the name as both CM_Id and Name, and more
        /// than one match throws. It returns true unless an exception is thrown.
        /// </summary>
        private bool UpdateApplicationCategories(IWrappedManagementObject applicationInstance, List<string> applicationCategories)
        {
            bool isSuccess = true;

            foreach (string appCategory in applicationCategories)
            {
                // A provider is requested again for each category; nothing is cached between
                // iterations.
                IDataAccessProvider siteSm = DataAccessFactory.GetDataAccessProvider(_smServerName);
                CriteriaBuilder cb = new CriteriaBuilder();
                cb.Add(cb.SimpleExpression("Microsoft.ApplicationApprovalWorkflow.Core.ApplicationCategory", "CM_Id", CriteriaOperatorType.Equals, appCategory));
                IEnumerable<IWrappedManagementObject> returnedObjects = siteSm.GetMpAccess(_mpName).ObjectQuery("Microsoft.ApplicationApprovalWorkflow.Core.ApplicationCategory", cb);
                IWrappedManagementObject applicationCategory;
                if (returnedObjects.Count() == 1)
                {
                    applicationCategory = returnedObjects.First();
                }
                else if (returnedObjects.Count() > 1)
                {
                    throw new Exception(string.Format("Mutiple ApplicationCategories returned for CM Application Category '{0}'", appCategory));
                }
                else
                {
                    applicationCategory = siteSm.GetMpAccess(_mpName).CreateObject("Microsoft.ApplicationApprovalWorkflow.Core.ApplicationCategory");
                    applicationCategory["CM_Id"] = appCategory;
                    applicationCategory["Name"] = appCategory;
                    applicationCategory.Commit();
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// GetUserInstanceFromUserId already throws when zero or several users match, so this
        /// method returns a Guid or throws.
        /// </summary>
        public Guid GetUserGuidFromUserId(string userId)
        {
            Guid userGuid = Guid.Empty;

            IWrappedManagementObject user = GetUserInstanceFromUserId(userId);
            if (user != null)
            {
                userGuid = user.Id;
            }
            else
            {
                throw new Exception(string.Format("User '{0}' not found in Service Manager", userId));
            }

            return userGuid;
        }

        private IWrappedManagementObject GetUserInstanceFromUserId(string userId)
        {
            IWrappedManagementObject user = null;
            IDataAccessProvider siteSm = DataAccessFactory.GetDataAccessProvider(_smServerName);
            CriteriaBuilder cb = new CriteriaBuilder();
            // UserName is compared for equality through the System.Library management pack, so the
            // caller must pass the value exactly as Service Manager stores it.
            cb.Add(cb.SimpleExpression("System.Domain.User", "UserName", CriteriaOperatorType.Equals, userId));
            IEnumerable<IWrappedManagementObject> returnedObjects = siteSm.GetMpAccess("System.Library").ObjectQuery("System.Domain.User", cb);
            // Exactly one match is required; both zero and several matches throw instead of
            // returning null.
            if (returnedObjects.Count() == 1)
            {
                user = returnedObjects.First();
            }
            else if (returnedObjects.Count() > 1)
            {
                throw new Exception(string.Format("Multiple User instances found for userId '{0}'", userId));
            }
            else
            {
                throw new Exception(string.Format("User '{0}' not found in Service Manager", userId));
            }
            return user;
        }

        /// <summary>
        /// Links the application to each owner and support user with the owner and support
        /// relationship types. Each user id is resolved with GetUserInstanceFromUserId, which
        /// throws if it is not found exactly once. Relationships committed before such an exception
        /// remain in place. It returns true unless an exception is thrown.
        /// </summary>
        private bool UpdateApplicationAppOwnerAndContact(IWrappedManagementObject applicationInstance, List<string> applicationOwners, List<string> applicationSupports)
        {
            bool isSuccess = true;

            IDataAccessProvider siteSm = DataAccessFactory.GetDataAccessProvider(_smServerName);

            //Go through all owners and create if new
            foreach (string ownerUserId in applicationOwners)
            {
                IWrappedManagementObject owner = GetUserInstanceFromUserId(ownerUserId);
                // Checking for an existing link first means running the sync again does not add
                // duplicate relationships; links to users no longer listed are left alone.
                bool doObjectsRelate = siteSm.GetMpAccess(_mpName).DoObjectsRelate("Microsoft.ApplicationApprovalWorkflow.Core.Relationship.ApplicationHasOwner", applicationInstance, owner);
                if (!doObjectsRelate)
                {
                    CreatableEnterpriseManagementRelationshipObject relationshipApplicationHasOwner = siteSm.GetMpAccess(_mpName).CreateRelationship("Microsoft.ApplicationApprovalWorkflow.Core.Relationship.ApplicationHasOwner", applicationInstance, owner);
                    relationshipApplicationHasOwner.Commit();
                }
            }

            //Go through all supports and create if new
            foreach (string supportUserId in applicationSupports)
            {
                IWrappedManagementObject support = GetUserInstanceFromUserId(supportUserId);
                bool doSupportObjectsRelate = siteSm.GetMpAccess(_mpName).DoObjectsRelate("Microsoft.ApplicationApprovalWorkflow.Core.Relationship.ApplicationHasSupportUser", applicationInstance, support);
                if (!doSupportObjectsRelate)
                {
                    CreatableEnterpriseManagementRelationshipObject relationshipApplicationHasSupportUser = siteSm.GetMpAccess(_mpName).CreateRelationship("Microsoft.ApplicationApprovalWorkflow.Core.Relationship.ApplicationHasSupportUser", applicationInstance, support);
                    relationshipApplicationHasSupportUser.Commit();
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Connects to the SMS site namespace on the given server and returns the SMS_Application
        /// whose CI_ID equals applicationId. Every failure path returns null instead of throwing: a
        /// connection error, a non-integer id, or a count other than one.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public ManagementObject GetCMApplicationFromWMI(string serverName, string siteCode, string applicationId)
        {
            ManagementObject returnValue = null;

            ConnectionOptions conn = new ConnectionOptions();
            // The connection runs under the caller's impersonated identity with privileges
            // enabled.
            conn.Impersonation = ImpersonationLevel.Impersonate;
            conn.EnablePrivileges = true;

            ManagementScope scope = new ManagementScope();
            // For server "srv" and site code "ABC" the scope path is \\srv\root\sms\site_ABC.
            scope.Path = new ManagementPath(@"\\" + serverName + @"\root\sms\site_" + siteCode);
            scope.Options = conn;
            try
            {
                scope.Connect();
            }
            catch
            {
                // Any connection exception is swallowed here, so callers can't tell a connection
                // failure from a missing application.
                return null;
            }

            int ciId;
            // Parsing to int before formatting means only a number such as 42 reaches the WQL
            // text, giving "where CI_ID = 42".
            if (!int.TryParse(applicationId, out ciId))
            {
                return null;
            }

            SelectQuery selectQuery = new SelectQuery(string.Format("SELECT * FROM SMS_Application where CI_ID = {0}", ciId));

            ManagementObjectSearcher instMOS = new ManagementObjectSearcher(scope, selectQuery);
            ManagementObjectCollection instMOC = instMOS.Get();

            // The collection is used only when it holds exactly one instance, and that instance is
            // taken from the first loop pass.
            if ((instMOC != null) && (instMOC.Count == 1))
            {
                foreach (ManagementObject applicationInstance in instMOC)
                {
                    returnValue = applicationInstance;
                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Retrieve all applications from database and compares against application catalog query results
        /// Remaining applications are deleted
        /// </summary>
        /// <returns></returns>
        public bool CheckForDeletedCMApplications(string applicationCatalogQueryResultFromWMI)
        {
            // Breaks out at the first failed mark and returns false; applications already marked
            // stay Deleted.
            bool result = true;

            //1. Get all applications from database
            List<string> objectList = GetAllSMApplicationIds();

            //2. Build model ids from catalogue
            List<string> modelIds = BuildApplicationIdListFromQueryResult(applicationCatalogQueryResultFromWMI);

            //3. Compare against application list
            objectList = objectList.Except(modelIds).ToList();

            //4. Mark remaining applications as deleted
            foreach (string modelId in objectList)
            {
                // Except also removes duplicates. With stored ids A, B and C and catalog ids "", A
                // and C, only B is marked Deleted.
                result = MarkSMApplicationAsDeleted(modelId);
                if (!result)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Splits the raw WMI query text into application blocks at each "ApplicabilityCondition="
        /// marker and reads the ModelID of each block. N markers give N+1 entries, because the text
        /// before the first marker counts as a block, and a block with no ModelID adds an empty
        /// string.
        /// </summary>
        public List<string> BuildApplicationIdListFromQueryResult(string applicationCatalogQueryResultFromWMI)
        {
            List<string> modelIds = new List<string>();

            //Ensure line feed+carriage return is converted to line feed only
            applicationCatalogQueryResultFromWMI = applicationCatalogQueryResultFromWMI.Replace("\r\n", "\n");

            // Grab each application from the content of the appCatalog.
            int nextStartPosition = 1;
            // nextStartPosition is one past the start of the current block, so each search begins
            // just after the last marker found and the Substring calls subtract one.
            int foundStartPosition = -1;

            while (true)
            {
                // The search runs on an upper-cased copy, so the marker matches in any letter
                // case; the positions are then used on the original text.
                foundStartPosition = applicationCatalogQueryResultFromWMI.ToUpperInvariant().IndexOf("APPLICABILITYCONDITION=", nextStartPosition);
                if (foundStartPosition == -1)
                {
                    break;
                }
                else
                {
                    // Example:
                    // "a\nApplicabilityCondition=x\nModelID=m1\nApplicabilityCondition=y\nModelID=m2"
                    // first gives block "a\n" (adds ""), then the block from the first marker up
                    // to the second (adds "m1").
                    string oneLine = applicationCatalogQueryResultFromWMI.Substring(nextStartPosition - 1, foundStartPosition - (nextStartPosition - 1));
                    modelIds.Add(GetPropertyValue(oneLine.Split("\n".ToCharArray()), "ModelID"));
                    nextStartPosition = foundStartPosition + 1;
                }
            }

            // The text after the last marker forms the final block, "m2" in the example, so the
            // list comes out as "", "m1", "m2".
            string lastApp = applicationCatalogQueryResultFromWMI.Substring(nextStartPosition - 1);
            modelIds.Add(GetPropertyValue(lastApp.Split("\n".ToCharArray()), "ModelID"));

            return modelIds;
        }

        /// <summary>
        /// Changes only the Status of the record, which stays in Service Manager; the result is
        /// true unless an exception is thrown.
        /// </summary>
        public bool MarkSMApplicationAsDeleted(string modelId)
        {
            bool result = true;
            IWrappedManagementObject appObject = GetApplication(modelId);
            appObject["Status"] = ApplicationStatusDeleted;
            appObject.Commit();
            return result;
        }



        /// <summary>
        /// Applies one application record to Service Manager. The record is lines of Name=Value
        /// pairs. GetOperationType decides the path: skip, set dates and status for Update, create
        /// for Insert, or set Deleted for Delete. Every path that writes then sets the same display
        /// properties, commits and links owners and support users. Exceptions are caught, and
        /// errorMessage names the last property being set.
        /// </summary>
        public bool ProcessApplicationInstance(string applicationInstance, string[] applicationOwners, string[] applicationSupport, out string errorMessage)
        {
            bool isSuccess = true;

            errorMessage = string.Empty;

            // Lines are split on line feeds only; GetPropertyValue trims values, so a trailing
            // carriage return does not reach the stored properties.
            string[] splitValues = applicationInstance.Split("\n".ToCharArray());
            // Both arrays are copied before the try block, so a null array throws to the caller
            // instead of being reported through errorMessage.
            List<string> tempApplicationOwners = applicationOwners.ToList();
            List<string> tempApplicationSupport = applicationSupport.ToList();

            // Updated before each property assignment so the catch can report where it failed, for
            // example "DateCreated:::" followed by the exception text.
            string strMessage = string.Empty;
            try
            {
                IWrappedManagementObject applicationInstanceObject = GetApplication(GetPropertyValue(splitValues, "ModelID"));

                OperationType operationType = GetOperationType(applicationInstanceObject, splitValues);

                // Returning true here leaves errorMessage empty and writes nothing, so the caller
                // can go on with the next application.
                if (operationType == OperationType.UpdateNoChanges || operationType == OperationType.NothingToDo)
                {
                    //Don't update SM Service Catalog as there are no changes or the application is to be ignored, continue processing other applications
                    return true;
                }

                IDataAccessProvider siteSmServiceCatalog = DataAccessFactory.GetDataAccessProvider(_smServerName);
                //Get Application status enumerations
                ManagementPackEnumeration appStatusAvailable = siteSmServiceCatalog.GetManagementPack(_mpName).GetEnumeration("ApplicationStatus.Available");
                ManagementPackEnumeration appStatusDeleted = siteSmServiceCatalog.GetManagementPack(_mpName).GetEnumeration("ApplicationStatus.Deleted");

                switch (operationType)
                {
                    case OperationType.Update:
                        // Both timestamps are taken from the site record, which makes the next
                        // GetOperationType comparison return UpdateNoChanges until the site
                        // changes again.
                        applicationInstanceObject["DateCreated"] = ManagementDateTimeConverter.ToDateTime(GetPropertyValue(splitValues, "DateCreated"));
                        applicationInstanceObject["LastModified"] = ManagementDateTimeConverter.ToDateTime(GetPropertyValue(splitValues, "DateLastModified"));

                        //Set Available status when the application is neither superseded nor expired
                        Boolean isSuperseded = false;
                        Boolean isExpired = false;
                        // Available is set only when both flags parse and both are false;
                        // otherwise Status keeps its stored value.
                        if (Boolean.TryParse(GetPropertyValue(splitValues, "IsSuperseded"), out isSuperseded) && Boolean.TryParse(GetPropertyValue(splitValues, "IsExpired"), out isExpired) && !isExpired && !isSuperseded)
                        {
                            applicationInstanceObject["Status"] = appStatusAvailable;
                            break;
                        }

                        break;
                    case OperationType.Insert:
                        // A new object is created here but is not committed until the shared block
                        // below has set its display properties.
                        if (siteSmServiceCatalog.IsConnected)
                        {
                            applicationInstanceObject = siteSmServiceCatalog.GetMpAccess(_mpName).CreateObject(_className);
                            strMessage = "CM_Unique_ID";
                            // The lookup is not case-sensitive, so "ModelId" finds the ModelID
                            // line.
                            applicationInstanceObject["CM_Unique_ID"] = GetPropertyValue(splitValues, "ModelId");
                            strMessage = "CM_SiteCode";
                            applicationInstanceObject["CM_SiteCode"] = GetPropertyValue(splitValues, "SourceSite");
                            strMessage = "DateCreated";
                            DateTime convertedDateCreated = ManagementDateTimeConverter.ToDateTime(GetPropertyValue(splitValues, "DateCreated"));
                            applicationInstanceObject["DateCreated"] = convertedDateCreated;
                            strMessage = "LastModified";
                            // GetPropertyValue matches by substring, so a LastModified lookup also
                            // finds a line such as DateLastModified=.
                            DateTime convertedLastModified = ManagementDateTimeConverter.ToDateTime(GetPropertyValue(splitValues, "LastModified"));
                            applicationInstanceObject["LastModified"] = convertedLastModified;
                            if (!siteSmServiceCatalog.IsConnected)
                            {
                                errorMessage = "NOT connected to SM!";
                                return false;
                            }
                            break;
                        }
                        else
                        {
                            errorMessage = "NOT connected to SM!";
                            return false;
                        }
                    case OperationType.Delete:
                        try
                        {
                            // A failure here is recorded, but processing continues and the shared
                            // block below still commits the object.
                            applicationInstanceObject["Status"] = appStatusDeleted;
                        }
                        catch (Exception ex)
                        {
                            errorMessage = ex.ToString();
                            isSuccess = false;
                        }
                        break;
                    default:
                        break;
                }

                // Insert, Update and Delete all go through this block, so display properties are
                // refreshed even on records being marked Deleted.
                if (siteSmServiceCatalog.IsConnected)
                {
                    strMessage = "DisplayName";
                    // Both DisplayName and Name are filled from LocalizedDisplayName.
                    applicationInstanceObject["DisplayName"] = GetPropertyValue(splitValues, "LocalizedDisplayName");
                    strMessage = "ModelName";
                    applicationInstanceObject["ModelName"] = GetPropertyValue(splitValues, "ModelName");
                    strMessage = "Name";
                    applicationInstanceObject["Name"] = GetPropertyValue(splitValues, "LocalizedDisplayName");
                    strMessage = "Manufacturer";
                    applicationInstanceObject["Manufacturer"] = GetPropertyValue(splitValues, "Manufacturer");
                    strMessage = "Comments";
                    applicationInstanceObject["Comments"] = GetPropertyValue(splitValues, "LocalizedDescription");
                    strMessage = "SoftwareVersion";
                    applicationInstanceObject["SoftwareVersion"] = GetPropertyValue(splitValues, "SoftwareVersion");
                    
                    strMessage = "OptionalReference";
                    applicationInstanceObject["OptionalReference"] = GetPropertyValue(splitValues, "LocalizedCategoryInstanceNames");

                    if (!siteSmServiceCatalog.IsConnected)
                    {
                        errorMessage = "NOT connected to SM!";
                        return false;
                    }

                    strMessage = "ALL SET";
                    if (siteSmServiceCatalog.IsConnected)
                    {
                        // The single commit for all three operations; before it, Insert exists
                        // only in memory.
                        applicationInstanceObject.Commit();
                    }
                    else
                    {
                        errorMessage = "NOT connected to SM Server";
                        isSuccess = false;

                    }
                    // Relationships are created only when at least one owner or support id was
                    // passed in.
                    if (tempApplicationOwners != null || tempApplicationSupport != null)
                    {
                        if (tempApplicationOwners.Count() != 0 || tempApplicationSupport.Count() != 0)
                        {
                            // The update call is placed first in the expression so it runs even
                            // when isSuccess is already false.
                            isSuccess = UpdateApplicationAppOwnerAndContact(applicationInstanceObject, tempApplicationOwners, tempApplicationSupport) && isSuccess;
                        }
                    }
                    
                }
                else
                {
                    errorMessage = "NOT connected to SM!";
                    isSuccess = false;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                // The text before ":::" names the property being set when the exception occurred,
                // or "ALL SET" once all properties were assigned.
                errorMessage = strMessage + ":::" + ex.ToString();
            }
            return isSuccess;
        }

        /// <summary>
        /// Returns the CM_Unique_ID of every stored application, or an empty list when none exist.
        /// </summary>
        private List<string> GetAllSMApplicationIds()
        {
            List<string> returnedValue = new List<string>();

            IDataAccessProvider siteSmServiceCatalog = DataAccessFactory.GetDataAccessProvider(_smServerName);
            IEnumerable<IWrappedManagementObject> returnedObjects = siteSmServiceCatalog.GetMpAccess(_mpName).ObjectQuery(_className);
            if ((returnedObjects != null))
            {
                if (returnedObjects.Count() != 0)
                {
                    returnedValue.AddRange(returnedObjects.Select(anApplicationInstance => anApplicationInstance["CM_Unique_ID"].ToString()));
                }
            }

            return returnedValue;
        }


        /// <summary>
        /// Finds an application by CM_Unique_ID; with several matches the first one is returned,
        /// and with none the result is null.
        /// </summary>
        private IWrappedManagementObject GetApplication(string modelId)
        {
            IWrappedManagementObject returnedObject = null;

            IDataAccessProvider siteSm = DataAccessFactory.GetDataAccessProvider(_smServerName);
            CriteriaBuilder cb = new CriteriaBuilder();
            cb.Add(cb.SimpleExpression(_className, "CM_Unique_ID", CriteriaOperatorType.Equals, modelId));
            IEnumerable<IWrappedManagementObject> application = siteSm.GetMpAccess(_mpName).ObjectQuery(_className, cb);
            if (application.Count() != 0)
            {
                returnedObject = application.First();
            }

            return returnedObject;
        }

        /// <summary>
        /// Scans the lines in order and returns the trimmed value of the first line that contains
        /// propertyName followed by "=", in any letter case. Because this is a substring match,
        /// "ModelID" would also match a line "XModelID=v". A line with more than one "=" is
        /// skipped, and the result is empty when nothing matches.
        /// </summary>
        public string GetPropertyValue(string[] valueArray, string propertyName)
        {
            string returnValue = string.Empty;
            foreach (string propertyValuePair in valueArray)
            {
                if (propertyValuePair.ToUpperInvariant().Contains(propertyName.ToUpperInvariant() + "="))
                {
                    // For "Name=a=b" the split gives three parts, so the line is skipped and
                    // scanning goes on.
                    if (propertyValuePair.Split('=').Length == 2)
                    {
                        returnValue = propertyValuePair.Split('=')[1].Trim();
                        break;
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the CM_Unique_ID of the first application whose ModelName matches exactly, or an
        /// empty string when there is none.
        /// </summary>
        public string GetApplicationGuidFromModelName(string modelName)
        {
            string returnValue = string.Empty;

            IDataAccessProvider siteSmServiceCatalog = DataAccessFactory.GetDataAccessProvider(_smServerName);
            CriteriaBuilder cb = new CriteriaBuilder();
            cb.Add(cb.SimpleExpression(_className, "ModelName", CriteriaOperatorType.Equals, modelName));
            IEnumerable<IWrappedManagementObject> returnedObjects = siteSmServiceCatalog.GetMpAccess(_mpName).ObjectQuery(_className, cb);
            if (returnedObjects.Count() != 0)
            {
                IWrappedManagementObject application = returnedObjects.First();
                returnValue = application["CM_Unique_ID"].ToString();
            }

            return returnValue;
        }
    }
}
