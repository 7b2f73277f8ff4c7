using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

/// <summary>
/// Values match the SCM service state codes, so a ServiceState can be passed straight to
/// SetServiceStatus.
/// </summary>
public enum ServiceState
{
    SERVICE_STOPPED = 0x00000001,
    SERVICE_START_PENDING = 0x00000002,
    SERVICE_STOP_PENDING = 0x00000003,
    SERVICE_RUNNING = 0x00000004,
    SERVICE_CONTINUE_PENDING = 0x00000005,
    SERVICE_PAUSE_PENDING = 0x00000006,
    SERVICE_PAUSED = 0x00000007,
}

/// <summary>
/// Mirrors the native SERVICE_STATUS layout passed by ref to SetServiceStatus: seven 32-bit
/// DWORDs; field order must not change.
/// </summary>
public struct ServiceStatus
{
	/// <summary>
	/// dwServiceType stays 0 here, since OnStart and OnStop only set the state and the wait hint.
	/// </summary>
	public int dwServiceType;
	public ServiceState dwCurrentState;
	public int dwControlsAccepted;
	public int dwWin32ExitCode;
	public int dwServiceSpecificExitCode;
	public int dwCheckPoint;
	public int dwWaitHint;
};

namespace SPZServerSerivce
{
    public class SPZServerService : ServiceBase
    {
        [DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool SetServiceStatus(System.IntPtr handle, ref ServiceStatus serviceStatus);
        protected System.Threading.ManualResetEvent m_shutdownEvent;
        protected TimeSpan m_delay;
        protected Thread m_thread;
        private MainThread m_mainThrd;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        #region Konstruktory

        public SPZServerService()
        {
            InitializeComponent();
            try
            {
                // Fixed at five seconds; ServiceMain and OnStop use their own literal waits
                // instead of this value.
                m_delay = new TimeSpan(0, 0, 5);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Debuging
        /// </summary>
        /// <param name="args"></param>
        public void TestStartupAndStop(string[] args)
        {
            // Runs the same start and stop path the SCM would use, so the worker thread and
            // shutdown event behave as in the service.
            try
            {
                OnStart(args);
                Console.WriteLine("Press any key to stop service.");
                Console.ReadLine();
                OnStop();
            }
            catch (Exception exc)
            {
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + exc);
            }
        }
        #endregion

        #region Obsluhy udalostí sluzby

        protected override void OnStart(string[] args)
        {
            // A fresh struct each time, so every field but the state and wait hint is sent as
            // zero.
            ServiceStatus serviceStatus = new ServiceStatus();
            // info to report to SCM that start could take long time
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // milisec... just in case after that service will be interpret as not started... 
            serviceStatus.dwWaitHint = 100000; // 100 sec
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            // The worker thread is created. target != null
            ThreadStart job = new ThreadStart(this.ServiceMain);
            // The event must exist before the thread starts, because ServiceMain waits on it
            // straight away.
            m_shutdownEvent = new ManualResetEvent(false);
            m_thread = new System.Threading.Thread(job);
            m_thread.Start();

            // info to SCM that services is started i.e state = running
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        protected override void OnStop()
        {
            // info to report to SCM that stop could take long time
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwWaitHint = 100000; // milisec... just in case after that service will be interpret as not started... 
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            // Setting the event wakes ServiceMain from its retry wait or its main wait, and it
            // then calls Stop.
            m_shutdownEvent.Set();
            // Waits at most 5 seconds; if the worker is slower, stopped is reported while it is
            // still running.
            m_thread.Join(5000); // wait

            // info to SCM that services is stoped i.e state = stop
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            // Codes from ServiceController.ExecuteCommand; the SCM allows custom codes only from
            // 128 to 255, and both of these fall in that range.
            switch ((Defines.eCommands)command)
            {
                case Defines.eCommands.SETTINGS_CHANGE:
                    // m_mainThrd is set only once ServiceMain runs; a command that arrives earlier
                    // is dropped, since Init reads the settings and licence anyway.
                    m_mainThrd?.OnNewSettings();
                    break;
                case Defines.eCommands.CHECK_LICENSE:
                    m_mainThrd?.CheckLicense();
                    break;
            }
        }

        protected void ServiceMain()
        {
            m_mainThrd = new MainThread();

            int result = -1;
            // Init returning 0 means ready; 2 gives up at once; any other value retries every 2 s
            // until shutdown is signalled.
            while ((result = m_mainThrd.Init()) != 0)
            {
                // WaitOne(2000) doubles as the retry delay and returns true if a stop was
                // requested during it.
                if (result == 2 || m_shutdownEvent.WaitOne(2000))
                {
                    m_mainThrd.Stop();
                    return;
                }
            }

            // Service is now running, perform work until shutdown is signaled.                 
            m_shutdownEvent.WaitOne();

            m_mainThrd.Stop();
        }
        #endregion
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
            this.ServiceName = "SPZServerService";
        }
    }
}
