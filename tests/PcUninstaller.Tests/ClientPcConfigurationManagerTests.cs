/*
 * Checks that the manager reads the JSON file it is given and, once that file is gone, yields an
 * empty configuration.
 */
using System.IO;
using Common;
using Xunit;

namespace PcUninstaller.Tests
{
    public class ClientPcConfigurationManagerTests
    {
        [Fact]
        public void ReadsTheGivenFileAndGivesAnEmptyConfigurationWithoutIt()
        {
            var path = Path.GetTempFileName();
            // Eight backslashes in this literal become four in the JSON text, which decode to the
            // two at the start of \\server.
            File.WriteAllText(path, "{\"NetName\":\"\\\\\\\\server\\\\share\",\"FilePath\":\"C:\\\\Cache\\\\Files\"}");

            var configuration = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper(), path).Configuration;
            File.Delete(path);

            Assert.Equal(@"\\server\share", configuration.NetName);
            Assert.Equal(@"C:\Cache\Files", configuration.FilePath);

            // The file has been deleted, so the constructor substitutes a new configuration with
            // null properties.
            var missing = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper(), path).Configuration;
            Assert.NotNull(missing);
            Assert.Null(missing.NetName);
            Assert.Null(missing.FilePath);
        }
    }
}
