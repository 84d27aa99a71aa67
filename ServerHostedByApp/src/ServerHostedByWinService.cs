using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace COM.Dynamsoft.SCM.ServerHostedByApp
{
    /// <summary>
    /// Run the ServerHosted program as a standalone windows service.
    /// </summary>
    class SCMWindowsService:ServiceBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        //The server-hosted object.
        private ServerHosted m_objServerHosted = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Only managed components are released when disposing; the base class cleans up its
            // own state.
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
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Dynamsoft SCM Anywhere Standalone 2.3.0";
            this.AutoLog = false;
        }

        /// <summary>
        /// Write the system log.
        /// </summary>
        /// <param name="strMessage">Output to the eventLog.</param>
        public void WriteSystemLog(string strMessage)
        {
            // Logging failures are swallowed so that writing the event log can never break start
            // or stop.
            try
            {
                if (this.EventLog != null)
                {
                    this.EventLog.WriteEntry(strMessage);
                }
            }
            catch (Exception)
            {
                //ignore the error.
            }
        }

        /// <summary>
        /// Construction method.
        /// </summary>
        public SCMWindowsService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On start event.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            this.m_objServerHosted = new ServerHosted();

            string strMessage = "";
            bool bRet = this.m_objServerHosted.StartServer(out strMessage);

            // The message is logged whether or not the start succeeded, and before Stop, so the
            // reason for a failed start is recorded.
            this.WriteSystemLog(strMessage);

            if (!bRet)
            {
                // A failed start stops the service rather than leaving it running with no server;
                // OnStop then calls StopServer on the object assigned just above.
                this.Stop();
            }
        }

        /// <summary>
        /// On stop event.
        /// </summary>
        protected override void OnStop()
        {
            string strMessage = "";
            // Relies on OnStart having assigned m_objServerHosted; each start creates a fresh
            // object, so this stops the most recent one.
            this.m_objServerHosted.StopServer(out strMessage);

            this.WriteSystemLog(strMessage);
        }
    }
    
    /// <summary>
    /// The main program
    /// </summary>
    class MainProgram
    {
        /// <summary>
        /// The main entry point for the process
        /// </summary>
        static void Main()
        {
            ServiceBase[] objServiceList = new ServiceBase[] { new SCMWindowsService() };
            // Blocks until every service in the list has stopped.
            ServiceBase.Run(objServiceList);
        }
    }

    /// <summary>
    /// Define a Sever-Hosted installer object
    /// </summary>
    [RunInstaller(true)]
    public class SCMServiceInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceInstaller objServiceInstaller;
        private System.ServiceProcess.ServiceProcessInstaller objServiceProcessInstaller;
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        
        /// <summary>
        /// Construction method.
        /// </summary>
        public SCMServiceInstaller()
        {
            InitializeComponent();

            this.objServiceInstaller = new ServiceInstaller();
            this.objServiceProcessInstaller = new ServiceProcessInstaller();

            // Here you can set properties on objServiceInstaller or register event handlers
            this.objServiceInstaller.ServiceName = "Dynamsoft SCM Anywhere Standalone 2.3.0";
            this.objServiceInstaller.StartType = ServiceStartMode.Automatic;
            // Username and Password only apply to a user account; with LocalSystem they stay null
            // and no credentials are asked for.
            this.objServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.objServiceProcessInstaller.Username = null;
            this.objServiceProcessInstaller.Password = null;
            // Both installers are needed: the process installer sets the account the process runs
            // under, and the service installer registers the service itself.
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.objServiceProcessInstaller, this.objServiceInstaller});
        }
    }
}
