/*
 * Edits an exported runbook as plain text rather than as parsed XML. The constructor reads the
 * whole file into the _runbookFile string. GetSaltValue and ReplaceRunbookValue then search that
 * string by exact tag text, and each replacement builds a new string, so later calls see earlier
 * edits. WriteRunbookToDisk writes the string out as held, to the loaded path or to a given one.
 * Progress and failures go out through the ProgressMessage event with "[+]", "[-]" and "[ERROR]"
 * markers, and are dropped when no handler is attached.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Microsoft.ECAL.SystemCenter.Deployment.Helper
{
    public class OrchestratorEncrypted
    {
        #region private fields
        private string _exportedRunbookPath;        
        /// <summary>
        /// Whole runbook text. It is replaced by a new string on each edit and written out
        /// unchanged.
        /// </summary>
        private string _runbookFile;
        #endregion

        #region Events
        public delegate void ProgressMessageDelegate(string message);
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event ProgressMessageDelegate ProgressMessage;
        #endregion

        /// <summary>
        /// Set only when the constructor finds no file. The event cannot report that case to
        /// anyone, because no handler can exist during construction.
        /// </summary>
        public string _errorMessage = string.Empty;

        //#####################################################################################################
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public OrchestratorEncrypted(string exportedRunbookPath)
        {
           _exportedRunbookPath = exportedRunbookPath;

            // If the file does not exist, _runbookFile stays null, _errorMessage is set, and
            // GetSaltValue or ReplaceRunbookValue will throw when called.
            if (File.Exists(exportedRunbookPath))
           {
               // The reader is disposed right after ReadToEnd, so the file is not held open while
               // values are replaced.
               using (StreamReader runbookContents = File.OpenText(exportedRunbookPath))
               {
                   _runbookFile = runbookContents.ReadToEnd();
               }
           }
           else
           {
               _errorMessage = "No Runbook file found.";
               InvokeProgressMessage("[ERROR] ********* No Runbook file found.");
           }
        }
        //#####################################################################################################
        public string ExportedRunbookPath
        {
            get { return _exportedRunbookPath; }
            // A new path does not re-read the file; it only changes where the parameterless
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
        public string GetSaltValue()
        {
            string saltValue = string.Empty;

            string saltHeader = "<EncryptionSalt>";
            string saltFooter = "</EncryptionSalt>";

            // Takes the text between the first <EncryptionSalt> and the next </EncryptionSalt>.
            // For example, a header at 0 (16 characters long) and a footer at 20 give
            // Substring(16, 4). With no header, the salt is empty.
            int startOfSaltValueHeader = _runbookFile.IndexOf(saltHeader);
            if (startOfSaltValueHeader == -1)
            {
                return saltValue;
            }
            // A header with no later footer gives -1 here, which makes the length negative, so
            // Substring throws ArgumentOutOfRangeException. The salt is returned as raw text from
            // the current string, including any earlier edits.
            int startOfSaltValueFooter = _runbookFile.IndexOf(saltFooter, startOfSaltValueHeader);
            saltValue = _runbookFile.Substring(startOfSaltValueHeader + saltHeader.Length, (startOfSaltValueFooter - (startOfSaltValueHeader + saltHeader.Length))); 

            return saltValue;

        }
        //#####################################################################################################
        public bool ReplaceRunbookValue(string valueToReplace, string newValue)
        {
            InvokeProgressMessage("[+] Replace Runbook Value");

            bool valueReplaced = true;

            // valueToReplace is pasted in unescaped, so the tag must match the file character for
            // character, including the datatype attribute. Only the first occurrence is used.
            string nameDataType = string.Format("<Name datatype=\"string\">{0}</Name>", valueToReplace);
            string valueHeader = "<Value datatype=\"string\">";
            string valueFooter = "</Value>";


            int startOfNameDataIndex = _runbookFile.IndexOf(nameDataType); 
            if (startOfNameDataIndex != -1)
            {
                // The search starts at the name tag, so it finds the first string Value after it.
                // If this object has none, that Value belongs to a later object.
                int startOfValueHeaderIndex = _runbookFile.IndexOf(valueHeader, startOfNameDataIndex);
                int startOfValueFooterIndex = (startOfValueHeaderIndex != -1) ? _runbookFile.IndexOf(valueFooter, startOfValueHeaderIndex) : -1; 


                if ((startOfValueHeaderIndex != -1) && (startOfValueFooterIndex != -1))
                {
                    // Worked example: the header is 25 characters long, so a header at index 10
                    // followed by old text "abc" puts the footer at 38. Remove(10, 28) drops the
                    // header and "abc", and the next line puts back the header plus newValue in
                    // front of the kept "</Value>".
                    _runbookFile = _runbookFile.Remove(startOfValueHeaderIndex, (startOfValueFooterIndex - (startOfValueHeaderIndex)));
                    // newValue goes in verbatim with no XML escaping, so it must already be valid
                    // element text.
                    _runbookFile = _runbookFile.Insert(startOfValueHeaderIndex, string.Format("{0}{1}", valueHeader, newValue));
                    InvokeProgressMessage("[-] Value Replaced: in = " + valueToReplace + ", out = " + newValue);
                }
                else
                {
                    // A name with no following Value header or footer leaves the text unchanged
                    // and gives false, as does a missing name below.
                    valueReplaced = false;
                }
            }
            else
            {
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

                // CreateText creates or truncates the file and writes UTF-8. The text goes out
                // exactly as held, so the original layout survives apart from the replaced values.
                using (StreamWriter outputFile = File.CreateText(runbookPath))
                {
                    outputFile.AutoFlush = true;

                    outputFile.Write(_runbookFile.ToString());
                }
            }
            catch (Exception exp)
            {
                // Any exception, including a null string when no file was loaded, becomes false
                // plus an [ERROR] message instead of propagating.
                InvokeProgressMessage("[ERROR] " + exp.ToString());
                contentWritten = false;
            }
            InvokeProgressMessage("[-] DoWriteRunbookToDisk");
            return contentWritten; 
        }
        //#####################################################################################################
        private void InvokeProgressMessage(string theMessage)
        {
            if (ProgressMessage != null)
            {
                ProgressMessage(theMessage);
            }
        }
    }
}
