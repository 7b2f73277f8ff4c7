/*
 * Protobuf message carrying a result flag, driver info and the input's ticks and ID; tags 1 to 4
 * fix the wire numbering, and the constructor leaves no member null.
 */
using ProtoBuf;

namespace SPZCommons
{
    [ProtoContract]
    public class OutputCandidateMsg
    {
        [ProtoMember(1)]
        public bool bRet;

        [ProtoMember(2)]
        public DriverInfo m_driverInfo;

        [ProtoMember(3)]
        public long m_inputTicks;

        [ProtoMember(4)]
        public long m_inputID;

        public OutputCandidateMsg()
        {
            bRet = false;
            m_driverInfo = new DriverInfo();
            m_inputTicks = 0;
            m_inputID = 0;
        }
    }
}
