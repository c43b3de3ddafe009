using System;
using System.IO;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// Holds the client's configuration, read from the given file or, when the path is null, from
    /// RfUserData\ClientPcConfiguration.cfg beside the installation root. A missing file gives an
    /// empty configuration.
    /// </summary>
    public class ClientPcConfigurationManager
    {
        public ClientPcConfigurationManager(WindowsCredentialManagerHelper credentialManagerHelper, string configurationFilePath)
        {
            var path = configurationFilePath ?? Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "..", "..", "RfUserData", "ClientPcConfiguration.cfg");
            if (File.Exists(path))
            {
                Configuration = JsonConvert.DeserializeObject<ClientPcConfiguration>(File.ReadAllText(path));
            }
            Configuration = Configuration ?? new ClientPcConfiguration();
        }

        public ClientPcConfiguration Configuration { get; }
    }
}
