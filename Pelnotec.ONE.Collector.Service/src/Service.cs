/*
 * Defines the Windows service that wraps the collector Listener, and the installer that registers
 * it. The control manager's OnStart and the direct calls StartService and StartSingle all work on
 * the one Listener created with the service object, and OnStop stops that same Listener. The
 * installer registers the service to run as LocalSystem.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace Pelnotec.ONE.Collector.Service
{
    [System.ComponentModel.RunInstaller(true)]
    public class PelnotecONECollectorServiceInstaller : Installer
    {
        //Declare members
        private System.ComponentModel.IContainer components;

        public PelnotecONECollectorServiceInstaller()
        {
            InitializeComponent();

            //Create the member class
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //Assign values
            serviceInstaller.ServiceName = "Pelnotec.ONE.Collector.Service";
            serviceInstaller.DisplayName = "Pelnotec ONE Collector";
            serviceInstaller.Description = "Pelnotec ONE Collector Service";

            this.Installers.Add(serviceInstaller);

            // With LocalSystem no credentials are needed, so Username and Password stay null.
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;

            this.Installers.Add(processInstaller);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }

    public class PelnotecONECollectorService : ServiceBase
    {
        //Declare members
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The Listener and Logger are created with each service object, before the constructor
        /// body runs.
        /// </summary>
        readonly Listener _listener = new Listener();
        readonly Logger _logger = new Logger("CollectorService");

        public PelnotecONECollectorService()
        {
            InitializeComponent();
        }

        //Set things in motion so your service can do its work
        protected override void OnStart(string[] args)
        {
            // Start arguments from the service control manager are ignored here; a
            // single-collector run only happens through StartSingle.
            StartService();
        }

        //Stop this service
        protected override void OnStop()
        {
            // The listener is stopped before the shutdown entry is logged, so that entry comes
            // after the listener has stopped.
            _listener.Stop();
            _logger.Log("The Collector service has completed and is shutting down.", System.Diagnostics.EventLogEntryType.Information);
        }

        public void StartService()
        {
            //Start the main engine
            _listener.Init();
            _logger.Log("The Collector service is running. ", System.Diagnostics.EventLogEntryType.Information);
        }

        public void StartSingle(string collectorName)
        {
            _logger.Log($"[START] Single instance of collector : {collectorName}", System.Diagnostics.EventLogEntryType.Information);
            // The END entry is written only after this call returns, so the two entries bracket
            // the collector run; if the call throws, no END entry is logged.
            _listener.StartSingle(collectorName);
            _logger.Log($"[END] Single instance of collector : {collectorName}", System.Diagnostics.EventLogEntryType.Information);
        }

        protected override void Dispose(bool disposing)
        {

            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "PelnotecONECollectorService";
        }
    }
}
