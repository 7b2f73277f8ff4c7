/*
 * Holds settings for cameras and for input devices, and turns the device settings into XML and
 * back. CameraInfo is plain data with defaults and a copy constructor. BarixInfo keeps one device
 * with four InputInfo slots. CreateXML writes the device as an element whose tag depends on the
 * bTCP kind: 0 gives "barix", 1 "tcp" and 2 "COM". ParseBarixs reads elements of that same tag
 * into a four-slot array indexed by device id, so the two methods must agree on tag and attribute
 * names for settings to survive a round trip.
 */
using System.Collections.Concurrent;
using System.Xml;
using System.Linq;

namespace SPZCommons
{
    public class CameraInfo
    {
        public const string defaultResolution = "1280x720";
        public const int defaultTimeout = 6000;
        public string m_IP;
        public string m_name;
        public NVRInfo m_nvrInfo;
        public string m_password;
        public string m_picturePath;
        public int m_resX;
        public int m_resY;
        /// <summary>
        /// Outside the class this is set by SetStreamPath and read back unchanged by
        /// GetStreamPathProtectPass.
        /// </summary>
        protected string m_streamPath;
        public int m_timeout;
        public string m_user;
        public string m_res = defaultResolution;

        /// <summary>
        /// Every string starts empty rather than null, and each camera gets its own NVRInfo.
        /// </summary>
        public CameraInfo()
        {
            m_IP = "";
            m_picturePath = "";
            m_streamPath = "";
            m_timeout = defaultTimeout;
            m_name = "";
            m_user = "";
            m_password = "";
            m_resX = 640;
            m_resY = 480;
            m_res = defaultResolution;
            m_nvrInfo = new NVRInfo();
        }

        /// <summary>
        /// Copies field by field, but m_nvrInfo ends up as the same NVRInfo object, so a change
        /// made through the copy is also seen by the source. A null camInfo throws
        /// NullReferenceException.
        /// </summary>
        public CameraInfo(CameraInfo camInfo)
        {
            m_IP = camInfo.m_IP;
            m_picturePath = camInfo.m_picturePath;
            m_streamPath = camInfo.m_streamPath;
            m_timeout = camInfo.m_timeout;
            m_name = camInfo.m_name;
            m_user = camInfo.m_user;
            m_password = camInfo.m_password;
            m_resX = camInfo.m_resX;
            m_resY = camInfo.m_resY;
            m_res = camInfo.m_res;
            m_nvrInfo = camInfo.m_nvrInfo;
        }

        public void SetStreamPath(string streampath)
        {
            m_streamPath = streampath;
        }

        public string GetStreamPathProtectPass()
        {
            return m_streamPath;
        }
    }

    public class BarixInfo
    {
        public bool m_bActive;
        public int m_id;
        /// <summary>
        /// The constructor fills four entries, indexed by input id 0 to 3. CreateXML reads all four
        /// and ParseBarixs stores into them by id, so a shorter array breaks both.
        /// </summary>
        public InputInfo[] m_inputs;
        public string m_ipAddress;
        public string m_name;
        public int m_port;
        /// <summary>
        /// Used by ParseBarixs when the port attribute is missing or not a number; the constructor
        /// itself starts m_port at -1.
        /// </summary>
        public static int defaultBarixPort = 12301;
        public string m_tcpID;
        public bool m_isTCPServer;

        public BarixInfo()
        {
            m_ipAddress = "";
            m_bActive = false;
            m_port = -1;
            m_id = -1;
            m_name = "";
            m_inputs = new InputInfo[] { new InputInfo(), new InputInfo(), new InputInfo(), new InputInfo() };
            m_tcpID = "";
            m_isTCPServer = false;
        }

