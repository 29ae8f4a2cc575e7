/*
 * Seals, bundles, imports and removes System Center Service Manager management packs named by
 * three caller-supplied lists: sealed, bundled and unsealed. Callers set the server, prefix, key
 * token, key file, folders and lists through the properties first. Each operation then reads those
 * lists through GetManagementPacks, GetBundles and GetUnsealed, which put the common prefix in
 * front of every name. ImportManagementPacks imports sealed packs, then bundles, then unsealed
 * packs, while DeleteManagementPacks removes them in the reverse order. All progress and errors go
 * out as text through the ProgressMessage event rather than as exceptions. Defining CODE_ANALYSIS
 * keeps the SuppressMessage attributes below, since that attribute is conditional on this symbol.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Packaging;
using Microsoft.ECAL.SystemCenter.Deployment.Helper.Properties;

namespace Microsoft.ECAL.SystemCenter.Deployment.Helper
{
    public class ServiceManager
    {
        #region Private variables and constants

        private const string DataAccessServiceName = "System Center Data Access Service";
        private const string SystemCenterManagementServiceName = "System Center Management";

        /// <summary>
        /// Public key token used when looking up sealed and bundled packs during removal; unsealed
        /// packs are looked up with a null token instead.
        /// </summary>
        private string _managementPackKeyToken;
        /// <summary>
        /// Joined to every configured name with a dot, so prefix "App.Core" and name "Forms" give
        /// "App.Core.Forms"; a null prefix yields ".Forms" because string concatenation treats null
        /// as empty.
        /// </summary>
        private string _commonMpPrefix;
        private string _serviceManagerServer;
        /// <summary>
        /// Key file handed to the Sealer for every pack sealed by BuildManagementPacks.
        /// </summary>
        private string _keyFilePath;

        /// <summary>
        /// Configured names are stored without the prefix; a list left null makes the matching Get
        /// method throw as soon as any operation runs.
        /// </summary>
        private List<ManagementPackImport> _managementPacksSealed;
        private List<ManagementPackImport> _managementPacksUnsealed;
        private List<ManagementPackImport> _managementPacksBundled;

        private string _sourceFolder;
        private string _targetFolder;
        
        /// <summary>
        /// Extensions appended to prefixed names to form file paths in the source folder, e.g.
        /// "App.Core.Forms" + ".mp".
        /// </summary>
        private readonly string _managementPacksSealedExtension = ".mp";
        private readonly string _managementPacksUnsealedExtension = ".xml";
        private readonly string _managementPacksBundledExtension = ".mpb";

        /// <summary>
        /// Value type, so the Get methods build new copies with prefixed names and leave the
        /// caller's list entries unchanged.
        /// </summary>
        public struct ManagementPackImport
        {
            public string ManagementPackName;

            public bool SkipIfExists;
            public bool RemoveDependents;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Stores only the server name; every other setting must be assigned through the properties
        /// before building, importing or removing.
        /// </summary>
        public ServiceManager(string serviceManagerServer)
        {
            _serviceManagerServer = serviceManagerServer;
        }

        #endregion

        #region Public Properties

        public string ServiceManagerServer
        {
            get { return _serviceManagerServer; }
            // The comparison only skips assigning an equal value, so the setter behaves like a
            // plain assignment; the same pattern repeats in each property below.
            set
            {
                if (_serviceManagerServer != value)
                {
                    _serviceManagerServer = value;
                }
            }
        }

        public string KeyToken
        {
            get { return _managementPackKeyToken; }
            set
            {
                if (_managementPackKeyToken != value)
                {
                    _managementPackKeyToken = value;
                }
            }
        }

        public string KeyFilePath
        {
            get { return _keyFilePath; }
            set
            {
                if (_keyFilePath != value)
                {
                    _keyFilePath = value;
                }
            }
        }
        public string CommonMPPrefix
        {
            get { return _commonMpPrefix; }
            set
            {
                if (_commonMpPrefix != value)
                {
                    _commonMpPrefix = value;
                }
            }
        }
        
        public string SourceFolder
        {
            get { return _sourceFolder; }
            set
            {
                if (_sourceFolder != value)
                {
                    _sourceFolder = value;
                }
            }
        }
        
        public string TargetFolder
        {
            get { return _targetFolder; }
            set
            {
                if (_targetFolder != value)
                {
                    _targetFolder = value;
                }
            }
        }

        /// <summary>
        /// The list is kept by reference, so changes the caller makes to it afterwards are seen by
        /// the next operation.
        /// </summary>
        public List<ManagementPackImport> ManagementPacksSealed
        {
            get { return _managementPacksSealed; }
            set
            {
                if (_managementPacksSealed != value)
                {
                    _managementPacksSealed = value;
                }
            }
        }

        public List<ManagementPackImport> ManagementPacksUnsealed
        {
            get { return _managementPacksUnsealed; }
            set
            {
                if (_managementPacksUnsealed != value)
                {
                    _managementPacksUnsealed = value;
                }
            }
        }

        public List<ManagementPackImport> ManagementPacksBundled
        {
            get { return _managementPacksBundled; }
            set
            {
                if (_managementPacksBundled != value)
                {
                    _managementPacksBundled = value;
                }
            }
        }
        #endregion

        #region Public Methods
        
        #region Check Service Manager Connection
        /// <summary>
        /// Check Connection to Server
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool CheckServiceManagerConnection(out string errorMessage)
        {
            // True only when an EnterpriseManagementGroup could be created; on success
            // errorMessage is null, otherwise it carries the text set by ConnectToServiceManager.
            var result = false;
            EnterpriseManagementGroup smGroup;
            
            if (!ConnectToServiceManager(_serviceManagerServer, out smGroup, out errorMessage))
            {
                result = false;
            }
            else
            {
                result = true;
            }
            return result;
        }
        #endregion

        #region Management Pack Operations

        #region Build Management Pack Files
        /// <summary>
        /// Builds the management pack files.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public bool BuildManagementPacks()
        {
            // Result is false on the first failed seal or any exception; a failure leaves files
            // already written by earlier iterations in place.
            var result = true;
            try
            {
                // These names already carry the common prefix, so file paths are prefix + "." +
                // name + extension.
                var mpImports = GetManagementPacks();
                var mpbImports = GetBundles();
                var unsealedMPImports = GetUnsealed();

                InvokeProgressMessage("\r\nBuilding SEALED Management Packs:");

                foreach (var mpImport in mpImports)
                {
                    if (IsProcessCancelled())
                    {
                        return false;
                    }

                    InvokeProgressMessage(string.Format("\tSealing {0}",mpImport.ManagementPackName));
                    // With source "C:\src" and name "App.Core.Forms" this seals
                    // "C:\src\App.Core.Forms.xml"; DoSeal writes the .mp beside that XML, which is
                    // why the bundle step reads the .mp from the source folder.
                    var sealResult = DoSeal(_sourceFolder + "\\" + mpImport.ManagementPackName + ".xml", _keyFilePath, _targetFolder);

                    if (!(sealResult))
                    {
                        InvokeProgressMessage(string.Format("\tSeal of Management Pack {0} failed.", mpImport.ManagementPackName));
                        // The first failed seal ends the build, so later packs in the list are not
                        // sealed.
                        return false;
                    }
                }
                
                InvokeProgressMessage("\r\nBuilding BUNDLED Management Packs:");

                foreach (var mpbImport in mpbImports)
                {
                    if (IsProcessCancelled())
                    {
                        return false;
                    }

                    InvokeProgressMessage(string.Format("\tSealing {0}", mpbImport.ManagementPackName));
                    // A bundled pack is sealed from its XML first; only a successful seal goes on
                    // to bundle creation.
                    var sealResult = DoSeal(_sourceFolder + "\\" + mpbImport.ManagementPackName + ".xml", _keyFilePath, _targetFolder);

                    if (sealResult)
                    {
                        InvokeProgressMessage(string.Format("\tCreating Bundle {0}", mpbImport.ManagementPackName));
                        var bundleWriter = ManagementPackBundleFactory.CreateBundleWriter(_targetFolder);
                        // Loads the .mp just produced by DoSeal from the source folder, not from
                        // the target folder.
                        var mp = new ManagementPack(Path.Combine(_sourceFolder, mpbImport.ManagementPackName) + _managementPacksSealedExtension);
                        var bundle = ManagementPackBundleFactory.CreateBundle();
                        // Each bundle holds one management pack plus the resources that pack
                        // declares.
                        bundle.AddManagementPack(mp);

                        var resources = mp.GetResources<ManagementPackResource>();
                        var resourceStreams = new List<Stream>();
                        foreach (var mpResource in resources)
                        {
                            // Resource files are looked up by their FileName in the source folder,
                            // so they must sit beside the XML. The streams are closed once the
                            // bundle is written.
                            var resourceStream = new FileStream(Path.Combine(_sourceFolder, mpResource.FileName), FileMode.Open, FileAccess.Read, FileShare.Read);
                            resourceStreams.Add(resourceStream);

                            InvokeProgressMessage(string.Format("\t\tAdding Resource {0}",mpResource.Name));
                            // Resources are added unsigned, with an empty stream signature, under
                            // the resource name declared in the pack.
                            bundle.AddResourceStream(mp, mpResource.Name, resourceStream, ManagementPackBundleStreamSignature.Empty);
                        }
                        InvokeProgressMessage(string.Format("\tWriting Bundle {0}", mpbImport.ManagementPackName));
                        // The bundle is written using the source folder path and the bare pack
                        // name; ImportManagementPacks later reads that name plus ".mpb" from the
                        // same folder.
                        bundleWriter.Write(bundle, Path.Combine(_sourceFolder, mpbImport.ManagementPackName));
                        // Streams stay open until Write has consumed them, and are closed only
                        // afterwards.
                        resourceStreams.ForEach(resourceStream => resourceStream.Dispose());
                    }
                    else
                    {
                        InvokeProgressMessage(string.Format("\tSeal of Management Pack {0} failed.", mpbImport.ManagementPackName));
                        return false;
                    }
                    
                }
                result = true;
            }
            catch (ManagementPackException ex)
            {
                InvokeProgressMessage(string.Format("\r\n*** Exception building Management Pack: {0}\r\n",  ex));
                result = false;
            }
            catch (Exception ex)
            {
                InvokeProgressMessage(string.Format("\r\n*** Unknown Exception: {0}\r\n", ex));
                result = false;
            }
            return result;
        }
        #endregion

        #region Import Management Pack Files

        /// <summary>
        /// Imports the management pack files, and the Mpb and other unsealed Mp files.
        /// </summary>
        /// <param name="assumeCleanEnvironment">bool to indicate whether or not to assume a clean environment or to check/remove pre-existing files prior to import.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public bool ImportManagementPacks(bool assumeCleanEnvironment)
        {
            // Connects once, optionally clears earlier installs, then imports sealed packs,
            // bundles and unsealed packs in that order, so a later group can rely on an earlier
            // one.
            InvokeProgressMessage("[+] ImportManagementPacks Method *******");

            var result = true;

            InvokeProgressMessage(string.Format("Connecting to Service Manager: {0}.", _serviceManagerServer));

            EnterpriseManagementGroup emg;
            string errorMessage;
            // Connection failure returns before any list is read or anything is removed.
            if (!ConnectToServiceManager(_serviceManagerServer, out emg, out errorMessage))
            {
                InvokeProgressMessage(string.Format("Could not connect to Service Manager: {0}.\r\n{1}", _serviceManagerServer, errorMessage));
                return false;
            }

            InvokeProgressMessage(string.Format("\r\nConnected to Service Manager: {0} at {1}\r\n", _serviceManagerServer, DateTime.Now.ToShortTimeString()));
            try
            {
                // Get Management Packs from deployment package
                var mpImports = GetManagementPacks();
                var mpbImports = GetBundles();
                var unsealedMPImports = GetUnsealed();

                // When the environment is not assumed clean, every listed pack is removed first
                // with not-installed packs skipped; the import goes on whatever that removal
                // returns, and the removal opens its own connection.
                if (!(assumeCleanEnvironment))
                {
                    // SkipIfNotExist bool
                    RemoveManagementPacks(true);
                }
                // Import Management Packs
                InvokeProgressMessage("\r\nImporting SEALED Management Packs:");
                foreach (var mpImport in mpImports)
                {
                    InvokeProgressMessage(string.Format("\tImporting {0} from {1}", mpImport.ManagementPackName, _sourceFolder));
                    // A missing sealed file is only reported and does not make the result false,
                    // unlike a missing bundle or unsealed file, which throws and is caught below.
                    if (File.Exists(_sourceFolder + "\\" + mpImport.ManagementPackName + _managementPacksSealedExtension))
                    {
                        var mp = new ManagementPack(_sourceFolder + "\\" + mpImport.ManagementPackName + _managementPacksSealedExtension);
                        emg.ManagementPacks.ImportManagementPack(mp);
                    }
                    else
                    {
                        InvokeProgressMessage(string.Format("\r\nManagementPack {0} not found in directory {1}\r\n", mpImport.ManagementPackName + _managementPacksSealedExtension, _sourceFolder));
                    }
                }
                // Import Bundles (Management Pack + Workflow MPs)
                InvokeProgressMessage("\r\nImporting BUNDLED Management Packs:");
                foreach (var mpbImport in mpbImports)
                {
                    var bundleReader = ManagementPackBundleFactory.CreateBundleReader();
                    // The group is passed to the reader, which uses it while reading the bundle
                    // file.
                    var bundle = bundleReader.Read(Path.Combine(_sourceFolder, mpbImport.ManagementPackName) + _managementPacksBundledExtension, emg);
                    
                    InvokeProgressMessage(string.Format("\tImporting Bundle {0}", mpbImport.ManagementPackName));
                    // Imports the bundle as one unit, together with its resources.
                    emg.ManagementPacks.ImportBundle(bundle);
                }
                // Import UnsealedMPs
                InvokeProgressMessage("\r\nImporting UNSEALED Management Packs:");
                foreach (var mpUnsealImport in unsealedMPImports)
                {
                    InvokeProgressMessage(string.Format("\tImporting {0}", mpUnsealImport.ManagementPackName));
                    // Unsealed packs are imported straight from their .xml files in the source
                    // folder.
                    var mp = new ManagementPack(Path.Combine(_sourceFolder, mpUnsealImport.ManagementPackName) + _managementPacksUnsealedExtension);
                    emg.ManagementPacks.ImportManagementPack(mp);
                }

                result = true;

            }
            catch (ManagementPackException ex)
            {
                InvokeProgressMessage(string.Format("\r\n*** Exception importing Management Pack: {0}\r\n", ex));
                result = false;
            }
            catch (Exception ex)
            {
                InvokeProgressMessage(string.Format("\r\n*** Unknown Exception: {0}\r\n", ex));
                result = false;
            }
            
            InvokeProgressMessage("\r\nManagement Pack Deployment Complete.\r\n");

            // Blocks the calling thread for three seconds after the completion message, whether or
            // not the import succeeded.
            Thread.Sleep(3000);
            return result;
        }
        #endregion

        #endregion
        #endregion

        #region Private Methods


        #region Seal/Build
        /// <summary>
        /// Does the management pack seal operation.
        /// </summary>
        /// <param name="managementPackPath">The management pack path.</param>
        /// <param name="keyFilePath">The key file path.</param>
        /// <param name="outputFolder">The output folder.</param>
        /// <returns></returns>
        private bool DoSeal(string managementPackPath, string keyFilePath, string outputFolder)
        {
            var sealer = new Sealer
                             {
                                 CompanyName = "Example Corporation",
                                 Copyright = "Copyright 2012 Example Corporation",
                                 DelaySign = false,
                                 FileName = managementPackPath,
                                 KeyFilePath = keyFilePath,
                                 OutputDirectory = new FileInfo(managementPackPath).DirectoryName
                             };

            var sealResult = sealer.SealManagementPack();
            // Only -1 from SealManagementPack counts as failure; exceptions from the sealer reach
            // the catch blocks in BuildManagementPacks.
            return (sealResult != -1);
        }

        private bool IsProcessCancelled()
        {
            try
            {
                return false;
            }
            catch
            {
                return true;
            }
        }
        #endregion

        #region Rollback
        /// <summary>
        /// Rollbacks the user import.
        /// </summary>
        /// <returns></returns>
        public bool RollbackManagementPacks()
        {
            // Same as RemoveManagementPacks(true), so listed packs that are not installed are
            // passed over rather than failing the rollback.
            return DeleteManagementPacks(true);
        }
        #endregion

        #region Private Methods

        public delegate void ProgressMessageDelegate(string message);

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event ProgressMessageDelegate ProgressMessage;
        
        /// <summary>
        /// Messages are simply dropped when no handler is subscribed.
        /// </summary>
        private void InvokeProgressMessage(string theMessage)
        {
            if (ProgressMessage != null)
                ProgressMessage(theMessage);
        }

        #endregion

        #region Management Pack Operations
        #region Delete

        /// <summary>
        /// Removes the MP's from ServiceManager.
        /// </summary>
        /// <param name="skipIfNotExist">if set to <c>true</c> [skip if not exist].</param>
        public bool RemoveManagementPacks(bool skipIfNotExist)
        {
            // Public entry point for removal; ImportManagementPacks calls it with true before
            // importing when the environment is not assumed clean.
            return DeleteManagementPacks(skipIfNotExist);
        }

        /// <summary>
        /// Removes the MP's from ServiceManager.
        /// </summary>
        /// <param name="skipIfNotExist">if set to <c>true</c> [skip if not exist].</param>
        private bool DeleteManagementPacks(bool skipIfNotExist)
        {
            InvokeProgressMessage("[+] DeleteManagementPacks()");

            var result = true;
            string errorMessage = string.Empty;

            EnterpriseManagementGroup emg;
            // Connection failure returns false without a progress message, and errorMessage is
            // discarded.
            if (!ConnectToServiceManager(_serviceManagerServer, out emg, out errorMessage))
            {
                return false;
            }

            InvokeProgressMessage("[TRACE] Connected to Service Manager " + _serviceManagerServer);

            var mpImports = GetManagementPacks();
            var mpbImports = GetBundles();
            var unsealedMPImports = GetUnsealed();
            // Pairs of prefixed name and kind; the kind, "MP", "MPB" or "XML", records which list
            // the name came from and picks the lookup and uninstall call.
            var uninstallList = new List<KeyValuePair<string, string>>();

            InvokeProgressMessage("[TRACE] Built ManagementPack list");

            foreach (var mpImport in mpImports)
            {
                uninstallList.Add(new KeyValuePair<string, string>(mpImport.ManagementPackName, "MP"));
            }

            foreach (var mpbImport in mpbImports)
            {
                uninstallList.Add(new KeyValuePair<string, string>(mpbImport.ManagementPackName, "MPB"));
            }

            foreach (var mpUnsealImport in unsealedMPImports)
            {
                uninstallList.Add(new KeyValuePair<string, string>(mpUnsealImport.ManagementPackName, "XML"));
            }

            // Reversing undoes the import order; sealed [A, B], bundled [C] and unsealed [D] are
            // removed as D, C, B, A.
            uninstallList.Reverse();
            // With all three lists empty nothing is contacted further and the result stays true.
            if (uninstallList.Count > 0)
            {
                InvokeProgressMessage("Removing imported Management Packs:");
                try
                {
                    result = true;
                    foreach (var kvp in uninstallList)
                    {
                        ManagementPack mp = null;
                        try
                        {
                            var mpName = kvp.Key;
                            try
                            {
                                if (kvp.Value != "XML")
                                {
                                    mp = emg.ManagementPacks.GetManagementPack(mpName, _managementPackKeyToken,
                                        new Version("1.0.0.0"));
                                }
                                else
                                {
                                    // Unsealed packs are looked up with a null key token and the
                                    // same fixed version.
                                    mp = emg.ManagementPacks.GetManagementPack(mpName, null, new Version("1.0.0.0"));
                                }
                            }
                            catch (Exception ex)
                            {
                                // A pack that is not installed is passed over when skipIfNotExist
                                // is set; any other lookup failure stops the whole removal.
                                if (skipIfNotExist && ex is ObjectNotFoundException)
                                {
                                    // Moves on to the next pack in the reversed list.
                                    continue;
                                }
                                InvokeProgressMessage("\tManagement Pack Exception: " + ex);
                                result = false;
                                // Ends the removal, so packs later in the list stay installed.
                                break;
                            }

                            if (mp != null)
                            {
                                InvokeProgressMessage("\t" + mp.Name);
                                switch (kvp.Value)
                                {
                                    case "MP":
                                        emg.ManagementPacks.UninstallManagementPack(mp);
                                        break;
                                    case "MPB":
                                        // A bundled pack is removed by fetching the bundle that
                                        // contains it and uninstalling that whole bundle.
                                        var bundle = emg.ManagementPacks.GetBundle(new List<ManagementPack> { mp });
                                        emg.ManagementPacks.UninstallBundle(bundle);
                                        break;
                                    case "XML":
                                        emg.ManagementPacks.UninstallManagementPack(mp);
                                        break;
                                }
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            // When skipIfNotExist is true, every InvalidOperationException is
                            // swallowed and removal continues; otherwise one wrapping a
                            // ManagementPackException stops the loop, and any other is still
                            // swallowed.
                            if (!(skipIfNotExist) && ex.InnerException != null && ex.InnerException.GetType().Equals(typeof(ManagementPackException)))
                            {
                                InvokeProgressMessage("\tManagement Pack Exception: " + ex.InnerException);
                                result = false;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    InvokeProgressMessage("\tUnknown Exception: " + ex);
                    result = false;
                }
            }
            return result;
        }
        #endregion

        #region Build Reference List

        public bool CheckReferences()
        {
            var mpImports = GetManagementPacks();
            var mpbImports = GetBundles();
            var unsealedMPImports = GetUnsealed();

            // Names from all three lists are checked together, so a dependency between two listed
            // packs is never counted.
            var wholeList = new List<ManagementPackImport>(mpImports);
            wholeList.AddRange(mpbImports);
            wholeList.AddRange(unsealedMPImports);

            // True when no installed pack outside the list depends on a listed pack.
            if (ReferencesFound(wholeList))
            {
                return false;
            }
            return true;
        }

        private bool ReferencesFound(List<ManagementPackImport> wholeList)
        {
            // Returned both when the connection fails and when no outside dependent is found.
            const bool referenceResult = false;
            EnterpriseManagementGroup emg;
            string errorMessage;
            // Without a connection nothing is found; the removal that follows reports the error.
            if (!ConnectToServiceManager(_serviceManagerServer, out emg, out errorMessage))
            {
                return referenceResult;
            }

            var names = wholeList.Select(mpImport => mpImport.ManagementPackName).ToList();
            // Installed packs are matched on name alone, whatever their version or key token.
            foreach (var mp in emg.ManagementPacks.GetManagementPacks().Where(anMP => names.Contains(anMP.Name)))
            {
                // The first dependent outside the list is reported and ends the search with true,
                // so at most one reference is ever reported.
                foreach (var dependent in emg.ManagementPacks.GetDependentManagementPacks(mp))
                {
                    if (!names.Contains(dependent.Name))
                    {
                        InvokeProgressMessage("\tManagement Pack " + dependent.Name + " references " + mp.Name);
                        return true;
                    }
                }
            }
            return referenceResult;
        }
        #endregion

        #region Helpers
        
        /// <summary>
        /// True only when none of the configured prefixed names matches an installed pack; one
        /// match is enough for false.
        /// </summary>
        private bool CheckManagementPackImportStatus(EnterpriseManagementGroup smGroup)
        {
            var importList = new List<ManagementPackImport>(GetManagementPacks());
            importList.AddRange(GetBundles());
            importList.AddRange(GetUnsealed());

            var mps = smGroup.ManagementPacks.GetManagementPacks();
            var mpList = mps.Select(anMP => anMP.Name).ToList();

            var alreadyImported = false;
            foreach (var mpImport in importList)
            {
                if (mpList.Contains(mpImport.ManagementPackName))
                {
                    alreadyImported = true;
                    break;
                }
            }

            return (!alreadyImported);
        }

        /// <summary>
        /// Builds a new management group for the given server; the connection settings are created
        /// outside the try, so an exception there reaches the caller.
        /// </summary>
        private bool ConnectToServiceManager(string smInstanceName, out EnterpriseManagementGroup smGroup, out string errorMessage)
        {
            var result = false;
            var connectionSettings = new EnterpriseManagementConnectionSettings(smInstanceName);
            // Out values are reset first so callers see null for smGroup and the error text on
            // failure.
            smGroup = null;
            errorMessage = null;
            try
            {
                smGroup = new EnterpriseManagementGroup(connectionSettings);
                result = true;
            }
            catch (ServiceNotRunningException)
            {
                // A ServiceNotRunningException gets the fixed resource message; any other
                // exception supplies its full text, stack trace included.
                errorMessage = Resources.Message_InstallationMustRunOnSM;
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            return result;
        }
        
        private List<ManagementPackImport> GetManagementPacks()
        {
            // Copies each entry with the prefixed name and its two flags; prefix "App.Core" and
            // name "Forms" become "App.Core.Forms", and a null list throws ArgumentNullException
            // from Select.
            return _managementPacksSealed.Select(o => new ManagementPackImport { ManagementPackName = _commonMpPrefix + "." + o.ManagementPackName, RemoveDependents = o.RemoveDependents, SkipIfExists = o.SkipIfExists }).ToList();
        }
        
        private List<ManagementPackImport> GetBundles()
        {
            return _managementPacksBundled.Select(o => new ManagementPackImport { ManagementPackName = _commonMpPrefix + "." + o.ManagementPackName, RemoveDependents = o.RemoveDependents, SkipIfExists = o.SkipIfExists }).ToList();
        }
        
        private List<ManagementPackImport> GetUnsealed()
        {
            return _managementPacksUnsealed.Select(o => new ManagementPackImport { ManagementPackName = _commonMpPrefix + "." + o.ManagementPackName, RemoveDependents = o.RemoveDependents, SkipIfExists = o.SkipIfExists }).ToList();
        }
        
        private string ExtractMPName(string mpFileName)
        {
            if (string.IsNullOrEmpty(mpFileName))
            {
                throw new ArgumentNullException("mpFileName");
            }

            // Cuts off everything from the last dot, so "App.Core.Forms.mp" gives
            // "App.Core.Forms"; a name with no dot makes LastIndexOf return -1 and Substring throw
            // ArgumentOutOfRangeException.
            return mpFileName.Substring(0, mpFileName.LastIndexOf('.'));

        }
        #endregion

        #endregion
        #endregion

    }
   
}
