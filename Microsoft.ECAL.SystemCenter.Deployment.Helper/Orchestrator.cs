/*
 * Loads an exported runbook as an XML document, changes the Value of named variables inside it,
 * and writes the whole document back to a file. The constructor parses the file once into
 * _runbookFile. ReplaceRunbookValue and ReplaceRunbookValues edit that in-memory tree, and
 * WriteRunbookToDisk serializes it to the loaded path or to another one. Nothing reaches disk
 * until a write is called, so the order is construct, replace, then write. Each step reports "[+]"
 * on entry, "[-]" on exit and "[ERROR]" on failure through the ProgressMessage event.
 */
#define CODE_ANALYSIS
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Microsoft.ECAL.SystemCenter.Deployment.Helper
{
    public class Orchestrator
    {
        #region private fields
        private string _exportedRunbookPath;
        private string _runbookContents;
        /// <summary>
        /// Parsed runbook, and the only state the replace and write methods use. It stays null when
        /// the constructor found no file.
        /// </summary>
        private XDocument _runbookFile;
        #endregion
       
        #region Events
        public delegate void ProgressMessageDelegate(string message);
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event ProgressMessageDelegate ProgressMessage;
        #endregion

        /// <summary>
        /// Empty unless the constructor found no file. Callers must read it after construction,
        /// because no event handler can be attached while the constructor runs.
        /// </summary>
        public string _errorMessage = string.Empty;

        //#####################################################################################################
        public Orchestrator(string exportedRunbookPath)
        {
            _exportedRunbookPath = exportedRunbookPath;

            if (File.Exists(exportedRunbookPath))
            {
                // Load parses the whole file, so malformed XML throws from the constructor. A
                // missing file leaves _runbookFile null and sets _errorMessage.
                _runbookFile = XDocument.Load(exportedRunbookPath);
            }
            else
            {
                _errorMessage = "No Runbook file found.";
                InvokeProgressMessage("[ERROR] ********* No Runbook file found.");
            }
        }
        //#####################################################################################################
        public string RunbookContents
        {
            // When a document is loaded, the getter re-serializes it on every call and overwrites
            // any string stored through the setter. A set value is returned only while
            // _runbookFile is null, and the writes use the document, so text set here never
            // reaches disk.
            get 
            {
                if (_runbookFile != null)
                {
                    _runbookContents = _runbookFile.ToString();
                }
                return _runbookContents; 
            }
            set
            {
                if (_runbookContents != value)
                {
                    _runbookContents = value;
                }
            }
        }
        //#####################################################################################################
        public string ExportedRunbookPath
        {
            get { return _exportedRunbookPath; }
            // Changing the path reloads nothing; it only moves where the parameterless
            // WriteRunbookToDisk writes.
            set
            {
                if (_exportedRunbookPath != value)
                {
                    _exportedRunbookPath = value;
                }
            }
        }
        //#####################################################################################################
        public bool ReplaceRunbookValue(string valueToReplace, string newValue)
        {
            InvokeProgressMessage("[+] Replace Runbook Value");

            bool valueReplaced = true;

            // Searches only Object elements exactly three Folder levels below
            // ExportData/GlobalSettings/Variables, with ExportData as the root element. It takes
            // the first object whose Name text equals valueToReplace, so later objects with the
            // same name stay unchanged.
            XElement variableElement = _runbookFile.XPathSelectElements("ExportData/GlobalSettings/Variables/Folder/Folder/Folder/Objects/Object")
                .FirstOrDefault(obj => obj.Elements("Name").Any(name => name.Value == valueToReplace));

            if (variableElement != null)
            {
                // SetValue stores newValue as text, so XML special characters are escaped when the
                // document is written. The matched object must have a Value child.
                variableElement.Element("Value").SetValue(newValue);
                InvokeProgressMessage("[-] Value Replaced: in = " + valueToReplace + ", out = " + newValue);
            }
            else
            {
                // No match changes nothing and gives false rather than an exception.
                valueReplaced = false;
            }
               
            InvokeProgressMessage("[-] Replace Runbook Value");

            return valueReplaced;
        }
        //#####################################################################################################
        public bool ReplaceRunbookValues(Dictionary<string, string> propertyAndValueList)
        {
            InvokeProgressMessage("[+] Replace Runbook Values");

            bool valueReplaced = true;

            // Every entry is tried; false when any of them was not replaced. An empty dictionary
            // returns true.
            foreach (KeyValuePair<string, string> entry in propertyAndValueList)
            {
                valueReplaced = ReplaceRunbookValue(entry.Key, entry.Value) && valueReplaced;
            }
            InvokeProgressMessage("[-] Replace Runbook Values");

            return valueReplaced;
        }

        //#####################################################################################################
        public bool WriteRunbookToDisk()
        {
            return DoWriteRunbookToDisk(_exportedRunbookPath);
        }
        //#####################################################################################################
        public bool WriteRunbookToDisk(string runbookPath)
        {
            return DoWriteRunbookToDisk(runbookPath);
        }
        //#####################################################################################################
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private bool DoWriteRunbookToDisk(string runbookPath)
        {
            InvokeProgressMessage("[+] DoWriteRunbookToDisk");

            bool contentWritten = true;
            try
            {
                InvokeProgressMessage("Creating Runbook File: " + runbookPath);

                // CreateText creates the file or truncates an existing one and writes UTF-8. The
                // document's ToString output is indented and has no XML declaration.
                using (StreamWriter outputFile = File.CreateText(runbookPath))
                {
                    outputFile.AutoFlush = true;

                    outputFile.Write(_runbookFile.ToString());
                }
            }
            catch (Exception exp)
            {
                // Any failure, including a null document when no file was loaded, becomes an
                // [ERROR] message and false instead of an exception.
                InvokeProgressMessage("[ERROR] " + exp.ToString());
                contentWritten = false;
            }
            InvokeProgressMessage("[-] DoWriteRunbookToDisk");
            return contentWritten; 
        }
        
        //#####################################################################################################
        private void InvokeProgressMessage(string theMessage)
        {
            // With no subscriber, the message is simply dropped.
            if (ProgressMessage != null)
            {
                ProgressMessage(theMessage);
            }
        }
    }
}
