using System;
using System.IO;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// Reads the branding that lies in the Skinning folder beside the uninstaller
    /// (&lt;installation&gt;\FirstTime\Skinning).
    /// </summary>
    public class SkinningManager
    {
        public SkinningLabels LoadSkinningLabels()
        {
            var labelsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Skinning", "SkinningLabels.json");
            if (!File.Exists(labelsPath))
            {
                return new SkinningLabels();
            }
            return JsonConvert.DeserializeObject<SkinningLabels>(File.ReadAllText(labelsPath));
        }
    }
}
