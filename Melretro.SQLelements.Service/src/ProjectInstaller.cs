using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceModel.Configuration;
using System.ServiceProcess;

namespace Melretro.SQLelements.Service
{
    /// <summary>
    /// InstallUtil finds this class through the attribute, so it must stay public with a
    /// parameterless constructor.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null; // Required designer variable.

        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private ServiceProcessInstaller WindowsServiceProcessInstaller;
        private ServiceInstaller WindowsServiceInstaller;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // WindowsServiceProcessInstaller
            // 
            WindowsServiceProcessInstaller = new ServiceProcessInstaller();
            WindowsServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            WindowsServiceProcessInstaller.Password = null;
            WindowsServiceProcessInstaller.Username = null;

            // 
            // WindowsServiceInstaller
            // 
            WindowsServiceInstaller = new ServiceInstaller();
            WindowsServiceInstaller.ServiceName = "SQL Elements Service";

            Installers.AddRange(new Installer[] {WindowsServiceProcessInstaller, WindowsServiceInstaller});
        }

        #endregion  
    }
}
