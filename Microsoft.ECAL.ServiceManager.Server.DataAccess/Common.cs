/*
 * Compares two wrapped management objects by their Id, treating a null second object as not equal.
 */
using System;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public static class Common
    {
        public static bool IsEqual(this IWrappedManagementObject item1, IWrappedManagementObject item2)
        {
            if (item2 != null) 
            {
                return item1.Id.Equals(item2.Id);
            }
            return false;
        }
    }
}