        /// <summary>
        /// Builds one element for this device with its four input children and returns it for the
        /// caller to place. bTCP picks both the tag and the letter in the unique ID: 0 gives
        /// "barix" and B, 1 gives "tcp" and T, 2 gives "COM" and C. Any other value leaves
        /// barixChild null, so the first Append throws and the catch returns an empty "barix"
        /// element.
        /// </summary>
        public XmlNode CreateXML(ref XmlDocument root, string serverID, int bTCP = 0)
        {
            try
            {
                XmlNode barixChild = null;
                if (bTCP == 1)
                {
                    barixChild = root.CreateElement("tcp");
                }
                if (bTCP == 0)
                {
                    barixChild = root.CreateElement("barix");
                }
                if (bTCP == 2)
                {
                    barixChild = root.CreateElement("COM");
                }
                XmlAttribute barixChild_id = root.CreateAttribute("id");
                barixChild_id.Value = m_id.ToString();
                
                // Example: serverID "S1" and m_id 2 give "S1,B2" for bTCP 0 but "S1,C2" for bTCP
                // 2, so the letter keeps devices of different kinds apart on one server.
                string uniqueBarixID = "";
                if (bTCP == 1)
                {
                    uniqueBarixID = serverID + ",T" + m_id;
                }
                if (bTCP == 0)
                {
                    uniqueBarixID = serverID + ",B" + m_id;
                }
                if(bTCP==2)
                {
                    uniqueBarixID = serverID + ",C" + m_id;
                }

                XmlAttribute barixChild_activated = root.CreateAttribute("activated");
                barixChild_activated.Value = m_bActive ? "1" : "0";
                XmlAttribute barixChild_ip = root.CreateAttribute("ip");
                barixChild_ip.Value = m_ipAddress;
                XmlAttribute barixChild_port = root.CreateAttribute("port");
                barixChild_port.Value = m_port.ToString();

                XmlAttribute barixChild_tcpID = root.CreateAttribute("tcpID");
                barixChild_tcpID.Value = m_tcpID;
                XmlAttribute barixChild_isTCPServer = root.CreateAttribute("isTCPServer");
                barixChild_isTCPServer.Value = m_isTCPServer ? "1" : "0";

                barixChild.Attributes.Append(barixChild_id);
                barixChild.Attributes.Append(barixChild_activated);
                barixChild.Attributes.Append(barixChild_ip);
                barixChild.Attributes.Append(barixChild_port);
                barixChild.Attributes.Append(barixChild_tcpID);
                barixChild.Attributes.Append(barixChild_isTCPServer);

                XmlAttribute input_id = root.CreateAttribute("id");
                XmlAttribute input_id1 = root.CreateAttribute("id");
                XmlAttribute input_id2 = root.CreateAttribute("id");
                XmlAttribute input_id3 = root.CreateAttribute("id");
                XmlAttribute input_activated = root.CreateAttribute("activated");


                // The id written here, 0 to 3, is what ParseBarixs later uses as the slot index
                // for this input.
                XmlNode input = root.CreateElement("input");
                input_id.Value = "0";
                input.Attributes.Append(input_id);
                // Each input ID is the device ID followed by the input digit, e.g. "S1,T2" plus
                // "0" gives "S1,T20". A null input throws, and the catch logs it and returns an
                // empty element.
                m_inputs[0].CreateXML(ref root, ref input, uniqueBarixID + "0");

                XmlNode input1 = root.CreateElement("input");
                input_id1.Value = "1";
                input1.Attributes.Append(input_id1);
                m_inputs[1].CreateXML(ref root, ref input1, uniqueBarixID + "1");

                XmlNode input2 = root.CreateElement("input");
                input_id2.Value = "2";
                input2.Attributes.Append(input_id2);
                m_inputs[2].CreateXML(ref root, ref input2, uniqueBarixID + "2");

                XmlNode input3 = root.CreateElement("input");
                input_id3.Value = "3";
                input3.Attributes.Append(input_id3);
                m_inputs[3].CreateXML(ref root, ref input3, uniqueBarixID + "3");

                barixChild.AppendChild(input);
                barixChild.AppendChild(input1);
                barixChild.AppendChild(input2);
                barixChild.AppendChild(input3);

                return barixChild;
            }
            catch (System.Exception ex)
            {
                // Any failure is logged and returns an empty element of the device's kind, so the
                // device is written without attributes or inputs.
                Logger.Log(ex);
                return root.CreateElement(bTCP == 1 ? "tcp" : bTCP == 2 ? "COM" : "barix");
            }

        }

