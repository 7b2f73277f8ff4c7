/*
 * Holds one configurable entry (a name, a numeric type, a list of string values, TCP target
 * settings and an input binding) and converts it to and from XML. ParseFromXml reads child
 * elements by name, and CreateXml writes a "cp<index>" element with the same child names, so the
 * output of one can be read by the other. The value list is stored in XML as one semicolon-joined
 * string and is split back only when the type is 2. Parse errors are caught per field, leaving a
 * fallback value instead of stopping the read.
 */
using System;
using System.Xml;
using System.Collections.Generic;


namespace SPZCommons
{
    public class CustomInfo
    {
        private string m_name = "";
        private int m_type = 1;
        /// <summary>
        /// GetValues hands out this list itself and SetValues replaces it with the caller's list,
        /// so callers share it rather than holding a copy.
        /// </summary>
        private List<string> m_values = new List<string>();
        public string m_tcpIp = "";
        public string m_tcpPort = "";
        public string m_tcpFormat = "";
        /// <summary>
        /// -1 is both the initial value and the value used when the fill text does not parse as an
        /// integer.
        /// </summary>
        public int m_tcpFill = -1;
        public string m_inputName = "";
        public ESPZInputType m_inputType = ESPZInputType.eDisabled;
        public bool m_ifLast = false;
        public string inp_id { get; set; }

        /// <summary>
        /// Sets the same values as the field initializers; ParseFromXml later starts the type from
        /// -1 rather than this 1.
        /// </summary>
        public CustomInfo()
        {
            m_name = "";
            m_type = 1;
            m_values = new List<string>();
            m_tcpIp = "";
            m_tcpPort = "";
            m_tcpFormat = "";
            m_tcpFill = -1;
            m_inputName = "";
            m_ifLast = false;
            m_inputType = ESPZInputType.eDisabled;
            inp_id = "";
        }

        public void ParseFromXml(XmlNode input)
        {
            try
            {
                // Only these seven fields are reset; m_inputName, m_inputType, m_ifLast and inp_id
                // keep their earlier values when their element is missing.
                m_name = "";
                // A missing "type" element leaves -1, which also means the values element is not
                // split into the list.
                m_type = -1;
                m_values.Clear();
                m_tcpIp = "";
                m_tcpPort = "";
                m_tcpFormat = "";
                m_tcpFill = -1;

                // A null node leaves the object in the reset state above.
                if (input == null)
                    return;

                XmlNode nameNode = input.SelectSingleNode("name");
                if (nameNode != null)
                {
                    try
                    {
                        m_name = nameNode.InnerText;
                    }
                    catch
                    {
                        m_name = "";
                    }
                }

               

                XmlNode typeNode = input.SelectSingleNode("type");
                if (typeNode != null)
                {
                    try
                    {
                        // Non-numeric text, or a number outside int range, throws here and falls
                        // back to -1.
                        m_type = int.Parse(typeNode.InnerText);
                    }
                    catch
                    {
                        m_type = -1;
                    }
                }

                
                 XmlNode valuesNode = input.SelectSingleNode("values");
                 if (valuesNode != null)
                 {
                     try
                     {
                         string values = valuesNode.InnerText;
                         // Relies on "type" having been read before "values". Example: type 2 with
                         // values "a;b;c" gives three entries, while type 1 leaves the list empty.
                         // An empty values element with type 2 yields one empty-string entry,
                         // because Split returns a single empty piece.
                         if (m_type == 2) //  text
                         {
                             string[] vals = values.Split(new char[] { ';' });
                             foreach (string v in vals)
                             {
                                 AddValue(v);
                             }
                         }
                     }
                     catch
                     {
                         m_values.Clear();

                     }
                 }

                 XmlNode fillNode = input.SelectSingleNode("fill");
                 if (fillNode != null)
                 {
                     try
                     {
                         m_tcpFill = int.Parse(fillNode.InnerText);
                     }
                     catch
                     {
                         m_tcpFill = -1;
                     }
                 }

                 XmlNode tcpIpNode = input.SelectSingleNode("tcpIp");
                 if (tcpIpNode != null)
                 {
                     try
                     {
                         m_tcpIp = tcpIpNode.InnerText;
                     }
                     catch
                     {
                         m_tcpIp = "";
                     }
                 }

                 XmlNode tcpPortNode = input.SelectSingleNode("tcpPort");
                 if (tcpPortNode != null)
                 {
                     try
                     {
                         m_tcpPort = tcpPortNode.InnerText;
                     }
                     catch
                     {
                         m_tcpPort = "";
                     }
                 }

                 XmlNode tcpFormatNode = input.SelectSingleNode("tcpFormat");
                 if (tcpFormatNode != null)
                 {
                     try
                     {
                         m_tcpFormat = tcpFormatNode.InnerText;
                     }
                     catch
                     {
                         m_tcpFormat = "";
                     }
                 }

                 XmlNode inputNameNode = input.SelectSingleNode("inputName");
                 if (inputNameNode != null)
                 {
                     try
                     {
                         m_inputName = inputNameNode.InnerText;
                     }
                     catch
                     {
                         m_inputName = "";
                     }
                 }

                XmlNode inputTypeNode = input.SelectSingleNode("inputType");
                if (inputTypeNode != null)
                {
                    try
                    {
                        // Any integer is cast, including numbers that match no declared
                        // ESPZInputType member; only text that int.Parse rejects falls back to
                        // eDisabled.
                        m_inputType = (ESPZInputType)(int.Parse(inputTypeNode.InnerText));
                    }
                    catch
                    {
                        m_inputType = ESPZInputType.eDisabled;
                    }
                }

                XmlNode ifLastNode = input.SelectSingleNode("ifLast");
                if (ifLastNode != null)
                {
                    try
                    {
                        // Only exactly "1" counts as true; "true", " 1" or "yes" read as false.
                        m_ifLast = ifLastNode.InnerText == "1" ? true : false;
                    }
                    catch
                    {
                        m_ifLast = false;
                    }
                }

                XmlNode inpId = input.SelectSingleNode("inpId");
                if (inpId != null)
                {
                    try
                    {
                        inp_id = inpId.InnerText;
                    }
                    catch
                    {
                        inp_id = "";
                    }
                }
                
            }
            catch (Exception e)
            {
                // An error escaping the per-field handlers is only written to the console, and
                // fields read up to that point keep their new values.
                Console.WriteLine(string.Format("{0} EX>>>  ", "ParseFromXml") + e.ToString());
            }
        }

