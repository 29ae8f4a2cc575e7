/*
 * Exception for an element that could not be found; the message constructors put "Element not
 * found: " before the given text, and the protected constructor rebuilds the exception from
 * serialized data.
 */
using System;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    [Serializable]
    public class ElementNotFound:Exception
    {
        public ElementNotFound()
        {
        }

        public ElementNotFound(string message)
            : base(String.Format("Element not found: {0}",message))
        {
        }

        public ElementNotFound(string message, Exception inner)
            : base(String.Format("Element not found: {0}",message), inner)
        {
        }

        protected ElementNotFound(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
