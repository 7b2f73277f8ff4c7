/*
 * Holds free-flow recognition engine settings and converts them to and from an "engineSettings"
 * XML element whose engineType attribute names the engine. CreateXML writes every setting as a
 * child element with the name ParseFromXml looks for, so a written element reads back to the same
 * values. ParseFromXml accepts only an engineType of eParking or eFreeFlow and otherwise changes
 * nothing. Each child element is optional: a missing one keeps the current value, and unparseable
 * text gets a fixed fallback, which for most integers is -1 rather than the default.
 */
using System;
using System.Xml;

namespace SPZCommons
{
    public class FreeFlowSettings : EngineSettings
    {
        /// <summary>
        /// Fields with no initializer and no constructor assignment (m_adapt_environment,
        /// m_contrast_min, m_xtoyres) start at 0.
        /// </summary>
        public int m_adapt_environment;
        public int m_colortype = 0;
        public int m_contrast_min;
        public int m_depth = 75;
        /// <summary>
        /// dt1 and dt2 are kept as text and written back as they are; nothing here checks that they
        /// are numeric.
        /// </summary>
        public string m_dt1 = "2000";
        public string m_dt2 = "1000";
        public string m_engineName = "default";
        public int m_gamma = 0;
        public int m_gaptospace = 0;
        public int m_general = 1;
        public int m_imageX = -1;
        public int m_imageY = -1;
        public int m_maxPlates = 1;
        /// <summary>
        /// Field initializers run before the constructor body, so this 6 and the 5 below are
        /// replaced by 1 and 1 on every new instance; 6 and 5 come back only as the ParseFromXml
        /// fallbacks for unreadable n1 and n2 text.
        /// </summary>
        public int m_n1 = 6;
        public int m_n2 = 5;
        /// <summary>
        /// m_nchar_min and m_nchar_max are set to 4 and 8 by the constructor, and ParseFromXml uses
        /// the same numbers as fallbacks.
        /// </summary>
        public int m_nchar_max;
        public int m_nchar_min;
        public int m_size = 45;
        public int m_size_max = 80;
        public int m_size_min = 20;
        public int m_slant = 0;
        public int m_slant_max = 100;
        public int m_slant_min = -100;
        public int m_slope = 0;
        public int m_slope_max = 100;
        public int m_slope_min = -100;
        public int m_timeout = 5000;
        public int m_unicode_in_text = 1;
        /// <summary>
        /// Kept as one comma-separated string, "0,0,0,0" by default, and never split or checked
        /// here.
        /// </summary>
        public string m_window;
        public int m_xtoyres;

        public FreeFlowSettings()
        {
            // Marks the object as free-flow, so CreateXML writes this engine type and ParseFromXml
            // passes its type check when it reads that element back.
            m_engineType = (int)ESPZEngineVersion.eFreeFlow;
            m_nchar_min = 4;
            m_nchar_max = 8;
            m_n1 = 1;
            m_n2 = 1;
            m_maxPlates = 1;
            m_dt1 = "2000";
            m_dt2 = "1000";
            m_window = "0,0,0,0";
            m_engineName = "default";
            m_imageX = -1;
            m_imageY = -1;
        }

