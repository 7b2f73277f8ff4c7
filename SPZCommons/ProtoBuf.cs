/*
 * Defines the messages exchanged through protobuf-net: settings text, a DataTable carried as XML
 * bytes, and one or two camera images with plate and region data. Each constructor sets "not
 * filled" values, such as a false bRet and ticks of -1, for the sender to overwrite. The
 * ProtoMember numbers identify fields on the wire, so both sides must keep the same numbers.
 */
using ProtoBuf;
using System.Data; //System.Data.DataTable
using System.IO; //Stream

namespace SPZCommons
{
    [ProtoContract]
    public class GetSettingsMsg
    {
        [ProtoMember(1)]
        public bool bRet;
        [ProtoMember(2)]
        public string m_settings;
        [ProtoMember(3)]
        public long m_lastTicks;

        public GetSettingsMsg()
        {
            bRet = false;
            m_settings = "";
            m_lastTicks = -1;
        }
    }

    [ProtoContract]
    public class GetTableMSG
    {
        [ProtoMember(1)]
        public bool bRet;
        [ProtoMember(2)]
        public byte[] m_dataTable;
       
        public GetTableMSG()
        {
            bRet = false;
            m_dataTable = null;
        }

        /// <summary>
        /// Returns null when bRet is false, when there are no bytes, or when ReadXml throws. So a
        /// null result does not tell the caller which of these happened. The bytes have to be
        /// DataTable XML that ReadXml can load.
        /// </summary>
        public DataTable GetDatatable()
        {
            try
            {
                if (!bRet)
                    return null;
                if (m_dataTable != null)
                {
                    DataTable ret = new DataTable();
                    System.IO.MemoryStream memoryStream = new MemoryStream(m_dataTable);
                    ret.ReadXml(memoryStream);
                    return ret;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }

    [ProtoContract]
    public class ImageInfoMsg
    {
        [ProtoMember(1)]
        public bool bRet;
        [ProtoMember(2)]
        public byte[] imgArray;
        [ProtoMember(3)]
        public long ticks;
        [ProtoMember(4)]
        public string id;
        [ProtoMember(5)]
        public bool bSecond;
        [ProtoMember(6)]
        public string plate;
        [ProtoMember(7)]
        public bool drawRegion;
        [ProtoMember(8)]
        public string rect;

        public ImageInfoMsg()
        {
            bRet = false;
            imgArray = null;
            ticks = -1;
            id = "";
            bSecond = false;
            // A message that carries no recognized plate holds ServerCommon.NoPlate rather than an
            // empty string.
            plate = ServerCommon.NoPlate;
            drawRegion = false;
            rect = "";
        }
    }

    [ProtoContract]
    public class ImagesInfoMsg
    {
        [ProtoMember(1)]
        public bool bRet;
        [ProtoMember(2)]
        public ImageInfoMsg img1;
        [ProtoMember(3)]
        public ImageInfoMsg img2;

        /// <summary>
        /// Both images are created up front, so img1 and img2 are not null on a new instance even
        /// when bRet stays false.
        /// </summary>
        public ImagesInfoMsg()
        {
            bRet = false;
            img1 = new ImageInfoMsg();
            img2 = new ImageInfoMsg();
        }
    }
}
