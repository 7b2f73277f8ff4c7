/*
 * Decides for each plate read, tagged with the input it came from, whether it is shown or
 * suppressed. The decision runs as a state machine over the current mode, the last gate, the time
 * that gate fired and a timeout. ProcessNewPlate is the entry point: it logs the state and runs
 * ProcessNewPlate1. When ProcessNewPlate1 reports an expired window, ProcessNewPlate runs it once
 * more so the same read is judged from the fresh eNoIgnore state. CheckTime decides expiry, and
 * gate names, reset and signal inputs, per-gate modes and timeouts come from the PairingInfo base.
 */
using System;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Management;

namespace SPZCommons
{
    public class Pair : PairingInfo
    {
        /// <summary>
        /// Current state of the machine; only ProcessNewPlate1 changes it, including when the reset
        /// input arrives.
        /// </summary>
        public ESPZPairingModes m_actualMode;
        public string m_lastGate = "";
        /// <summary>
        /// Only the eNoIgnore slot is used. It holds the tick time at which the current ignore
        /// window started, and 0 when none is open; CheckTime never reports expiry while it is 0.
        /// </summary>
        public readonly long[] m_lastFrom;
        public PlateInfo[] m_lastPlate;
        private object m_lock;
        private object m_monitorLock;
        /// <summary>
        /// Length of the current window in ticks; it hides base.m_timeout, which holds seconds.
        /// Example: base.m_timeout 5 gives 5 × 10,000,000 = 50,000,000 ticks. A value of 0 means no
        /// window, and CheckTime then always returns false.
        /// </summary>
        private long m_timeout;
        public ESPZPairingState m_waitingState;

