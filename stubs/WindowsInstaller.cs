// Stand-in for Windows Installer's custom action interface (Microsoft.Deployment.WindowsInstaller):
// a session with properties, custom action data, a log and the messages it was sent. It plays no
// installer: every message is answered OK. Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure
    }

    public enum MessageResult
    {
        OK
    }

    public enum InstallMessage
    {
        Error,
        ActionStart,
        ActionData,
        Progress
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class InstallCanceledException : Exception
    {
    }

    public class Record
    {
        private readonly object[] _fields;

        public Record(int fieldCount)
        {
            _fields = new object[fieldCount + 1];
        }

        public object this[int field]
        {
            get { return _fields[field]; }
            set { _fields[field] = value; }
        }

        public void Close()
        {
        }

        public override string ToString()
        {
            return string.Join(" ", _fields.Where(f => f != null && f.ToString().Length > 0));
        }
    }

    public class CustomActionData : Dictionary<string, string>
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public Session()
        {
            CustomActionData = new CustomActionData();
            LogLines = new List<string>();
            Messages = new List<KeyValuePair<InstallMessage, Record>>();
        }

        /// <summary>
        /// An unset property reads as the empty string.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return _properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set { _properties[property] = value; }
        }

        public CustomActionData CustomActionData { get; private set; }

        /// <summary>
        /// The stand-in's own record of what the session was sent.
        /// </summary>
        public List<string> LogLines { get; private set; }
        public List<KeyValuePair<InstallMessage, Record>> Messages { get; private set; }

        public void Log(string message)
        {
            LogLines.Add(message);
        }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            Messages.Add(new KeyValuePair<InstallMessage, Record>(messageType, record));
            return MessageResult.OK;
        }
    }
}