        /// <summary>
        /// Builds a new "engineSettings" element in root without attaching it; the caller decides
        /// where it goes.
        /// </summary>
        public override XmlNode CreateXML(XmlDocument root)
        {
            try
            {
                XmlNode r = root.CreateElement("engineSettings");

                XmlAttribute engineType = root.CreateAttribute("engineType");
                // Written from m_engineType, unlike the base class, which always writes -1.
                engineType.Value = m_engineType.ToString();
                r.Attributes.Append(engineType);

                // The element names here must match the SelectSingleNode names in ParseFromXml;
                // renaming one side silently drops that setting on reload.
                try
                {
                    // minLength and maxLength carry m_nchar_min and m_nchar_max, the only pair
                    // whose XML names differ from the field names.
                    XmlNode minLength = root.CreateElement("minLength");
                    minLength.InnerText = m_nchar_min.ToString();
                    r.AppendChild(minLength);

                    XmlNode maxLengthNode = root.CreateElement("maxLength");
                    maxLengthNode.InnerText = m_nchar_max.ToString();
                    r.AppendChild(maxLengthNode);

                    XmlNode engineNameNode = root.CreateElement("engineName");
                    engineNameNode.InnerText = m_engineName;
                    r.AppendChild(engineNameNode);

                    XmlNode Dt1Node = root.CreateElement("dt1");
                    Dt1Node.InnerText = m_dt1;
                    r.AppendChild(Dt1Node);

                    XmlNode Dt2Node = root.CreateElement("dt2");
                    Dt2Node.InnerText = m_dt2;
                    r.AppendChild(Dt2Node);

                    XmlNode N1Node = root.CreateElement("n1");
                    N1Node.InnerText = m_n1.ToString();
                    r.AppendChild(N1Node);

                    XmlNode N2Node = root.CreateElement("n2");
                    N2Node.InnerText = m_n2.ToString();
                    r.AppendChild(N2Node);

                    XmlNode maxPlates = root.CreateElement("maxPlates");
                    maxPlates.InnerText = m_maxPlates.ToString();
                    r.AppendChild(maxPlates);

                    XmlNode windowNode = root.CreateElement("window");
                    windowNode.InnerText = m_window;
                    r.AppendChild(windowNode);

                    // imageX and imageY start at -1 and round-trip as "-1".
                    XmlNode imageXNode = root.CreateElement("imageX");
                    imageXNode.InnerText = m_imageX.ToString();
                    r.AppendChild(imageXNode);

                    XmlNode imageYNode = root.CreateElement("imageY");
                    imageYNode.InnerText = m_imageY.ToString();
                    r.AppendChild(imageYNode);

                    XmlNode contrastMinNode = root.CreateElement("contrast_min");
                    contrastMinNode.InnerText = m_contrast_min.ToString();
                    r.AppendChild(contrastMinNode);

                    XmlNode generalNode = root.CreateElement("general");
                    generalNode.InnerText = m_general.ToString();
                    r.AppendChild(generalNode);

                    XmlNode gammaNode = root.CreateElement("gamma");
                    gammaNode.InnerText = m_gamma.ToString();
                    r.AppendChild(gammaNode);

                    XmlNode sizeNode = root.CreateElement("size");
                    sizeNode.InnerText = m_size.ToString();
                    r.AppendChild(sizeNode);

                    XmlNode size_maxNode = root.CreateElement("size_max");
                    size_maxNode.InnerText = m_size_max.ToString();
                    r.AppendChild(size_maxNode);

                    XmlNode size_minNode = root.CreateElement("size_min");
                    size_minNode.InnerText = m_size_min.ToString();
                    r.AppendChild(size_minNode);

                    XmlNode slopeNode = root.CreateElement("slope");
                    slopeNode.InnerText = m_slope.ToString();
                    r.AppendChild(slopeNode);

                    XmlNode slope_maxNode = root.CreateElement("slope_max");
                    slope_maxNode.InnerText = m_slope_max.ToString();
                    r.AppendChild(slope_maxNode);

                    XmlNode slope_minNode = root.CreateElement("slope_min");
                    slope_minNode.InnerText = m_slope_min.ToString();
                    r.AppendChild(slope_minNode);

                    XmlNode slantNode = root.CreateElement("slant");
                    slantNode.InnerText = m_slant.ToString();
                    r.AppendChild(slantNode);

                    XmlNode slant_maxNode = root.CreateElement("slant_max");
                    slant_maxNode.InnerText = m_slant_max.ToString();
                    r.AppendChild(slant_maxNode);

                    XmlNode slant_minNode = root.CreateElement("slant_min");
                    slant_minNode.InnerText = m_slant_min.ToString();
                    r.AppendChild(slant_minNode);

                    XmlNode unicode_in_textNode = root.CreateElement("unicode_in_text");
                    unicode_in_textNode.InnerText = m_unicode_in_text.ToString();
                    r.AppendChild(unicode_in_textNode);

                    XmlNode timeoutNode = root.CreateElement("timeout");
                    timeoutNode.InnerText = m_timeout.ToString();
                    r.AppendChild(timeoutNode);

                    XmlNode xtoyresNode = root.CreateElement("xtoyres");
                    xtoyresNode.InnerText = m_xtoyres.ToString();
                    r.AppendChild(xtoyresNode);

                    XmlNode colortypeNode = root.CreateElement("colortype");
                    colortypeNode.InnerText = m_colortype.ToString();
                    r.AppendChild(colortypeNode);

                    XmlNode gaptospaceNode = root.CreateElement("gaptospace");
                    gaptospaceNode.InnerText = m_gaptospace.ToString();
                    r.AppendChild(gaptospaceNode);

                    XmlNode depthNode = root.CreateElement("depth");
                    depthNode.InnerText = m_depth.ToString();
                    r.AppendChild(depthNode);

                    XmlNode adapt_environmentNode = root.CreateElement("adapt_environment");
                    adapt_environmentNode.InnerText = m_adapt_environment.ToString();
                    r.AppendChild(adapt_environmentNode);

                    // Example: a default instance gets 30 child elements, such as
                    // <minLength>4</minLength>, <n1>1</n1> and <window>0,0,0,0</window>.
                    return r;
                }
                catch
                {
                    // On any failure the caller gets the base element with engineType "-1", which
                    // ParseFromXml rejects, so none of these settings survive a reload.
                    return base.CreateXML(root);
                }
            }
            catch
            {
                // The same fallback covers failures before the first child, such as creating the
                // root element or its attribute.
                return base.CreateXML(root);
            }
        }

        
        public override void ParseFromXml(XmlNode settingsNode)
        {
            try
            {
                // A missing attribute reads as "-1". A node with no attribute collection, such as
                // a null settingsNode or a non-element node, throws here and is only logged.
                string engineType = settingsNode.Attributes["engineType"] != null ? settingsNode.Attributes["engineType"].Value : "-1";
                int eType = -1;
                if (!int.TryParse(engineType, out eType))
                    return;

                // eParking is accepted as well as eFreeFlow, so a parking element's children with
                // these names are read into this object; any other type, including the base -1,
                // returns with the current values untouched.
                if (eType != (int)ESPZEngineVersion.eParking && eType != (int)ESPZEngineVersion.eFreeFlow)
                    return;

                XmlNode minLength = settingsNode.SelectSingleNode("minLength");
                if (minLength != null)
                {
                    try
                    {
                        // Each block below follows the same rule: an absent element keeps the
                        // current value, and text that int.Parse rejects (non-numeric, empty or
                        // outside int range) switches to the fallback in its catch. Example:
                        // <size>abc</size> sets m_size to -1, not its default 45.
                        m_nchar_min = int.Parse(minLength.InnerText);
                    }
                    catch
                    {
                        m_nchar_min = 4;
                    }
                }

                XmlNode maxLengthNode = settingsNode.SelectSingleNode("maxLength");
                if (maxLengthNode != null)
                {
                    try
                    {
                        m_nchar_max = int.Parse(maxLengthNode.InnerText);
                    }
                    catch
                    {
                        m_nchar_max = 8;
                    }
                }

                XmlNode engineNameNode = settingsNode.SelectSingleNode("engineName");
                if (engineNameNode != null)
                {
                    try
                    {
                        // String settings take InnerText directly, so an empty element gives an
                        // empty string; the string fallbacks apply only if reading InnerText
                        // throws.
                        m_engineName = engineNameNode.InnerText;
                    }
                    catch
                    {
                        m_engineName = "default";
                    }
                }

                XmlNode Dt1Node = settingsNode.SelectSingleNode("dt1");
                if (Dt1Node != null)
                {
                    try
                    {
                        m_dt1 = Dt1Node.InnerText;
                    }
                    catch
                    {
                        m_dt1 = "2000";
                    }
                }

                XmlNode Dt2Node = settingsNode.SelectSingleNode("dt2");
                if (Dt2Node != null)
                {
                    try
                    {
                        m_dt2 = Dt2Node.InnerText;
                    }
                    catch
                    {
                        m_dt2 = "1000";
                    }
                }

                XmlNode N1Node = settingsNode.SelectSingleNode("n1");
                if (N1Node != null)
                {
                    try
                    {
                        m_n1 = int.Parse(N1Node.InnerText);
                    }
                    catch
                    {
                        // The fallbacks 6 and 5 match the field initializers, not the 1 and 1 set
                        // by the constructor.
                        m_n1 = 6;
                    }
                }

                XmlNode N2Node = settingsNode.SelectSingleNode("n2");
                if (N2Node != null)
                {
                    try
                    {
                        m_n2 = int.Parse(N2Node.InnerText);
                    }
                    catch
                    {
                        m_n2 = 5;
                    }
                }

                XmlNode maxPlates = settingsNode.SelectSingleNode("maxPlates");
                if (maxPlates != null)
                {
                    try
                    {
                        m_maxPlates = int.Parse(maxPlates.InnerText);
                    }
                    catch
                    {
                        // maxPlates falls back to 1, the same as its default.
                        m_maxPlates = 1;
                    }
                }

                XmlNode windowNode = settingsNode.SelectSingleNode("window");
                if (windowNode != null)
                {
                    try
                    {
                        m_window = windowNode.InnerText;
                    }
                    catch
                    {
                        // "0,0,0,0" matches the constructor default.
                        m_window = "0,0,0,0";
                    }
                }

                XmlNode imageXNode = settingsNode.SelectSingleNode("imageX");
                if (imageXNode != null)
                {
                    try
                    {
                        m_imageX = int.Parse(imageXNode.InnerText);
                    }
                    catch
                    {
                        m_imageX = -1;
                    }
                }

                XmlNode imageYNode = settingsNode.SelectSingleNode("imageY");
                if (imageYNode != null)
                {
                    try
                    {
                        m_imageY = int.Parse(imageYNode.InnerText);
                    }
                    catch
                    {
                        m_imageY = -1;
                    }
                }
                
                XmlNode contrastMinNode = settingsNode.SelectSingleNode("contrast_min");
                if (contrastMinNode != null)
                {
                    try
                    {
                        m_contrast_min = int.Parse(contrastMinNode.InnerText);
                    }
                    catch
                    {
                        // From here on most fallbacks are -1, even for settings whose defaults
                        // differ, such as slant_max at 100 or timeout at 5000.
                        m_contrast_min = -1;
                    }
                }

                XmlNode generalNode = settingsNode.SelectSingleNode("general");
                if (generalNode != null)
                {
                    try
                    {
                        m_general = int.Parse(generalNode.InnerText);
                    }
                    catch
                    {
                        // general falls back to 0, although its default is 1.
                        m_general = 0;
                    }
                }

                XmlNode gammaNode = settingsNode.SelectSingleNode("gamma");
                if (gammaNode != null)
                {
                    try
                    {
                        m_gamma = int.Parse(gammaNode.InnerText);
                    }
                    catch
                    {
                        m_gamma = -1;
                    }
                }

                XmlNode sizeNode = settingsNode.SelectSingleNode("size");
                if (sizeNode != null)
                {
                    try
                    {
                        m_size = int.Parse(sizeNode.InnerText);
                    }
                    catch
                    {
                        // size is 45 by default but -1 after unreadable text; size_min and
                        // size_max follow the same pattern with defaults 20 and 80.
                        m_size = -1;
                    }
                }

                XmlNode size_maxNode = settingsNode.SelectSingleNode("size_max");
                if (size_maxNode != null)
                {
                    try
                    {
                        m_size_max = int.Parse(size_maxNode.InnerText);
                    }
                    catch
                    {
                        m_size_max = -1;
                    }
                }

                XmlNode size_minNode = settingsNode.SelectSingleNode("size_min");
                if (size_minNode != null)
                {
                    try
                    {
                        m_size_min = int.Parse(size_minNode.InnerText);
                    }
                    catch
                    {
                        m_size_min = -1;
                    }
                }

                XmlNode slopeNode = settingsNode.SelectSingleNode("slope");
                if (slopeNode != null)
                {
                    try
                    {
                        m_slope = int.Parse(slopeNode.InnerText);
                    }
                    catch
                    {
                        // slope_min and slope_max, whose defaults are -100 and 100, also fall back
                        // to -1, and so do slant and its two bounds below.
                        m_slope = -1;
                    }
                }

                XmlNode slope_maxNode = settingsNode.SelectSingleNode("slope_max");
                if (slope_maxNode != null)
                {
                    try
                    {
                        m_slope_max = int.Parse(slope_maxNode.InnerText);
                    }
                    catch
                    {
                        m_slope_max = -1;
                    }
                }

                XmlNode slope_minNode = settingsNode.SelectSingleNode("slope_min");
                if (slope_minNode != null)
                {
                    try
                    {
                        m_slope_min = int.Parse(slope_minNode.InnerText);
                    }
                    catch
                    {
                        m_slope_min = -1;
                    }
                }

                XmlNode slantNode = settingsNode.SelectSingleNode("slant");
                if (slantNode != null)
                {
                    try
                    {
                        m_slant = int.Parse(slantNode.InnerText);
                    }
                    catch
                    {
                        m_slant = -1;
                    }
                }

                XmlNode slant_maxNode = settingsNode.SelectSingleNode("slant_max");
                if (slant_maxNode != null)
                {
                    try
                    {
                        m_slant_max = int.Parse(slant_maxNode.InnerText);
                    }
                    catch
                    {
                        m_slant_max = -1;
                    }
                }

                XmlNode slant_minNode = settingsNode.SelectSingleNode("slant_min");
                if (slant_minNode != null)
                {
                    try
                    {
                        m_slant_min = int.Parse(slant_minNode.InnerText);
                    }
                    catch
                    {
                        m_slant_min = -1;
                    }
                }

                XmlNode unicode_in_textNode = settingsNode.SelectSingleNode("unicode_in_text");
                if (unicode_in_textNode != null)
                {
                    try
                    {
                        m_unicode_in_text = int.Parse(unicode_in_textNode.InnerText);
                    }
                    catch
                    {
                        m_unicode_in_text = -1;
                    }
                }

                XmlNode timeoutNode = settingsNode.SelectSingleNode("timeout");
                if (timeoutNode != null)
                {
                    try
                    {
                        m_timeout = int.Parse(timeoutNode.InnerText);
                    }
                    catch
                    {
                        // timeout falls back to -1 rather than its default 5000.
                        m_timeout = -1;
                    }
                }

                XmlNode xtoyresNode = settingsNode.SelectSingleNode("xtoyres");
                if (xtoyresNode != null)
                {
                    try
                    {
                        m_xtoyres = int.Parse(xtoyresNode.InnerText);
                    }
                    catch
                    {
                        m_xtoyres = -1;
                    }
                }

                XmlNode colortypeNode = settingsNode.SelectSingleNode("colortype");
                if (colortypeNode != null)
                {
                    try
                    {
                        m_colortype = int.Parse(colortypeNode.InnerText);
                    }
                    catch
                    {
                        // colortype is one of the few settings whose fallback, 0, equals its
                        // default.
                        m_colortype = 0;
                    }
                }

                XmlNode gaptospaceNode = settingsNode.SelectSingleNode("gaptospace");
                if (gaptospaceNode != null)
                {
                    try
                    {
                        m_gaptospace = int.Parse(gaptospaceNode.InnerText);
                    }
                    catch
                    {
                        m_gaptospace = -1;
                    }
                }

                XmlNode depthNode = settingsNode.SelectSingleNode("depth");
                if (depthNode != null)
                {
                    try
                    {
                        m_depth = int.Parse(depthNode.InnerText);
                    }
                    catch
                    {
                        m_depth = -1;
                    }
                }

                XmlNode adapt_environmentNode = settingsNode.SelectSingleNode("adapt_environment");
                if (adapt_environmentNode != null)
                {
                    try
                    {
                        m_adapt_environment = int.Parse(adapt_environmentNode.InnerText);
                    }
                    catch
                    {
                        m_adapt_environment = -1;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside the per-field catches are logged with the runtime type name, and
                // settings read before the error stay applied.
                Console.WriteLine(this.GetType().FullName + " EX>>>  " + e.ToString());
            }
        }
    }
}
