/*
 * Adds and removes startup entries in the current user's Run key, once by an explicit name and
 * once by the default name taken from the skinning labels.
 */
using Common;
using Microsoft.Win32;
using Xunit;

namespace PcUninstaller.Tests
{
    public class RegistryHelperTests
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void StartupEntriesAreAddedAndRemoved()
        {
            var skinningManager = new SkinningManager();
            // A null base key means Registry.CurrentUser, so this test writes to the real user
            // registry.
            var helper = new RegistryHelper(skinningManager, null);
            var applicationName = skinningManager.LoadSkinningLabels().ApplicationName;

            helper.AddOrUpdateAutomaticallyStart(@"C:\App\FirstTime\uninstall.exe", "TestUninstallEntry");
            helper.AddOrUpdateAutomaticallyStart(@"C:\App\client.exe", applicationName);
            using (var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                Assert.Equal("\"C:\\App\\FirstTime\\uninstall.exe\"", runKey.GetValue("TestUninstallEntry"));
            }

            helper.RemoveAutomaticallyStart("TestUninstallEntry");
            // A null name resolves to ApplicationName from SkinningLabels.json, or
            // Metadata.PRODUCT when that file is absent, which is the entry added above.
            helper.RemoveAutomaticallyStart(null);
            using (var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                Assert.Null(runKey.GetValue("TestUninstallEntry"));
                Assert.Null(runKey.GetValue(applicationName));
            }
        }
    }
}
