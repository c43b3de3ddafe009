/*
 * Removes an installed Windows client for the current user, logging each step to a file. The
 * constructor takes the installation folder as the parent of the executable's folder, kills client
 * processes, loads the saved configuration and localized text, parses the command line, and calls
 * Uninstall at once on "/abort". Uninstall first unregisters and deletes the Explorer extension
 * DLLs; if one is locked, it registers itself to autostart and requests a shutdown instead.
 * Otherwise it recovers cached files, removes folders, shortcuts, registry keys, credentials and
 * startup entries, then starts a delayed cmd.exe deletion. Failures are logged and counted in
 * failedList rather than thrown.
 */
using Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using static Common.RegistryHelper;

namespace PcUninstaller
{
    public class InitializeUninstall
    {
        /// <summary>
        /// Both values are COM class IDs. They are written into registry paths inside braces
        /// through string.Format, where the doubled braces "{{{0}}}" produce a literal "{GUID}"
        /// around the value.
        /// </summary>
        private const string MenuTypeGuid = "5C145051-5E59-4E7B-A256-4A589D283A86";
        private const string OverlayHandlerGuid = "2D54C9B5-4A4D-4A33-B992-0CEEB7B4C13A";
        private const string UninstallWindowsTaskName = "RFUninstall";
        private const string CreateUninstallWindowsTask = "/Create /TN RFUninstall /SC ONLOGON /TR {0} /RL HIGHEST";
        private const string DeleteUninstallWindowsTask = "/Delete /TN RFUninstall /F";
        private const string CheckUninstallWindowsTaskExists = "/Query /TN RFUninstall";

        /// <summary>
        /// HKCU key whose subkeys are scanned by RemoveMountPointRegistryKeys. A subkey is removed
        /// as a whole when one of its string values equals the client's NetName.
        /// </summary>
        private const string RegistryMountPointsLocation = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\";
        private const string OldMainApplicationStartupKey = "IxrevexV2";
        /// <summary>
        /// Run-entry name that SetStartupExecutable points at this executable when a restart is
        /// needed, and that RemoveAutoStart deletes again.
        /// </summary>
        private const string UninstallerStartupKey = "IxrevexUninstall";
        private const string ixrevexLogFolder = "IxreVex";
        /// <summary>
        /// Used as the final segment of both the HKCU Uninstall key and the HKCU Run key, so
        /// RemoveShortCuts and RemoveApplicationRegistryKeys address the same entries.
        /// </summary>
        private readonly string dirName = "IxrevexV2";

        /// <summary>
        /// Filled by InitializeParms. Flags keep their slash ("/s", "/abort"), while
        /// identifier/value pairs are stored without it, so lookups must use the matching form.
        /// </summary>
        private Dictionary<string, string> arguments = new Dictionary<string, string>();
        /// <summary>
        /// These statics are shared by instance and static methods alike. The constructor sets
        /// InstallationLocation and Config, and every step of Uninstall dereferences them, so the
        /// constructor must complete before Uninstall runs.
        /// </summary>
        private static string InstallationLocation;
        private static string LogPath;
        private static ClientPcConfiguration Config;
        /// <summary>
        /// Both delegates are assigned outside this class. InitializeBranding is invoked
        /// unconditionally in the constructor, and SendClose(1) is invoked when the language XML
        /// cannot be read; an unassigned delegate throws there.
        /// </summary>
        internal static Action<int> SendClose;
        internal static Action<string> InitializeBranding;
        public bool wasRestart = false;
        /// <summary>
        /// Set only by DeleteExplorerExtensionsFile when deleting an extension DLL is refused.
        /// Uninstall checks it right after RemoveAndDeleteExtensions to decide whether to stop and
        /// ask for a restart.
        /// </summary>
        private bool restartRequired = false;

        private LocalizationHandler localizationHandler;

        private const string rFUserData = "RfUserData";


        /// <summary>
        /// With processId -1, AttachConsole attaches to the parent process's console. This lets
        /// WriteToConsole print parse errors to the command prompt that launched this GUI process.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);

