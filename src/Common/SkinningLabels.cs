namespace Common
{
    /// <summary>
    /// Branded texts of the main application, read from Skinning\SkinningLabels.json.
    /// </summary>
    public class SkinningLabels
    {
        public string ApplicationName { get; set; } = Metadata.PRODUCT;
    }
}
