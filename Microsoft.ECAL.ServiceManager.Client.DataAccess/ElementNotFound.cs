/*
 * Defines an exception for data access lookups that find nothing, whose message-taking
 * constructors put "Element not found: " in front of the given text.
 */
namespace Microsoft.ECAL.ServiceManager.Client.DataAccess
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exception for data access classes when an element is not found.
    /// </summary>
    [Serializable]
    public class ElementNotFound : Exception
    {
        public ElementNotFound()
        {
        }

        public ElementNotFound(string message) : base($"Element not found: {message}")
        {
        }

        public ElementNotFound(string message, Exception inner) : base($"Element not found: {message}", inner)
        {
        }
        /// <summary>
        /// Called during deserialization to rebuild the exception from the stored info and context.
        /// </summary>
        protected ElementNotFound(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
