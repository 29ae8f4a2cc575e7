using System;

namespace Microsoft.ECAL.ServiceManager.Client.DataAccess
{
    /// <summary>
    /// Holds one process-wide provider; the getter and setter take one lock, so every caller sees
    /// the same provider.
    /// </summary>
    public static class DataAccessFactory
    {
        /// <summary>
        /// Saving off the data access provider that was utilized possibly to use it across the projects
        /// </summary>
        private static IDataAccessProvider _dataAccessProvider;
        private static readonly object _dataAccessProviderLock = new object();

        /// <summary>
        /// Gets the data access provider utilized, if the dataAccessProvider is not set returns a default simple DataAccessProvider
        /// </summary>
        /// <returns></returns>
        public static IDataAccessProvider GetDataAccessProvider()
        {
            // A default provider is created lazily only when none was set; a provider set later
            // replaces it for all subsequent callers.
            lock (_dataAccessProviderLock)
            {
                return _dataAccessProvider ?? (_dataAccessProvider = new DataAccessProvider());
            }
        }

        /// <summary>
        /// Sets the default dataAccessProvider. Useful for applications reliant on this framework but that want to utilize their own classes
        /// </summary>
        /// <param name="dataAccessProvider"></param>
        public static void SetDefaultDataAccessProvider(IDataAccessProvider dataAccessProvider)
        {
            // Null is rejected so the getter can never return null once a provider has been set.
            if (dataAccessProvider == null)
            {
                throw new ArgumentNullException(nameof(dataAccessProvider));
            }

            lock (_dataAccessProviderLock)
            {
                _dataAccessProvider = dataAccessProvider;
            }
        }
    }
}