        public void CreateXml(XmlNode node, XmlDocument root, int index)
        {
            try
            {
                // Joins the values with ';' and does no escaping: ["a","b"] becomes "a;b", and a
                // value that itself contains ';' comes back as two entries after ParseFromXml.
                string values = "";
                bool first = true;
                foreach (string v in m_values)
                {
                    if (first)
                    {
                        first = false;
                        values += v;
                    }
                    else
                        values += ";" + v;
                }

                // Attached to node before its children are built; the children are appended only
                // at the end, once all of them exist.
                XmlNode input = root.CreateElement("cp" + index);
                node.AppendChild(input);

                XmlNode name = root.CreateElement("name");
                name.InnerText = m_name;
                XmlNode type = root.CreateElement("type");
                type.InnerText = m_type.ToString();  // 0 - display, 1 - number, 2 - text
                XmlNode vals = root.CreateElement("values");
                vals.InnerText = values;

                XmlNode fill = root.CreateElement("fill");
                fill.InnerText = m_tcpFill.ToString();

                //  tcp
                XmlNode tcpIp = root.CreateElement("tcpIp");
                tcpIp.InnerText = m_tcpIp;
                XmlNode tcpPort = root.CreateElement("tcpPort");
                tcpPort.InnerText = m_tcpPort;
                XmlNode tcpFormat = root.CreateElement("tcpFormat");
                tcpFormat.InnerText = m_tcpFormat;

                XmlNode inputName = root.CreateElement("inputName");
                inputName.InnerText = m_inputName;
                XmlNode inputType = root.CreateElement("inputType");
                // Written as the enum's integer value so ParseFromXml can read it back with
                // int.Parse.
                inputType.InnerText = ((int)m_inputType).ToString();
                XmlNode ifLast = root.CreateElement("ifLast");
                // Written as "1" or "0", matching the exact "1" test in ParseFromXml.
                ifLast.InnerText = m_ifLast == true ? "1" : "0";

                XmlNode inpId = root.CreateElement("inpId");
                inpId.InnerText = inp_id;

                // Children are written in this order, but ParseFromXml finds them by name, so the
                // order does not matter when reading.
                input.AppendChild(name);
                input.AppendChild(type);
                input.AppendChild(vals);
                input.AppendChild(fill);
                input.AppendChild(tcpIp);
                input.AppendChild(tcpPort);
                input.AppendChild(tcpFormat);
                input.AppendChild(inputName);
                input.AppendChild(inputType);
                input.AppendChild(ifLast);
                input.AppendChild(inpId);
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} EX>>>  ", "CreateXml") + e.ToString());
            }
        }

        /// <summary>
        /// Keeps the caller's list itself, so later changes to it show here; a null list makes
        /// AddValue and DelAllValues throw and makes CreateXml log an error.
        /// </summary>
        public void SetValues(List<string>  val)
        {
            m_values = val;
        }

        public void DelAllValues()
        {
            m_values.Clear();
        }

        public void AddValue(string v)
        {
            m_values.Add(v);
        }

        public List<string> GetValues()
        {
            return m_values;
        }

        /// <summary>
        /// An index past the end gives ""; a negative index throws inside the try and is caught,
        /// which also gives "".
        /// </summary>
        public string GetValue(int i)
        {
            try
            {
                if (m_values.Count <= i)
                    return "";

                return m_values[i];
            }
            catch
            {
                return "";
            }
        }


        public void SetType(int t)
        {
            m_type = t;
        }

        /// <summary>
        /// Declared without new, this int-returning GetType hides object.GetType, so on a
        /// CustomInfo-typed reference it returns m_type, not the runtime Type.
        /// </summary>
        public int GetType()
        {
            return m_type;
        }

        public void SetName(string n)
        {
            m_name = n;
        }

        public string GetName()
        {
            return m_name;
        }
    }
}
