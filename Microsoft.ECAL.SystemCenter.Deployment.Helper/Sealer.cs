/*
 * Holds the settings for sealing a management pack and runs the seal in one call. Callers set
 * FileName and the other properties, then call SealManagementPack. That method checks the file
 * name, builds FastAssemblyWriterSettings from the stored values and passes the file to
 * FastAssemblyWriter.WriteManagementPack. It reports an integer status instead of throwing: 0 on
 * success and -1 on any failure.
 */
using Microsoft.EnterpriseManagement.Packaging;
using System;

namespace Microsoft.ECAL.SystemCenter.Deployment.Helper
{
    public class Sealer
    {
        private enum ReturnCodes
        {
            Succeeded = 0,
            Failed = -1
        }

        private string _fileName;
        private string _companyName;
        private string _copyright;
        private string _outputDirectory;
        private string _keyFilePath;
        private bool _delaySign;

        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                if (_fileName != value)
                {
                    _fileName = value;
                }
            }
        }


        public string CompanyName
        {
            get
            {
                return _companyName;
            }
            set
            {
                if (_companyName != value)
                {
                    _companyName = value;
                }
            }
        }


        public string Copyright
        {
            get
            {
                return _copyright;
            }
            set
            {
                if (_copyright != value)
                {
                    _copyright = value;
                }
            }
        }    


        public string OutputDirectory
        {
            get
            {
                return _outputDirectory;
            }
            set
            {
                if (_outputDirectory != value)
                {
                    _outputDirectory = value;
                }
            }
        }

        public string KeyFilePath
        {
            get
            {
                return _keyFilePath;
            }
            set
            {
                if (_keyFilePath != value)
                {
                    _keyFilePath = value;
                }
            }
        }

        public bool DelaySign
        {
            get
            {
                return _delaySign;
            }
            set
            {
                if (_delaySign != value)
                {
                    _delaySign = value;
                }
            }
        }

        /// <summary>
        /// Returns 0 only when WriteManagementPack completes. Any check failure or writer exception
        /// gives -1, and the exception text is not kept, so callers see only the code.
        /// </summary>
        public int SealManagementPack()
        {
            int sealMPResult = (int)ReturnCodes.Failed;

            try
            {
                // A null or empty name fails here, before any settings are built.
                if (String.IsNullOrEmpty(_fileName))
                {
                    throw new ApplicationException("No Filename Specified");
                }

                // The comparison ignores case, so a name whose ending differs from
                // FastAssemblyWriter.XmlExtension only in letter case is accepted.
                if (!_fileName.EndsWith(FastAssemblyWriter.XmlExtension, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("Invalid file extension for file: " + _fileName);
                }


                // Company name, key file path and delay-sign flag are passed exactly as stored,
                // with no checks here. A null or unusable key file surfaces only if the writer
                // rejects it, and then comes back as -1.
                FastAssemblyWriterSettings settings = new FastAssemblyWriterSettings(_companyName, _keyFilePath, _delaySign);

                settings.Copyright = _copyright;

                // A null or empty directory leaves the settings' own output directory in place.
                if (!String.IsNullOrEmpty(_outputDirectory))
                {
                    settings.OutputDirectory = _outputDirectory;
                }

                FastAssemblyWriter fastPackage = new FastAssemblyWriter(settings);
                fastPackage.WriteManagementPack(_fileName);


                sealMPResult = (int)ReturnCodes.Succeeded;
            }
            catch (Exception exp)
            {
                // Every exception lands here, including the two validation errors thrown above,
                // and all of them map to the same -1.
                exp.ToString();
                sealMPResult = (int)ReturnCodes.Failed;
            }
            return sealMPResult;

        }
    }
}
