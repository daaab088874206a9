namespace SyncOCI
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.syncOCIProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.syncOCIInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // syncOCIProcessInstaller1
            // 
            this.syncOCIProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.syncOCIProcessInstaller1.Password = null;
            this.syncOCIProcessInstaller1.Username = null;
            // 
            // syncOCIInstaller1
            // 
            this.syncOCIInstaller1.Description = "OCI Integration Module for PrileVan";
            this.syncOCIInstaller1.DisplayName = "PrileVan OCI Integration";
            this.syncOCIInstaller1.ServiceName = "PrileVan OCI Integration";
            this.syncOCIInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.syncOCIInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            this.syncOCIInstaller1.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterUninstall);
            this.syncOCIInstaller1.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_BeforeUninstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.syncOCIProcessInstaller1,
            this.syncOCIInstaller1});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller syncOCIProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller syncOCIInstaller1;
    }
}
