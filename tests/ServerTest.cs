/*
 * Base class for the test classes. Each test instance gets a fresh temporary folder that
 * SERVICEMANAGER_STATE_FOLDER points at while it runs; Dispose clears the variable and deletes the
 * folder. The assembly attribute runs tests one at a time, because that variable and the static
 * provider factories are shared by the whole process.
 */
using System;
using System.IO;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Gives each test its own stand-in server state, in a folder of its own.
    /// </summary>
    public abstract class ServerTest : IDisposable
    {
        /// <summary>
        /// A GUID in N format (32 hex digits) makes the name unique; xUnit creates a new instance
        /// for every test.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "aaw-tests-" + Guid.NewGuid().ToString("N"));

        protected ServerTest()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("SERVICEMANAGER_STATE_FOLDER", Folder);
        }

        protected static string Data(string name)
        {
            // Test data is resolved from the Data folder under the test output directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
        }

        /// <summary>
        /// Files are imported in the order given, within one group, so a pack that references
        /// another is passed after it, as with Test.Library before Test.Bundle.
        /// </summary>
        protected static void Import(params string[] files)
        {
            using (var group = new EnterpriseManagementGroup("localhost"))
            {
                foreach (var file in files)
                {
                    group.ManagementPacks.ImportManagementPack(new ManagementPack(file));
                }
            }
        }

        protected static void Uninstall(string unsealedPack)
        {
            using (var group = new EnterpriseManagementGroup("localhost"))
            {
                group.ManagementPacks.UninstallManagementPack(group.ManagementPacks.GetManagementPack(unsealedPack, null, new Version(1, 0, 0, 0)));
            }
        }

        public void Dispose()
        {
            // The variable is cleared before the folder is deleted, so nothing is left pointing at
            // a folder that no longer exists.
            Environment.SetEnvironmentVariable("SERVICEMANAGER_STATE_FOLDER", null);
            Directory.Delete(Folder, true);
        }
    }
}
