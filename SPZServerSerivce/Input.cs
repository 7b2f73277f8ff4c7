using System;
using System.Timers;
using SPZCommons;

namespace SPZServerSerivce
{
    /// <summary>
    /// Base of an I/O-module device: its communicator, its poll timer and the connection its inputs
    /// write through. The timer calls OnTimer every interval once it is started.
    /// </summary>
    abstract class Input
    {
        /// <summary>
        /// Poll interval in ms until SetTimeout changes it; Start sets the same value.
        /// </summary>
        public const int defaultTimeout = 1000;

        protected BarixComunication m_barixComunicator;
        protected Timer m_timer;
        public IRPCService m_refConnection;

        public Input()
        {
            m_barixComunicator = new BarixComunication();
            m_timer = new Timer(defaultTimeout);
            m_timer.Elapsed += OnTimer;
            Initialize();
        }

        /// <summary>
        /// A device that serves its port (BarixInfo.m_isTCPServer) gets a server communicator;
        /// it must be set before the device's settings are applied.
        /// </summary>
        public void SetServerMode(bool isServer)
        {
            if (m_barixComunicator.IsServer() == isServer)
                return;
            m_barixComunicator.Disconect();
            m_barixComunicator = new BarixComunication(isServer);
        }

        protected void SetTimeout(int ms)
        {
            m_timer.Interval = ms;
        }

        protected virtual bool Initialize()
        {
            return true;
        }

        public virtual void Start()
        {
            m_timer.Start();
        }

        public void Stop()
        {
            m_timer.Stop();
        }

        protected abstract void OnTimer(object source, ElapsedEventArgs e);
    }
}
