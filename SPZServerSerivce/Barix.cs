/*
 * Turns trigger events from a Barix I/O unit, a TCP text feed, a serial speed feed or image files
 * into plate-recognition runs and relay pulses. Barix holds four BarixInput slots. OnNewSettings
 * builds the slots, and Start or OnNewSettings starts the polling timer or the serial link.
 * OnTimer, the serial handler, ProcessFolderInput and ProcessWaitingOrder each pick a slot and
 * call its ProcessNewInput, which recognizes or substitutes a plate, saves images, decides and
 * records the pass, and returns whether the gate opens; the caller then pulses the slot's normal
 * or priority relay for its hold time. Serial speed sequences are collected in shared fields and
 * finished on a background task.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using SPZCommons;


using System.Drawing;
using System.Drawing.Imaging;


using System.Collections;
using System.Globalization;



using System.Linq;
using System.Timers;
using System.Diagnostics.Eventing.Reader;

namespace SPZServerSerivce
{
    /// <summary>
    /// A single trigger slot whose settings live in m_inp; ProcessNewInput runs one detection from
    /// image through record to gate decision.
    /// </summary>
    class BarixInput : GeneralInput
    {
        /// <summary>
        /// Per-instance lock held only around the first RecognPlate call, so two triggers on the
        /// same slot do not start that first recognition at the same moment.
        /// </summary>
        private object oLock = new object();

        /// <summary>
        /// Passes name, engine version and engine settings to the base, then sets the input type,
        /// which the base does not receive.
        /// </summary>
        public BarixInput(string barixName, ESPZEngineVersion engineVersion, ESPZInputType type, EngineSettings engineSettings)
            : base(barixName, engineVersion, engineSettings)
        {
            m_inp.m_type = type;
        }

        public BarixInput()
            : base()
        {
        }

        /// <summary>
        /// Forces the type to eInput, which also re-enables a slot that ParseSettings set to
        /// eDisabled.
        /// </summary>
        public void EnableInput()
        {
            m_inp.m_type = ESPZInputType.eInput;
        }

        /// <summary>
        /// Wall-clock time with milliseconds in invariant culture, e.g. 14:05:09.123; used as the
        /// prefix of console trace lines.
        /// </summary>
        public static String GetCurrentDateTimeString()
        {
            return DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns true when the gate should open. priority and bTCPServerMsg are written only by a
        /// run that gets past pairing. img is handed to RecognPlate, and colAndMsg replaces the
        /// plate's colAndMess before the record is written.
        /// </summary>
        public virtual bool ProcessNewInput(int emergency, ref bool priority, ref byte[] bTCPServerMsg, object img = null, String colAndMsg = "")
        {
            try
            {
                Logger.Log("PNI:plate_BF");
                // A disabled slot does nothing and reports a closed gate; no image is saved and no
                // record is made.
                if (m_inp.m_type == ESPZInputType.eDisabled) return false;
                // One timestamp is shared by pairing, saving, the written record and the TCP
                // message, so all of them carry the same time.
                DateTime receivedTime = DateTime.Now;

                PlateInfo resultPlate = new PlateInfo();

                // An emergency on a slot that does not count skips recognition: the current
                // picture is stored with the fixed emergency plate text.
                if (emergency == 1 && !m_inp.m_bDoCount)
                {
                    resultPlate.m_byteImg = GetPicture();
                    resultPlate.m_resolution = m_camera.m_res;
                    resultPlate.m_plate = ServerCommon.EmergPlate;
                }
                else
                {
                    Logger.Log("PNI:plate_BFR_1");
                    lock (oLock)
                    {
                        resultPlate = RecognPlate(img);
                    }

                    // Retries while nothing was read, at most m_repeatRecogn more times. E.g.
                    // m_repeatRecogn = 2 gives attempts logged as BFR_1, BFR_2 (2 - 2 + 2) and
                    // BFR_3 (2 - 1 + 2). Retries run outside oLock.
                    int repeatRecogn = m_inp.m_repeatRecogn;
                    while (resultPlate.m_plate == ServerCommon.NoPlate && repeatRecogn > 0)
                    {
                        Logger.Log("PNI:plate_BFR_" + (m_inp.m_repeatRecogn - repeatRecogn + 2));
                        resultPlate = RecognPlate(img);
                        repeatRecogn--;
                    }
                }

                // When the slot is paired, the pairing decides whether this plate goes on; a false
                // answer ends the run with no image saved and no record.
                if (m_pairingInfo != null && m_pairingInfo.ProcessNewPlate(m_inp.m_id, resultPlate, receivedTime) == false)
                {
                    Logger.Log("PNI:plate_middle m_pairingInfo=" + m_pairingInfo + " m_inp.m_id=" + m_inp.m_id + " plate" + resultPlate);
                    return false;
                }

                // With a positive delay, GetSecondImageAfter fetches the second picture using the
                // same tick stamp; otherwise the second picture is taken now and attached before
                // saving.
                if (m_inp.m_secCamAfter > 0)
                {
                    GetSecondImageAfter(receivedTime.Ticks, m_inp.m_secCamAfter, resultPlate.m_plate);
                }
                else
                {
                    Logger.Log("PNI:plate_BFscImg_");
                    resultPlate.m_byteSecImg = GetSecondImage();
                }
 
                // Saving comes before the decision, so images exist even for plates that are then
                // refused.
                SaveImage(ref resultPlate, receivedTime.Ticks, true);
                Console.WriteLine(GetCurrentDateTimeString() + "\tImage saved");

                DriverInfo info = new DriverInfo();
                // Zero is passed on as the list number unless DecideAction sets it; the emergency
                // shortcut leaves it at zero.
                ESPZInList enDriver = 0;
                WriteAction enAction = WriteAction.eNoWrite;
                bool openGate = false;

                Logger.Log($"PNI:plate={resultPlate.m_plate}{Environment.NewLine}{resultPlate.m_colAndMess}>>>>>>>>>>");

                // The emergency shortcut opens the gate and records the pass as input or output
                // according to the slot type; any other type writes nothing.
                if (emergency == 1 && !m_inp.m_bDoCount)
                {
                    openGate = true;
                    if (m_inp.m_type == ESPZInputType.eOutput)
                        enAction = WriteAction.eWriteOutput;
                    else if (m_inp.m_type == ESPZInputType.eInput)
                        enAction = WriteAction.eWriteInput;
                }
                else
                    openGate = DecideAction(resultPlate, ref info, ref enDriver, ref enAction, receivedTime);

                priority = info.m_priority;

                // Any emergency forces the gate open, even on a counting slot where DecideAction
                // ran and refused.
                if (emergency == 1)
                    openGate = true;

                // Overwritten only after the plate log line above, so the log shows the
                // recognizer's text and the record shows the caller's, e.g. speed%52 from the
                // serial path.
                resultPlate.m_colAndMess = colAndMsg;
                // Invisible drivers are recorded only when m_onePass is 1; eWriteInOut is written
                // the same way as eWriteOutput.
                if (!info.m_invisible || info.m_onePass == 1)
                {
                    if (enAction == WriteAction.eWriteInput)
                    {
                        m_connection.WriteInput(receivedTime.Ticks, resultPlate, m_inp.m_inputName, (int)enDriver, info.m_name,
                            info.m_company, info.m_note, m_inp.m_id, openGate, emergency);
                    }
                    else if (enAction == WriteAction.eWriteOutput)
                    {
                        m_connection.WriteOutput(resultPlate, receivedTime.Ticks, m_inp.m_id, 0, openGate, (int)enDriver,
                            info.m_name, info.m_company, info.m_note, emergency);
                    }
                    else if (enAction == WriteAction.eWriteInOut)
                    {
                        m_connection.WriteOutput(resultPlate, receivedTime.Ticks, m_inp.m_id, 0, openGate, (int)enDriver,
                            info.m_name, info.m_company, info.m_note, emergency);
                    }
                }

                // Built by every run that gets this far, whether or not a record was written;
                // callers forward it only in TCP-server mode.
                bTCPServerMsg = SendTCP(resultPlate, ((int)enDriver).ToString(), info, receivedTime, m_inp.m_type);

                // m_onePass 2 updates the one-pass entry for this list number and plate, flagged
                // as added by the server.
                if (info.m_onePass == 2)
                {
                    int addedByServer = 1;
                    m_connection.UpdateOnePass((int)enDriver, resultPlate.m_plate, addedByServer);
                }

                Console.WriteLine(GetCurrentDateTimeString() + "\tProcessNewInput ended");
                // Emergency runs report true whatever the decision was.
                if (emergency == 1)
                {
                    return true;        // vola sa z ProcessWaitingOrder, netreba zapisovat log
                }

                Logger.Log("PNI:plate_AF=" + resultPlate.m_plate);
                return openGate;
            }
            catch (System.Exception ex)
            {
                // On any failure the gate stays closed; priority and bTCPServerMsg keep whatever
                // was set before the throw.
                Logger.Log(ex); return false;
            }
        }

        /// <summary>
        /// Copies type, name, id and output restriction from input; a null input changes nothing.
        /// </summary>
        public void ParseSettings(InputInfo input)
        {
            try
            {
                if (input == null)
                    return;
                m_inp.m_type = input.m_type;
                m_inp.m_inputName = input.m_inputName;
                m_inp.m_id = input.m_id;
                m_inp.m_outputRestriction = input.m_outputRestriction;

                // A slot without an id is disabled, so ProcessNewInput ignores it.
                if (m_inp.m_id == "")
                    m_inp.m_type = ESPZInputType.eDisabled;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                // Applies the same rule when copying failed part way, using whatever id was
                // already in place.
                if (m_inp.m_id == "")
                    m_inp.m_type = ESPZInputType.eDisabled;
            }
        }

    };

    /// <summary>
    /// One device with four slots, running in mode m_isTCP 0 (state-change polling), 1 (text
    /// matching on received messages) or 2 (serial sequences through COMComunication).
    /// </summary>
    class Barix : Input
    {
        private String m_ipAddress;
        private int m_port;
        /// <summary>
        /// Per-slot trigger text taken from the input's m_tcpID; a null entry marks an unconfigured
        /// slot, which the matching loops skip.
        /// </summary>
        private String[] m_inputFormats;
        protected COMComunication m_COMComunicator;
        /// <summary>
        /// Mode switch fixed in the constructor; OnTimer and Start branch on 0, 1 and 2.
        /// </summary>
        private int m_isTCP = 0;
        private String m_tcpID = "";
        /// <summary>
        /// When set, the result message of each ProcessNewInput is sent back through the device
        /// communicator.
        /// </summary>
        private bool m_isTCPServer = false;
        private bool m_isMultiple = false;
        /// <summary>
        /// Fixed at four entries; the index is the slot number used in BarixIndex and in the folder
        /// and waiting-order calls.
        /// </summary>
        private BarixInput[] m_inputs;

        /// <summary>
        /// Slot indices waiting for a serial sequence to finish; dequeued when it finishes.
        /// </summary>
        private Queue<int> input_queue = new Queue<int>();
        private DateTime startSekveceTime;

        /// <summary>
        /// Serial state flag: false while a sequence is being started, true once a message with '+'
        /// arrived, so that the next message closes the sequence.
        /// </summary>
        private bool newsekvence = true;
        /// <summary>
        /// Slot input of the sequence being collected; its picture becomes firstSecPic.
        /// </summary>
        private BarixInput frominput;
        /// <summary>
        /// Picture captured when the sequence started; it is handed to recognition when the
        /// sequence finishes, in place of a capture made at the end.
        /// </summary>
        private byte[] firstSecPic;
        /// <summary>
        /// Raw text of the current sequence; the closing message is appended followed by a '$'
        /// separator.
        /// </summary>
        private string stringSekvencie;

        /// <summary>
        /// isTcp selects the mode. Only mode 2 creates the serial communicator, on the default
        /// port, and wires its receive event. A failure is logged and leaves the object partly
        /// built.
        /// </summary>
        public Barix(int isTcp)
        {
            try
            {
                m_ipAddress = "";
                m_isTCP = isTcp;
                m_port = BarixInfo.defaultBarixPort;
                m_inputs = new BarixInput[4];
                m_inputFormats = new String[4];
                if (isTcp == 2)
                {
                    m_COMComunicator = new COMComunication(m_port);
                    m_COMComunicator.OnReceived += new COMComunication.ReceiveDataHandler(MComComunicatorOnReceived);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Serial handler. A message containing "000" or a '+' closes the current speed sequence;
        /// other messages start or extend one. A finished sequence is handed to a task that
        /// processes the slot its start queued.
        /// </summary>
        private void MComComunicatorOnReceived(object sender, EventArgs eventArgs)
        {
            try
            {
                Logger.Log("BBB: > > " + sender.ToString());

                // Messages without 000 either start a sequence or, when the flag is set, close it.
                if (!sender.ToString().Contains("000"))
                {
                    // Start branch: the flag stays false unless this message holds '+', so each
                    // message without '+' replaces the sequence text and queues the slot again.
                    if (!newsekvence)
                    {
                        if (sender.ToString().Contains("+"))
                            newsekvence = true;

                        startSekveceTime = DateTime.Now;
                        stringSekvencie = sender.ToString();

                        // Queues the highest configured slot, once per sequence; it is frominput,
                        // whose picture is taken immediately as the first image.
                        int slot = -1;
                        // The loop ends on the last configured slot, so with formats in slots 0
                        // and 2 it picks slot 2.
                        for (var i = 0; i < m_inputFormats.Length; i++)
                        {
                            if (m_inputFormats[i] != null)
                            {
                                frominput = m_inputs[i];
                                slot = i;
                            }
                        }
                        if (slot >= 0)
                            lock (input_queue) input_queue.Enqueue(slot);

                        try
                        {
                            // A failure here is logged, and firstSecPic keeps its previous value.
                            firstSecPic = frominput.GetPicture();
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(ex, MethodInfo.GetCurrentMethod().Name);
                        }

                    }
                    else
                    {
                        // Close branch: the closing text joins the sequence, e.g. '+045\r'
                        // followed by '052' gives '+045\r052$'.
                        stringSekvencie += sender.ToString() + "$";

                        newsekvence = true;
                        if (newsekvence)
                        {
                            // Copies are captured because stringSekvencie and firstSecPic change
                            // with the next sequence.
                            var sequence = stringSekvencie.Clone() as string;
                            var picture = firstSecPic;
                            // The slot this sequence's start queued, if any, taken in sequence order.
                            int slot;
                            // Dequeues under the same lock as the enqueue; the result is -1 when
                            // nothing was queued, and the task then does nothing.
                            lock (input_queue) slot = input_queue.Count > 0 ? input_queue.Dequeue() : -1;
                            // Recognition runs off the receive thread, so the next serial message
                            // is handled at once; exceptions in the task reach only the console.
                            Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    Console.WriteLine(BarixInput.GetCurrentDateTimeString() + "\tThread started");

                                    if (slot >= 0)
                                    {
                                        UkonciStaruSekvenciuAvyvolajInput(slot, sequence, picture);
                                    }

                                    Console.WriteLine(BarixInput.GetCurrentDateTimeString() + "\tThread ended");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex);
                                }
                            });
                        }

                        // Resets for the next sequence; frominput gets a fresh empty input rather
                        // than null.
                        newsekvence = false;
                        startSekveceTime = DateTime.Now;
                        stringSekvencie = "";
                        frominput = new BarixInput();
                    }
                }
                else
                {
                    // A 000 message finishes a sequence only when the flag is set; otherwise it
                    // just clears the collected text.
                    if (newsekvence)
                    {
                        var sequence = stringSekvencie.Clone() as string;
                        var picture = firstSecPic;
                        // The slot this sequence's start queued, if any, taken in sequence order.
                        int slot;
                        // Same hand-off as the close branch, using the text collected so far with
                        // no message appended.
                        lock (input_queue) slot = input_queue.Count > 0 ? input_queue.Dequeue() : -1;
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                Console.WriteLine(BarixInput.GetCurrentDateTimeString() + "Thread started");

                                if (slot >= 0)
                                {
                                    UkonciStaruSekvenciuAvyvolajInput(slot, sequence, picture);
                                }

                                Console.WriteLine(BarixInput.GetCurrentDateTimeString() + "Thread ended");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex);
                            }
                        });
                    }

                    // After any 000 message the flag is false, so the next message starts a new
                    // sequence.
                    newsekvence = false;
                    startSekveceTime = DateTime.Now;
                    stringSekvencie = "";
                    frominput = new BarixInput();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Runs the queued slot with the sequence's peak speed as its message text and the start
        /// picture as its image, then pulses the relay when the gate opens.
        /// </summary>
        private void UkonciStaruSekvenciuAvyvolajInput(int fromInputId, string sequence, byte[] picture)
        {
            try
            {
                var speed = "speed";
                var priority = false;
                byte[] data = null;
                var frominput = m_inputs[fromInputId];
                // E.g. '+045\r052$' yields 52, which gives 'speed%52'.
                var signalSpeed = DajMaximalnuZrychlosti(sequence);
                var substituteData = speed + string.Format("%{0}", signalSpeed);

                // emergency is 0, so the normal decision path runs.
                var resultInput = frominput.ProcessNewInput(0, ref priority, ref data, picture, substituteData);

                if (resultInput)
                {
                    int outputRele = frominput.m_inp.m_outputRele;

                    // The priority relay is used only when the decision set priority and a
                    // priority relay is configured (> 0).
                    if (priority && frominput.m_inp.m_outputRelePriority > 0)
                        outputRele = frominput.m_inp.m_outputRelePriority;

                    m_barixComunicator.SendData(outputRele, (int)frominput.m_inp.m_BxHoldInputTime, "");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Returns the highest integer in a list separated by '$' or CR, after removing '+'. E.g.
        /// '+045\r052$' becomes '045$052$', parses 45 and 52 and returns '52'. Parts that do not
        /// parse are skipped, and the result is never below 0 because maxSpeed starts there.
        /// </summary>
        private string DajMaximalnuZrychlosti(string sequence)
        {
            try
            {
                sequence = sequence.Replace("+", "").Replace("\r", "$");
                string[] speedValues = sequence.Split('$');
                int maxSpeed = 0;
                foreach (string speedValue in speedValues)
                {
                    int speed = 0;
                    // A null provider means the current culture's number format;
                    // NumberStyles.Integer allows a leading sign and surrounding white space.
                    if (int.TryParse(speedValue, NumberStyles.Integer, null, out speed))
                    {
                        if (maxSpeed < speed)
                            maxSpeed = speed;
                    }

                }

                return maxSpeed.ToString();
            }
            catch (Exception ex)
            {
                Logger.Log(ex, MethodInfo.GetCurrentMethod().Name);
                return "0";
            }

        }

        /// <summary>
        /// Nothing to prepare; connections are made in Start and OnNewSettings.
        /// </summary>
        protected override bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Without an address nothing starts. Modes 0 and 1 poll through the timer; mode 2 instead
        /// connects the serial communicator with the same address and port.
        /// </summary>
        public override void Start()
        {

            try
            {
                if (m_ipAddress == "") return;

                m_barixComunicator.Connect(m_ipAddress, m_port);
                SetTimeout(defaultTimeout);

                if (m_isTCP < 2) m_timer.Start();
                else m_COMComunicator.Connect(m_ipAddress, m_port);
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Dispatches one poll according to the mode.
        /// </summary>
        protected override void OnTimer(object source, ElapsedEventArgs e)
        {

            try
            {
                if (m_isTCP == 1)
                    GetTcpInputs();
                if (m_isTCP == 0)
                    GetActivateInputs();
                if (m_isTCP == 2)
                {
                    // In mode 2 the source argument itself is the received text; a source that is
                    // not a string throws InvalidCastException, which is logged.
                    GetActivateCOMInputs((string)source);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Offers recData to every configured slot. A slot whose format has a placeholder gets the
        /// text tagged with that placeholder; other slots run without text. Each slot whose gate
        /// opens pulses its relay.
        /// </summary>
        private void GetActivateCOMInputs(string recData)
        {
            try
            {
                string customData = "";

                for (int i = 0; i < m_inputFormats.Length; i++)
                {
                    string inputformat = m_inputFormats[i];
                    if (inputformat != null)
                    {
                        string keychar = "";

                        // Later checks win, so '<speed>' outranks any '<custompN>', and a higher N
                        // outranks a lower one.
                        if (inputformat.Contains("<customp0>")) keychar = "<customp0>";
                        if (inputformat.Contains("<customp1>")) keychar = "<customp1>";
                        if (inputformat.Contains("<customp2>")) keychar = "<customp2>";
                        if (inputformat.Contains("<customp3>")) keychar = "<customp3>";
                        if (inputformat.Contains("<customp4>")) keychar = "<customp4>";
                        if (inputformat.Contains("<speed>")) keychar = "<speed>";

                        bool priority = false;
                        byte[] data = null;
                        bool ret = false;

                        if (m_inputs[i] == null)
                        {
                            continue;
                        }

                        if (keychar == "")
                        {
                            ret = m_inputs[i].ProcessNewInput(0, ref priority, ref data, null, "");
                        }
                        else
                        {
                            // E.g. '<speed>' with recData '+052\r' gives '<speed>%052'; '+' and CR
                            // are stripped, but the value is not parsed.
                            string substituteData = keychar + string.Format("%{0}", recData.Replace("+", "").Replace("\r", ""));
                            ret = m_inputs[i].ProcessNewInput(0, ref priority, ref data, null, substituteData);
                        }

                        if (ret)
                        {
                            int outputRele = -1;

                            if (priority && m_inputs[i].m_inp.m_outputRelePriority > 0)
                                outputRele = m_inputs[i].m_inp.m_outputRelePriority;
                            else
                                outputRele = m_inputs[i].m_inp.m_outputRele;

                            m_barixComunicator.SendData(outputRele, (int)m_inputs[i].m_inp.m_BxHoldInputTime, "");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Disconnects both links and deletes each slot. The four entries are nulled even when
        /// something threw, but m_inputFormats keeps its strings.
        /// </summary>
        public void DeleteInputs()
        {
            try
            {
                m_barixComunicator.Disconect();
                // Only mode 2 has a serial communicator to close.
                if (m_isTCP == 2) m_COMComunicator.Disconect();

                for (int inpInd = 0; inpInd < 4; inpInd++)
                {
                    if (m_inputs[inpInd] != null)
                    {
                        m_inputs[inpInd].DeleteInput();
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            m_inputs[0] = null;
            m_inputs[1] = null;
            m_inputs[2] = null;
            m_inputs[3] = null;
        }

        /// <summary>
        /// Returns "" when reading the address throws.
        /// </summary>
        public string GetBarixIP()
        {
            try
            {
                return m_barixComunicator.ipAddress;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return "";
            }
        }

        public BarixComunication GetBarixComunicator()
        {
            return m_barixComunicator;
        }

        /// <summary>
        /// Rebuilds all four slots from barixInfo. maxCount is the remaining allowance of
        /// non-signal inputs, passed by reference across calls; folderToBarixIndex and
        /// barixsComunicators are registries filled here. A duplicate key in either one throws; the
        /// exception is logged, the timer is stopped and the remaining slots stay unset.
        /// </summary>
        public void OnNewSettings(BarixInfo barixInfo, Dictionary<String, Camera> cameras, int license, Dictionary<String, Pair> pairs,
            ref Dictionary<String, BarixIndex> folderToBarixIndex, ref int maxCount, ref Dictionary<string, BarixComunication> barixsComunicators)
        {
            try
            {
                // Polling stops first so that OnTimer does not use the slots while they are
                // rebuilt.
                m_timer.Stop();

                DeleteInputs();
                // With neither an address nor the server role, the device link is closed.
                if (barixInfo.m_ipAddress == "" && !barixInfo.m_isTCPServer) m_barixComunicator.Disconect();

                // && binds before ||: the link reconnects when a new non-empty address differs
                // from the current one, or whenever the port differs.
                if (barixInfo.m_ipAddress != "" && m_ipAddress != barixInfo.m_ipAddress || m_port != barixInfo.m_port)
                {
                    m_ipAddress = barixInfo.m_ipAddress;
                    m_port = barixInfo.m_port;

                    m_barixComunicator.Connect(m_ipAddress, m_port);
                    barixsComunicators.Add(barixInfo.m_ipAddress, m_barixComunicator);
                }

                int maxInputs = 4;
                m_tcpID = barixInfo.m_tcpID;
                m_isTCPServer = barixInfo.m_isTCPServer;
                for (int inpInd = 0; inpInd < maxInputs; inpInd++)
                {
                    InputInfo input = barixInfo.m_inputs[inpInd];

                    if (input.m_type == ESPZInputType.eDisabled)
                        continue;

                    // Non-signal slots need allowance. E.g. maxCount 2 with slots input, signal,
                    // input, input: slot 0 uses one, the signal uses none, slot 2 uses the last
                    // one and slot 3 is skipped.
                    if (input.m_type != ESPZInputType.eSignal && maxCount <= 0)
                        continue;

                    // Counted before the license check below, so a slot refused for its engine
                    // still uses allowance.
                    if (input.m_type != ESPZInputType.eSignal)
                        maxCount = maxCount - 1;

                    if (input.m_type == ESPZInputType.eSignal)
                    {
                        // Signal slots get a BarixSignalInput with pairing and connection but no
                        // camera or engine. The third BarixIndex value is 2 in mode 1 and 0
                        // otherwise.
                        folderToBarixIndex.Add(input.m_id, new BarixIndex(barixInfo.m_id, inpInd, m_isTCP == 1 ? 2 : 0));

                        if (m_inputs[inpInd] == null)
                        {
                            m_inputs[inpInd] = new BarixSignalInput();
                        }

                        m_inputs[inpInd].m_inp = input;
                        Pair pair;
                        // Pairing is set to null when none is configured for the id, which clears
                        // any earlier pairing.
                        if (pairs.TryGetValue(input.m_id, out pair))
                        {
                            m_inputs[inpInd].SetPairingInfo(pair);
                        }
                        else
                        {
                            m_inputs[inpInd].SetPairingInfo(null);
                        }
                        m_inputs[inpInd].SetConnection(ref m_refConnection);
                        // In TCP mode a signal, too, fires on the messages holding its text.
                        if (m_isTCP == 1)
                            m_inputFormats[inpInd] = input.m_tcpID;
                        continue;
                    }

                    // Slots whose engine version the license does not allow stay null, as
                    // DeleteInputs left them.
                    if (!MainThread.IsEngineAllowed(license, (int)input.m_version))
                        continue;

                    // A camera id that is not found falls back to a default Camera.
                    Camera camera = new Camera();
                    if (!cameras.TryGetValue(input.m_camID, out camera))
                    {
                        camera = new Camera();
                    }
                    // Mode 2 wraps the camera as a FreeFlowCamera, sets a network-caching option
                    // from application settings and initializes it here.
                    if (m_isTCP == 2)
                    {
                        camera = new FreeFlowCamera(camera);
                        string options = ":network-caching=" + Properties.Settings.Default.comStreamDelay.ToString();
                        ((FreeFlowCamera)camera).m_options = options;
                        camera.Init();
                    }

                    folderToBarixIndex.Add(input.m_id, new BarixIndex(barixInfo.m_id, inpInd, m_isTCP == 1 ? 2 : 0));

                    if (m_inputs[inpInd] == null)
                    {
                        // Created with an empty name; the slot's full settings are assigned right
                        // after.
                        m_inputs[inpInd] = new BarixInput("", input.m_version, input.m_type, input.m_engineSettings);
                    }

                    m_inputs[inpInd].m_inp = input;
                    // If another server communicator already listens on this slot's TCP port, the
                    // slot gets -1 instead of the port, together with its format.
                    bool serverOverlap = false;
                    foreach (KeyValuePair<string, BarixComunication> oComm in barixsComunicators)
                    {
                        if (oComm.Value.IsServer() == true)
                        {
                            if (oComm.Value.GetPort() == input.m_tcpPort)
                            {
                                m_inputs[inpInd].SetTCPServer(-1, input.m_tcpFormat);
                                serverOverlap = true;
                                break;
                            }
                        }
                    }
                    if (!serverOverlap) m_inputs[inpInd].SetTCPServer(input.m_tcpPort, input.m_tcpFormat);



                    Pair pair2;
                    if (pairs.TryGetValue(input.m_id, out pair2))
                    {
                        m_inputs[inpInd].SetPairingInfo(pair2);
                    }
                    else
                    {
                        m_inputs[inpInd].SetPairingInfo(null);
                    }

                    m_inputs[inpInd].SetCamera(camera);
                    // The engine is initialized with the chosen camera's resolution.
                    m_inputs[inpInd].InitEngine(camera.ResX(), camera.ResY());

                    // A second camera is attached only when its id is found.
                    Camera secondCamera = new Camera();
                    if (cameras.TryGetValue(input.m_secCamID, out secondCamera))
                    {
                        m_inputs[inpInd].SetSecondCamera(secondCamera);
                    }
                    m_inputs[inpInd].SetConnection(ref m_refConnection);

                    // The format text drives matching in mode 1; in mode 2 a non-null entry marks
                    // the slot as configured for the serial paths.
                    m_inputFormats[inpInd] = input.m_tcpID;

                    // Registers the start text and end text of this slot's serial value with the
                    // communicator; as in GetActivateCOMInputs, the last matching placeholder
                    // wins.
                    if (m_isTCP == 2)
                    {

                        string keychar = "";
                        if (input.m_tcpID.Contains("<customp0>"))
                        {
                            keychar = "<customp0>";
                        }
                        if (input.m_tcpID.Contains("<customp1>"))
                        {
                            keychar = "<customp1>";
                        }
                        if (input.m_tcpID.Contains("<customp2>"))
                        {
                            keychar = "<customp2>";
                        }
                        if (input.m_tcpID.Contains("<customp3>"))
                        {
                            keychar = "<customp3>";
                        }
                        if (input.m_tcpID.Contains("<customp4>"))
                        {
                            keychar = "<customp4>";
                        }
                        if (input.m_tcpID.Contains("<speed>"))
                        {
                            keychar = "<speed>";
                        }


                        if (keychar == "")
                        {
                            m_COMComunicator.StartKeyEndValue[input.m_tcpID] = "";
                        }
                        else
                        {
                            // Text before the placeholder becomes the key and text after it the
                            // end marker; e.g. 'S<speed><r>' maps 'S' to CR. A format that ends
                            // with the placeholder maps to ''; a format with no placeholder maps
                            // whole to ''.
                            String[] customdatasplit = input.m_tcpID.Split(new[] { keychar }, StringSplitOptions.None);
                            if (customdatasplit[1] == "<r>")
                            {
                                customdatasplit[1] = "\r";
                            }
                            m_COMComunicator.StartKeyEndValue[customdatasplit[0]] = customdatasplit[1];

                        }

                    }
                }

                // Modes 0 and 1 restart polling when an address is set; otherwise the serial link,
                // if there is one, is opened without an address.
                if (barixInfo.m_ipAddress != "" && m_isTCP < 2) m_timer.Start();
                else m_COMComunicator?.Connect("", m_port);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                m_timer.Stop();
            }
        }

        /// <summary>
        /// Hides the base Stop with new, so it runs only when called through a Barix reference, and
        /// it only stops the timer.
        /// </summary>
        public new void Stop()
        {
            m_timer.Stop();
        }

        /// <summary>
        /// Ignores its argument and reports success.
        /// </summary>
        public bool ParseSettings(String sSettings)
        {
            return true;
        }

        /// <summary>
        /// Mode 1: one message may contain several slot formats; each matching slot is processed in
        /// order 0 to 3, and a failing slot is logged without stopping the others.
        /// </summary>
        private void GetTcpInputs()
        {
            try
            {
                String sMessage = m_barixComunicator.ReceiveData();

                if (sMessage == "") return;

                List<int> inputIndices = new List<int>();
                // Null or empty formats never match, so unconfigured slots are skipped.
                if (m_inputFormats[0] != null & m_inputFormats[0] != "" && sMessage.Contains(m_inputFormats[0]))
                {
                    inputIndices.Add(0);
                }
                if (m_inputFormats[1] != null & m_inputFormats[1] != "" && sMessage.Contains(m_inputFormats[1]))
                {
                    inputIndices.Add(1);
                }
                if (m_inputFormats[2] != null & m_inputFormats[2] != "" && sMessage.Contains(m_inputFormats[2]))
                {
                    inputIndices.Add(2);
                }
                if (m_inputFormats[3] != null & m_inputFormats[3] != "" && sMessage.Contains(m_inputFormats[3]))
                {
                    inputIndices.Add(3);
                }

                foreach (var iInput in inputIndices)
                {
                    try
                    {
                        if (m_inputs.Length <= iInput || m_inputs[iInput] == null) continue;

                        bool priority = false; byte[] data = null;
                        bool openGate = m_inputs[iInput].ProcessNewInput(0, ref priority, ref data);

                        // In server mode the result message is forwarded even when the gate stays
                        // closed.
                        if (m_isTCPServer) m_barixComunicator.SendMsg(data);

                        if (openGate)
                        {
                            int outputRele = -1;
                            if (priority && m_inputs[iInput].m_inp.m_outputRelePriority > 0)
                                outputRele = m_inputs[iInput].m_inp.m_outputRelePriority;
                            else
                                outputRele = m_inputs[iInput].m_inp.m_outputRele;

                            m_barixComunicator.SendData(outputRele, (int)m_inputs[iInput].m_inp.m_BxHoldInputTime, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex);
                        continue;
                    }

                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Mode 0: each 'statechange,20N,1' in the message, with N from 1 to 4, triggers slot N-1.
        /// The method returns '' in every case.
        /// </summary>
        private string GetActivateInputs()
        {

            try
            {
                String sMessage = m_barixComunicator.ReceiveData();
                if (sMessage == "") return "";

                List<int> inputIndices = new List<int>();
                if (sMessage.Contains("statechange,201,1"))
                {
                    inputIndices.Add(0);
                }
                if (sMessage.Contains("statechange,202,1"))
                {
                    inputIndices.Add(1);
                }
                if (sMessage.Contains("statechange,203,1"))
                {
                    inputIndices.Add(2);
                }
                if (sMessage.Contains("statechange,204,1"))
                {
                    inputIndices.Add(3);
                }

                foreach (var iInput in inputIndices)
                {
                    try
                    {
                        if (m_inputs.Length <= iInput || m_inputs[iInput] == null) continue;

                        bool priority = false; byte[] data = null;
                        bool openGate = m_inputs[iInput].ProcessNewInput(0, ref priority, ref data);

                        if (m_isTCPServer) m_barixComunicator.SendMsg(data);

                        if (openGate)
                        {
                            int outputRele = -1;
                            if (priority && m_inputs[iInput].m_inp.m_outputRelePriority > 0)
                                outputRele = m_inputs[iInput].m_inp.m_outputRelePriority;
                            else
                                outputRele = m_inputs[iInput].m_inp.m_outputRele;

                            bool bCommandSent = false;
                            int attempts = 3;
                            // Up to three send attempts, stopping at the first success.
                            while (attempts > 0 && bCommandSent == false)
                            {
                                bCommandSent = m_barixComunicator.SendData(outputRele, (int)m_inputs[iInput].m_inp.m_BxHoldInputTime);
                                attempts--;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex);
                        continue;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex);
            }
            return "";
        }

        /// <summary>
        /// Runs one slot on an image file. The image is converted to bytes for recognition and
        /// disposed afterwards, even when processing threw.
        /// </summary>
        public void ProcessFolderInput(int inputIndex, String sFileName)
        {
            try
            {
                // A missing or unreadable file throws here, and the outer catch logs it.
                Image image = Image.FromFile(sFileName);
                try
                {

                    if (m_inputs[inputIndex] != null)
                    {
                        bool priority = false; byte[] data = null;
                        bool openGate = m_inputs[inputIndex].ProcessNewInput(0, ref priority, ref data, ServerCommon.Image2Byte(image));

                        if (m_isTCPServer) m_barixComunicator.SendMsg(data);

                        if (openGate)
                        {
                            int outputRele = -1;
                            if (priority && m_inputs[inputIndex].m_inp.m_outputRelePriority > 0)
                                outputRele = m_inputs[inputIndex].m_inp.m_outputRelePriority;
                            else
                                outputRele = m_inputs[inputIndex].m_inp.m_outputRele;
                            m_barixComunicator.SendData(outputRele, (int)m_inputs[inputIndex].m_inp.m_BxHoldInputTime);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
                }

                if (image != null) image.Dispose();
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Runs an emergency through the slot when emergency is nonzero, then pulses the relay
        /// whatever ProcessNewInput returned. With emergency 0 the normal relay is pulsed without
        /// recognition.
        /// </summary>
        public void ProcessWaitingOrder(int inputIndex, int emergency)
        {
            try
            {
                if (m_inputs[inputIndex] != null)
                {
                    bool priority = false; byte[] data = null;
                    if (emergency != 0)
                    {
                        m_inputs[inputIndex].ProcessNewInput(emergency, ref priority, ref data);
                    }

                    int outputRele = -1;
                    if (priority && m_inputs[inputIndex].m_inp.m_outputRelePriority > 0)
                        outputRele = m_inputs[inputIndex].m_inp.m_outputRelePriority;
                    else
                        outputRele = m_inputs[inputIndex].m_inp.m_outputRele;

                    m_barixComunicator.SendData(outputRele, (int)m_inputs[inputIndex].m_inp.m_BxHoldInputTime);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex);
            }
        }
    };
}
