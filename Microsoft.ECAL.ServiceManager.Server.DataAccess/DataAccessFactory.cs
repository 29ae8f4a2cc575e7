/*
 * Hands out one process-wide data access provider for a server name. The first request with a
 * non-empty name creates and caches a provider. Later requests for the same server, compared
 * ignoring case, return that provider, and a request for a different server throws.
 * SetDefaultDataAccessProvider replaces the cached instance, so a caller can install its own
 * provider.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public static class DataAccessFactory
    {
        private static IDataAccessProvider _dataAccessProvider;

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static IDataAccessProvider GetDataAccessProvider(string managementServerName)
        {
            if (string.IsNullOrEmpty(managementServerName)) 
            {
                throw new ArgumentNullException("managementServerName");
            }

            if (_dataAccessProvider != null && !string.Equals(_dataAccessProvider.ServerName, managementServerName, StringComparison.OrdinalIgnoreCase))
            {
               throw new InvalidOperationException(string.Format(
                    "Existing Data Access Provider is connected to another server. Current: '{0}'. Requested: '{1}'",
                    _dataAccessProvider.ServerName, 
                    managementServerName));
            }

            // A provider set beforehand through SetDefaultDataAccessProvider is returned here,
            // provided its ServerName matches.
            return _dataAccessProvider ?? (_dataAccessProvider = new DataAccessProvider(managementServerName));
        }

        public static void SetDefaultDataAccessProvider(IDataAccessProvider dataAccessProvider)
        {
            if (dataAccessProvider == null) 
            {
                throw new ArgumentNullException("dataAccessProvider");
            } 
            _dataAccessProvider = dataAccessProvider;
        }
    }
}
