namespace Common
{
    /// <summary>
    /// The client's folders and network name, stored in RfUserData\ClientPcConfiguration.cfg.
    /// </summary>
    public class ClientPcConfiguration
    {
        public string FilePath { get; set; }
        public string TempFilePath { get; set; }
        public string DataDrive { get; set; }
        public string UserConfigPath { get; set; }
        public string NetName { get; set; }
    }
}
