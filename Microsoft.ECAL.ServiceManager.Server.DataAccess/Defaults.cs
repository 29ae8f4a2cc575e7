using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public static class Defaults
    {
        /// <summary>
        /// Gets the default page size.
        /// </summary>
        /// <value>The default page size.</value>
        public static int PageSize { get { return 250; } }

        /// <summary>
        /// Gets the default query options.
        /// </summary>
        /// <returns>default query options</returns>
        public static ObjectQueryOptions GetDefaultQueryOptions()
        {
            // Fetches all properties and uses non-buffered retrieval; a new instance per call
            // keeps callers from changing shared options.
            return new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All)
                       {
                           ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered
                       };
        }
    }
}
