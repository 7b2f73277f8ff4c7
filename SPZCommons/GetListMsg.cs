/*
 * Protobuf message carrying driver records keyed by string, a priorityCount and a result flag; the
 * constructor starts with an empty map, a count of zero and false.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace SPZCommons
{
    [ProtoContract]
    public class GetListMsg
    {
        [ProtoMember(1)]
        public bool bRet;
        [ProtoMember(2)]
        public Dictionary<string, DriverInfo> m_list;
        [ProtoMember(3)]
        public int priorityCount;

        public GetListMsg()
        {
            bRet = false;
            
            m_list = new Dictionary<string, DriverInfo>();
            priorityCount = 0;
        }

    }
}
