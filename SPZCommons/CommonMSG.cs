/*
 * A protobuf-serializable message carrying one boolean result, which defaults to false.
 */
using System;
using ProtoBuf;
namespace SPZCommons
{   
    [ProtoContract]
    public class CommonMSG
    {        
        [ProtoMember(1)]
        public Boolean bRet;
        public CommonMSG() 
        {
            bRet = false;
        }

       
    }
}
