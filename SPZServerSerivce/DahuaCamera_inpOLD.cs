/*
 * Drives one DahuaCameraInput and the relay behind it. OnNewSettings holds m_lockMonitor while it
 * tears down the previous setup and builds a new input from ITCinfo. It wires the camera, second
 * camera, TCP server, pairing and connection, picks or creates a shared relay communicator, and
 * only then restarts the timer. Execute takes the same lock without waiting, asks the input to
 * process a plate and, on success, pulses the configured relay with up to three attempts.
 * DeleteInputs stops the timer and releases the input and relay, and is also the first step of
 * OnNewSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing.Text;
using SPZCommons;
namespace SPZServerSerivce
{
    class DahuaCamera_inpOLD : FreeFlow
    {
        bool bMoreInputs = false;
        private DahuaCameraInput m_input;
        private object m_lockMonitor;
        /// <summary>
        /// Counts Execute calls. Once it passes 6000 it resets to 0 and turns on verbose logging,
        /// so that happens on every 6001st call.
        /// </summary>
        private int m_count;
        protected override void OnTimer(object source, System.Timers.ElapsedEventArgs e)
        {
        }
        protected void Execute()
        {
            try
            {
                m_count++;
                if (m_count > 6000)
                {
                    m_count = 0;
                    Logger.Log("FF INPUT LIVE: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff")
                                            + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine);
                    bMoreInputs = true;
                }
                // TryEnter skips the whole pass while OnNewSettings holds the lock. bMoreInputs
                // then stays set, so the next pass that gets the lock logs verbosely.
                if (Monitor.TryEnter(m_lockMonitor))
                {
                    
                    try
                    {
                        if (bMoreInputs) Logger.Log("FF INPUT IN LOCK: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff ")
                                                    + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine);
                        if (m_input != null)
                        {
                            if (bMoreInputs) Logger.Log("FF INPUT NOT NULL:" + Environment.NewLine);
                            // hlada po camere vyhodnocuje a pridava do DB
                            bool bpriority = false;
                            // Emergency 0 is passed, and a true result means DoSave returned true,
                            // so the relay is pulsed.
                            if (m_input.ProcessNewInput(0, bMoreInputs, ref bpriority,bFolder:false))
                            { 
                                int tryIter = 3;
                                int rele = -1;
                                // The priority relay is used only when the driver is flagged
                                // priority and a positive priority relay number is configured.
                                if (bpriority && m_input.m_inp.m_outputRelePriority > 0)
                                    rele = m_input.m_inp.m_outputRelePriority;
                                else
                                    rele = m_input.m_inp.m_outputRele;
                                
                                Logger.Log("SendData_BF:+>time from:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine +
                                            "rele=" + rele + " ip=" + m_barixComunicator.ipAddress);
                                // Each failed SendData call decrements tryIter, so at most three
                                // attempts are made, and a success leaves tryIter above zero.
                                // Example: failure, failure, success ends with tryIter 1, and
                                // ResetSaveInCaseOfFailure is not called.
                                while (tryIter > 0 && !m_barixComunicator.SendData(
                                                       rele,
                                                       (int) m_input.m_inp.m_BxHoldInputTime))
                                {
                                        Logger.Log("SendData_FAILURE R:" + tryIter + "  +>time to:"
                                               + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                   tryIter--;
                                }
                                if (tryIter == 0)
                                {
                                    Logger.Log("SendData_FAILURE:+>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                    m_input.ResetSaveInCaseOfFailure();
                                }
                                Logger.Log("SendData_AF:+>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                            }
                        } // m_input != null
                    }
                    catch (Exception e)
                    {
                        Logger.Log("PAAD" + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine + e);
                    }
                    finally
                    {
                        // The lock is released in finally, so an exception while processing cannot
                        // leave OnNewSettings waiting forever.
                        Monitor.Exit(m_lockMonitor);
                    }
                    if (bMoreInputs)
                    {
                        Logger.Log("FF INPUT IN LOCKRELEASE: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff")
                                    + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine);
                        bMoreInputs = false;
                    }
                }
                else
                {
                    if(bMoreInputs)Logger.Log("FF_monitor_LOCKED......" + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                Logger.Log("PNI" + Environment.NewLine + e);
            }
        }//Execute...

        public DahuaCamera_inpOLD()
        :base()
        {
            m_input = null;
            m_lockMonitor = new object();
            m_count = 0;
        }
        /// <summary>
        /// Clears the input; a working input exists only after OnNewSettings.
        /// </summary>
        protected override bool Initialize()
        {
            m_input = null;
            return true;
        }
        public override void Start()
        {
            SetTimeout(50);
            m_timer.Start();
        }
        //po zastaveni threadu sa maze struktura
        public void DeleteInputs()
        {
            // m_input is cleared after the try, so even when DeleteInput or Disconect throws, the
            // next OnNewSettings builds a fresh input.
            try
            {
                m_timer.Stop();
                if (m_input != null)
                {
                    m_input.DeleteInput();
                }
                m_barixComunicator.Disconect();
            }
            catch (Exception e)
            {
                Logger.Log(e, "");
            }
            m_input = null;
        }
        private Dictionary<string, Thread> thrITCCamery = new Dictionary<string, Thread>();
        //vytvori strukturu z info 
        //definuje objekty
        public void OnNewSettings(ITCinfo ffInfo, Dictionary<string, Camera> cameras,
                                        int license,
                                        Dictionary<string, Pair> pairs,
                                        Dictionary<string, BarixIndex> folderToBarixIndex,
                                        ref Dictionary<string, BarixComunication> barixComunicators
            )
        {
            // Enter, unlike the TryEnter in Execute, waits for a running Execute pass to finish,
            // so settings never change mid-pass.
            Monitor.Enter(m_lockMonitor);
            try
            {
                m_timer.Stop();
                Logger.Log("ITC MONITOR(enter) LOCK try{}"
                                        + (m_input == null ? " NULL" : m_input.m_inp.m_id));

                // Tears down the previous input and relay connection first so the old and new
                // configuration never run together; a relay connection that other inputs share
                // through the dictionary is connected again, since they keep using it.
                BarixComunication shared = m_barixComunicator;
                DeleteInputs();// zabranuje genom fungovat zaroven
                if (barixComunicators.ContainsValue(shared))
                    shared.Connect(shared.ipAddress, shared.GetPort());
                // A disabled or unlicensed input returns here with the timer stopped by the
                // teardown; the finally still releases the lock.
                if (ffInfo.m_input.m_type == ESPZInputType.eDisabled) return;
                if (!MainThread.IsEngineAllowed(license, (int) ffInfo.m_input.m_version)) return;
                // Dictionary.Add throws if this input id is already registered, and the catch then
                // logs and leaves the timer stopped.
                folderToBarixIndex.Add(ffInfo.m_input.m_id, new BarixIndex(ffInfo.m_id, ffInfo.m_id, 1));
                Camera camera = new Camera();
                // TryGetValue sets camera to its default on a miss, so a new Camera is put back
                // for the calls below.
                if (!cameras.TryGetValue(ffInfo.m_input.m_camID, out camera))
                {//V doc nebude
                    camera = new Camera();// ine nefunguje iba ITC ...;
                }
                // DeleteInputs has just set m_input to null, so a new input with an empty name is
                // created on every call.
                if (m_input == null)
                {
                    m_input = new DahuaCameraInput(
                        "",
                        ffInfo.m_input.m_version,
                        ffInfo.m_input.m_engineSettings);
                }
                m_input.SetCamera(camera);
                m_input.SetTCPServer(ffInfo.m_input.m_tcpPort, ffInfo.m_input.m_tcpFormat);
                m_input.InitEngine(camera.ResX(), camera.ResY());


                Camera secCamera = new Camera();
                if (cameras.TryGetValue(ffInfo.m_input.m_secCamID, out secCamera))
                {
                    m_input.SetSecondCamera(secCamera);
                }
                // Replacing m_inp with the configured input lifts the eDisabled type the
                // constructor set, since disabled inputs returned above.
                m_input.m_inp = ffInfo.m_input;
                Pair pair;
                if (pairs.TryGetValue(m_input.m_inp.m_id, out pair))
                {
                    m_input.SetPairingInfo(pair);
                }
                else
                {
                    m_input.SetPairingInfo(null);
                }
                m_input.SetConnection(ref m_refConnection);

                // UPDATOVANIE ConMana
                if (m_input.m_inp.m_outputBarixID != "")
                {
                    bool bSucc = false;
                    {
                        // An existing communicator for this relay id is reused, so inputs with the
                        // same id share one connection. Otherwise a new one is connected on the
                        // default port and registered in the dictionary for later inputs.
                        bSucc = barixComunicators.TryGetValue(m_input.m_inp.m_outputBarixID, out m_barixComunicator);
                        if (!bSucc)
                        {//znova vytvorime ipcka a pripojime 
                            m_barixComunicator = new BarixComunication(false);
                            m_barixComunicator.Connect(m_input.m_inp.m_outputBarixID, BarixInfo.defaultBarixPort);
                            barixComunicators.Add(m_input.m_inp.m_outputBarixID, m_barixComunicator);
                        }
                    }
                }

                // The timer restarts only when every step above succeeded.
                m_timer.Start();
            }
            catch (Exception e)
            {
                Logger.Log(e, "");
                m_timer.Stop();
            }
            finally
            {
                Monitor.Exit(m_lockMonitor);
                Logger.Log("ITC MONITOR(enter) RELEASE Finally{}"
                                        + (m_input == null ? " NULL" : m_input.m_inp.m_id));
            }
        }

        public void ProcessFolderInput(int inputIndex, string sFileName)
        {
        }
    }
}
