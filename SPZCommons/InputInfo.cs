/*
 * Holds the settings of one input (cameras, relay outputs, TCP output, recognition and parking
 * rules) and turns them into and out of XML. A new instance starts with fixed defaults from the
 * constructor. CreateXML writes each field as a child element of a caller-supplied node and then
 * appends the engine settings. ParseFromXml starts from those defaults and overwrites only the
 * fields whose elements are present. A missing element keeps the default, while a present element
 * that fails to parse takes a per-field fallback. Both XML methods catch their own exceptions, so
 * callers never see a throw from them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SPZCommons.StructuresInfo;

namespace SPZCommons
{
    public class InputInfo
    {
        public bool m_bDoCount;
        public bool m_bEmergency;
        public bool m_bRequiredNote;
        public bool m_bRequiredEmptyPlace;
        public string m_camID;
        public string m_camID_Output;
        public EngineSettings m_engineSettings;
        public string m_id;
        protected DateTime m_lastAction;
        public int m_minFindCount;
        public string m_outputBarixID;
        public int m_outputRele;
        public int m_outputRelePriority;
        public int m_outputCamRele;
        public string m_tcpID;
        public int m_repeatRecogn;
        public string m_secCamID;
        public int m_secCamAfter;
        public string m_tcpFormat;
        public int m_tcpPort;
        public ESPZInputType m_type;
        public ESPZEngineVersion m_version;
        public long m_samePlateAfter;
        public long m_BxHoldInputTime;
        public bool m_workType;
        public bool m_sec_recognize;
        public bool m_sec_isITC;
        public bool m_draw_region;
        public bool m_bRequiredPayed = true;
        /// <summary>
        /// Field initializers run before the constructor body, so the constructor's values win: a
        /// new instance has m_freeParkingMinutes 0 and m_bRequiredPayed false, not 120 and true.
        /// </summary>
        public int m_freeParkingMinutes = 120;
        public string m_OnlyThisStatesMayFreeParking = "";
        public string m_inputName = "";
        public ESPZOutputRestriction m_outputRestriction = ESPZOutputRestriction.eNobody;
        public string m_RecException = "";
        public List<CountryCondition> CountryConditionsList = new List<CountryCondition>();

        /// <summary>
        /// These values are also what ParseFromXml leaves in place for every element missing from
        /// the XML, so changing one here changes parsing too.
        /// </summary>
        public InputInfo()
        {
            m_lastAction = DateTime.Now;
            m_inputName = "";
            m_version = ESPZEngineVersion.eError;
            m_type = ESPZInputType.eDisabled;
            m_workType = false;
            // For example, when minFindCount is absent the parsed object keeps 2, but when it is
            // present and unparseable it gets ReadInt's fallback of 1.
            m_minFindCount = 2;
            m_camID = "";
            m_camID_Output = "";
            m_secCamID = "";
            m_id = "";
            m_outputBarixID = "";
            m_outputRestriction = ESPZOutputRestriction.eNobody;
            m_outputRele = -1;
            m_outputRelePriority = -1;
            m_outputCamRele = -1;
            m_engineSettings = new EngineSettings();
            m_repeatRecogn = 0;
            m_bEmergency = false;
            m_bRequiredNote = false;
            m_bRequiredEmptyPlace = false;
            m_bRequiredPayed = false;
            m_bDoCount = false;
            m_tcpPort = -1;
            m_tcpFormat = "";
            m_tcpID = "";
            m_secCamAfter = 0;
            m_samePlateAfter = -1;
            m_RecException = "";
            m_BxHoldInputTime = 1;
            m_freeParkingMinutes = 0;
            m_sec_recognize = false;
            m_sec_isITC = false;
            m_draw_region = false;
        }

        /// <summary>
        /// Booleans are stored as "1" and "0" because ReadFlag treats only the exact text "1" as
        /// true.
        /// </summary>
        private static string Flag(bool value)
        {
            return value ? "1" : "0";
        }

        private static void AddNode(XmlDocument root, XmlNode parent, string name, string text)
        {
            XmlNode node = root.CreateElement(name);
            node.InnerText = text;
            parent.AppendChild(node);
        }

        /// <summary>
        /// Appends one element per field to inputNode, in a fixed order, and then the engine
        /// settings subtree. An exception stops the appending, and the elements written before it
        /// stay in inputNode. The id element gets idPrefix, not m_id. FreeHours carries
        /// m_freeParkingMinutes as written, with no conversion.
        /// </summary>
        public void CreateXML(ref XmlDocument root, ref XmlNode inputNode, string idPrefix)
        {
            try
            {
                AddNode(root, inputNode, "type", ((int)m_type).ToString());
                AddNode(root, inputNode, "name", m_inputName);
                AddNode(root, inputNode, "camera", m_camID);
                AddNode(root, inputNode, "cameraOut", m_camID_Output);
                AddNode(root, inputNode, "secCamera", m_secCamID);
                AddNode(root, inputNode, "secCameraAfter", m_secCamAfter.ToString());
                AddNode(root, inputNode, "id", idPrefix);
                AddNode(root, inputNode, "engine", ((int)m_version).ToString());
                AddNode(root, inputNode, "output", m_outputRele.ToString());
                AddNode(root, inputNode, "outputCH", m_outputCamRele.ToString());
                AddNode(root, inputNode, "outputPriority", m_outputRelePriority.ToString());
                AddNode(root, inputNode, "repeatRecogn", m_repeatRecogn.ToString());
                AddNode(root, inputNode, "outputId", m_outputBarixID);
                AddNode(root, inputNode, "passSettings", ((int)m_outputRestriction).ToString());
                AddNode(root, inputNode, "workType", Flag(m_workType));
                AddNode(root, inputNode, "minFindCount", m_minFindCount.ToString());
                AddNode(root, inputNode, "emergency", Flag(m_bEmergency));
                AddNode(root, inputNode, "doCount", Flag(m_bDoCount));
                AddNode(root, inputNode, "tcpPort", m_tcpPort.ToString());
                AddNode(root, inputNode, "tcpFormat", m_tcpFormat);
                AddNode(root, inputNode, "tcpID", m_tcpID);
                AddNode(root, inputNode, "samePlateAfter", m_samePlateAfter.ToString());
                AddNode(root, inputNode, "BXHoldIntputTime", m_BxHoldInputTime.ToString());
                AddNode(root, inputNode, "RecEx", m_RecException);
                AddNode(root, inputNode, "RequiredNote", Flag(m_bRequiredNote));
                AddNode(root, inputNode, "RequiredEmptyPlace", Flag(m_bRequiredEmptyPlace));
                AddNode(root, inputNode, "RequiredPay", Flag(m_bRequiredPayed));
                AddNode(root, inputNode, "SecCamRecognize", Flag(m_sec_recognize));
                AddNode(root, inputNode, "SecCamIsItc", Flag(m_sec_isITC));
                AddNode(root, inputNode, "DrawRegion", Flag(m_draw_region));
                AddNode(root, inputNode, "CountryCodes", m_OnlyThisStatesMayFreeParking);
                AddNode(root, inputNode, "FreeHours", m_freeParkingMinutes.ToString());
                // The engine settings element comes last, and ParseFromXml finds it by name
                // ("engineSettings") rather than by position.
                inputNode.AppendChild(m_engineSettings.CreateXML(root));
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// A missing element leaves value untouched, so the caller's current value (usually the
        /// constructor default) survives. Text that int.TryParse rejects gives fallback. For
        /// example, if "output" is absent m_outputRele stays -1, but if it is present as "x" it
        /// becomes 0.
        /// </summary>
        private static void ReadInt(XmlNode input, string name, ref int value, int fallback)
        {
            XmlNode node = input.SelectSingleNode(name);
            if (node == null)
                return;
            int parsed;
            value = int.TryParse(node.InnerText, out parsed) ? parsed : fallback;
        }

        private static void ReadText(XmlNode input, string name, ref string value)
        {
            XmlNode node = input.SelectSingleNode(name);
            if (node != null)
                value = node.InnerText;
        }

        /// <summary>
        /// Anything other than exactly "1" gives false, including "true" or " 1".
        /// </summary>
        private static void ReadFlag(XmlNode input, string name, ref bool value)
        {
            XmlNode node = input.SelectSingleNode(name);
            if (node != null)
                value = node.InnerText == "1";
        }

        /// <summary>
        /// Builds an InputInfo from an input element. Each value is read by the name of its child
        /// element, so the order of the elements does not matter. Any exception outside the
        /// CountryCodes block makes the method return a fresh default instance, and every value
        /// already read is thrown away.
        /// </summary>
        public static InputInfo ParseFromXml(XmlNode input)
        {
            try
            {
                InputInfo info = new InputInfo();

                int type = 0;
                ReadInt(input, "type", ref type, 0);
                // Values outside 0 to 4 become 0. For example, "7" becomes 0, and "abc" first
                // falls back to 0 inside ReadInt.
                info.m_type = (ESPZInputType)(type >= 0 && type <= 4 ? type : 0);

                ReadText(input, "id", ref info.m_id);

                int engine = -1;
                // engine keeps the raw parsed number, because it is passed to
                // EngineSettings.CreateFromXML below. m_version gets the range-checked copy, so
                // "5" gives version -1 while 5 still reaches CreateFromXML.
                ReadInt(input, "engine", ref engine, -1);
                info.m_version = (ESPZEngineVersion)(engine >= -1 && engine <= 2 ? engine : -1);

                ReadText(input, "camera", ref info.m_camID);
                ReadText(input, "cameraOut", ref info.m_camID_Output);
                ReadText(input, "secCamera", ref info.m_secCamID);
                ReadInt(input, "secCameraAfter", ref info.m_secCamAfter, 0);
                ReadText(input, "name", ref info.m_inputName);
                ReadInt(input, "output", ref info.m_outputRele, 0);
                ReadInt(input, "outputCH", ref info.m_outputCamRele, 0);
                ReadInt(input, "outputPriority", ref info.m_outputRelePriority, 0);
                ReadInt(input, "repeatRecogn", ref info.m_repeatRecogn, 0);
                ReadText(input, "outputId", ref info.m_outputBarixID);

                // This is not done through ReadInt because a parsed number is cast to the enum
                // without a range check. Unparseable text gives eNoRestriction, and a missing
                // element keeps eNobody.
                XmlNode passNode = input.SelectSingleNode("passSettings");
                if (passNode != null)
                {
                    int restriction;
                    if (int.TryParse(passNode.InnerText, out restriction))
                        info.m_outputRestriction = (ESPZOutputRestriction)restriction;
                    else
                        info.m_outputRestriction = ESPZOutputRestriction.eNoRestriction;
                }

                ReadFlag(input, "workType", ref info.m_workType);
                ReadInt(input, "minFindCount", ref info.m_minFindCount, 1);
                ReadFlag(input, "emergency", ref info.m_bEmergency);
                ReadFlag(input, "doCount", ref info.m_bDoCount);
                ReadInt(input, "tcpPort", ref info.m_tcpPort, -1);
                ReadText(input, "tcpFormat", ref info.m_tcpFormat);
                ReadText(input, "tcpID", ref info.m_tcpID);

                // long.TryParse writes 0 to its out argument when parsing fails. So unparseable
                // text gives 0, while a missing element keeps the default: -1 here and 1 for
                // BXHoldIntputTime.
                XmlNode samePlateNode = input.SelectSingleNode("samePlateAfter");
                if (samePlateNode != null)
                    long.TryParse(samePlateNode.InnerText, out info.m_samePlateAfter);

                XmlNode holdNode = input.SelectSingleNode("BXHoldIntputTime");
                if (holdNode != null)
                    long.TryParse(holdNode.InnerText, out info.m_BxHoldInputTime);

                ReadText(input, "RecEx", ref info.m_RecException);
                ReadFlag(input, "SecCamRecognize", ref info.m_sec_recognize);
                ReadFlag(input, "SecCamIsItc", ref info.m_sec_isITC);
                ReadFlag(input, "DrawRegion", ref info.m_draw_region);
                ReadFlag(input, "RequiredNote", ref info.m_bRequiredNote);
                ReadFlag(input, "RequiredEmptyPlace", ref info.m_bRequiredEmptyPlace);
                ReadFlag(input, "RequiredPay", ref info.m_bRequiredPayed);

                // The text is split on '&', and each piece is deserialized into one
                // CountryCondition. If any piece throws, only the stored string is reset to "".
                // Conditions added before the failing piece stay in CountryConditionsList, and
                // parsing carries on with the other fields.
                XmlNode countryNode = input.SelectSingleNode("CountryCodes");
                if (countryNode != null)
                {
                    try
                    {
                        info.m_OnlyThisStatesMayFreeParking = countryNode.InnerText;
                        if (info.m_OnlyThisStatesMayFreeParking != "")
                        {
                            string[] conditions = info.m_OnlyThisStatesMayFreeParking.Split('&');
                            foreach (string condition in conditions)
                                info.CountryConditionsList.Add(SPZCommons.Vypocty.sql.DeserializeToObject<CountryCondition>(condition));
                        }
                    }
                    catch
                    {
                        info.m_OnlyThisStatesMayFreeParking = "";
                    }
                }

                ReadInt(input, "FreeHours", ref info.m_freeParkingMinutes, 0);

                // If the engineSettings element is absent, settingsNode is null and is passed on
                // as it is.
                XmlNode settingsNode = input.SelectSingleNode("engineSettings");
                info.m_engineSettings = EngineSettings.CreateFromXML(settingsNode, engine);
                return info;
            }
            catch
            {
                return new InputInfo();
            }
        }

        /// <summary>
        /// Re-reads the existing m_engineSettings in place rather than replacing it, and writes any
        /// exception to the console.
        /// </summary>
        public void ParseEngineSettings(XmlNode settingsNode)
        {
            try
            {
                m_engineSettings.ParseFromXml(settingsNode);
            }
            catch (Exception ex)
            {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }
    }
}
