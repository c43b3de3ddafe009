namespace Common
{
    /// <summary>
    /// Metadata of one cached file, stored beside it as a .RFMETA file.
    /// </summary>
    public class RfVirtualFile
    {
        public string UploadName { get; set; }
        public string PublicName { get; set; }
        public string ArchivedFullName { get; set; }
    }
}
