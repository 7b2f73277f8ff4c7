/*
 * Variant of FFinfo that is written as a "dahuaitc" element and also carries a secCameraMode
 * attribute, with input ids built using "D" instead of "F".
 */
using System.Xml;

namespace SPZCommons
{
    public class ITCinfo : FFinfo
    {
        public ITCinfo()
        {
            m_id = -1;
            m_name = "";
            m_input = new InputInfo();
            m_activated = 0;
            m_sec_camera_mode = 0;
        }

        /// <summary>
        /// Shares the source's InputInfo instance rather than copying it, so setting m_version here
        /// also changes ffinfo.m_input.
        /// </summary>
        public ITCinfo(FFinfo ffinfo)
        {
            m_id = ffinfo.m_id;
            m_name = ffinfo.m_name;
            m_input = ffinfo.m_input;
            m_activated = ffinfo.m_activated;
            // Sets the input to eZALVINIALpr whatever version the source held.
            m_input.m_version = ESPZEngineVersion.eZALVINIALpr;
            m_sec_camera_mode = ffinfo.m_sec_camera_mode;
        }

        
        public override XmlNode CreateXML(ref XmlDocument root, string serverID)
        {
            try
            {
                XmlNode ff = root.CreateElement("dahuaitc");
                XmlNode input = root.CreateElement("input");

                XmlAttribute id = root.CreateAttribute("id");
                XmlAttribute activated = root.CreateAttribute("activated");
                XmlAttribute secCameraMode = root.CreateAttribute("secCameraMode");

                id.Value = m_id.ToString();
                activated.Value = m_activated.ToString();
                secCameraMode.Value = m_sec_camera_mode.ToString();

                // Example: serverID "S1" and m_id 3 give "S1,D3".
                string inpId = serverID + "," + "D" + m_id;

                ff.Attributes.Append(id);
                ff.Attributes.Append(activated);
                ff.Attributes.Append(secCameraMode);

                m_input.CreateXML(ref root, ref input, inpId);

                ff.AppendChild(input);
                return ff;
            }
            catch
            {
                // On any error the result is an empty "dahuaitc" element, with no attributes or
                // input child.
                XmlNode ff = root.CreateElement("dahuaitc");
                return ff;
            }
        }

    }
}
