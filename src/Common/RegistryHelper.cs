using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// Startup entries: values of Software\Microsoft\Windows\CurrentVersion\Run under the base key,
    /// the current user's hive unless another key is given.
    /// </summary>
    public class RegistryHelper
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly SkinningManager skinningManager;
        private readonly RegistryKey baseKey;

        public RegistryHelper(SkinningManager skinningManager, RegistryKey baseKey)
        {
            this.skinningManager = skinningManager;
            this.baseKey = baseKey ?? Registry.CurrentUser;
        }

        public void AddOrUpdateAutomaticallyStart(string executablePath, string name)
        {
            using (var runKey = baseKey.CreateSubKey(RunKeyPath))
            {
                runKey.SetValue(name, "\"" + executablePath + "\"");
            }
        }

        /// <summary>
        /// A null name removes the main application's entry, named by the skinning labels.
        /// </summary>
        public void RemoveAutomaticallyStart(string name)
        {
            using (var runKey = baseKey.OpenSubKey(RunKeyPath, true))
            {
                runKey?.DeleteValue(name ?? skinningManager.LoadSkinningLabels().ApplicationName, false);
            }
        }
    }
}
