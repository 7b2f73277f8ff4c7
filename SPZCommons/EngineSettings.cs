/*
 * Base type for engine configuration, with a factory that picks the subclass matching an engine
 * version code and fills it from XML. Subclasses override CreateXML and ParseFromXml; this base
 * writes a bare "engineSettings" element and reads nothing.
 */
using System.Xml;
using System;

namespace SPZCommons
{
    public class EngineSettings
    {
        public int m_engineType = -1; //  0 - Lpr, 1 - ParkingSettings

        public virtual XmlNode CreateXML(XmlDocument root)
        {
            XmlAttribute engineType = root.CreateAttribute("engineType");
            // Always writes -1 whatever m_engineType holds, so output from the plain base type
            // carries no engine kind.
            engineType.Value = "-1";
            XmlNode r = root.CreateElement("engineSettings");
            r.Attributes.Append(engineType);
            return r;
        }

        public static EngineSettings CreateFromXML(XmlNode settingsNode, int engineVersion)
        {
            try
            {
                // Each branch builds defaults first and parses only when a node is given, so a
                // null node yields a subclass with its default settings.
                if (engineVersion == (int)ESPZEngineVersion.eZALVINIALpr)
                {
                    LprSettings settings = new LprSettings();
                    if(settingsNode != null)
                        settings.ParseFromXml(settingsNode);
                    return settings;
                }
                else if (engineVersion == (int)ESPZEngineVersion.eParking)
                {
                    ParkingSettings settings = new ParkingSettings();
                    if (settingsNode != null)
                            settings.ParseFromXml(settingsNode);
                    return settings;       
                }
                else if (engineVersion == (int)ESPZEngineVersion.eFreeFlow)
                {
                    FreeFlowSettings settings = new FreeFlowSettings();
                    if(settingsNode != null)
                        settings.ParseFromXml(settingsNode);
                    return settings;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} EX>>>  ", "CreateFromXML") + e.ToString());
            }

            // Reached for an unknown version or after an exception, giving a base object with
            // m_engineType -1.
            return new EngineSettings();
        }

        /// <summary>
        /// The base reads nothing; the overrides supply the parsing.
        /// </summary>
        public virtual void ParseFromXml(XmlNode settingsNode)
        {
            try
            {
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} EX>>>  ", "ParseFromXml") + e.ToString());
            }
        }
    }
}
