/*
 * A signal slot takes part in pairing without recognition: when not disabled, it reports the
 * trigger time to its pairing, if there is one, with no plate. ProcessNewInput always returns
 * false and leaves priority and bTCPServer untouched.
 */
using System;

using SPZCommons;



namespace SPZServerSerivce
{
    class BarixSignalInput : BarixInput
    {
        public BarixSignalInput()
            : base()
        {
        }

        public override bool ProcessNewInput(int emergency, ref bool priority, ref byte[] bTCPServer, object img = null, string colAndMsg = "")
        {
            try
            {
                if (m_inp.m_type == ESPZInputType.eDisabled) return false;

                DateTime receivedTime = DateTime.Now;

                if (m_pairingInfo != null && m_pairingInfo.ProcessNewPlate(m_inp.m_id, null, receivedTime) == false)
                    return false;
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex); return false;
            }
            return false;
        }

    };
}
