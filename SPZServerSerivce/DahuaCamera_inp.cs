/*
 * Handles plate reads from ITC-style cameras: each read goes to a DahuaCameraInput engine, and
 * when the engine grants access a relay on a Barix board is pulsed and a camera relay is switched
 * on, held and switched off on a background thread. Reads come in through the Execute and Execute2
 * callbacks that OnNewSettings hands to the ItcCamera wrappers it creates, and ProcessWaitingOrder
 * drives the same outputs for queued orders. OnNewSettings rebuilds the engine, cameras and Barix
 * link while holding m_lockMonitor, which is the same lock the callbacks take. m_input stays null
 * until a reload succeeds, and while it is null reads are ignored. m_count and bMoreInputs switch
 * on verbose tracing for one read in every 6001.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using SPZCommons;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace SPZServerSerivce
{
    class DahuaCamera_inp : FreeFlow
    {
        Dictionary<string, Thread> thrITCCamery = new Dictionary<string, Thread>();
        /// <summary>
        /// Set true when m_count rolls over, so the next read logs its path through the lock, then
        /// cleared once that lock is released.
        /// </summary>
        private bool bMoreInputs;
        /// <summary>
        /// Counts Execute and Execute2 calls. It is reset to 0 after passing 6000, so tracing fires
        /// on every 6001st call.
        /// </summary>
        private int m_count; 
        /// <summary>
        /// The plate engine for this input. It is null until OnNewSettings builds it, and
        /// DeleteInputs and Initialize set it back to null.
        /// </summary>
        private DahuaCameraInput m_input;
        /// <summary>
        /// Shared by the read callbacks, OnNewSettings and ProcessWaitingOrder. The callbacks only
        /// try to take it, while the other two block until it is free.
        /// </summary>
        private readonly object m_lockMonitor;
       
        public DahuaCamera_inp()
        {
            m_input = null;
            m_lockMonitor = new object();
            m_count = 0;
        }
        /// <summary>
        /// Timer ticks do nothing in this class. Work arrives only through the camera callbacks and
        /// ProcessWaitingOrder.
        /// </summary>
        protected override void OnTimer(object source, ElapsedEventArgs e)
        {
        }
        /// <summary>
        /// Callback for the main and output cameras. It gates one plate read through the lock, asks
        /// the engine for a decision, pulses the Barix relay with up to three tries, then hands the
        /// camera relay to its own thread. Any exception is logged and swallowed.
        /// </summary>
        protected void Execute(PlateInfo plateFromItc, int emerg)
        {
           
            try
            {
                
                // With the counter at 6000, this call makes it 6001, so it resets to 0 and turns
                // on tracing for this read.
                m_count++;
                if(m_count> 6000)
                {
                    m_count = 0;
                    Logger.Log("FF INPUT LIVE: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + (m_input == null?" NULL":m_input.m_inp.m_id) + Environment.NewLine);
                    bMoreInputs = true;
                }
                // TryEnter does not wait. If a reload or another read holds the lock, this read is
                // dropped, and that is logged only while tracing is on.
                if (Monitor.TryEnter(m_lockMonitor))
                {
                    try
                    {
                        if (bMoreInputs)
                            Logger.Log("ITC INPUT IN LOCK: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff ") + m_input.m_inp.m_id + Environment.NewLine);
                        if (m_input != null)
                        {
                            if (bMoreInputs)
                                Logger.Log("ITC INPUT NOT NULL:" + Environment.NewLine);
                            bool priority = false;
                            
                            // A true result means access was granted and the barrier should open.
                            // priority is an out-style flag that the call can set to select the
                            // priority relay.
                            if (m_input.ProcessNewInput(emerg, bMoreInputs, ref priority, false, plateFromItc))
                            {
                                // R is the number of SendData attempts left. The loop stops at the
                                // first success, so R reaches 0 only when all three attempts fail.
                                int R = 3;
                                int rele = -1;
                                int rt = 1;
                                // For a priority driver with a priority relay configured (> 0), the
                                // priority output is used with a 1 s pulse. Otherwise the normal
                                // output is pulsed for m_BxHoldInputTime seconds, truncated to
                                // int (e.g. 2.7 gives 2).
                                if (priority && m_input.m_inp.m_outputRelePriority > 0)
                                    rele = m_input.m_inp.m_outputRelePriority;
                                else
                                {
                                    rele = m_input.m_inp.m_outputRele;
                                    rt = (int)m_input.m_inp.m_BxHoldInputTime;
                                }
                                Logger.Log("SendData_BF:+>time from:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine + "rele=" + rele + " ip=" + m_barixComunicator.ipAddress);
                                while (R > 0 && !m_barixComunicator.SendData(rele, rt, ""))
                                {
                                    Logger.Log("SendData_FAILURE R:" + R + "  +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                    R--;
                                }
                                // After three failed sends, the engine's failure reset is called,
                                // but the camera relay below still runs.
                                if (R == 0)
                                {
                                    Logger.Log("SendData_FAILURE:+>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                    m_input.ResetSaveInCaseOfFailure();
                                }

                                // The camera relay is driven on its own thread because it sleeps
                                // for the hold time. Holding the lock that long would make
                                // TryEnter drop every read in the meantime. The thread starts even
                                // when the relay board send failed.
                                // Taken now: a settings reload may clear m_input while this thread sleeps.
                                InputInfo inp = m_input.m_inp;
                                new Thread(() =>
                                {
                                    try
                                    {
                                        // A missing output camera ID throws KeyNotFoundException,
                                        // and a camera that is not an ItcCamera throws
                                        // InvalidCastException. Both are caught at the end of this
                                        // thread.
                                        Camera cam = m_cameras[inp.m_camID_Output];
                                        Logger.Log(inp.m_camID_Output);
                                        ItcCamera itcCam = (ItcCamera)cam;
                                        int R2 = 3;
                                        // Up to three RelayOn attempts, each given 2000. The 700
                                        // ms pause and the log line happen only when a relay
                                        // number is set, so with -1 the three attempts run back to
                                        // back.
                                        while (R2 > 0 && !itcCam.RelayOn(inp.m_outputCamRele, 2000))
                                        {
                                            if (inp.m_outputCamRele != -1)
                                            {
                                                Logger.Log("SendData_Fail_REALAY_open: " + R2 + "+ >>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                                Thread.Sleep(700);
                                            }
                                            R2--;
                                        }
                                        // The cast binds before the multiply, so the hold time is
                                        // truncated first. For example, 2.7 becomes 2, which gives
                                        // a 2000 ms sleep.
                                        System.Threading.Thread.Sleep((int)inp.m_BxHoldInputTime * 1000);
                                        R2 = 3;
                                        // Switching off is tried even if every RelayOn attempt
                                        // failed, with the same three-try pattern.
                                        while (R2 > 0 && !itcCam.RelayOff(inp.m_outputCamRele, 2000))
                                        {
                                            if (inp.m_outputCamRele != -1)
                                            {
                                                Logger.Log("SendData_Fail_REALAY_close: " + R2 + "+ >>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                                Thread.Sleep(700);
                                            }
                                            R2--;
                                        }
                                    }
                                    catch (Exception e1)
                                    { System.Console.WriteLine("EX>>" + e1); Logger.Log(e1, ""); }

                                }).Start();

                                // Logged as soon as the thread starts. The caller does not wait
                                // for the camera relay cycle.
                                Logger.Log("SendData_AF:+>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                            }
                           
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from the engine or the Barix send, and logs them with
                        // the input ID when there is one. The lock is still released by the
                        // finally block.
                        Logger.Log("PAAD" + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine + ex);
                    }
                    finally
                    {
                        Monitor.Exit(m_lockMonitor);
                    }
                    // Runs after the lock is released, so the trace ends here and the next 6000
                    // reads stay quiet.
                    if (bMoreInputs)
                    {
                        Logger.Log("FF INPUT IN LOCKRELEASE: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + m_input.m_inp.m_id + Environment.NewLine);
                        bMoreInputs = false;
                    }

                }
                else
                {
                    // The lock was busy, so this read is discarded without reaching the engine.
                    if (bMoreInputs)
                        Logger.Log("FF_monitor_LOCKED......" + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine);
                }
            }
            catch(Exception ex)
            {
                // The outer catch covers anything thrown outside the locked section, such as the
                // trace logging.
                Logger.Log("PNI"+Environment.NewLine+ex);
            }
        }
        /// <summary>
        /// Callback given to an ITC second camera by OnNewSettings. It follows the same path as
        /// Execute, except that the caller's emergency value is replaced.
        /// </summary>
        protected void Execute2(PlateInfo plateFromItc, int emerg)
        {
            // Whatever the camera passed in, reads from the second camera are always handled as
            // the general camera.
            emerg = (int)ESPZcamAemerg.eGeneralCam;
            try
            {

                m_count++;
                if (m_count > 6000)
                {
                    m_count = 0;
                    Logger.Log("FF INPUT LIVE: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine);
                    bMoreInputs = true;
                }
                if (Monitor.TryEnter(m_lockMonitor))
                {
                    try
                    {
                        if (bMoreInputs)
                            Logger.Log("ITC INPUT IN LOCK: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff ") + m_input.m_inp.m_id + Environment.NewLine);
                        if (m_input != null)
                        {
                            if (bMoreInputs)
                                Logger.Log("ITC INPUT NOT NULL:" + Environment.NewLine);
                            bool priority = false;
                           
                            // The engine gets the forced general-camera value, so a priority
                            // decision here depends only on what ProcessNewInput itself sets.
                            if (m_input.ProcessNewInput(emerg, bMoreInputs, ref priority, false, plateFromItc))
                            {
                                int R = 3;
                                int rele = -1;
                                int rt = 1;
                                if (priority && m_input.m_inp.m_outputRelePriority > 0)
                                    rele = m_input.m_inp.m_outputRelePriority;
                                else
                                {
                                    rele = m_input.m_inp.m_outputRele;
                                    rt = (int)m_input.m_inp.m_BxHoldInputTime;
                                }
                                Logger.Log("SendData_BF:+>time from:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine + "rele=" + rele + " ip=" + m_barixComunicator.ipAddress);
                                // Same three-try Barix send as in Execute: a true result from
                                // SendData ends the loop early.
                                while (R > 0 && !m_barixComunicator.SendData(rele, rt, ""))
                                {
                                    Logger.Log("SendData_FAILURE R:" + R + "  +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                    R--;
                                }
                                if (R == 0)
                                {
                                    Logger.Log("SendData_FAILURE:+>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                    m_input.ResetSaveInCaseOfFailure();
                                }
                                
                                // Taken now: a settings reload may clear m_input while this thread sleeps.
                                InputInfo inp = m_input.m_inp;
                                new Thread(() =>
                                {
                                    try
                                    {
                                        // Same output-camera relay cycle as in Execute, run on its
                                        // own thread so the lock is not held for the hold time.
                                        Camera cam = m_cameras[inp.m_camID_Output];
                                        Logger.Log(inp.m_camID_Output);
                                        ItcCamera itcCam = (ItcCamera)cam;
                                        int R2 = 3;
                                        while (R2 > 0 && !itcCam.RelayOn(inp.m_outputCamRele, 2000))
                                        {
                                            if (inp.m_outputCamRele != -1)
                                            {
                                                Logger.Log("SendData_Fail_REALAY_open: " + R2 + "+ >>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                                Thread.Sleep(700);
                                            }
                                            R2--;
                                        }
                                        System.Threading.Thread.Sleep((int)inp.m_BxHoldInputTime * 1000);
                                        R2 = 3;
                                        while (R2 > 0 && !itcCam.RelayOff(inp.m_outputCamRele, 2000))
                                        {
                                            if (inp.m_outputCamRele != -1)
                                            {
                                                Logger.Log("SendData_Fail_REALAY_close: " + R2 + "+ >>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                                Thread.Sleep(700);
                                            }
                                            R2--;
                                        }
                                    }
                                    catch (Exception e1)
                                    { System.Console.WriteLine("EX>>" + e1); Logger.Log(e1, ""); }

                                }).Start();

                                Logger.Log("SendData_AF:+>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                            }
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed here, and the finally block still frees the lock
                        // for later reads.
                        Logger.Log("PAAD" + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine + ex);
                    }
                    finally
                    {
                        Monitor.Exit(m_lockMonitor);
                    }
                    if (bMoreInputs)
                    {
                        Logger.Log("FF INPUT IN LOCKRELEASE: +>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + m_input.m_inp.m_id + Environment.NewLine);
                        bMoreInputs = false;
                    }

                }
                else
                {
                    if (bMoreInputs)
                        Logger.Log("FF_monitor_LOCKED......" + (m_input == null ? " NULL" : m_input.m_inp.m_id) + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("PNI" + Environment.NewLine + ex);
            }
        }
        /// <summary>
        /// Leaves the input empty. Nothing is processed until OnNewSettings builds an engine.
        /// </summary>
        protected override bool Initialize()
        {
            m_input = null;
            return true;
        }
        /// <summary>
        /// Sets a 50 ms interval and starts the timer. OnNewSettings stops the timer while it
        /// rebuilds and starts it again only after a complete, successful reload.
        /// </summary>
        public override void Start()
        {
            SetTimeout(50);
            m_timer.Start();
        }
        /// <summary>
        /// Stops the timer, lets the engine release its resources and disconnects the current Barix
        /// communicator. Errors are logged, and m_input is cleared either way.
        /// </summary>
        public void DeleteInputs()
        {
            try
            {
                m_timer.Stop();
                if (m_input != null)
                {
                    m_input.DeleteInput();
                }
                m_barixComunicator.Disconect();
            }
            catch(Exception ex)
            {
                Logger.Log(ex, "");
            }

            m_input = null;
        }
        /// <summary>
        /// Rebuilds this input from new settings. The order is: stop and tear down, check whether
        /// the input is enabled and licensed, register the Barix index, create and configure the
        /// engine, set up the cameras, then restart the timer. The whole rebuild holds the lock, so
        /// reads that arrive meanwhile are dropped.
        /// </summary>
        public void OnNewSettings(ITCinfo ffInfo, Dictionary<string, Camera> cameras, int license, Dictionary<string, Pair> pairs, Dictionary<string, BarixIndex> folderToBarixIndex, ref Dictionary<string, BarixComunication> barixComunicators)
        {
            // Enter blocks until any running read has finished, so the engine is never replaced in
            // the middle of processing.
            Monitor.Enter(m_lockMonitor);
            try
            {
                // The camera cache is created once and is not cleared by DeleteInputs, so wrappers
                // built on earlier reloads are reused.
                if (m_cameras == null)
                    m_cameras = new Dictionary<string, Camera>();
                m_timer.Stop();
                // DeleteInputs always leaves m_input null, so the null check below always builds a
                // new engine.
                DeleteInputs();
                // A disabled or unlicensed input returns here with the timer stopped and m_input
                // null. The finally block still releases the lock.
                if (ffInfo.m_input.m_type == ESPZInputType.eDisabled)
                    return;
                if (!MainThread.IsEngineAllowed(license, (int)ffInfo.m_input.m_version))
                    return;
                // Dictionary.Add throws if this input ID is already a key. The catch then logs it
                // and stops the timer, and m_input stays null.
                folderToBarixIndex.Add(ffInfo.m_input.m_id, new BarixIndex(ffInfo.m_id, ffInfo.m_id, 3));
                Camera cam = new Camera();
                // On a miss, TryGetValue sets cam to null, so a default Camera is put back before
                // ResX and ResY are read.
                if (!cameras.TryGetValue(ffInfo.m_input.m_camID, out cam))
                {
                    cam = new Camera();
                }
              
                if (m_input == null)
                {
                    m_input = new DahuaCameraInput("", ffInfo.m_input.m_version, ffInfo.m_input.m_engineSettings);
                }               
                // Order matters: the engine is set up before m_inp is assigned, so calls before
                // that assignment cannot rely on m_inp.
                m_input.SetTCPServer(ffInfo.m_input.m_tcpPort, ffInfo.m_input.m_tcpFormat);                
                // The engine is sized to the main camera's resolution, or to the default camera's
                // when the ID was not found.
                m_input.InitEngine(cam.ResX(), cam.ResY());
                Camera secCam = new Camera();
                // A second camera is attached only when it is configured. If it is an ITC camera,
                // its reads arrive through Execute2.
                if (cameras.TryGetValue(ffInfo.m_input.m_secCamID, out secCam))
                {                    
                    if (ffInfo.m_input.m_sec_isITC)
                        m_input.SetSecondCamera(new ItcCamera(secCam, Execute2, true, false));
                          else 
                        m_input.SetSecondCamera(secCam);
                }
                // From here on, the engine's input settings are the ones passed in, and the
                // callbacks read relays, hold time and IDs from them.
                m_input.m_inp = ffInfo.m_input;
                Pair pair;
                // Pairing info is looked up by input ID, and null is passed explicitly when there
                // is no pair.
                if (pairs.TryGetValue(m_input.m_inp.m_id, out pair))
                {
                    m_input.SetPairingInfo(pair);
                }
                else
                {
                    m_input.SetPairingInfo(null);
                }
                // Passes the inherited connection by reference to the engine.
                m_input.SetConnection(ref m_refConnection);
                //store barixes for inputs
                if (m_input.m_inp.m_outputBarixID != "")
                {
                    // Communicators are shared through the caller's dictionary, keyed by Barix ID.
                    // The first input that needs one creates it, connects it on the default port
                    // and stores it, and later inputs reuse it.
                    bool res = false;
                    res = barixComunicators.TryGetValue(m_input.m_inp.m_outputBarixID, out m_barixComunicator);
                    if (!res)
                    {
                        m_barixComunicator = new BarixComunication(false);
                        m_barixComunicator.Connect(m_input.m_inp.m_outputBarixID, BarixInfo.defaultBarixPort);
                        barixComunicators.Add(m_input.m_inp.m_outputBarixID, m_barixComunicator);
                    }
                }

                // The main camera is wrapped with Execute as its callback unless the cache already
                // holds one under its name. A new wrapper is not added to the cache here.
                Camera camera = new Camera();
                if(m_cameras.ContainsKey(cam.m_name) == false)
                   camera = new ItcCamera(cam, Execute, ffInfo.m_activated == 2, false);
                else
                {
                    camera = m_cameras[cam.m_name];
                }
                m_input.SetCamera(camera);
                // if there is no camera for ouput create it
                if (!m_cameras.ContainsKey(m_input.m_inp.m_camID_Output))
                {
                    //add output cameras for current inputs
                    if (cameras.TryGetValue(m_input.m_inp.m_camID_Output, out cam) == false)
                    {
                        cam = new Camera();
                    }
                    else
                        m_cameras[m_input.m_inp.m_camID_Output] = new ItcCamera(cam, Execute, true, true);
                }
                // Reached only when every step succeeded. Any exception stops the timer instead.
                m_timer.Start();
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
                m_timer.Stop();
            }

            finally
            {
                // Released in finally, so an early return or an exception still lets reads
                // proceed.
                Monitor.Exit(m_lockMonitor);

            }
        }
        /// <summary>
        /// Folder-based input is not handled by this class: the method does nothing.
        /// </summary>
        public void ProcessFolderInput(int inputIndex, String sFileName)
        {
             
        }
        /// <summary>
        /// Handles a queued order. The engine is consulted only for a nonzero emergency when
        /// m_workType is false, and its return value is not checked. Whenever an engine exists, the
        /// Barix relay is pulsed once and the camera relay cycle runs.
        /// </summary>
        public void ProcessWaitingOrder(int inputIndex, int emergency)
        {
            try
            {
                if (m_input != null)
                {
                    bool priority = false;

                    if (emergency != 0 && m_input != null)
                    {
                        // ProcessNewInput runs only for emergency orders when m_workType is false.
                        // In every other case priority stays false, and the normal relay and hold
                        // time are used.
                        if (m_input != null && !m_input.m_inp.m_workType)
                        {
                            // Unlike Execute, this waits for the lock, so a queued order is not
                            // lost while a read or reload is running.
                            Monitor.Enter(m_lockMonitor);
                            try
                            {
                                Logger.Log("ITC MONITOR(enter) LOCK try{} WAITINGorder" + (m_input == null ? " NULL" : m_input.m_inp.m_id));
                                m_input.ProcessNewInput(emergency, true, ref priority, false, null);
                            }
                            catch (Exception ex)
                            { Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex); }
                            finally
                            {
                                Monitor.Exit(m_lockMonitor);
                            }
                            
                        }
                    }
                    int rele = -1;
                    if (priority && m_input.m_inp.m_outputRelePriority > 0)
                        rele = m_input.m_inp.m_outputRelePriority;
                    else
                        rele = m_input.m_inp.m_outputRele;
                    int rt = 1;
                    // With priority and a positive priority relay, a 1 s pulse goes to that relay.
                    // Otherwise the normal relay is pulsed for the hold time truncated to int.
                    if (priority && m_input.m_inp.m_outputRelePriority > 0)
                        rele = m_input.m_inp.m_outputRelePriority;
                    else
                    {
                        rele = m_input.m_inp.m_outputRele;
                        rt = (int)m_input.m_inp.m_BxHoldInputTime;
                    }
                    Logger.Log("SendData_BF_ITC:+>time from:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine + m_barixComunicator.ipAddress + ":");
                    // A single attempt. A failed send is neither retried nor reported to the
                    // engine.
                    m_barixComunicator.SendData(rele, rt, "");
                    // Taken now: a settings reload may clear m_input while this thread sleeps.
                    InputInfo inp = m_input.m_inp;
                    new Thread(() =>
                    {
                        try
                        {
                            // With no cached cameras the thread exits quietly, but an uncached
                            // output ID still throws and is caught below.
                            if (m_cameras.Count == 0)
                                return;
                            Camera cam = m_cameras[inp.m_camID_Output];
                            ItcCamera itcCam = (ItcCamera)cam;
                            Logger.Log(inp.m_camID_Output);
                            int R = 3;
                            while (R > 0 && !itcCam.RelayOn(inp.m_outputCamRele, 2000))
                            {
                                if (inp.m_outputCamRele != -1)
                                {
                                    Logger.Log("SendData_Fail_REALAY_open: " + R + "+ >>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                    Thread.Sleep(700);
                                }
                                R--;
                            }
                            // Holds the relay for the truncated hold time, for example 3.9 gives
                            // 3000 ms, before trying to switch it off.
                            System.Threading.Thread.Sleep((int)inp.m_BxHoldInputTime * 1000);
                            R = 3;
                            while (R > 0 && !itcCam.RelayOff(inp.m_outputCamRele, 2000))
                            {
                                if (inp.m_outputCamRele != -1)
                                {
                                    Logger.Log("SendData_Fail_REALAY_close: " + R + "+ >>time to:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                                    Thread.Sleep(700);
                                }
                                R--;
                            }
                        }
                        catch (Exception e1)
                        { System.Console.WriteLine("EX>>" + e1); Logger.Log(e1, ""); }

                    }).Start();

                    // Logged without waiting for the relay thread to finish.
                    Logger.Log("SendData_AF_ITC:+>time from:" + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                // Any failure outside the relay thread, such as a null communicator, is logged and
                // swallowed.
                Logger.Log(e, "");
            }
        }
    }
}
