/*
 * Holds the IP, port, name, password, type and id of one video recorder and converts them to and
 * from XML. CreateXML writes each field as a child of an "nvr" element, and the static
 * ParseFromXML reads children with the same names into a new instance, so the two methods
 * round-trip. Both methods catch errors and return a default instance or an empty element instead.
 */
using System;
using System.Xml;

namespace SPZCommons
{
    /// <summary>
    /// Connection details for one video recorder. The password is stored and written as plain text
    /// in the "pass" element.
    /// </summary>
    public class NVRInfo
    {
        public string m_nvrIP;
        public int m_nvrPort;
        public string m_nvrName;
        public string m_nvrPass;
        public int m_nvrType;
        public int m_nvrId;

        public NVRInfo()
        {
            m_nvrIP = "";
            m_nvrPort = 0;
            m_nvrName = "";
            m_nvrPass = "";
            m_nvrType = -1;
            m_nvrId = -1;
        }

        /// <summary>
        /// Missing or non-numeric elements keep the constructor defaults. Port falls back to 0, and
        /// type and id fall back to -1.
        /// </summary>
        static public NVRInfo ParseFromXML(XmlNode settnode)
        {
            try
            {
                // Parsing starts from a default instance, so any element that is missing leaves
                // the constructor value in place.
                NVRInfo nvr = new NVRInfo();
                XmlNode ip = settnode.SelectSingleNode("ip");
                if (ip != null)
                    nvr.m_nvrIP = ip.InnerText;

                XmlNode port = settnode.SelectSingleNode("port");
                // TryParse writes straight into the field and stores 0 on failure, which matches
                // the port default, so no reset is needed.
                if (port != null)
                    int.TryParse(port.InnerText, out nvr.m_nvrPort);


                XmlNode name = settnode.SelectSingleNode("name");
                if (name != null)
                    nvr.m_nvrName = name.InnerText;


                XmlNode password = settnode.SelectSingleNode("pass");
                if (password != null)
                    nvr.m_nvrPass = password.InnerText;


                // A failed TryParse has already written 0 here, so the default is restored by
                // hand: "<type>abc</type>" first sets 0 and then -1.
                XmlNode type = settnode.SelectSingleNode("type");
                if (type != null && !int.TryParse(type.InnerText, out nvr.m_nvrType))
                    nvr.m_nvrType = -1;

                XmlNode id = settnode.SelectSingleNode("id");
                if (id != null && !int.TryParse(id.InnerText, out nvr.m_nvrId))
                    nvr.m_nvrId = -1;

                return nvr;
            }
            catch
            {
                // Any exception, such as a null settnode, discards fields already read and returns
                // a fresh default instance.
                return new NVRInfo();
            }
        }

        /// <summary>
        /// Always returns an "nvr" element. On failure the element is empty, so parsing it back
        /// gives the defaults.
        /// </summary>
        public System.Xml.XmlNode CreateXML(ref System.Xml.XmlDocument root)
        {
            try
            {
                System.Xml.XmlNode nvr_s = root.CreateElement("nvr");

                System.Xml.XmlNode ip_s = root.CreateElement("ip");
                ip_s.InnerText = m_nvrIP;
                System.Xml.XmlNode name_s = root.CreateElement("name");
                name_s.InnerText = m_nvrName;
                System.Xml.XmlNode pass_s = root.CreateElement("pass");
                pass_s.InnerText = m_nvrPass;
                System.Xml.XmlNode port_s = root.CreateElement("port");
                port_s.InnerText = m_nvrPort.ToString();
                System.Xml.XmlNode type_s = root.CreateElement("type");
                type_s.InnerText = m_nvrType.ToString();
                System.Xml.XmlNode id_s = root.CreateElement("id");
                id_s.InnerText = m_nvrId.ToString();

                // ParseFromXML looks children up by name, so their order here does not matter to
                // it.
                nvr_s.AppendChild(ip_s);
                nvr_s.AppendChild(name_s);
                nvr_s.AppendChild(pass_s);
                nvr_s.AppendChild(port_s);
                nvr_s.AppendChild(type_s);
                nvr_s.AppendChild(id_s);

                // The node is created by root but not inserted into it, so the caller must append
                // it.
                return nvr_s;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
                return root.CreateElement("nvr");
            }
        }

    }
}