        /// <summary>
        /// Reads the child elements named for the bTcp kind, using the same mapping as CreateXML,
        /// into a four-slot array indexed by device id. Slots without an element stay null, and a
        /// later element with the same id replaces an earlier one. A failure outside the
        /// per-attribute catches returns null instead of a partial array; this covers a null
        /// xmlBarixs, an unknown bTcp value and a non-numeric input id.
        /// </summary>
        public static BarixInfo[] ParseBarixs(XmlNode xmlBarixs, int bTcp = 0)
        {
            try
            {
                BarixInfo[] barixArray = new BarixInfo[4];
                XmlNodeList barixNodes = null;
                if (bTcp == 1)
                {
                    barixNodes = xmlBarixs.SelectNodes("tcp");
                }
                if (bTcp == 0)
                {
                    barixNodes = xmlBarixs.SelectNodes("barix");
                }
                if (bTcp == 2)
                {
                    barixNodes = xmlBarixs.SelectNodes("COM");
                }

                foreach (XmlNode barixChild in barixNodes)
                {
                    BarixInfo temp = new BarixInfo();
                    string tempActive = barixChild.Attributes["activated"] != null ? barixChild.Attributes["activated"].Value : "0";
                    temp.m_bActive = (tempActive == "1") ? true : false; //if the attribute is missing activated=0
                    // A missing id attribute throws on .Value and lands in the catch, and a
                    // non-numeric one fails TryParse. Either way the element is skipped, as is an
                    // id outside 0 to 3, since the id indexes barixArray.
                    try
                    {
                        if (!int.TryParse(barixChild.Attributes["id"].Value, out temp.m_id))
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        temp.m_id = -1;
                        continue;
                    }
                    if (temp.m_id < 0 || temp.m_id > 3)
                    {
                        continue;
                    }

                    // Missing ip and tcpID become empty, and isTCPServer is true only for exactly
                    // "1".
                    temp.m_ipAddress = barixChild.Attributes["ip"] != null ? barixChild.Attributes["ip"].Value : "";
                    // A missing port attribute throws and a non-numeric one fails TryParse; both
                    // give defaultBarixPort, unlike the constructor's -1.
                    try
                    {
                        if (!int.TryParse(barixChild.Attributes["port"].Value, out temp.m_port))
                            temp.m_port = defaultBarixPort;
                    }
                    catch
                    {
                        temp.m_port = defaultBarixPort;
                    }

                    temp.m_tcpID = barixChild.Attributes["tcpID"] != null ? barixChild.Attributes["tcpID"].Value : "";
                    string tempIsTCPServer = barixChild.Attributes["isTCPServer"] != null ? barixChild.Attributes["isTCPServer"].Value : "0";
                    temp.m_isTCPServer = (tempIsTCPServer == "1") ? true : false;

                    XmlNodeList inputList = barixChild.SelectNodes("input");

                    // Each input replaces the default InputInfo in the slot named by its id. An
                    // input with no id or an id outside 0 to 3 is skipped, and its slot keeps the
                    // default. A non-numeric id makes int.Parse throw, which aborts the whole
                    // parse.
                    foreach (XmlNode input in inputList)
                    {
                        InputInfo inf = InputInfo.ParseFromXml(input);
                        int inputId = -1;
                        inputId = input.Attributes["id"] != null ? int.Parse(input.Attributes["id"].Value) : -1;
                        if (inputId < 0 || inputId > 3)
                        {
                            continue;
                        }

                        temp.m_inputs[inputId] = inf;
                    }

                    barixArray[temp.m_id] = temp;
                }

                return barixArray;
            }
            catch
            {
                return null;
            }
        }
    }
}
