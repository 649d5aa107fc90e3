using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace _velriLix
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class by reflection and run it.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "3D Print View data collection agent";
            this.serviceInstaller1.DisplayName = "valraTor";
            this.serviceInstaller1.ServiceName = "valraTor";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
                this.Committed += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_Committed);
        }


        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        public ProjectInstaller()
        {
            InitializeComponent();
          
        }

        /// <summary>
        /// Runs only after the install has committed, so both services are registered before they
        /// are started. The account comes from the "email" and "password" installer parameters; the
        /// password is stored encrypted for this machine (DPAPI), not as plain text.
        /// </summary>
        private void ProjectInstaller_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
        {

            string email = Context.Parameters["email"];
            string password = Context.Parameters["password"];                    

            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\valraTor", true);
            // Creates the key on a first install. On a reinstall the values below overwrite the
            // earlier ones.
            if (key == null) { key = Registry.LocalMachine.CreateSubKey("Software\\valraTor"); }
            key.SetValue("Username",email);
            key.SetValue("Password", ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));
            key.SetValue("Location", "HQ");
            key.SetValue("version", "0.0.9.7");
            key.SetValue("updaterVersion", "0.0.0.0");
            key.SetValue("useSSL", 1);
            key.Close();

            // Start does not wait for the Running state. It throws if no service with this name is
            // installed.
            System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController ( "valraTor");
            sc.Start();

            sc.Close();
            sc = null;

            sc = new System.ServiceProcess.ServiceController("3DPVUPSVC");
            sc.Start();

            sc.Close();
            sc = null;
        }
    }
}
