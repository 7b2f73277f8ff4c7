/*
 * Protobuf message that returns a single driver record with its gate id, gate type and a tick
 * count; bRet stays false, the ticks -1 and the gate type eDisabled until filled in.
 */
using ProtoBuf;

namespace SPZCommons
{
    [ProtoContract]
    public class GetFirstWaitingMsg
    {
        [ProtoMember(1)]
        public bool bRet;
        [ProtoMember(2)]
        public DriverInfo m_driverInfo;
        [ProtoMember(3)]
        public string m_gateID;        
        [ProtoMember(4)]
        public long m_ticks;
        [ProtoMember(5)]
        public ESPZInputType m_gateType;

        public GetFirstWaitingMsg()
        {
            bRet = false;
            m_driverInfo = new DriverInfo();
            m_gateID = "";
            m_ticks = -1;
            m_gateType = ESPZInputType.eDisabled;
        }
    }
}