        /// <summary>
        /// Both arrays get as many slots as the largest ESPZPairingModes value. An exception here
        /// is only printed, which leaves the arrays null, so later calls end in their own catches
        /// and return 0 or false.
        /// </summary>
        public Pair()
        {
            try
            {
                m_lastPlate = new PlateInfo[(int)System.Enum.GetValues(typeof(ESPZPairingModes)).Cast<ESPZPairingModes>().Max() ];
                m_lastFrom = new long[(int)System.Enum.GetValues(typeof(ESPZPairingModes)).Cast<ESPZPairingModes>().Max()];
                m_lock = new object();
                m_monitorLock = new object();
                m_waitingState = ESPZPairingState.eNoState;
            }
            catch (Exception e)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + e);
            }
        }

        /// <summary>
        /// Same setup as the default constructor, after the base constructor has taken pairInfo.
        /// </summary>
        public Pair(PairingInfo pairInfo) : base(pairInfo)
        {
            try
            {
                m_lastPlate = new PlateInfo[(int)System.Enum.GetValues(typeof(ESPZPairingModes)).Cast<ESPZPairingModes>().Max()];
                m_lastFrom = new long[(int)System.Enum.GetValues(typeof(ESPZPairingModes)).Cast<ESPZPairingModes>().Max()];
                m_lock = new object();
                m_monitorLock = new object();
                m_waitingState = ESPZPairingState.eNoState;
            }
            catch (Exception e)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + e);
            }
        }

        /// <summary>
        /// Returns 0 to suppress the read and 1 to show it. It returns 2 when the open window has
        /// just expired and the state was reset to eNoIgnore, which tells the caller to judge the
        /// read again. The reset input bypasses the mode switch: it forces eNoIgnore and returns 1,
        /// but leaves m_lastGate, the start time and m_timeout unchanged.
        /// </summary>
        public int ProcessNewPlate1(string input, PlateInfo plateInfo, DateTime plateTime)
        {
            try
            {
                //     0 - nic nedelat               1 - zobrazit              2 - zobrazit
                int result = 0;

                if (input == m_resetSignal)
                {
                    m_actualMode = ESPZPairingModes.eNoIgnore;
                    return 1;
                }

                switch (m_actualMode)
                {
                    // With no window open every read is shown. A read from the first or second
                    // gate also opens a window: the mode becomes that gate's configured ignore
                    // mode, the gate and time are remembered, and the timeout comes from that
                    // gate's seconds setting. Other inputs change nothing.
                    case ESPZPairingModes.eNoIgnore:

                        if (input == m_firstGate)
                        {
                            m_actualMode = m_ignoreMode;
                            m_lastGate = input;
                            m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = plateTime.Ticks;
                            m_timeout = new TimeSpan(0, 0, (int)base.m_timeout).Ticks;
                        }
                        else if (input == m_secondGate)
                        {
                            m_actualMode = m_ignoreMode2;
                            m_lastGate = input;
                            m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = plateTime.Ticks;
                            m_timeout = new TimeSpan(0, 0, (int)m_timeout2).Ticks;
                        }
                        result = 1;

                        break;

                    // Every read is suppressed, even one from the same gate, and such repeats do
                    // not extend the window; only expiry or the reset input ends it.
                    case ESPZPairingModes.eIgnoreAll:

                        //Jen reset z eIgnore neni ignorovany



                        if (CheckTime(plateTime.Ticks))
                        {
                            m_actualMode = ESPZPairingModes.eNoIgnore;
                            m_lastGate = "";
                            m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                            m_timeout = 0;
                            result = 2;
                        }
                        else
                        {
                            result = 0;
                        }

                        break;

                    // A repeat from the gate that opened the window is shown and restarts the
                    // window from this read, re-reading that gate's mode and timeout. Anything
                    // else is suppressed until expiry.
                    case ESPZPairingModes.eIgnoreOposite:
                        //bacha, jde o vetsi bratr ? Nebo jsou soucasti stejny brany

                        if (input == m_lastGate)
                        {
                            //jeste jednou

                            if (input == m_firstGate)
                            {
                                m_actualMode = m_ignoreMode;
                                m_lastGate = input;
                                m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = plateTime.Ticks;
                                m_timeout = new TimeSpan(0, 0, (int)base.m_timeout).Ticks;
                            }
                            else if (input == m_secondGate)
                            {
                                m_actualMode = m_ignoreMode2;
                                m_lastGate = input;
                                m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = plateTime.Ticks;
                                m_timeout = new TimeSpan(0, 0, (int)m_timeout2).Ticks;
                            }

                            // dat novej cas
                            result = 1;
                        }
                        else
                        {
                            if (CheckTime(plateTime.Ticks))
                            {
                                m_actualMode = ESPZPairingModes.eNoIgnore;
                                m_lastGate = "";
                                m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                                m_timeout = 0;
                                result = 2;
                            }
                            else
                            {
                                result = 0;
                            }
                        }
                        break;

                    // A repeat from the same gate is shown and moves the start time forward with
                    // the same timeout, so steady traffic keeps the window open. A read from the
                    // opposite gate closes the window but is itself suppressed. Expiry is checked
                    // first, so an opposite read after the timeout returns 2 and is rerun, opening
                    // a new window for its own gate.
                    case ESPZPairingModes.eIgnoreUntilOposite:

                        if (input == m_lastGate)
                        {
                            //Upadtej cas
                            m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = plateTime.Ticks;
                            result = 1;
                        }
                        else
                        {
                            if (CheckTime(plateTime.Ticks))
                            {
                                m_actualMode = ESPZPairingModes.eNoIgnore;
                                m_lastGate = "";
                                m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                                m_timeout = 0;
                                result = 2;
                            }
                            else
                            {
                                string other = "";
                                if (m_lastGate == m_firstGate)
                                    other = m_secondGate;
                                else if (m_lastGate == m_secondGate)
                                    other = m_firstGate;

                                if (input == other)
                                {
                                    m_actualMode = ESPZPairingModes.eNoIgnore;
                                    m_lastGate = "";
                                    m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                                    m_timeout = 0;
                                    result = 0;
                                }
                            }
                        }
                        break;

                    // Waits for the signal input paired with the gate that opened the window; the
                    // signal closes the window and is itself suppressed. In eIgnoreUntilSignal a
                    // repeat from that same gate also closes the window and returns 2, so it is
                    // rerun and opens a fresh window. In eIgnoreUntilSignalBoth such repeats are
                    // suppressed.
                    case ESPZPairingModes.eIgnoreUntilSignal:
                    case ESPZPairingModes.eIgnoreUntilSignalBoth:

                        if (CheckTime(plateTime.Ticks))
                        {
                            m_actualMode = ESPZPairingModes.eNoIgnore;
                            m_lastGate = "";
                            m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                            m_timeout = 0;
                            result = 2;
                        }
                        else
                        {
                            string other = "";
                            if (m_lastGate == m_firstGate)
                            {
                                other = m_signalGate1;
                            }
                            else if (m_lastGate == m_secondGate)
                            {
                                other = m_signalGate2;
                            }
                            if (input == other)
                            {
                                m_actualMode = ESPZPairingModes.eNoIgnore;
                                m_lastGate = "";
                                m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                                m_timeout = 0;
                                result = 0;
                            }
                            else if (input == m_lastGate && m_actualMode == ESPZPairingModes.eIgnoreUntilSignal)
                            {
                                m_actualMode = ESPZPairingModes.eNoIgnore;
                                m_lastGate = "";
                                m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                                m_timeout = 0;
                                result = 2;
                            }
                        }
                        break;
                     
                    // The signal paired with the last gate does not end ignoring but starts a
                    // second phase. That phase is eIgnoreOposite for eIgnoreAfterSignal and
                    // eIgnoreAll for the Both mode, timed from the signal with that gate's "after"
                    // timeout. Until then, other reads are suppressed or end the window by expiry.
                    case ESPZPairingModes.eIgnoreAfterSignal:
                    case ESPZPairingModes.eIgnoreAfterSignalBoth:
                        if (CheckTime(plateTime.Ticks))
                        {
                            m_actualMode = ESPZPairingModes.eNoIgnore;
                            m_lastGate = "";
                            m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = 0;
                            m_timeout = 0;
                            result = 2;
                        }
                        else
                        {
                            string other = "";
                            long timeoutAfter = -1;
                            if (m_lastGate == m_firstGate)
                            {
                                other = m_signalGate1;
                                timeoutAfter = m_timeoutAfter;
                            }
                            else if (m_lastGate == m_secondGate)
                            {
                                other = m_signalGate2;
                                timeoutAfter = m_timeout2After;
                            }
                            if (input == other)
                            {
                                if (m_actualMode == ESPZPairingModes.eIgnoreAfterSignal)
                                    m_actualMode = ESPZPairingModes.eIgnoreOposite;
                                else
                                    m_actualMode = ESPZPairingModes.eIgnoreAll;

                                // The last gate stays the gate whose signal this is.
                                m_lastFrom[(int)ESPZPairingModes.eNoIgnore] = plateTime.Ticks;
                                // The "after" timeout is in seconds, like the others.
                                m_timeout = new TimeSpan(0, 0, (int)timeoutAfter).Ticks;
                                result = 0;
                            }

                        }
                        break;
                }

                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + e);
            }

            // vsechno ostatni preskocit
            return 0;
        }

        /// <summary>
        /// True only when a window is open, meaning m_timeout is above 0 and a start time is
        /// recorded, and the read is strictly later than start plus timeout. Example: with a start
        /// at 10:00:00 and a 5 s timeout, a read at exactly 10:00:05 gives false and one a tick
        /// later gives true.
        /// </summary>
        private bool CheckTime(long inputTicks)
        {
            try
            {
                if (m_timeout > 0)
                {
                    if (m_lastFrom[(int)ESPZPairingModes.eNoIgnore] == 0)
                        return false;

                    if ((m_lastFrom[(int)ESPZPairingModes.eNoIgnore] + m_timeout) < inputTicks)
                        return true;
                    else
                    {
                        return false;
                    }
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + e);
            }

            return false;
        }

        /// <summary>
        /// Returns true when the read should be shown. After a 2, the second call runs in
        /// eNoIgnore, which returns 1 for any input. A read that ends an expired window is
        /// therefore shown unless that call throws. Any exception, including one while building the
        /// log text, gives false.
        /// </summary>
        public bool ProcessNewPlate(string input, PlateInfo plateInfo, DateTime plateTime)
        {
            try
            {
                Logger.Log(  "DoSave Start " + DateTime.Now.ToString("HH:mm:ss:ff") + Environment.NewLine +
                                    "Last  m_lastFrom = " + new DateTime(m_lastFrom[(int) ESPZPairingModes.eNoIgnore]).ToString("HH:mm:ss:ff") + Environment.NewLine +
                                    "mINPUT = " + input + Environment.NewLine +
                                    "Actualmode = " + m_actualMode + Environment.NewLine +
                                    "Last  Gate = " + m_lastGate + Environment.NewLine);

                int lastRes;
                lastRes = ProcessNewPlate1(input, plateInfo, plateTime);

                if (lastRes == 2)
                    lastRes = ProcessNewPlate1(input, plateInfo, plateTime);

                return (lastRes == 0 ? false : true);
            }
            catch (Exception e)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + e);
            }

            return false;
        }

        
    }
}
