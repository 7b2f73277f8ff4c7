/*
 * Holds plate length limits, character height, image position, a window string and a country map
 * for one engine type, and converts them to and from XML. The constructor sets defaults. CreateXML
 * writes an engineSettings element tagged with the engine type. ParseFromXml reads such an element
 * back, but only when its engineType attribute matches the value the constructor sets. Each
 * setting is a child element with its value as text, while countries are stored inverted: the
 * element name is the dictionary value and the text is the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SPZCommons
{
    public class LprSettings : EngineSettings
    {
        /// <summary>
        /// Maps a numeric code to a name. On write the name becomes an XML element name, so it must
        /// be a valid XML name; on read a repeated code overwrites the earlier name.
        /// </summary>
        public Dictionary<int,string> Countries { get; set; }
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public int MaxCharHeight { get; set; }

        /// <summary>
        /// -1 is the value kept when imageX is missing from saved XML or cannot be parsed; both the
        /// initializer and the constructor set it.
        /// </summary>
        public int ImageX { get; set; } = -1;
        public int ImageY { get; set; } = -1;
        public string Window { get; set; }
        public LprSettings()
        {
            // This value is written as the engineType attribute, and it is the only value
            // ParseFromXml accepts.
            m_engineType = (int)ESPZEngineVersion.eZALVINIALpr;
            MinLength = 3;
            MaxLength = 8;
            MaxCharHeight = 120;
            Countries = new Dictionary<int, string>();
            ImageX = -1;
            ImageY = -1;
            Window = "";
            // These two entries are always present after construction. ParseFromXml adds or
            // overwrites entries but never removes them, so the defaults survive loading XML that
            // leaves them out.
            Countries.Add(5, "Czech-Republic");
            Countries.Add(25, "Slovakia");
        }
        /// <summary>
        /// Builds an engineSettings node in the given document without attaching it; the caller
        /// appends it. If any step throws, for example when a country name is not a valid element
        /// name, the partly built node is dropped and the base class's node is returned instead.
        /// </summary>
        public override XmlNode CreateXML(XmlDocument root)
        {
            try
            {
                System.Xml.XmlAttribute engineType = root.CreateAttribute("engineType");
                engineType.Value = m_engineType.ToString();
                System.Xml.XmlNode settingsNode = root.CreateElement("engineSettings");
                settingsNode.Attributes.Append(engineType);
                
                try
                {
                    System.Xml.XmlNode minLength = root.CreateElement("minLength");
                    minLength.InnerText = MinLength.ToString();
                    settingsNode.AppendChild(minLength);

                    System.Xml.XmlNode maxLength = root.CreateElement("maxLength");
                    maxLength.InnerText = MaxLength.ToString();
                    settingsNode.AppendChild(maxLength);

                    System.Xml.XmlNode charHeight = root.CreateElement("charHeight");
                    charHeight.InnerText = MaxCharHeight.ToString();
                    settingsNode.AppendChild(charHeight);

                    System.Xml.XmlNode _imageX = root.CreateElement("imageX");
                    _imageX.InnerText = ImageX.ToString();
                    settingsNode.AppendChild(_imageX);

                    System.Xml.XmlNode _imageY = root.CreateElement("imageY");
                    _imageY.InnerText = ImageY.ToString();
                    settingsNode.AppendChild(_imageY);

                    System.Xml.XmlNode _window = root.CreateElement("window");
                    _window.InnerText = Window;
                    settingsNode.AppendChild(_window);

                    System.Xml.XmlNode countries = root.CreateElement("countries");
                    settingsNode.AppendChild(countries);

                    // Example: the default entries produce <Czech-Republic>5</Czech-Republic> and
                    // <Slovakia>25</Slovakia> inside countries.
                    foreach (KeyValuePair<int,string> country in Countries)
                    {
                        System.Xml.XmlNode countryInfo = root.CreateElement(country.Value);
                        countryInfo.InnerText = country.Key.ToString();
                        countries.AppendChild(countryInfo);
                    }
                    return settingsNode;
                }
                catch
                {
                    return base.CreateXML(root);
                }

            }
            catch
            {
                return base.CreateXML(root);
            }
        }

        /// <summary>
        /// Overwrites only the properties whose element is present, and missing elements leave the
        /// current values. Any exception is printed to the console, and values set before it stay
        /// in place.
        /// </summary>
        public override void ParseFromXml(XmlNode settingsNode)
        {
            try
            {
                // A missing attribute becomes -1, which fails the engine check below, so an
                // untagged node or a node for another engine changes nothing.
                string engineType = settingsNode.Attributes["engineType"] != null ? settingsNode.Attributes["engineType"].Value : "-1";
                int engine = -1;
                if (!int.TryParse(engineType, out engine))
                    return;

                if (engine != (int)ESPZEngineVersion.eZALVINIALpr)
                    return;

                int val;
                XmlNode minLength = settingsNode.SelectSingleNode("minLength");
                if (minLength != null)
                {
                    // TryParse sets val to 0 on failure, so a non-numeric minLength, maxLength or
                    // charHeight stores 0 instead of keeping the old value.
                    int.TryParse(minLength.InnerText, out val);
                    MinLength = val;
                }
                XmlNode maxLength = settingsNode.SelectSingleNode("maxLength");
                if (maxLength != null)
                {
                    int.TryParse(maxLength.InnerText, out val);
                    MaxLength = val;
                }
                XmlNode charHeight = settingsNode.SelectSingleNode("charHeight");
                if (charHeight != null)
                {
                    int.TryParse(charHeight.InnerText, out val);
                    MaxCharHeight = val;
                }

                XmlNode imageX = settingsNode.SelectSingleNode("imageX");
                if (imageX != null)
                {
                    try
                    {
                        // Unlike the length fields, an unparsable imageX or imageY goes through
                        // the catch and resets to -1.
                        ImageX = int.Parse(imageX.InnerText);
                    }
                    catch
                    {
                        ImageX = -1;
                    }
                }

                XmlNode imageY = settingsNode.SelectSingleNode("imageY");
                if (imageY != null)
                {
                    try
                    {
                        ImageY = int.Parse(imageY.InnerText);
                    }
                    catch
                    {
                        ImageY = -1;
                    }
                }

                XmlNode window = settingsNode.SelectSingleNode("window");
                if (window != null)
                {
                    try
                    {
                        Window = window.InnerText;
                    }
                    catch
                    {
                        Window = "";
                    }
                }

                XmlNode countries = settingsNode.SelectSingleNode("countries");
                if (countries != null)
                {
                    // Each child's element name is the country string and its text is the key;
                    // children whose text is not an integer are skipped.
                    foreach (XmlNode country in countries.ChildNodes)
                    {
                        int val2 = -1;
                        if (int.TryParse(country.InnerText, out val2))
                        {
                            Countries[val2] = country.Name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }

        }
    }
}
