/*
 * Registers the service with Windows at install time. Installation tools find this class through
 * its RunInstaller attribute. The constructor then builds a process installer and a service
 * installer and adds both to the Installers collection. The registered service runs under the
 * LocalSystem account and starts automatically when Windows boots.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Configuration;
namespace SmsconService
{
     /// <summary>
     /// RunInstaller(true) lets installation tools discover and run this installer from the
     /// assembly.
     /// </summary>
     [RunInstaller(true)]
     public class ProjectInstaller : Installer
    {
         #region 公共变量
        //服务安装所需对象
        private ServiceProcessInstaller spInstaller;
        private ServiceInstaller sInstaller;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            // Building the installers in the constructor puts them in place before the install
            // tool starts the installation.
            Initializet();
        }

        protected void Initializet()
        {
            this.components = new System.ComponentModel.Container();
            //设置服务进程   LocalService   User
            this.spInstaller = new ServiceProcessInstaller();
            this.sInstaller = new ServiceInstaller();
            // LocalSystem takes no credentials, so the username and password stay null; with
            // ServiceAccount.User the tool would prompt for them instead.
            this.spInstaller.Account = ServiceAccount.LocalSystem;
            this.spInstaller.Username = null;
            this.spInstaller.Password = null;

            // This is the name the service is registered and controlled under, and the description
            // appears in the services console.
            this.sInstaller.ServiceName = "SmsconService";
            this.sInstaller.Description = "星海云报警服务";
            this.sInstaller.StartType = ServiceStartMode.Automatic;

            // The installer framework only runs the child installers listed in this collection.
            this.Installers.AddRange(new Installer[]{spInstaller,sInstaller});
        }

         #endregion
         #region  自动生成代码
        /// <summary>
        /// Releases the component container created in Initializet before the base installer cleans
        /// up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

         /// <summary>
         /// Required method for Designer support - do not modify
         /// the contents of this method with the code editor.
         /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "Service1";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
}
}
