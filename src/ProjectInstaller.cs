using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using SyncOCI.Core;

namespace SyncOCI
{
    /// <summary>
    /// Allows to install services based on installation event
    /// </summary>
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// These are the name of the configuration files that are going to be handled based on the installation/uninstall event
        /// </summary>
        private readonly string connectionName = "\\ociconnection.config";
        /// <summary>
        /// These names start with a backslash so they can be appended directly to InstallationPath
        /// and InstallationRootPath, which return folders without a trailing separator. exeName has
        /// no backslash because it is compared with FileInfo.Name.
        /// </summary>
        private readonly string configName = "\\syncoci.config";
        private readonly string keyName = "\\OCISYNC.key";
        private readonly string exeName = "SyncOCI.exe";

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Event when installation is completed. Create folders and copy files from Root to the installation folder
        /// </summary>
        private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // Folders are created before files are copied in. An upgrade runs as uninstall then
            // install: BeforeUninstall saves the files to the parent folder, AfterUninstall clears
            // this folder, and this step moves them back.
            CreateFolder("tmp");
            CreateFolder("logs");
            CopyConfigFilesFromRootToApp();
        }

        /// <summary>
        /// Event when uninstall is completed.
        /// </summary>
        private void serviceInstaller1_AfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            DeleteFilesUninstall();
        }

        /// <summary>
        /// Event before executing uninstall
        /// </summary>
        private void serviceInstaller1_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            CopyConfigFilesFromAppToRoot();
        }

        /// <summary>
        /// This function allow to overwrite new configurations in installation process. Copy run files in the folder including license file that can exist previously. This is useful when an updated will be executed.
        /// </summary>
        private void CopyConfigFilesFromRootToApp()
        {
            // Files are moved rather than copied, so the copies in the parent folder are gone and
            // a later install cannot pick up stale ones. The config file goes through
            // ConfigManager.CopyData; the connection and key files are overwritten as they are.
            string keyFile = InstallationRootPath() + this.keyName;
            string configFile = InstallationRootPath() + this.configName;
            string connectionFile = InstallationRootPath() + this.connectionName;

            if (File.Exists(configFile))
            {
                string destinationConfigFile = InstallationPath() + this.configName;
                ConfigManager.CopyData(configFile, destinationConfigFile);
                File.Delete(configFile);
            }

            if (File.Exists(connectionFile))
            {
                string destinationConnectionFile = InstallationPath() + this.connectionName;
                File.Copy(connectionFile, destinationConnectionFile, true);
                File.Delete(connectionFile);
            }
            if (File.Exists(keyFile))
            {
                string destinationKeyFile = InstallationPath() + this.keyName;
                File.Copy(keyFile, destinationKeyFile, true);
                File.Delete(keyFile);
            }
            return;
        }

        /// <summary>
        /// This function allow to keep configurations after an uninstall process. Copy run files in the parent folder of the installation folder including license file
        /// </summary>
        private void CopyConfigFilesFromAppToRoot()
        {
            string destinationKeyFile = InstallationRootPath() + this.keyName;
            string keyFile = InstallationPath() + this.keyName;
            string destinationConfigFile = InstallationRootPath() + this.configName;
            string configFile = InstallationPath() + this.configName;
            string destinationConnectionFile = InstallationRootPath() + this.connectionName;
            string connectionFile = InstallationPath() + this.connectionName;

            // Overwrites any copy already in the parent folder. Nothing is deleted here;
            // AfterUninstall clears the install folder afterwards.
            if (File.Exists(configFile))
            {
                File.Copy(configFile, destinationConfigFile, true);
            }
            if (File.Exists(connectionFile))
            {
                File.Copy(connectionFile, destinationConnectionFile, true);
            }

            if(File.Exists(keyFile))
            {
                File.Copy(keyFile, destinationKeyFile, true);
            }
            return;
        }

        /// <summary>
        /// Delete all files except the executable and all subfolders in installation folder
        /// </summary>
        private void DeleteFilesUninstall()
        {
            DirectoryInfo installationFolder = new DirectoryInfo(InstallationPath());

            // Keeps only the executable; subfolders such as tmp and logs are removed with
            // everything in them.
            foreach (FileInfo file in installationFolder.EnumerateFiles())
            {
                if (file.Name != exeName)
                    file.Delete();
            }
            foreach (DirectoryInfo subDirectory in installationFolder.EnumerateDirectories())
            {
                subDirectory.Delete(true);
            }
            return;
        }

        /// <summary>
        /// This funcion allow tp know the current path of the instance
        /// </summary>
        private string InstallationPath()
        {
            // assemblyPath is the full path of the installed executable, so cutting at the last
            // backslash gives its folder, for example ...\Apps\SyncOCI\SyncOCI.exe becomes
            // ...\Apps\SyncOCI.
            string path = this.Context.Parameters["assemblyPath"];
            return path.Substring(0, path.LastIndexOf('\\'));
        }

        private string InstallationRootPath()
        {
            // Parent of the install folder, for example ...\Apps. The executable must sit at least
            // one folder below a drive root; otherwise no backslash remains here and Substring
            // throws.
            string path = InstallationPath();
            return path.Substring(0, path.LastIndexOf('\\'));
        }

        /// <summary>
        /// Create folders: tmp and logs
        /// </summary>
        private void CreateFolder(string folderName)
        {
            string path = InstallationPath() + "\\" + folderName;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return;
        }
    }
}
