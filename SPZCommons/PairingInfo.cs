/*
 * Describes the pairing of two gates, two signal inputs and a reset signal, with two ignore modes
 * and two timeout pairs, and converts these descriptions to and from XML. CreateXML appends one
 * pair element per instance to a node the caller supplies, and ParsePairs reads every direct pair
 * child of a node into new instances. Element names match in both directions, including signalGate
 * and signalGateName, which hold the fields numbered 1. The copy constructor produces a separate
 * instance with the same field values.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace SPZCommons
{
    public class PairingInfo
    {
        /// <summary>
        /// Both ignore modes are written to XML as the enum's integer value and read back by
        /// casting that integer.
        /// </summary>
        public ESPZPairingModes m_ignoreMode;
        public ESPZPairingModes m_ignoreMode2;
        /// <summary>
        /// The constructor sets m_timeout and m_timeout2 to -1 but leaves the two After fields at
        /// 0, and ParsePairs keeps these defaults when an element is missing.
        /// </summary>
        public long m_timeout;
        public long m_timeoutAfter;
        public long m_timeout2;
        public long m_timeout2After;
        /// <summary>
        /// Each gate, signal and reset value has a matching Name field; all of them are plain
        /// strings that this class stores and serialises without checks.
        /// </summary>
        public string m_firstGate;
        public string m_secondGate;
        public string m_firstGateName;
        public string m_secondGateName;
        public string m_signalGate1;
        public string m_signalGateName1;
        public string m_signalGate2;
        public string m_signalGateName2;
        public string m_resetSignal;
        public string m_resetSignalName;

        /// <summary>
        /// Strings start empty, not null, so CreateXML writes an empty element for each unset
        /// value.
        /// </summary>
        public PairingInfo()
        {
            m_ignoreMode = ESPZPairingModes.eNoIgnore;
            m_ignoreMode2 = ESPZPairingModes.eNoIgnore;
            m_timeout = -1;
            m_timeout2 = -1;
            m_firstGate = "";
            m_secondGate = "";
            m_firstGateName = "";
            m_secondGateName = "";
            m_signalGate1 = "";
            m_signalGateName1 = "";
            m_signalGate2 = "";
            m_signalGateName2 = "";
            m_resetSignal = "";
            m_resetSignalName = "";
        }

        /// <summary>
        /// Copies all sixteen fields one by one; a null pInfo throws.
        /// </summary>
        public PairingInfo(PairingInfo pInfo)
        {
            m_ignoreMode = pInfo.m_ignoreMode;
            m_ignoreMode2 = pInfo.m_ignoreMode2;
            m_timeout = pInfo.m_timeout;
            m_timeoutAfter = pInfo.m_timeoutAfter;
            m_timeout2 = pInfo.m_timeout2;
            m_timeout2After = pInfo.m_timeout2After;
            m_firstGate = pInfo.m_firstGate;
            m_secondGate = pInfo.m_secondGate;
            m_firstGateName = pInfo.m_firstGateName;
            m_secondGateName = pInfo.m_secondGateName;
            m_signalGate1 = pInfo.m_signalGate1;
            m_signalGateName1 = pInfo.m_signalGateName1;
            m_signalGate2 = pInfo.m_signalGate2;
            m_signalGateName2 = pInfo.m_signalGateName2;
            m_resetSignal = pInfo.m_resetSignal;
            m_resetSignalName = pInfo.m_resetSignalName;
        }

        /// <summary>
        /// Neither ref parameter is reassigned. The pair element is created in root and appended to
        /// inputNode only after all sixteen children are built, so a failure part way leaves
        /// inputNode unchanged and is only printed to the console.
        /// </summary>
        public void CreateXML(ref System.Xml.XmlDocument root, ref System.Xml.XmlNode inputNode)
        {
            try
            {
                System.Xml.XmlNode pair_s = root.CreateElement("pair");

                System.Xml.XmlNode ignore_s = root.CreateElement("ignoreMode");
                // Example: an ignore mode whose underlying value is 2 is written as the text 2.
                ignore_s.InnerText = ((int)m_ignoreMode).ToString();
                pair_s.AppendChild(ignore_s);

                System.Xml.XmlNode ignore2_s = root.CreateElement("ignoreMode2");
                ignore2_s.InnerText = ((int)m_ignoreMode2).ToString();
                pair_s.AppendChild(ignore2_s);

                System.Xml.XmlNode timeout_s = root.CreateElement("timeout");
                timeout_s.InnerText = m_timeout.ToString();
                pair_s.AppendChild(timeout_s);

                System.Xml.XmlNode timeoutAfter_s = root.CreateElement("timeoutAfter");
                timeoutAfter_s.InnerText = m_timeoutAfter.ToString();
                pair_s.AppendChild(timeoutAfter_s);

                System.Xml.XmlNode timeout2_s = root.CreateElement("timeout2");
                timeout2_s.InnerText = m_timeout2.ToString();
                pair_s.AppendChild(timeout2_s);

                System.Xml.XmlNode timeout2After_s = root.CreateElement("timeout2After");
                timeout2After_s.InnerText = m_timeout2After.ToString();
                pair_s.AppendChild(timeout2After_s);

                System.Xml.XmlNode firstGate_s = root.CreateElement("firstGate");
                firstGate_s.InnerText = m_firstGate;
                pair_s.AppendChild(firstGate_s);

                System.Xml.XmlNode secondGate_s = root.CreateElement("secondGate");
                secondGate_s.InnerText = m_secondGate;
                pair_s.AppendChild(secondGate_s);

                System.Xml.XmlNode firstGateName_s = root.CreateElement("firstGateName");
                firstGateName_s.InnerText = m_firstGateName;
                pair_s.AppendChild(firstGateName_s);

                System.Xml.XmlNode secondGateName_s = root.CreateElement("secondGateName");
                secondGateName_s.InnerText = m_secondGateName;
                pair_s.AppendChild(secondGateName_s);

                // The element name drops the 1 from the field name, and ParsePairs reads the same
                // name back into m_signalGate1.
                System.Xml.XmlNode signalGate_s = root.CreateElement("signalGate");
                signalGate_s.InnerText = m_signalGate1;
                pair_s.AppendChild(signalGate_s);

                System.Xml.XmlNode signalGateName_s = root.CreateElement("signalGateName");
                signalGateName_s.InnerText = m_signalGateName1;
                pair_s.AppendChild(signalGateName_s);

                System.Xml.XmlNode signalGate2_s = root.CreateElement("signalGate2");
                signalGate2_s.InnerText = m_signalGate2;
                pair_s.AppendChild(signalGate2_s);

                System.Xml.XmlNode signalGateName2_s = root.CreateElement("signalGateName2");
                signalGateName2_s.InnerText = m_signalGateName2;
                pair_s.AppendChild(signalGateName2_s);

                System.Xml.XmlNode resetSignal_s = root.CreateElement("resetSignal");
                resetSignal_s.InnerText = m_resetSignal;
                pair_s.AppendChild(resetSignal_s);

                System.Xml.XmlNode resetSignalName_s = root.CreateElement("resetSignalName");
                resetSignalName_s.InnerText = m_resetSignalName;
                pair_s.AppendChild(resetSignalName_s);

                inputNode.AppendChild(pair_s);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Returns one instance per pair child in document order, or an empty list when there are
        /// none. Any exception, such as a null xmlPairs, returns null instead of a partial list, so
        /// callers must handle both null and empty results.
        /// </summary>
        static public List<PairingInfo> ParsePairs(XmlNode xmlPairs)
        {
            try
            {
                List<PairingInfo> retlist = new List<PairingInfo>();
                // A relative name selects only direct children called pair, not deeper
                // descendants.
                XmlNodeList pairs = xmlPairs.SelectNodes("pair");
                foreach (XmlNode pair in pairs)
                {
                    // Starting from the constructor's defaults means every element missing from
                    // this pair keeps its default value.
                    PairingInfo pinfo= new PairingInfo();


                    XmlNode ignoreMode = pair.SelectSingleNode("ignoreMode");
                    if (ignoreMode != null)
                    {
                        try
                        {
                            int val = 0;
                            // A non-numeric value leaves val at 0, so the mode becomes the enum's
                            // 0 value; a number with no named member is cast as it is.
                            int.TryParse(ignoreMode.InnerText, out val);
                            pinfo.m_ignoreMode = (ESPZPairingModes)val;
                        }
                        catch
                        {
                            pinfo.m_ignoreMode = ESPZPairingModes.eNoIgnore;
                        }
                    }
                    XmlNode ignoreMode2 = pair.SelectSingleNode("ignoreMode2");
                    if (ignoreMode2 != null)
                    {
                        try
                        {
                            int val = 0;
                            int.TryParse(ignoreMode2.InnerText, out val);
                            pinfo.m_ignoreMode2 = (ESPZPairingModes)val;
                        }
                        catch
                        {
                            pinfo.m_ignoreMode2 = ESPZPairingModes.eNoIgnore;
                        }
                    }
                    XmlNode timeout = pair.SelectSingleNode("timeout");
                    if (timeout != null)
                    {
                        try
                        {
                            // On failure TryParse writes 0 into the field, so an unparsable
                            // timeout becomes 0 and not the -1 default. Only an absent element
                            // keeps -1.
                            long.TryParse(timeout.InnerText, out pinfo.m_timeout);
                        }
                        catch
                        {
                            pinfo.m_timeout = -1;
                        }
                    }
                    XmlNode timeoutAfter = pair.SelectSingleNode("timeoutAfter");
                    if (timeoutAfter != null)
                    {
                        try
                        {
                            // An absent timeoutAfter keeps the 0 from field initialisation, and
                            // unparsable text also gives 0, so the two cases cannot be told apart
                            // afterwards.
                            long.TryParse(timeoutAfter.InnerText, out pinfo.m_timeoutAfter);
                        }
                        catch
                        {
                            pinfo.m_timeoutAfter = -1;
                        }
                    }
                    XmlNode timeout2 = pair.SelectSingleNode("timeout2");
                    if (timeout2 != null)
                    {
                        try
                        {
                            long.TryParse(timeout2.InnerText, out pinfo.m_timeout2);
                        }
                        catch
                        {
                            pinfo.m_timeout2 = -1;
                        }
                    }
                    XmlNode timeout2After = pair.SelectSingleNode("timeout2After");
                    if (timeout2After != null)
                    {
                        try
                        {
                            long.TryParse(timeout2After.InnerText, out pinfo.m_timeout2After);
                        }
                        catch
                        {
                            pinfo.m_timeout2After = -1;
                        }
                    }
                    XmlNode firstGate = pair.SelectSingleNode("firstGate");
                    if (firstGate != null)
                    {
                        try
                        {
                            // InnerText joins all text under the element, so an empty element
                            // yields an empty string, and nested markup would be flattened into
                            // one string.
                            pinfo.m_firstGate = firstGate.InnerText;
                        }
                        catch
                        {
                            pinfo.m_firstGate = "";
                        }
                    }
                    XmlNode secondGate = pair.SelectSingleNode("secondGate");
                    if (secondGate != null)
                    {
                        try
                        {
                            pinfo.m_secondGate = secondGate.InnerText;
                        }
                        catch
                        {
                            pinfo.m_secondGate = "";
                        }
                    }
                    XmlNode firstGateName = pair.SelectSingleNode("firstGateName");
                    if (firstGateName != null)
                    {
                        try
                        {
                            pinfo.m_firstGateName = firstGateName.InnerText;
                        }
                        catch
                        {
                            pinfo.m_firstGateName = "";
                        }
                    }
                    XmlNode secondGateName = pair.SelectSingleNode("secondGateName");
                    if (secondGateName != null)
                    {
                        try
                        {
                            pinfo.m_secondGateName = secondGateName.InnerText;
                        }
                        catch
                        {
                            pinfo.m_secondGateName = "";
                        }
                    }
                    XmlNode signalGate = pair.SelectSingleNode("signalGate");
                    if (signalGate != null)
                    {
                        try
                        {
                            pinfo.m_signalGate1 = signalGate.InnerText;
                        }
                        catch
                        {
                            pinfo.m_signalGate1 = "";
                        }
                    }
                    XmlNode signalGateName = pair.SelectSingleNode("signalGateName");
                    if (signalGateName != null)
                    {
                        try
                        {
                            pinfo.m_signalGateName1 = signalGateName.InnerText;
                        }
                        catch
                        {
                            pinfo.m_signalGateName1 = "";
                        }
                    }
                    XmlNode signalGate2 = pair.SelectSingleNode("signalGate2");
                    if (signalGate2 != null)
                    {
                        try
                        {
                            pinfo.m_signalGate2 = signalGate2.InnerText;
                        }
                        catch
                        {
                            pinfo.m_signalGate2 = "";
                        }
                    }
                    XmlNode signalGateName2 = pair.SelectSingleNode("signalGateName2");
                    if (signalGateName2 != null)
                    {
                        try
                        {
                            pinfo.m_signalGateName2 = signalGateName2.InnerText;
                        }
                        catch
                        {
                            pinfo.m_signalGateName2 = "";
                        }
                    }
                    XmlNode resetSignal = pair.SelectSingleNode("resetSignal");
                    if (resetSignal != null)
                    {
                        try
                        {
                            pinfo.m_resetSignal = resetSignal.InnerText;
                        }
                        catch
                        {
                            pinfo.m_resetSignal = "";
                        }
                    }
                    XmlNode resetSignalName = pair.SelectSingleNode("resetSignalName");
                    if (resetSignalName != null)
                    {
                        try
                        {
                            pinfo.m_resetSignalName = resetSignalName.InnerText;
                        }
                        catch
                        {
                            pinfo.m_resetSignalName = "";
                        }
                    }




                    // An instance is added only after all of its elements are read, so an
                    // exception part way through a pair never leaves a half-filled entry in a
                    // returned list.
                    retlist.Add(pinfo);
                }
                return retlist;
            }
            catch
            {
                return null;
            }
        }
    }
}
