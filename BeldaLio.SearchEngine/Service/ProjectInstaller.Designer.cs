using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using BeldaLio.AdvancedNetworkSearch.Config;

namespace BeldaLio.SearchEngine.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller serviceProcessInstaller;

        private void InitializeComponent()
        {
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "Local area network search engine";
            this.serviceInstaller.DisplayName = "BeldaLio.SearchEngine";
            this.serviceInstaller.ServiceName = "BeldaLio.SearchEngine";
            this.serviceInstaller.ServicesDependedOn = new string[] { "FBServerForANetSearch" };
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Manual;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller,
            this.serviceProcessInstaller});
        }


        public ProjectInstaller()
        {
            InitializeComponent();
            this.AfterInstall += new InstallEventHandler(ProjectInstaller_AfterInstall);
            this.AfterUninstall += new InstallEventHandler(ProjectInstaller_AfterUninstall);
            this.BeforeUninstall += new InstallEventHandler(ProjectInstaller_BeforeUninstall);
            this.AfterRollback += new InstallEventHandler(ProjectInstaller_AfterRollback);
            this.BeforeInstall += new InstallEventHandler(ProjectInstaller_BeforeInstall);
        }

        void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            int serverResult = IsSuppostedOS();
            if (serverResult < 0)
                throw new Exception("Program don't support current OS.");
        }

        void ProjectInstaller_AfterRollback(object sender, InstallEventArgs e)
        {
           
        }

        void ProjectInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {           
            try //Uninstalling FireBird server
            {
                NativeServiceInstaller.UnInstallService("FBServerForANetSearch");
            }
            catch { }
            //Stoping managment console
            try
            {
                string webFile = Configuration.WebFileLocation;
                string dirName = System.IO.Path.GetDirectoryName(webFile);
                string consolePath = dirName + @"\ManagmentConsole.exe";
                var processes = Process.GetProcessesByName("ManagmentConsole");
                for (int i = 0; i < processes.Length; i++)
                {
                    var procModule = processes[i].MainModule;
                    string processName = procModule.FileName;
                    if (processName == consolePath)
                    {
                        processes[i].Kill();
                        break;
                    }
                }
            }
            catch { }
            //Popups internet browser            
            try
            {
                System.Diagnostics.Process.Start("http://www.search-vendor.example/feedback.aspx?p=AdvancedNetworkSearch");
            }
            catch { }
        }

        void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try //Stop search engine
            {
                ServiceController serviceController = new ServiceController("BeldaLio.SearchEngine");
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(150));
                }
                serviceController.Close();
            }
            catch (Exception)
            {
            }
            try //Stop web search service
            {
                ServiceController webServiceController = new ServiceController("BeldaLio.WebService");
                if (webServiceController.Status != ServiceControllerStatus.Stopped)
                {
                    webServiceController.Stop();
                    webServiceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(150));
                }
                webServiceController.Close();
            }
            catch (Exception)
            { }
            //Stop databse, if it use
            try
            {
                ServiceController FBServiceController = new ServiceController("FBServerForANetSearch");
                if (FBServiceController.Status != ServiceControllerStatus.Stopped)
                {
                    FBServiceController.Stop();
                    FBServiceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(150));
                }
                FBServiceController.Close();
            }
            catch (Exception)
            {
            }
        }
        void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            string curentProgramPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string almostAPath = System.IO.Path.GetDirectoryName(curentProgramPath);
            string serverPath = almostAPath + @"\FBServer\bin\";
            try
            {
                // The executable's path is quoted, so a folder name with spaces cannot be read as
                // another program followed by arguments.
                NativeServiceInstaller.InstallService("\"" + serverPath + "fbserver.exe\" -s", "FBServerForANetSearch",
                                                      "FBServerForANetSearch");
            }
            catch (Exception ex)
            {
                Configuration.WriteError(ex.Message);
            }
            Configuration.SetPermission();
            Configuration.Statistica.SetPermission();
            Configuration.SqlServerType = SQLServerType.Embedded;
            Configuration.WebFileLocation = almostAPath + @"\WebPanel";
            Configuration.DatabaseName = almostAPath + @"\SearchStorage.fdb";
            //Start web panel
            string webPanelPath = almostAPath + @"\ManagmentConsole.exe";            
            try
            {
                System.Diagnostics.Process.Start(webPanelPath);
            }
            catch (Exception ex)
            {
                Configuration.WriteError(ex.Message);
            }
        }


        private int IsSuppostedOS()
        {
            serviceProcessInstaller.Account = ServiceAccount.NetworkService;
            if (Environment.OSVersion.Version.Major < 5)
                return -2;
            if (Configuration.IsWin2000)
                return -1;
            if (Environment.OSVersion.Version.Major == 5 &&
                (Environment.OSVersion.Version.Minor == 1 || Environment.OSVersion.Version.Minor == 2))
            {
                return 0;
            }
            return 1;
        }
    }
}
