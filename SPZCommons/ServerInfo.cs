/*
 * Holds one server's settings and converts them to and from a flat XML document with a settings
 * root, alongside protobuf message classes for passing server records. CreateXML writes every
 * field as a child element, and ParseFromXml reads them back by element name, so both must use the
 * same names. ServerInfoMsg carries one server's identity and its settings text, and ServersInfo
 * wraps a list of them with a success flag that starts false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using ProtoBuf;

namespace SPZCommons
{
    /// <summary>
    /// Plain mutable settings; the constructor values act as defaults until ParseFromXml overwrites
    /// them.
    /// </summary>
    public class ServerInfo
    {
        public int m_parkingMax;

        public string m_BarixIP;
        /// <summary>
        /// Serialized under the element name barixInput, not barixPort.
        /// </summary>
        public int m_BarixPort;

        public string m_FileFormat;
        public string m_PicturePath;

        public int m_mirrorDays;
        /// <summary>
        /// Day counts, with defaults of 60 for mirroring and 90 each for image and result deletion.
        /// </summary>
        public int m_deleteImages;
        public int m_deleteResults;
        public bool m_writeIntoPicture;
        public string m_pictureFormat;

        public bool m_dailyExport;
        /// <summary>
        /// Serialized under newday, default 00:00.
        /// </summary>
        public string m_newDay;

        public ServerInfo()
        {
            m_parkingMax = -1;
            m_BarixIP = "";
            m_BarixPort = 12301;
            m_FileFormat = "yyyy_MM_dd";
            m_PicturePath = @"C:\SPZ\ZALVINIA Plate Recognition\MainServer\Pic";
            m_mirrorDays = 60;
            m_deleteImages = 90;
            m_deleteResults = 90;
            m_writeIntoPicture = false;
            m_pictureFormat = "";
            m_dailyExport = false;
            m_newDay = "00:00";
        }

        #region Save and load

        /// <summary>
        /// Builds the document in memory and returns it as text, or an empty string on any failure.
        /// Booleans are written as 1 or 0, and integers through ToString.
        /// </summary>
        public string CreateXML(string macAddress)
        {
            try
            {
                //create the xml document containe	
                XmlDocument doc = new XmlDocument();
                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", null, null);
                dec.Encoding = "UTF-8";
                doc.AppendChild(dec);

                XmlNode root = doc.CreateElement("settings");
                doc.AppendChild(root);
                XmlNode xn = doc.CreateElement("parkingMax");
                xn.InnerText = m_parkingMax.ToString();
                XmlNode xn1 = doc.CreateElement("barixIP");
                xn1.InnerText = m_BarixIP;
                XmlNode xn2 = doc.CreateElement("barixInput");
                xn2.InnerText = m_BarixPort.ToString();
                XmlNode xn3 = doc.CreateElement("fileFormat");
                xn3.InnerText = m_FileFormat;
                XmlNode xn4 = doc.CreateElement("picturePath");
                xn4.InnerText = m_PicturePath;
                XmlNode xn5 = doc.CreateElement("mirrorDays");
                xn5.InnerText = m_mirrorDays.ToString();
                XmlNode xn6 = doc.CreateElement("deleteResults");
                xn6.InnerText = m_deleteResults.ToString();
                XmlNode xn7 = doc.CreateElement("deleteImages");
                xn7.InnerText = m_deleteImages.ToString();
                XmlNode xn8 = doc.CreateElement("writeIntoPicture");
                xn8.InnerText = m_writeIntoPicture ? "1" : "0";
                XmlNode xn9 = doc.CreateElement("pictureFormat");
                xn9.InnerText = m_pictureFormat;
                XmlNode xn10 = doc.CreateElement("newday");
                xn10.InnerText = m_newDay;
                XmlNode xn11 = doc.CreateElement("dailyexport");
                xn11.InnerText = m_dailyExport ? "1" : "0";

                root.AppendChild(xn);
                root.AppendChild(xn1);
                root.AppendChild(xn2);
                root.AppendChild(xn3);
                root.AppendChild(xn4);
                root.AppendChild(xn5);
                root.AppendChild(xn6);
                root.AppendChild(xn7);
                root.AppendChild(xn8);
                root.AppendChild(xn9);
                root.AppendChild(xn10);
                root.AppendChild(xn11);

                // The StringWriter collects the output, and the declaration node added first is
                // written first, carrying the UTF-8 encoding attribute set above.
                StringWriter sw = new StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                doc.WriteTo(xw);

                return sw.ToString();
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Updates fields from an XML settings string. A missing element keeps the field's current
        /// value, and an unparsable number falls back to that field's constructor default.
        /// Malformed XML or a wrong root name leaves every field unchanged; only the malformed case
        /// is printed to the console.
        /// </summary>
        public void ParseFromXml(string settingsString)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(settingsString);

                XmlElement xElement = xml.DocumentElement;

                if (xElement == null)
                    return;

                if (xElement.Name != "settings")
                    return;

                // Lookups go by child element name, so element order in the input does not matter:
                // CreateXML writes newday before dailyexport, while this method reads them the
                // other way round.
                XmlNode node = xElement.SelectSingleNode("parkingMax");
                if (node != null)
                {
                    try
                    {
                        m_parkingMax = int.Parse(node.InnerText);
                    }
                    catch
                    {
                        m_parkingMax = -1;
                    }
                }

                node = xElement.SelectSingleNode("barixIP");
                if (node != null)
                {
                    try
                    {
                        m_BarixIP = node.InnerText;
                    }
                    catch
                    {
                        m_BarixIP ="";
                    }
                }

                node = xElement.SelectSingleNode("barixInput");
                if (node != null)
                {
                    try
                    {
                        m_BarixPort = int.Parse(node.InnerText);
                    }
                    catch
                    {
                        m_BarixPort = 12301;
                    }
                }


                node = xElement.SelectSingleNode("fileFormat");
                if (node != null)
                {
                    try
                    {
                        m_FileFormat = node.InnerText;
                    }
                    catch
                    {
                        m_FileFormat = "yyyy_MM_dd";
                    }
                }

                node = xElement.SelectSingleNode("picturePath");
                if (node != null)
                {
                    try
                    {
                        m_PicturePath = node.InnerText;
                    }
                    catch
                    {
                        m_PicturePath = "";
                    }
                }

                node = xElement.SelectSingleNode("mirrorDays");
                if (node != null)
                {
                    try
                    {
                        m_mirrorDays = int.Parse(node.InnerText);
                    }
                    catch
                    {
                        m_mirrorDays = 60;
                    }
                }

                node = xElement.SelectSingleNode("deleteResults");
                if (node != null)
                {
                    try
                    {
                        m_deleteResults = int.Parse(node.InnerText);
                    }
                    catch
                    {
                        m_deleteResults = 90;
                    }
                }

                node = xElement.SelectSingleNode("deleteImages");
                if (node != null)
                {
                    try
                    {
                        m_deleteImages = int.Parse(node.InnerText);
                    }
                    catch
                    {
                        m_deleteImages = 90;
                    }
                }

                // Only the exact text 1 means true; true, yes and 0 all give false.
                node = xElement.SelectSingleNode("writeIntoPicture");
                if (node != null)
                {
                    try
                    {
                        m_writeIntoPicture = node.InnerText == "1" ? true: false;
                    }
                    catch
                    {
                        m_writeIntoPicture = false;
                    }
                }

                node = xElement.SelectSingleNode("pictureFormat");
                if (node != null)
                {
                    try
                    {
                        m_pictureFormat = node.InnerText;
                    }
                    catch
                    {
                        m_pictureFormat = "";
                    }
                }

                node = xElement.SelectSingleNode("dailyexport");
                if (node != null)
                {
                    try
                    {
                        m_dailyExport = node.InnerText == "1" ? true : false;
                    }
                    catch
                    {
                        m_dailyExport = false;
                    }
                }

                node = xElement.SelectSingleNode("newday");
                if (node != null)
                {
                    try
                    {
                        m_newDay = node.InnerText;
                    }
                    catch
                    {
                        m_newDay = "";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }
        #endregion
    }

    /// <summary>
    /// Protobuf contract: the ProtoMember numbers are the field tags on the wire, so changing or
    /// reusing one breaks compatibility with messages already serialized.
    /// </summary>
    [ProtoContract]
    public class ServerInfoMsg
    {
        [ProtoMember(1)]
        public string m_ip;
        [ProtoMember(2)]
        public string m_license;
        [ProtoMember(3)]
        public string m_name;
        [ProtoMember(4)]
        public string m_hwToken;
        [ProtoMember(5)]
        public string m_macAddress;
        [ProtoMember(6)]
        public string m_serverSetting;
        [ProtoMember(7)]
        public string m_id;
        [ProtoMember(8)]
        public string m_version;

        /// <summary>
        /// Strings start empty rather than null, and m_id and m_version start as the text -1.
        /// </summary>
        public ServerInfoMsg()
        {
            m_ip = "";
            m_license = "";
            m_name = "";
            m_hwToken = "";
            m_macAddress = "";
            m_serverSetting = "";
            m_id = "-1";
            m_version = "-1";
        }
    }

    /// <summary>
    /// bRet false with an empty list is also what RPCMiddleLayer.GetServersInfo returns when its
    /// probe fails.
    /// </summary>
    [ProtoContract]
    public class ServersInfo
    {
        [ProtoMember(1)]
        public bool bRet;
        [ProtoMember(2)]
        public List<ServerInfoMsg> m_list;

        /// <summary>
        /// The list is created here, so a freshly constructed instance can be enumerated or filled
        /// without a null check.
        /// </summary>
        public ServersInfo()
        {
            bRet = false;
            m_list = new List<ServerInfoMsg>();
        }
    }
}