        /// <summary>
        /// Moves cached files out of fileCachePath into a file-cache folder under moveFilePath
        /// before fileCachePath is deleted. Each cached file is described by a .RFMETA metadata
        /// file, and that metadata supplies the destination subfolder (ArchivedFullName) and the
        /// visible file name (PublicName). Files whose cached payload is missing have their
        /// metadata moved to a separate recovery folder. Per-file failures are logged, and the loop
        /// goes on with the next file.
        /// </summary>
        private void ReloadFilesCache(string fileCachePath, string moveFilePath)
        {

            string toUserCacheFolder = string.Empty;
            string fromCache;
            string toFileCachePath;
            string toRfMetaFilePath = "";
            string ext;

            WriteTolog("ReloadFilesCache Share starts!");
            try
            {
                // The recovery folder for orphaned metadata is created up front, so later
                // MoveFileWithDuplicate calls into it have an existing target directory.
                toUserCacheFolder = Path.Combine(moveFilePath, "IxrevexFileCache", "FilesRecoverRFMetaMissingFile");
                CreateDir(toUserCacheFolder);

                System.IO.Directory.GetDirectories(fileCachePath);
                // Only .RFMETA files directly in fileCachePath are enumerated.
                // PrepareFilesToRecover has already pulled files up from one level of subfolders,
                // so those are included as well.
                List<string> files = new List<string>(System.IO.Directory.EnumerateFiles(fileCachePath, "*.RFMETA"));


                foreach (var rfmetaPath in files)
                {
                    fromCache = "";
                    toFileCachePath = "";
                    toRfMetaFilePath = "";
                    string fileName = "";
                    var share = new RfVirtualFile();

                    try
                    {
                        // For paths over 249 characters the metadata is not read as JSON. Instead,
                        // the upload name is taken as the 74 characters that follow fileCachePath
                        // and its separator, and if no cached file exists under that name, the
                        // first 73 characters are tried.
                        if (rfmetaPath.Length > 249)
                        {
                            share.UploadName = rfmetaPath.Substring(fileCachePath.Length + 1, 74);
                            fromCache = Path.Combine(fileCachePath, share.UploadName);
                            if (!File.Exists(fromCache))
                            {
                                share.UploadName = rfmetaPath.Substring(fileCachePath.Length + 1, 73);
                                fromCache = Path.Combine(fileCachePath, share.UploadName);
                                if (!File.Exists(fromCache))
                                {
                                    // A long-path entry whose cached payload exists under neither
                                    // length is skipped entirely. Its metadata stays in
                                    // fileCachePath and is deleted along with that folder.
                                    continue;
                                }
                            }
                            share.ArchivedFullName = "FilesMissingFolder";
                            // For long paths, the public name is whatever is left of the .RFMETA
                            // file name once the upload name and the extension are removed.
                            share.PublicName = Path.GetFileName(rfmetaPath).Replace(share.UploadName, "").Replace(".RFMETA", "");
                        }
                        else
                        {
                            fileName = rfmetaPath;
                            // Short paths hold JSON that deserializes into the same RfVirtualFile
                            // shape. This yields UploadName, PublicName and ArchivedFullName.
                            share = JsonConvert.DeserializeObject<RfVirtualFile>(File.ReadAllText(fileName));
                        }

                        // Without an UploadName, the cached file's name is derived from the
                        // metadata file name. For example, "abc123-report.pdf.RFMETA" with
                        // PublicName "report.pdf" becomes "abc123".
                        if (string.IsNullOrEmpty(share.UploadName))
                        {

                            string fileNameWithoutRfMeta = Path.GetFileName(fileName);
                            fileNameWithoutRfMeta = !string.IsNullOrEmpty(fileNameWithoutRfMeta) ? fileNameWithoutRfMeta.Replace("-" + share.PublicName + ".RFMETA", "") : "";
                            fromCache = Path.Combine(fileCachePath, fileNameWithoutRfMeta);
                        }
                        else
                        {
                            fromCache = Path.Combine(fileCachePath, share.UploadName);
                        }

                        // The destination is
                        // <moveFilePath>\IxrevexFileCache\<ArchivedFullName>\<PublicName>. When
                        // ArchivedFullName is empty, "FilesMissingFolder" is used as the subfolder
                        // instead.
                        if (!String.IsNullOrEmpty(share.ArchivedFullName))
                        {
                            toFileCachePath = Path.Combine(moveFilePath, "IxrevexFileCache", share.ArchivedFullName, share.PublicName);
                        }
                        else
                        {
                            toFileCachePath = Path.Combine(moveFilePath, "IxrevexFileCache", "FilesMissingFolder", share.PublicName);
                        }
                        try
                        {
                            // Path.GetExtension can throw on invalid path characters; in that case
                            // the extension is treated as empty, so the file is moved rather than
                            // deleted.
                            ext = Path.GetExtension(toFileCachePath);
                        }
                        catch (Exception lastEx)
                        {
                            WriteTolog("ReloadFilesCache can't found mime: " + lastEx.Message);
                            ext = "";
                        }
                        // Entries whose public name ends in ".ini" are not recovered; both the
                        // cached file and its metadata are deleted. Every other extension is
                        // moved.
                        if (ext != ".ini")
                        {
                            string moveto = Path.Combine(moveFilePath, "IxrevexFileCache", (!string.IsNullOrEmpty(share.ArchivedFullName) ? share.ArchivedFullName : "FilesMissingFolder"));
                            CreateDir(moveto);
                            toRfMetaFilePath = Path.Combine(moveFilePath, "IxrevexFileCache", "FilesRecoverRFMetaMissingFile", share.PublicName + ".RFMETA");
                            // When the cached payload exists, it is moved to its public name and
                            // the metadata is deleted. When the payload is missing, only the
                            // metadata is kept, in the recovery folder, named after PublicName.
                            if (File.Exists(fromCache))
                            {
                                try
                                {
                                    MoveFileWithDuplicate(fromCache, toFileCachePath);
                                    File.Delete(fileName);
                                }
                                catch (Exception ex)
                                {
                                    WriteTolog("ReloadFilesCache ->MoveFileWithDuplicate Fail: " + ex.Message);
                                }
                            }
                            else
                            {
                                MoveFileWithDuplicate(fileName, toRfMetaFilePath);
                            }
                        }
                        else
                        {
                            File.Delete(fromCache);
                            File.Delete(fileName);

                        }
                    }
                    catch (Exception ex)
                    {
                        WriteTolog("ReloadMissingShare Fail:" + ex.Message
                            + "RfMetaFilePath:" + fileName
                            + "copy froim path:" + fromCache
                            + "copy to path: " + toFileCachePath);
                    }
                }
                // files.Count is the number of .RFMETA files enumerated, including entries that
                // were skipped or failed.
                WriteTolog("ReloadFilesCache ends, files recovered:" + files.Count);
                WriteTolog("ReloadFilesCache DONE");
            }
            catch (Exception ex)
            {
                WriteTolog("ReloadMissingShare Fail: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves pathFrom to pathTo without overwriting. When pathTo exists, it recurses with a
        /// numbered name: "a.txt" becomes "a(1).txt", then "a(2).txt", and so on, until a free name
        /// is found. The moved file is then made visible. Exceptions from File.Move, such as a
        /// missing source, propagate to the caller.
        /// </summary>
        private void MoveFileWithDuplicate(string pathFrom, string pathTo, int count = 0)
        {
            if (File.Exists(pathTo))
            {
                var directory = System.IO.Path.GetDirectoryName(pathTo);
                string extension = System.IO.Path.GetExtension(pathTo);
                string filename = System.IO.Path.GetFileNameWithoutExtension(pathTo);
                if (count > 0)
                {
                    // On the recursive calls the filename still carries the previous suffix.
                    // Removing "(count)" first turns "a(1)" back into "a" before "(2)" is
                    // appended, instead of producing "a(1)(2)".
                    filename = RemoveCount(filename, count);
                }
                count++;
                string newfilename = filename + "(" + count + ")" + extension;
                string newpath = Path.Combine(directory, newfilename);

                MoveFileWithDuplicate(pathFrom, newpath, count);
                return;
            }
            File.Move(pathFrom, pathTo);
            FileAttributes fileAttributes = File.GetAttributes(pathTo);
            // Files in the cache can carry the Hidden attribute. It is cleared after the move so
            // the recovered file is visible in its new location, while any other attributes are
            // kept.
            if ((fileAttributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                fileAttributes = RemoveAttribute(fileAttributes, FileAttributes.Hidden);
                File.SetAttributes(pathTo, fileAttributes);
            }

        }

        /// <summary>
        /// string.Replace removes every occurrence of "(count)" in the name, not just a trailing
        /// one.
        /// </summary>
        private string RemoveCount(string name, int count)
        {
            return name.Replace("(" + count + ")", "");
        }

        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            // Clears only the given bits. For example, Hidden|Archive with Hidden removed gives
            // Archive.
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// Failures are logged but not thrown and not counted. A later move into the missing folder
        /// then fails and is caught by its caller.
        /// </summary>
        private void CreateDir(string dirTmp)
        {
            try
            {
                if (!Directory.Exists(dirTmp))
                {
                    Directory.CreateDirectory(dirTmp);
                }
            }
            catch (Exception ex)
            {
                WriteTolog("FAIL: CreateDir " + ex.GetBaseException());
            }

        }

        /// <summary>
        /// Raised only on the restart path of Uninstall. The null-conditional invoke makes it a
        /// no-op when nothing is subscribed.
        /// </summary>
        public event Action RequestNoPromptShutdown;

        /// <summary>
        /// Only Count is read, for the final log line. Each recorded failure adds one entry, and
        /// the stored values are not used.
        /// </summary>
        private List<int> failedList = new List<int>();
        /// <summary>
        /// These paths are empty until RemoveAndDeleteExtensions fills them in. DeleteFiles
        /// compares against them to skip the extension DLLs, which DeleteExplorerExtensionsFile
        /// handles separately.
        /// </summary>
        private string rightClickMenuPath = string.Empty;
        private string fileLockOverlayPath = string.Empty;
        private string sharpShellPath = string.Empty;
        private readonly SkinningLabels _skinningLabels;
        private readonly RegistryHelper _registryHelper;
        private readonly ClientPcConfigurationManager _configurationManager;

        /// <summary>
        /// Every step runs inside one try block. An exception anywhere, for example from an
        /// unassigned InitializeBranding, skips the remaining steps and leaves later statics such
        /// as InstallationLocation or localizationHandler unset.
        /// </summary>
        public InitializeUninstall()
        {
           
            var skinningManager = new SkinningManager();
            _skinningLabels = skinningManager.LoadSkinningLabels();
            _registryHelper = new RegistryHelper(skinningManager, null);
           
            _configurationManager = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper(), null);
            try
            {
                //Get the Installation Path
                string installationPath = GetInstallationPath();
                // Running client processes are stopped before the configuration is read and before
                // any files they may hold open are deleted.
                EndOldPcClient();
                EndNewPcClient();
                //Load the Config from file in the Installation Path
                Config = LoadConfig();
                //Initializes the branding event
                InitializeBranding(installationPath);
                //Set the global InstallationLocation
                InstallationLocation = installationPath;
                // The two-letter language code comes from the UI culture name. For example,
                // "de-DE" gives "de", which selects the texts in the language XML.
                var language = Thread.CurrentThread.CurrentUICulture.Name.Substring(0, 2);
                var languagesXml = ExtractLanguagesXml();
                localizationHandler = new LocalizationHandler(language, languagesXml);
                //initialize the console arguments 
                if (InitializeParms() && !string.IsNullOrEmpty(installationPath) && Config != null)
                {
                    WriteTolog("Uninstall Initialize: InstallationLocation " + InstallationLocation);
                }


                // "/abort" is stored with its slash by InitializeParms, which is why this lookup
                // includes it. With this flag the whole uninstall runs from inside the
                // constructor.
                if (arguments.ContainsKey("/abort"))
                {
                    WriteTolog("Uninstaller started with argument abort");
                    Uninstall();
                }

            }
            catch (Exception e)
            {
                // A failure here is only logged and counted. The object is still created, and a
                // later call to Uninstall works with whatever state was set before the exception.
                failedList.Add(1);
                WriteTolog("FAIL: InitializeUninstall  " + e.GetBaseException());
            }
        }


        /// <summary>
        /// Prepares a resume after reboot. Both earlier startup entries are removed first, and then
        /// this executable is registered under UninstallerStartupKey so it starts again at logon.
        /// </summary>
        private void SetAutoStart()
        {
            WriteTolog("SetAutoStart starts");
            try
            {
                RemoveStartupKey(OldMainApplicationStartupKey);
                RemoveStartupKey();
                SetStartupExecutable();
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAILED; SetAutoStart: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// Registers the running assembly's file path as the command for the UninstallerStartupKey
        /// startup entry.
        /// </summary>
        private void SetStartupExecutable()
        {
           
            _registryHelper.AddOrUpdateAutomaticallyStart(
                Assembly.GetExecutingAssembly().Location, UninstallerStartupKey);
        }

        private void RemoveStartupKey(string startupKey = null)
        {
            _registryHelper.RemoveAutomaticallyStart(startupKey);
        }

        /// <summary>
        /// Removes the entry that SetStartupExecutable added. Uninstall does not call this itself.
        /// </summary>
        public void RemoveAutoStart()
        {
            RemoveStartupKey(UninstallerStartupKey);
        }

        /// <summary>
        /// The order of steps matters. The shell extensions are removed first because a locked DLL
        /// stops the run, and everything else is removed only once they are gone. SelfDelete comes
        /// last because it schedules deletion of the folder holding this executable.
        /// </summary>
        public void Uninstall()
        {
            try
            {
                
                WriteTolog("Starting Uninstall version: 1.90.1");
                WriteTolog("Uninstall -> RemoveExtensionsFiles");
                RemoveAndDeleteExtensions();
                // A locked extension DLL stops the run here, before any client data is deleted.
                // The uninstaller registers itself to start again, shows the localized restart
                // message, and asks the host to shut down without a prompt.
                if (restartRequired)
                {
                    SetAutoStart();
                    WriteTolog("Uninstall Exit ->  User need to restart");
                    MessageBox.Show(GetText("l_Restart_required_1", null));
                    OnRequestNoPromptShutdown();
                    return;
                }

                // RemoveShortCuts must run before RemoveRegistryKeys, because it reads DisplayName
                // from the Uninstall key that RemoveRegistryKeys deletes.
                WriteTolog("Uninstall -> RemoveClientFiles");
                RemoveClientFiles();
                WriteTolog("Uninstall-> RemoveShortCuts");
                RemoveShortCuts();
                WriteTolog("Uninstall-> RemoveRegistryKeys");
                RemoveRegistryKeys();
                WriteTolog("Uninstall-> RemoveCredentials");
                RemoveCredentials();
                WriteTolog("Uninstall-> RemoveSelfAutoStart");
                RemoveStartupKey();
                WriteTolog("Uninstall-> RemoveAutoStart(OldMainApplicationStartupName)");
                RemoveStartupKey(OldMainApplicationStartupKey);
                WriteTolog("Uninstall-> RemoveAutoStart()");
                RemoveStartupKey();
                WriteTolog("Uninstall-> SelfDelete");
                // cmd.exe is only started here, not waited on. The final log line is therefore
                // written while the delayed deletion is still pending.
                SelfDelete();
                WriteTolog("Uninstall finish -> FAILED: " + failedList.Count);
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL -> Uninstall: " + e);
            }
        }

        private void RemoveCredentials()
        {
            // Deletes the stored Windows credential named "Ixrevex" through cmdkey. The process is
            // not waited on.
            Process.Start("cmdkey", "/delete Ixrevex");
        }

        /// <summary>
        /// Forwards to the subscribers of RequestNoPromptShutdown, if there are any.
        /// </summary>
        private void OnRequestNoPromptShutdown()
        {
            RequestNoPromptShutdown?.Invoke();
        }

        /// <summary>
        /// Takes the parent of the parent of the base directory. For "C:\Prog\App\FirstTime\", the
        /// first call only drops the trailing separator ("C:\Prog\App\FirstTime"), and the second
        /// call gives "C:\Prog\App".
        /// </summary>
        private string GetInstallationPath()
        {
            try
            {
                string installationPath = GetParentPath(AppDomain.CurrentDomain.BaseDirectory);
                installationPath = GetParentPath(installationPath);
                WriteTolog("GetInstallationPath -> path: " + installationPath);
                return installationPath;


            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL -> GetInstallationPath: " + ex.GetBaseException());
                // If GetParentPath fails, it returns null instead of throwing, so this catch is
                // reached only for exceptions that GetParentPath does not handle itself.
                MessageBox.Show("Can't found Installation Path");
                return string.Empty;
            }
        }

        /// <summary>
        /// Drops the last `steps` segments after splitting on the separator, and a trailing
        /// separator counts as one empty segment. For example, "C:\Prog\App\FirstTime\" with 3
        /// steps gives "C:\Prog". If no segments are left, Aggregate throws and an empty string is
        /// returned.
        /// </summary>
        private string GoBackInPath(int steps, string originalPath)
        {
            string newPath = string.Empty;
            try
            {
                newPath = originalPath.Split(Path.DirectorySeparatorChar).Reverse().Skip(steps).Reverse().Aggregate((s1, s2) => string.Format("{0}{1}{2}", s1, Path.DirectorySeparatorChar, s2));
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: GoBackInPath " + ex);
            }
            return newPath;
        }
        /// <summary>
        /// The configuration file is read from RfUserData next to the installation folder. For
        /// example, with base directory "C:\Prog\App\FirstTime\", the file is
        /// "C:\Prog\RfUserData\ClientPcConfiguration.cfg".
        /// </summary>
        private ClientPcConfiguration LoadConfig()
        {

            string newPath = GoBackInPath(3, AppDomain.CurrentDomain.BaseDirectory);
            newPath = Path.Combine(
                newPath, rFUserData, "ClientPcConfiguration.cfg");
            var manager = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper(), null);
            ClientPcConfiguration config = manager.Configuration;
            WriteTolog("Loading Config File from: " + newPath);
            try
            {
                // When the file is absent, the default Configuration of a new
                // ClientPcConfigurationManager is returned instead of null.
                if (File.Exists(newPath))
                {
                    string json = File.ReadAllText(newPath);
                    WriteTolog("Reading config file " + json);
                    config = JsonConvert.DeserializeObject<ClientPcConfiguration>(json);
                }
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("Config loading failed: " + e.GetBaseException());
                // A read or JSON error yields null. The later steps that use Config then throw
                // inside their own try blocks, and those failures are counted there.
                config = null;
            }
            return config;
        }

        /// <summary>
        /// File.Delete does not throw for a file that does not exist, so an already-missing DLL
        /// counts as deleted. An UnauthorizedAccessException is treated as the DLL being locked,
        /// and it is the only case that sets restartRequired.
        /// </summary>
        private void DeleteExplorerExtensionsFile(string path)
        {
            try
            {
                File.Delete(path);
                WriteTolog("Deleting Extensions File DONE, file: " + path);
            }
            catch (UnauthorizedAccessException)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Deleting Extensions File: " + path + " NOT deleted as it's locked");
                restartRequired = true;
            }
            catch (Exception ex)
            {

                failedList.Add(1);

                WriteTolog($"FAIL: Deleting Extensions File: {path} , ex: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// If InstallationLocation is null, Path.Combine throws here, and Uninstall's catch ends
        /// the run.
        /// </summary>
        private void RemoveAndDeleteExtensions()
        {
            rightClickMenuPath = Path.Combine(InstallationLocation, "ShellContextMenu.dll");
            fileLockOverlayPath = Path.Combine(InstallationLocation, "FileIconOverlayHandler.dll");
            sharpShellPath = Path.Combine(InstallationLocation, "SharpShell.dll");
            WriteTolog("RemoveClientFiles-> Remove Extension file");
            WriteTolog("Remove Extension files-> Uninstall RightClickMenu from Reg");
            // The registry registrations are removed before the DLL files are deleted. The file
            // deletions that follow decide whether a restart is needed.
            UninstallMenu();
            WriteTolog("Remove Extension files-> Uninstall FileLockOverlay from Reg");
            UninstallFileIconOverlayHandler();
            WriteTolog("Deleting Extensions Files, path " + rightClickMenuPath);
            DeleteExplorerExtensionsFile(rightClickMenuPath);
            WriteTolog("Deleting Extensions Files, path " + fileLockOverlayPath);
            DeleteExplorerExtensionsFile(fileLockOverlayPath);
            WriteTolog("Deleting Extensions Files, path " + sharpShellPath);
            DeleteExplorerExtensionsFile(sharpShellPath);

        }

        /// <summary>
        /// Per-file errors are logged but not counted in failedList. Only an exception outside the
        /// per-file try, such as a null array, adds to failedList.
        /// </summary>
        private void DeleteFiles(string[] files)
        {
            try
            {
                foreach (string file in files)
                {
                    // The comparison is an exact, case-sensitive string match. It works because
                    // both the paths in `files` and the stored paths are built from
                    // InstallationLocation.
                    if (!file.Equals(this.rightClickMenuPath) 
                        && !file.Equals(
                            this.fileLockOverlayPath) 
                            && !file.Equals(
                                this.sharpShellPath))
                    {
                        try
                        {
                            WriteTolog($"Deleting file: {file}");
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            WriteTolog("FAIL: Removing file from InstallationLocation: " + InstallationLocation + " threw exection: " + e.GetBaseException());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing file from InstallationLocation: " + InstallationLocation + " threw exection: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Kills every process named "explorer" and then blocks for 2000 ms. The method itself
        /// starts no new process.
        /// </summary>
        private void RestartExplorer()
        {
            Process.GetProcessesByName("explorer").ToList().ForEach(p =>
            {
                p.Kill();
                WriteTolog($"RestartExplorer-> Killed proces: {p.ProcessName}-{p.Id}");
            });

            Thread.Sleep(2000);
            WriteTolog($"RestartExplorer-> Waited 2 seconds after killing explorer.");
        }

        /// <summary>
        /// Each folder is deleted recursively. The FirstTime folder, which holds the running
        /// uninstaller, is skipped, and so is any folder whose path ends with "Logs".
        /// </summary>
        private void DeleteFolders(string[] folders)
        {
            try
            {
                foreach (string folder in folders)
                {
                    // The FirstTime folder is not deleted here because the running uninstaller
                    // sits in it; SelfDelete's delayed cmd.exe handles it instead.
                    if (folder.Equals(System.IO.Path.Combine(InstallationLocation, "FirstTime")))
                        WriteTolog("FirstTime folder skipped: contains uninstaller.exe");
                    else if (!(folder.EndsWith("Logs")))

                    {
                        try
                        {
                            WriteTolog($"Deleting folder: {folder}");
                            Directory.Delete(folder, true);
                        }
                        catch (Exception e)
                        {
                            failedList.Add(1);
                            WriteTolog("FAIL: Removing folder from InstallationLocation: " + InstallationLocation + " threw exection: " + e.GetBaseException());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing folder from InstallationLocation: " + InstallationLocation + " threw exection: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// The order is significant. DeleteFromFilePath recovers cached files before
        /// DeleteFileCacheFolder removes the folder two levels above FilePath, which contains
        /// FilePath itself. If the cache folder were deleted first, the files would be lost
        /// unrecovered.
        /// </summary>
        private void RemoveClientFiles()
        {
            WriteTolog("RemoveClientFiles -> Starting remove FilePath");
            DeleteFromFilePath();
            WriteTolog("RemoveClientFiles -> Starting remove TmpFolder");
            DeleteFromTmpFolder();
      
            WriteTolog("RemoveClientFiles -> Starting remove DeleteFileCacheFolder");
            DeleteFileCacheFolder();
            WriteTolog("RemoveClientFiles -> Remove FileCache DONE");
           
            WriteTolog("RemoveClientFiles -> Remove RfUserData");
            DeleteRfUserData();
            WriteTolog("RemoveClientFiles -> Remove RfFolder folder");
            DeleteLogRfFolder();
            WriteTolog("RemoveClientFiles -> Remove RfUserData DONE");
            try
            {
                // Loose files in the installation folder are deleted before subfolders. Both calls
                // leave the extension DLLs, the FirstTime folder and any "Logs" folders in place.
                string[] files = Directory.GetFiles(InstallationLocation);
                WriteTolog("RemoveClientFiles -> Starting remove files");
                DeleteFiles(files);
                WriteTolog("RemoveClientFiles -> Remove files DONE");
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveClientFiles  from path: " + InstallationLocation + " threw exection: " + ex.GetBaseException());
            }
            try
            {
                WriteTolog("RemoveClientFiles -> Starting remove folders");
                string[] folders = Directory.GetDirectories(InstallationLocation);
                DeleteFolders(folders);
                WriteTolog("RemoveClientFiles -> Remove folders DONE");
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveClientFolders  from path: " + InstallationLocation + " threw exection: " + ex.GetBaseException());
            }

        }

        /// <summary>
        /// Deletes Config.FilePath recursively, after first moving its recoverable files to
        /// Config.DataDrive. Files that could not be moved are deleted along with the folder. A
        /// null Config throws inside the try and is counted as a failure.
        /// </summary>
        private void DeleteFromFilePath()
        {
            try
            {
                if (Directory.Exists(Config.FilePath))
                {
                    WriteTolog("RemoveClientFiles -> Remove FilePath file");
                    PrepareFilesToRecover();
                    // ReloadFilesCache is skipped when FilePath has no top-level files, including
                    // any just pulled up from subfolders.
                    if (Directory.GetFiles(Config.FilePath).Length != 0)
                    {
                        ReloadFilesCache(Config.FilePath, Config.DataDrive);
                    }
                    Directory.Delete(Config.FilePath, true);
                }
                else
                {
                    WriteTolog("RemoveClientFiles -> Ends FilePath not exsits");
                }
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing file from RfUserData: " + Config?.FilePath + System.Environment.NewLine + " threw exection: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// Pulls files from the immediate subfolders of FilePath up into FilePath itself, so
        /// ReloadFilesCache, which only scans the top level, sees them. Only one level of
        /// subfolders is flattened.
        /// </summary>
        private void PrepareFilesToRecover()
        {
            try
            {

                string[] folders = Directory.GetDirectories(Config.FilePath);
                if (folders.Any())
                {
                    foreach (string folder in folders)
                    {
                        string[] files = Directory.GetFiles(folder);
                        foreach (string file in files)
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(file);
                                var dest = Path.Combine(Config.FilePath, fi.Name);
                                // An existing file of the same name is never overwritten. The
                                // colliding file stays in its subfolder and is deleted when
                                // FilePath is removed.
                                if (!File.Exists(dest))
                                {
                                    File.Move(file, dest);
                                }
                            }
                            catch (Exception ex)
                            {
                                failedList.Add(1);
                                WriteTolog("FAIL: Moving files for FilesToRecover -> path:" + file + Environment.NewLine + " execption: " + ex.GetBaseException());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTolog("FAIL: Moving files for FilesToRecover: " + Config.FilePath + " execption: " + ex.GetBaseException());
            }
        }

        /// <summary>
        /// The temporary folder is deleted outright, with no recovery step.
        /// </summary>
        private void DeleteFromTmpFolder()
        {
            try
            {
                if (Directory.Exists(Config.TempFilePath))
                {
                    WriteTolog("RemoveClientFiles -> Remove TempFilePath");
                    Directory.Delete(Config.TempFilePath, true);
                }
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Removing files from TempFilePath: " + Config?.TempFilePath + System.Environment.NewLine + " threw exection: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// The file-cache root is taken as two levels above FilePath. For example,
        /// "D:\Cache\Files\Share" gives "D:\Cache", which is then deleted recursively.
        /// </summary>
        private void DeleteFileCacheFolder()
        {
            try
            {
                string filePath = GetParentPath(Config.FilePath);
                string cachePath = GetParentPath(filePath);

                // If FilePath is null or invalid, GetParentPath returns null instead of throwing,
                // and this guard records the failure.
                if (String.IsNullOrEmpty(cachePath))
                {
                    failedList.Add(1);
                    WriteTolog("FAIL: DeleteLogRfFolder -> Can't find Ixrevex file cache folder path ");
                    return;
                }
                if (Directory.Exists(cachePath))
                {
                    WriteTolog("DeleteLogRfFolder -> Remove DeleteFileCacheFolder path: " + cachePath);
                    Directory.Delete(cachePath, true);
                }
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Delete DeleteFileCacheFolder " + Config?.TempFilePath + System.Environment.NewLine + " threw exection: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a null, empty or invalid path, adding one failure
        /// for each case. Other exceptions propagate to the caller.
        /// </summary>
        private string GetParentPath(string path)
        {
            try
            {
                return Directory.GetParent(path).FullName;
            }
            catch (ArgumentNullException)
            {
                failedList.Add(1);

                WriteTolog("FAIL: GetParentPath -> Path is a null reference.");
            }
            catch (ArgumentException)
            {
                failedList.Add(1);
                WriteTolog("FAIL: GetParentPath-> Path is an empty string, contains only white spaces, or contains invalid characters.");
            }
            return null;
        }

        /// <summary>
        /// Deletes Config.UserConfigPath recursively if it exists.
        /// </summary>
        private void DeleteLogRfFolder()
        {
            try
            {
                string localRFpath = Config.UserConfigPath;
                if (Directory.Exists(localRFpath))
                {
                    WriteTolog("DeleteLogRfFolder -> Remove RfFolder path: " + localRFpath);
                    Directory.Delete(localRFpath, true);
                }
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Delete DeleteLogRfFolder " + Config?.UserConfigPath + System.Environment.NewLine + " threw exection: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// The path resolves to the same RfUserData folder that LoadConfig reads from. Because
        /// DeleteFiles and DeleteFolders are reused, any "Logs" subfolder is kept, and the
        /// RfUserData folder itself is not removed here.
        /// </summary>
        private void DeleteRfUserData()
        {
            try
            {
                var rfUserDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", rFUserData);
                var files = Directory.GetFiles(rfUserDataPath);
                DeleteFiles(files);
                var folders = Directory.GetDirectories(rfUserDataPath);
                DeleteFolders(folders);
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog($"FAIL:  Remove RfUserData threw exection: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// The shortcut name is read from the DisplayName value of the HKCU Uninstall key. If that
        /// key is absent, nothing is deleted and no failure is recorded.
        /// </summary>
        private void RemoveShortCuts()
        {
            string desktopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            string displayNameKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + dirName;

            try
            {
                RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(displayNameKey, true);
                if (uninstallKey != null)
                {
                    // A missing DisplayName value makes GetValue return null, so ToString throws,
                    // and the catch counts that as a failure.
                    string displayName = uninstallKey.GetValue("DisplayName").ToString();
                    WriteTolog("RemoveShortCuts at: Desktop  path: " + displayName);
                    if (!String.IsNullOrEmpty(displayName))
                    {
                        desktopPath = desktopPath + "\\" + displayName + ".lnk";
                        if (File.Exists(desktopPath))
                        {
                            File.Delete(desktopPath);
                        }
                    }
                    RemoveFavIcon(displayName);
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveShortCuts at: Desktop " + Environment.NewLine + "Exception " + ex.GetBaseException());
            }



        }

        /// <summary>
        /// Deletes "&lt;user profile&gt;\Links\&lt;name&gt;.lnk", the Explorer favorites shortcut,
        /// if it exists.
        /// </summary>
        private void RemoveFavIcon(string name)
        {
            var favIconPath = string.Concat(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                "\\Links\\",
                name, ".lnk");
            if (File.Exists(favIconPath))
            {
                File.Delete(favIconPath);
            }
        }

        /// <summary>
        /// Removes the context-menu handler entry {typeGuid} under
        /// HKCU\Software\Classes\&lt;type&gt;\shellex\ContextMenuHandlers. Passing false makes a
        /// missing key a no-op. DeleteSubKey removes only a key that has no subkeys of its own.
        /// </summary>
        public static void Unregister(string type, string typeGuid)
        {
            var registryPath = string.Format("Software\\Classes\\{0}\\shellex\\ContextMenuHandlers", type);

            using (RegistryKey handlersKey = Registry.CurrentUser.OpenSubKey(registryPath, true))
            {
                if (handlersKey != null)
                {
                    handlersKey.DeleteSubKey(string.Format("{{{0}}}", typeGuid), false);
                }
            }
        }

        /// <summary>
        /// Only logs when the handler key is still present. Because this method is static, it
        /// cannot add to failedList.
        /// </summary>
        public static void CheckUnregister(string type, string typeGuid)
        {
            var registryPath = string.Format("Software\\Classes\\{0}\\shellex\\ContextMenuHandlers", type);

            WriteTolog("Unregister check:  " + registryPath + string.Format("\\{0}", typeGuid));

            using (RegistryKey handlersKey = Registry.CurrentUser.OpenSubKey(registryPath, true))
            {
                if (handlersKey != null && handlersKey.OpenSubKey(string.Format("{{{0}}}", typeGuid), true) != null)
                {
                    WriteTolog("CHECK DETECT: key NOT has been removed in REG , path: " + registryPath + typeGuid);
                }
            }
        }

        /// <summary>
        /// Exceptions that escape either step are logged but not counted in failedList. An
        /// exception from the first step also skips the mount-point cleanup.
        /// </summary>
        private void RemoveRegistryKeys()
        {
            try
            {
                RemoveApplicationRegistryKeys();
                RemoveMountPointRegistryKeys();
            }
            catch (Exception ex)
            {
                WriteTolog("FAIL: Error when removing registry keys: " + Environment.NewLine + ex.GetBaseException());
            }
        }

        /// <summary>
        /// Compares values against the NetName from _configurationManager's configuration, not
        /// against Config loaded from the file.
        /// </summary>
        private void RemoveMountPointRegistryKeys()
        {
            using (var mountPoint = Registry.CurrentUser.OpenSubKey(RegistryMountPointsLocation, true))
            {
                var subKeys = mountPoint?.GetSubKeyNames();
                if (subKeys != null)
                {
                    foreach (string subkey in subKeys)
                    {
                        using (var subRegKey = mountPoint.OpenSubKey(subkey, true))
                        {
                            var valueNames = subRegKey?.GetValueNames();
                            if (valueNames != null)

                                foreach (string valueName in valueNames)
                                {
                                    var value = subRegKey.GetValue(valueName);
                                    // Any mount point that has a string value equal to the
                                    // client's NetName is deleted as a whole.
                                    if (value is string text && text == this._configurationManager.Configuration.NetName)
                                    {
                                        // After the mount-point subkey is deleted, the loop stops
                                        // reading its values because they no longer exist.
                                        mountPoint.DeleteSubKeyTree(subkey);
                                        break;
                                    }
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each of the four HKCU keys is removed and then checked on its own. A failure on one key
        /// does not stop the others.
        /// </summary>
        private void RemoveApplicationRegistryKeys()
        {
            var mainApplicationUninstallationRegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + dirName;
            var mainApplicationAutoRunRegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run\\" + dirName;
            var sysTrayEntriesRegKey = "Software\\IxreVexV2";
            var networkDriveRegKey = "Software\\Microsoft\\Office\\Common\\Cloud Storage\\ecc30fd0-4546-11e2-bcfd-0800200c9aff";
            var keys = new List<string>();
            keys.Add(mainApplicationAutoRunRegKey);
            keys.Add(sysTrayEntriesRegKey);
            keys.Add(networkDriveRegKey);
            keys.Add(mainApplicationUninstallationRegKey);

            foreach (var key in keys)
            {
                WriteTolog("RemoveRegistryKeys -> Remove in reg:  CurrentUser-" + key);
                RemoveRegistryKey(key);
                WriteTolog("RemoveRegistryKeys -> Removing check: CurrentUser-" + key);
                CheckRegistryKeysRemoved(key);
            }
        }

        /// <summary>
        /// The key is opened first only to test whether it exists. DeleteSubKeyTree would throw for
        /// a missing key, so this check lets a missing key be logged as absent instead of counted
        /// as a failure.
        /// </summary>
        private void RemoveRegistryKey(string regDir)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regDir, true))
                {
                    if (key == null)
                    {
                        WriteTolog("Remove in reg -> Subkey is not exist");
                        return;
                    }
                }

                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(regDir);
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: RemoveRegistryKeys key: " + regDir + System.Environment.NewLine + "Threw exception: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// The key is reopened read-only after deletion. If it still exists, one failure is
        /// counted, and RegistryKey.ToString writes its full name to the log.
        /// </summary>
        private void CheckRegistryKeysRemoved(string regDir)
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regDir))
                {
                    if (key != null)
                    {
                        failedList.Add(1);
                        WriteTolog("CHECK DETECT: subkey has NOT been removed: " + key);
                    }
                }
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: Check RegistryKeysRemove key: " + regDir + System.Environment.NewLine + "Threw exception: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// All these keys are under HKEY_LOCAL_MACHINE, because DeleteRegistrySubKeyTree opens
        /// Registry.LocalMachine for writing. If write access is refused, the exception ends this
        /// method in its catch, and CheckOverlayHandlerIsRemoved does not run.
        /// </summary>
        private void UninstallFileIconOverlayHandler()
        {
            try
            {
                WriteTolog($"UninstallFileIconOverlayHandler-> Start");


                var registryPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\";

                // The overlay key is removed under both names, plain and with two leading spaces.
                WriteTolog("------ Calling DeleteRegistrySubKeyTree without spaces");
                DeleteRegistrySubKeyTree(registryPath, "FileIconOverlayHandler");
                WriteTolog("------ Calling DeleteRegistrySubKeyTree with spaces");
                // try with 2 spaces
                DeleteRegistrySubKeyTree(registryPath, "  FileIconOverlayHandler");
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {registryPath}");


                registryPath = string.Format(@"Software\Classes\CLSID\{{{0}}}\", OverlayHandlerGuid);

                DeleteRegistrySubKeyTree(registryPath, "ProgId");
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {registryPath}");

                registryPath = string.Format(@"Software\Classes\CLSID\{{{0}}}\", OverlayHandlerGuid);
                DeleteRegistrySubKeyTree(registryPath, "InprocServer32");
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {registryPath}");

                registryPath = string.Format(@"Software\Classes\CLSID\{{{0}}}\InprocServer32\", OverlayHandlerGuid);
                DeleteRegistrySubKeyTree(registryPath, "1.0.0.0");
                WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {registryPath}");

                if (Environment.Is64BitOperatingSystem)
                {
                    // On 64-bit Windows, the same CLSID entries are also removed from the
                    // WOW6432Node branch, where the 32-bit registry view stores them.
                    registryPath = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}\", OverlayHandlerGuid);
                    DeleteRegistrySubKeyTree(registryPath, "ProgId");
                    WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {registryPath}");

                    registryPath = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}\", OverlayHandlerGuid);
                    DeleteRegistrySubKeyTree(registryPath, "InprocServer32");
                    WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {registryPath}");

                    registryPath = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}\InprocServer32\", OverlayHandlerGuid);
                    DeleteRegistrySubKeyTree(registryPath, "1.0.0.0");
                    WriteTolog($"UninstallFileIconOverlayHandler-> Deleted {registryPath}");
                }


                WriteTolog($"UninstallFileIconOverlayHandler-> End");
                CheckOverlayHandlerIsRemoved();
            }
            catch (Exception e)
            {
                failedList.Add(1);
                WriteTolog("FAIL: UninstallFileIconOverlayHandler,  path: " + InstallationLocation + " threw exection: " + e.GetBaseException());
            }
        }

        /// <summary>
        /// Returns true whenever the parent key could be opened, whether or not the subkey was
        /// there, and false when the parent key is absent. Exceptions from opening or deleting
        /// propagate to the caller.
        /// </summary>
        private static bool DeleteRegistrySubKeyTree(string key, string subKey)
        {

            WriteTolog($"--- DeleteRegistrySubKeyTree: Deleting {subKey} from {key}");
            using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(key, true))
            {
                if (parentKey != null)
                {
                    WriteTolog($"--- Opened key {key}");
                    string[] subKeys = parentKey.GetSubKeyNames();
                    // The Contains test is an ordinal, case-sensitive match against the names
                    // returned by GetSubKeyNames.
                    if (subKeys.Contains(subKey))
                    {
                        WriteTolog($"--- Key {key} contains subKey {subKey}");
                        parentKey.DeleteSubKeyTree(subKey);
                        WriteTolog("--- subKey deleted");
                    }
                    WriteTolog($"--- Key {key} DOES NOT contain subKey {subKey}");
                    return true;
                }
                else
                {
                    WriteTolog($"--- Did not open key {key}");
                    return false;
                }
            }
        }
        /// <summary>
        /// Each key path is checked under HKEY_LOCAL_MACHINE, and every key still present adds one
        /// failure. For the ShellIconOverlayIdentifiers entry, only the name with two leading
        /// spaces is checked.
        /// </summary>
        private void CheckOverlayHandlerIsRemoved()
        {
            WriteTolog("Uninstall FileLockOverlay -> Removing check");
            var strRegOverlay1 = string.Format(@"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\  FileIconOverlayHandler");
            WriteTolog("Removing check:" + strRegOverlay1);
            if (!CheckRegistryKeyIsDeleted(strRegOverlay1))
            {

                failedList.Add(1);
                WriteTolog("CHECK DETECT: FileLockOverlay has NOT been removed:" + strRegOverlay1);
            }

            var strRegOverlay2 = string.Format(@"Software\Classes\CLSID\{{{0}}}\ProgId", OverlayHandlerGuid);
            var strRegOverlay3 = string.Format(@"Software\Classes\CLSID\{{{0}}}\InprocServer32", OverlayHandlerGuid);
            var strRegOverlay4 = string.Format(@"Software\Classes\CLSID\{{{0}}}\InprocServer32\1.0.0.0", OverlayHandlerGuid);

            RemovingCheck(strRegOverlay2, strRegOverlay3, strRegOverlay4);

            if (Environment.Is64BitOperatingSystem)
            {
                strRegOverlay2 = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}\ProgId", OverlayHandlerGuid);
                strRegOverlay3 = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}\InprocServer32", OverlayHandlerGuid);

                strRegOverlay4 = string.Format(@"Software\WOW6432Node\Classes\CLSID\{{{0}}}\InprocServer32\1.0.0.0", OverlayHandlerGuid);

                RemovingCheck(strRegOverlay2, strRegOverlay3, strRegOverlay4);
            }

            WriteTolog("Uninstall FileLockOverlay -> Removing check DONE");
        }

        /// <summary>
        /// Checks the three given paths in order, adding one failure for each key that is still
        /// present.
        /// </summary>
        private void RemovingCheck(string strReg1, string strReg2, string strReg3)
        {
            var strReg = new List<string>();

            strReg.Add(strReg1);
            strReg.Add(strReg2);
            strReg.Add(strReg3);

            foreach (var reg in strReg)
            {
                WriteTolog("Removing check:" + reg);

                if (!CheckRegistryKeyIsDeleted(reg))
                {
                    failedList.Add(1);
                    WriteTolog("CHECK DETECT: FileLockOverlay has NOT been removed: " + reg);
                }
            }
        }

        /// <summary>
        /// Returns true only when the key could be opened and was not found. An exception while
        /// opening also yields false, so an unreadable key counts as not removed.
        /// </summary>
        private static bool CheckRegistryKeyIsDeleted(string strReg)
        {
            var isRemoved = false;
            try
            {

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strReg))
                {
                    isRemoved = key == null;
                }
            }
            catch (Exception e)
            {
                WriteTolog("FAIL: CheckRegistryKeyIsDeleted  " + Environment.NewLine + e.GetBaseException());
            }
            return isRemoved;
        }

        /// <summary>
        /// Runs the overlay handler installer with "/U" and blocks until it exits. A nonzero exit
        /// code counts as one failure. The call continues even after logging that the installer
        /// file is missing.
        /// </summary>
        public void StartFileLockOverlayUninstallerAsAdmin()
        {
            WriteTolog("Uninstall FileLockOverlay -> run (LanletixOverlayHandlerInstaller) ");
            string overlayHandlerInstallerPath = Path.Combine(InstallationLocation, "LanletixOverlayHandlerInstaller.exe");
            string arguments = "/U";

            if (File.Exists(overlayHandlerInstallerPath) == false)
            {
                WriteTolog("FAIL: can't find the OverlayHandlerInstaller: " + overlayHandlerInstallerPath);
            }

            // The "runas" verb requests elevation and needs UseShellExecute set to true. If
            // elevation is declined, Process.Start throws, and this method does not catch the
            // exception.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = overlayHandlerInstallerPath,
                Arguments = arguments,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = true,
                Verb = "runas"
            });
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                failedList.Add(1);
                WriteTolog("FAIL: LanletixOverlayHandlerInstaller call failed, arguments: " + arguments);
            }
            else
            {
                WriteTolog("Uninstall FileLockOverlay -> OverlayHandlerInstaller removed FileLockOverlay from the register");
            }

        }

        /// <summary>
        /// "/s" and "/abort" are flags and are stored lowercased. Any other argument takes the next
        /// one as its value, with a leading "/" stripped and both parts lowercased. A trailing
        /// identifier without a value throws IndexOutOfRange, and a repeated key throws on Add;
        /// both return false.
        /// </summary>
        public bool InitializeParms()
        {
            WriteTolog("InitializeParms starting");
            string[] args = Environment.GetCommandLineArgs();
            // The loop starts at 1 because args[0] is the executable path.
            for (int i = 1; i < args.Length; i++)
            {
                try
                {
                    var checkArg = args[i].ToLower();
                    // For example, "/S /lang EN" yields {"/s": ""} and {"lang": "en"}. Flags keep
                    // their slash, while identifiers lose it.
                    if (checkArg.Equals("/s") || checkArg.Equals("/abort"))

                        arguments.Add(checkArg, string.Empty);


                    else if (i >= 0 && i < args.Length)
                    {
                        var identifier = args[i].ToLower();
                        // The value is the next argument, and i++ below skips past it so it is not
                        // read again as an identifier.
                        var value = args[i + 1].ToLower();
                        if (identifier.StartsWith("/"))
                        {
                            // Replace removes every "/" in the identifier, not just the leading
                            // one; for example, "/a/b" becomes "ab".
                            identifier = identifier.Replace("/", string.Empty);
                        }
                        arguments.Add(identifier, value);
                        i++;
                    }
                    else
                    {
                        failedList.Add(1);
                        WriteToConsole("Error parsing argument invaild Identifier or value");
                        return false;
                    }
                }
                catch (Exception)
                {
                    failedList.Add(1);
                    WriteToConsole("Error parsing argument: " + args[i] + " invalid parameter");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The log goes to a hidden RfUninstallerLogs folder at the root of the system drive, with
        /// one file per run named by timestamp. If the file cannot be created there, LogPath points
        /// to a file of the same name in the temp folder.
        /// </summary>
        private static void CreateLogFile()
        {
            // The timestamp in the name gives each run its own file. For example, a run at
            // 14:05:09 writes "NewIxreVexUninstallerLog<date>_14_05_09.txt".
            string fileName = string.Format("NewIxreVexUninstallerLog{0}.txt", DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss"));
            try
            {
                //the path of C:/
                string Drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                LogPath = Drive + @"RfUninstallerLogs\";

                string fileLocation = (LogPath);
                fileLocation += fileName;
                // File.Create truncates an existing file of the same name. Close releases the
                // handle so that later AppendAllText calls can open the file.
                if (File.Exists(fileLocation))
                {
                    File.Create(fileLocation).Close();
                }
                else
                {
                    if (!Directory.Exists(LogPath))
                    {
                        // The log folder is created hidden on first use.
                        var dirInfo = Directory.CreateDirectory(LogPath);
                        dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                    }

                    File.Create(fileLocation).Close();
                }
                LogPath += fileName;
            }
            catch (Exception e)
            {
                // The fallback path is only assigned, not created. The first AppendAllText to it
                // creates the file.
                LogPath = Path.Combine(Path.GetTempPath(), fileName);
                MessageBox.Show("Unable to create log file:" + e.GetBaseException());
            }
        }

        /// <summary>
        /// Static so that static helpers can log too. When LogPath is empty, this call creates the
        /// log file; afterwards each call opens, appends one timestamped line and closes the file.
        /// </summary>
        public static void WriteTolog(String message)
        {
            if (string.IsNullOrEmpty(LogPath))
            {
                CreateLogFile();
            }
            else
            {
                File.AppendAllText(LogPath, DateTime.Now + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Removes the context-menu CLSID tree from HKCU, then the handler entries for all files
        /// ("*"), folders ("Directory") and drives ("Drive"). Being static, this method and its
        /// checks can only log leftovers, not add to failedList.
        /// </summary>
        public static void UninstallMenu()
        {
            var strReg = string.Format(@"Software\Classes\CLSID\{{{0}}}", MenuTypeGuid);
            WriteTolog("Uninstall  RightClickMenu -> UninstallServer in reg");
            UninstallServer(strReg);
            WriteTolog("Removing check:" + strReg);
            if (!CheckServerIsUninstalled(strReg))
                WriteTolog("CHECK DETECT: key NOT has been removed in REG , path: " + strReg);

            WriteTolog("Uninstall  RightClickMenu -> Unregister remaining");
            var typeList = new List<string>();
            typeList.Add("*");
            typeList.Add("Directory");
            typeList.Add("Drive");

            Unregister("*", MenuTypeGuid);
            Unregister("Directory", MenuTypeGuid);
            Unregister("Drive", MenuTypeGuid);
            foreach (var type in typeList)
            {
                CheckUnregister(type, MenuTypeGuid);
            }
        }

        /// <summary>
        /// Opens HKCU in the registry view that matches the OS bitness. Passing false makes a
        /// missing tree a no-op instead of an error.
        /// </summary>
        private static void UninstallServer(string strReg)
        {
            using (RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                regKey.DeleteSubKeyTree(strReg, false);
        }

        /// <summary>
        /// Returns false both when the key still exists and when the check itself throws.
        /// </summary>
        private static bool CheckServerIsUninstalled(string strReg)
        {
            var isRemoved = false;
            try
            {
                using (RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    isRemoved = regKey.OpenSubKey(strReg) == null;
                }
            }
            catch (Exception e)
            {
                WriteTolog("check failed : " + e);
            }
            return isRemoved;
        }



        /// <summary>
        /// The hive name is compared after ToUpper, so "hklm" and "HKLM" both work; any other name
        /// throws InvalidOperationException. The method returns false when the key is missing, and
        /// otherwise returns whether the value exists.
        /// </summary>
        public static bool RegistryValueExists(string hive_HKLM_or_HKCU, string registryRoot, string valueName)
        {
            RegistryKey RegistryBranch;

            switch (hive_HKLM_or_HKCU.ToUpper())
            {
                case "HKLM":
                    RegistryBranch = Registry.LocalMachine.OpenSubKey(registryRoot, false);
                    break;

                case "HKCU":
                    RegistryBranch = Registry.CurrentUser.OpenSubKey(registryRoot, false);
                    break;

                default:
                    throw new InvalidOperationException(
                        "parameter registryRoot must be either HKLM or HKCU");
            }

            return (RegistryBranch == null) ? false : RegistryBranch.GetValue(valueName) != null;
        }
        public void EndOldPcClient()
        {
            WriteTolog("Checking if old client is running");
            KillClientProcess("RfClientPCV2");
        }
        public void EndNewPcClient()
        {
            WriteTolog("Checking if new client is running");
            KillClientProcess("CM.ClientPC");
        }

        /// <summary>
        /// Only the first process found with the name is killed, and Kill does not wait for it to
        /// exit.
        /// </summary>
        private static void KillClientProcess(string processName)
        {
            Process[] processCollection = Process.GetProcessesByName(processName);
            if (processCollection.Length > 0)
                processCollection[0].Kill();
        }

        private void WriteToConsole(string message)
        {
            AttachConsole(-1);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Starts a hidden cmd.exe whose "choice ... /T 3" delays the delete command by 3 seconds.
        /// This process does not wait for it.
        /// </summary>
        private void SelfDelete()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            if (arguments.ContainsKey("/abort"))
            {
                WriteTolog("SelfDelete-> This is a abort: PcUninstaller marked for self Delete");
                // choice waits 3 seconds before deleting, giving this process time to exit. For an
                // abort only uninstall.exe is deleted; otherwise the whole installation folder.
                startInfo.Arguments = "/C choice /C Y /N /D Y /T 3 & Del \"" + Path.Combine(InstallationLocation, @"FirstTime\uninstall.exe") + "\"";
            }
            else
            {
                startInfo.Arguments = "/C choice /C Y /N /D Y /T 3 & rd /s /q \"" + InstallationLocation + "\"";
                WriteTolog("SelfDelete-> Deleting InstallationLocation...");

            }

            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            startInfo.FileName = "cmd.exe";
            Process.Start(startInfo);
            WriteTolog("SelfDelete-> Deleted Uninstaller or InstallationLocation");
        }


        /// <summary>
        /// The embedded resource is looked up by its manifest name. If it is not found,
        /// Language2.xml is read from the current working directory. On any failure the host is
        /// told to close with code 1, and an empty string is returned.
        /// </summary>
        private string ExtractLanguagesXml()
        {
            const string embeddedResourceXmlPath = "PcUninstaller.Language.Language2.xml";
            try
            {
                Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResourceXmlPath) ?? File.OpenRead("Language2.xml");
                {
                    using (resourceStream)
                        return new StreamReader(resourceStream).ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                failedList.Add(1);
                WriteTolog("002: ExtractLanguagesXml: + " + ex.GetBaseException());
                SendClose(1);
                return string.Empty;
            }
        }

        /// <summary>
        /// Throws if the constructor failed before localizationHandler was created.
        /// </summary>
        public string GetText(string label, string[] variables = null) => localizationHandler.GetText(label, variables);
    }
}
