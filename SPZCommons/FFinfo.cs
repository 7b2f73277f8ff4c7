/*
 * Describes one free-flow unit and writes it as a "freeFlow" element whose id and activated
 * attributes come from the fields and whose "input" child is filled by InputInfo.CreateXML. m_name
 * and m_sec_camera_mode are not written.
 */
using System.Xml;

namespace SPZCommons
{
    public class FFinfo
    {
        public int m_activated;
        public int m_id;
        public InputInfo m_input;
        public string m_name;
        public int m_sec_camera_mode;

        public FFinfo()
        {
            m_id = -1;
            m_name = "";
            m_input = new InputInfo();
            m_activated = 0;
            m_sec_camera_mode = 0;
        }
        
        public virtual XmlNode CreateXML(ref XmlDocument root, string serverID)
        {
            try
            {
                XmlNode ff = root.CreateElement("freeFlow");
                XmlNode input = root.CreateElement("input");

                XmlAttribute id = root.CreateAttribute("id");
                XmlAttribute activated = root.CreateAttribute("activated");

                id.Value = m_id.ToString();
                activated.Value = m_activated.ToString();


                // Example: serverID "S1" and m_id 3 give "S1,F3"; ITCinfo builds the same form
                // with "D".
                string inpId = serverID + "," + "F" + m_id;

                ff.Attributes.Append(id);
                ff.Attributes.Append(activated);

                m_input.CreateXML(ref root, ref input, inpId);

                ff.AppendChild(input);
                return ff;
            }
            catch
            {
                // On any error the caller gets an empty "freeFlow" element with no attributes.
                XmlNode ff = root.CreateElement("freeFlow");

                return ff;
            }
        }

    }
}
