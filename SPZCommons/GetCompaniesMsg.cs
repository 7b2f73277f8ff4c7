/*
 * Protobuf message with one map from string keys to integers; the constructor leaves m_list null.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace SPZCommons
{
    [ProtoContract]
    public class GetCompaniesMsg
    {
        [ProtoMember(1)]
        public Dictionary<string, int> m_list;

        public GetCompaniesMsg()
        {
        }
    }
}
