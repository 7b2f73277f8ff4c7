/*
 * Holds tuning values for one recognition engine and converts them to and from XML. CreateXML
 * builds a detached "engineSettings" element with an engineType attribute and one child element
 * per property, with numbers written as decimal text. ParseFromXml reads the same element names
 * back, but only after the attribute matches this class's engine type. Start values come from
 * three layers that do not always agree: property initializers, then the constructor, then the
 * per-field fallbacks ParseFromXml uses when the stored text is not a number. The engine type
 * itself lives in the inherited m_engineType, which the constructor sets and both methods rely on.
 */
using System;
using System.Xml;
namespace SPZCommons{
	/// <summary>
	/// Tuning values for recognition engine type 1; CreateXML and ParseFromXml round-trip them
	/// under an "engineSettings" element.
	/// </summary>
	public class ParkingSettings : EngineSettings{
		/// <summary>
		/// Saved as "colortype"; on load, text that is not a number gives 0, the same as this
		/// initializer.
		/// </summary>
		public int Colortype{ get; set; } = 0;
		/// <summary>
		/// Saved as "contrast_min"; on load, text that is not a number gives -1.
		/// </summary>
		public int ContrastMin {
			get;
			set;
		}
		/// <summary>
		/// The property initializers run first; the constructor then overrides some of them, so N1
		/// and N2 start at 1, not 6 and 5.
		/// </summary>
		public int Depth{ get; set; } = 75;
		/// <summary>
		/// Dt1 and Dt2 are kept as text and never parsed, so any string round-trips unchanged,
		/// including one that is not a number.
		/// </summary>
		public string Dt1{ get; set; } = "2000";
		public string Dt2{ get; set; } = "1000";
		/// <summary>
		/// The engine name is written and read as plain text; an empty engineName element loads as
		/// an empty string.
		/// </summary>
		public string EngineName{ get; set; } = "default";
		public int Gamma{ get; set; } = 0;
		public int Gaptospace{ get; set; } = 0;
		public int General{ get; set; } = 1;
		/// <summary>
		/// ImageX and ImageY start at -1 from the initializer, the constructor and the load
		/// fallback alike, so all three paths agree.
		/// </summary>
		public int ImageX{ get; set; } = -1;
		public int ImageY{ get; set; } = -1;
		public int MaxPlates{ get; set; } = 1;
		/// <summary>
		/// A malformed n1 on load gives 6, while a new object holds 1 after the constructor runs.
		/// Both values can therefore appear depending on which path set the property.
		/// </summary>
		public int N1{ get; set; } = 6;
		public int N2{ get; set; } = 5;
		/// <summary>
		/// Has no initializer. The constructor gives 4 and the load fallback also gives 4.
		/// </summary>
		public int NcharMax {
			get;
			set;
		}
		public int NcharMin {
			get;
			set;
		}
		/// <summary>
		/// A new object holds 45, but an unparsable size element on load gives -1.
		/// </summary>
		public int Size{ get; set; } = 45;
		public int SizeMax{ get; set; } = 80;
		public int SizeMin{ get; set; } = 20;
		public int Slant{ get; set; } = 0;
		public int SlantMax{ get; set; } = 100;
		/// <summary>
		/// Starts at -100, while an unparsable slant_min on load gives -1.
		/// </summary>
		public int SlantMin{ get; set; } = -100;
		public int Slope{ get; set; } = 0;
		public int SlopeMax{ get; set; } = 100;
		public int SlopeMin{ get; set; } = -100;
		/// <summary>
		/// Saved as "timeout". A new object holds 5000, and an unparsable value on load gives -1.
		/// </summary>
		public int Timeout{ get; set; } = 5000;
		public int UnicodeInText{ get; set; } = 1;
		/// <summary>
		/// Has no initializer, so the constructor's "0,0,0,0" is its only start value. The text is
		/// stored whole and its parts are not split or checked here.
		/// </summary>
		public string Window {
			get;
			set;
		}
		/// <summary>
		/// Saved as "xtoyres"; on load, text that is not a number gives -1.
		/// </summary>
		public int Xtoyres {
			get;
			set;
		}
		/// <summary>
		/// ContrastMin, Xtoyres and AdaptEnvironment are never set here and start at 0.
		/// </summary>
		public ParkingSettings() {
			// ParseFromXml ignores any node whose engineType attribute is not 1, so this value
			// must match that check.
			m_engineType = (int)ESPZEngineVersion.eParking;
			// NcharMin and NcharMax have no initializers, so these are their only non-zero start
			// values. They are saved as "minLength" and "maxLength".
			NcharMin = 4;
			NcharMax = 8;
			// Overrides the initializer values 6 and 5.
			N1 = 1;
			N2 = 1;
			MaxPlates = 1;
			Dt1 = "2000";
			Dt2 = "1000";
			// Window is the only string property without an initializer, so this line gives it its
			// start value.
			Window = "0,0,0,0";
			EngineName = "default";
			ImageX = -1;
			ImageY = -1;
		}
		/// <summary>
		/// If building any element throws, both catches fall back to the base class output, so a
		/// partial engine node is never returned.
		/// </summary>
		public override XmlNode CreateXML(XmlDocument root) {
			try {
				// The element is created by the given document but not appended to it, so the
				// caller must attach the returned node.
				var engineNode = root.CreateElement("engineSettings");
				var atType = root.CreateAttribute("engineType");
				// The engineType attribute is what ParseFromXml checks before reading anything, so
				// it must always be written.
				atType.Value = m_engineType.ToString();
				engineNode.Attributes.Append(atType);
				try {
					// Element names here must match the names ParseFromXml looks up; a renamed
					// element is silently skipped on load and the property keeps its current
					// value.
					var minLengthNode = root.CreateElement("minLength");
					// ToString uses the current culture, and so does int.Parse in ParseFromXml.
					// For the integers written here, a round trip on the same machine gives back
					// the same number.
					minLengthNode.InnerText = NcharMin.ToString();
					engineNode.AppendChild(minLengthNode);
					var maxLengthNode = root.CreateElement("maxLength");
					maxLengthNode.InnerText = NcharMax.ToString();
					engineNode.AppendChild(maxLengthNode);
					var engineNameNode = root.CreateElement("engineName");
					engineNameNode.InnerText = EngineName;
					engineNode.AppendChild(engineNameNode);
					var dt1Node = root.CreateElement("dt1");
					dt1Node.InnerText = Dt1;
					engineNode.AppendChild(dt1Node);
					var dt2Node = root.CreateElement("dt2");
					dt2Node.InnerText = Dt2;
					engineNode.AppendChild(dt2Node);
					var n1Node = root.CreateElement("n1");
					n1Node.InnerText = N1.ToString();
					engineNode.AppendChild(n1Node);
					var n2Node = root.CreateElement("n2");
					n2Node.InnerText = N2.ToString();
					engineNode.AppendChild(n2Node);
					var maxPlatesNode = root.CreateElement("maxPlates");
					maxPlatesNode.InnerText = MaxPlates.ToString();
					engineNode.AppendChild(maxPlatesNode);
					var windowNode = root.CreateElement("window");
					windowNode.InnerText = Window;
					engineNode.AppendChild(windowNode);
					var imageXNode = root.CreateElement("imageX");
					imageXNode.InnerText = ImageX.ToString();
					engineNode.AppendChild(imageXNode);
					var imageYNode = root.CreateElement("imageY");
					imageYNode.InnerText = ImageY.ToString();
					engineNode.AppendChild(imageYNode);
					var contrast_minNode = root.CreateElement("contrast_min");
					contrast_minNode.InnerText = ContrastMin.ToString();
					engineNode.AppendChild(contrast_minNode);
					var generalNode = root.CreateElement("general");
					generalNode.InnerText = General.ToString();
					engineNode.AppendChild(generalNode);
					var gammaNode = root.CreateElement("gamma");
					gammaNode.InnerText = Gamma.ToString();
					engineNode.AppendChild(gammaNode);
					var sizeNode = root.CreateElement("size");
					sizeNode.InnerText = Size.ToString();
					engineNode.AppendChild(sizeNode);
					var size_maxNode = root.CreateElement("size_max");
					size_maxNode.InnerText = SizeMax.ToString();
					engineNode.AppendChild(size_maxNode);
					var size_minNode = root.CreateElement("size_min");
					size_minNode.InnerText = SizeMin.ToString();
					engineNode.AppendChild(size_minNode);
					var slopeNode = root.CreateElement("slope");
					slopeNode.InnerText = Slope.ToString();
					engineNode.AppendChild(slopeNode);
					var slope_maxNode = root.CreateElement("slope_max");
					slope_maxNode.InnerText = SlopeMax.ToString();
					engineNode.AppendChild(slope_maxNode);
					var slope_minNode = root.CreateElement("slope_min");
					slope_minNode.InnerText = SlopeMin.ToString();
					engineNode.AppendChild(slope_minNode);
					var slantNode = root.CreateElement("slant");
					slantNode.InnerText = Slant.ToString();
					engineNode.AppendChild(slantNode);
					var slant_maxNode = root.CreateElement("slant_max");
					slant_maxNode.InnerText = SlantMax.ToString();
					engineNode.AppendChild(slant_maxNode);
					var slant_minNode = root.CreateElement("slant_min");
					slant_minNode.InnerText = SlantMin.ToString();
					engineNode.AppendChild(slant_minNode);
					var unicode_in_textNode = root.CreateElement("unicode_in_text");
					unicode_in_textNode.InnerText = UnicodeInText.ToString();
					engineNode.AppendChild(unicode_in_textNode);
					var timeoutNode = root.CreateElement("timeout");
					timeoutNode.InnerText = Timeout.ToString();
					engineNode.AppendChild(timeoutNode);
					var xtoyresNode = root.CreateElement("xtoyres");
					xtoyresNode.InnerText = Xtoyres.ToString();
					engineNode.AppendChild(xtoyresNode);
					var colortypeNode = root.CreateElement("colortype");
					colortypeNode.InnerText = Colortype.ToString();
					engineNode.AppendChild(colortypeNode);
					var gaptospaceNode = root.CreateElement("gaptospace");
					gaptospaceNode.InnerText = Gaptospace.ToString();
					engineNode.AppendChild(gaptospaceNode);
					var depthNode = root.CreateElement("depth");
					depthNode.InnerText = Depth.ToString();
					engineNode.AppendChild(depthNode);
					var adapt_environmentNode = root.CreateElement("adapt_environment");
					// Element order does not matter on load, because ParseFromXml looks up each
					// element by name.
					adapt_environmentNode.InnerText = AdaptEnvironment.ToString();
					engineNode.AppendChild(adapt_environmentNode);
					return engineNode;
				} catch {
					return base.CreateXML(root);
				}
			} catch {
				return base.CreateXML(root);
			}
		}
		/// <summary>
		/// Declared after CreateXML but handled like the other integers. It is saved as
		/// "adapt_environment", and an unparsable value on load gives -1.
		/// </summary>
		public int AdaptEnvironment {
			get;
			set;
		}
		/// <summary>
		/// Reads values only for elements that are present; missing elements leave the current
		/// value untouched. A missing or non-numeric engineType, or any type other than 1, returns
		/// without changing anything.
		/// </summary>
		public override void ParseFromXml(XmlNode settingsNode) {
			// A null settingsNode throws at the attribute lookup before any property changes; the
			// throw is caught below.
			try {
				// With no attribute the text "-1" is used, which parses but fails the type check
				// below.
				string engineTypeStr = settingsNode.Attributes["engineType"] != null ? settingsNode.Attributes["engineType"].Value : "-1";
				int engineType = -1;
				// For example, an engineType of "x" fails TryParse, so the method returns with
				// nothing read.
				if (!int.TryParse(engineTypeStr, out engineType))
					return;
				if (engineType != (int)ESPZEngineVersion.eParking)
					return;
				// SelectSingleNode with a bare name matches only direct children. If an element is
				// repeated, only the first one is read.
				XmlNode minLengthNode = settingsNode.SelectSingleNode("minLength");
				if (minLengthNode != null) {
					// A non-numeric value falls back to a fixed number per field, e.g. "abc" gives
					// NcharMin 4, not the value held before.
					try {
						// int.Parse also throws on overflow, so "99999999999" gives the fallback 4
						// just as "abc" does.
						NcharMin = int.Parse(minLengthNode.InnerText);
					} catch {
						NcharMin = 4;
					}
				}
				XmlNode maxLengthNode = settingsNode.SelectSingleNode("maxLength");
				if (maxLengthNode != null) {
					try {
						NcharMax = int.Parse(maxLengthNode.InnerText);
					} catch {
						NcharMax = 8;
					}
				}
				XmlNode engineNameNode = settingsNode.SelectSingleNode("engineName");
				if (engineNameNode != null) {
					try {
						// Reading InnerText does not parse, so text fields take whatever string is
						// stored, including an empty one.
						EngineName = engineNameNode.InnerText;
					} catch {
						EngineName = "default";
					}
				}
				XmlNode dt1Node = settingsNode.SelectSingleNode("dt1");
				if (dt1Node != null) {
					try {
						Dt1 = dt1Node.InnerText;
					} catch {
						Dt1 = "2000";
					}
				}
				XmlNode dt2Node = settingsNode.SelectSingleNode("dt2");
				if (dt2Node != null) {
					try {
						Dt2 = dt2Node.InnerText;
					} catch {
						Dt2 = "1000";
					}
				}
				XmlNode n1Node = settingsNode.SelectSingleNode("n1");
				if (n1Node != null) {
					try {
						// The fallback 6 matches the initializer, not the constructor's 1.
						N1 = int.Parse(n1Node.InnerText);
					} catch {
						N1 = 6;
					}
				}
				XmlNode n2Node = settingsNode.SelectSingleNode("n2");
				if (n2Node != null) {
					try {
						N2 = int.Parse(n2Node.InnerText);
					} catch {
						N2 = 5;
					}
				}
				XmlNode maxPlatesNode = settingsNode.SelectSingleNode("maxPlates");
				if (maxPlatesNode != null) {
					try {
						// Here the fallback 1 agrees with both the initializer and the
						// constructor.
						MaxPlates = int.Parse(maxPlatesNode.InnerText);
					} catch {
						MaxPlates = 1;
					}
				}
				XmlNode windowNode = settingsNode.SelectSingleNode("window");
				if (windowNode != null) {
					try {
						Window = windowNode.InnerText;
					} catch {
						Window = "0,0,0,0";
					}
				}
				XmlNode imageXNode = settingsNode.SelectSingleNode("imageX");
				if (imageXNode != null) {
					try {
						// An empty imageX element fails int.Parse and gives -1.
						ImageX = int.Parse(imageXNode.InnerText);
					} catch {
						ImageX = -1;
					}
				}
				XmlNode imageYNode = settingsNode.SelectSingleNode("imageY");
				if (imageYNode != null) {
					try {
						ImageY = int.Parse(imageYNode.InnerText);
					} catch {
						ImageY = -1;
					}
				}
				XmlNode contrast_minNode = settingsNode.SelectSingleNode("contrast_min");
				if (contrast_minNode != null) {
					try {
						// From here on, a bad number gives -1 (General gives 0) rather than the
						// property's initial value, e.g. Size becomes -1, not 45.
						ContrastMin = int.Parse(contrast_minNode.InnerText);
					} catch {
						ContrastMin = -1;
					}
				}
				XmlNode generalNode = settingsNode.SelectSingleNode("general");
				if (generalNode != null) {
					try {
						General = int.Parse(generalNode.InnerText);
					} catch {
						// General is the one field in this later group whose fallback is 0,
						// although its initializer is 1.
						General = 0;
					}
				}
				XmlNode gammaNode = settingsNode.SelectSingleNode("gamma");
				if (gammaNode != null) {
					try {
						Gamma = int.Parse(gammaNode.InnerText);
					} catch {
						Gamma = -1;
					}
				}
				XmlNode sizeNode = settingsNode.SelectSingleNode("size");
				if (sizeNode != null) {
					try {
						Size = int.Parse(sizeNode.InnerText);
					} catch {
						Size = -1;
					}
				}
				XmlNode size_maxNode = settingsNode.SelectSingleNode("size_max");
				if (size_maxNode != null) {
					try {
						SizeMax = int.Parse(size_maxNode.InnerText);
					} catch {
						SizeMax = -1;
					}
				}
				XmlNode size_minNode = settingsNode.SelectSingleNode("size_min");
				if (size_minNode != null) {
					try {
						SizeMin = int.Parse(size_minNode.InnerText);
					} catch {
						SizeMin = -1;
					}
				}
				XmlNode slopeNode = settingsNode.SelectSingleNode("slope");
				if (slopeNode != null) {
					try {
						Slope = int.Parse(slopeNode.InnerText);
					} catch {
						Slope = -1;
					}
				}
				XmlNode slope_maxNode = settingsNode.SelectSingleNode("slope_max");
				if (slope_maxNode != null) {
					try {
						SlopeMax = int.Parse(slope_maxNode.InnerText);
					} catch {
						SlopeMax = -1;
					}
				}
				XmlNode slope_minNode = settingsNode.SelectSingleNode("slope_min");
				if (slope_minNode != null) {
					try {
						SlopeMin = int.Parse(slope_minNode.InnerText);
					} catch {
						SlopeMin = -1;
					}
				}
				XmlNode slantNode = settingsNode.SelectSingleNode("slant");
				if (slantNode != null) {
					try {
						Slant = int.Parse(slantNode.InnerText);
					} catch {
						Slant = -1;
					}
				}
				XmlNode slant_maxNode = settingsNode.SelectSingleNode("slant_max");
				if (slant_maxNode != null) {
					try {
						SlantMax = int.Parse(slant_maxNode.InnerText);
					} catch {
						SlantMax = -1;
					}
				}
				XmlNode slant_minNode = settingsNode.SelectSingleNode("slant_min");
				if (slant_minNode != null) {
					try {
						SlantMin = int.Parse(slant_minNode.InnerText);
					} catch {
						SlantMin = -1;
					}
				}
				XmlNode unicode_in_textNode = settingsNode.SelectSingleNode("unicode_in_text");
				if (unicode_in_textNode != null) {
					try {
						UnicodeInText = int.Parse(unicode_in_textNode.InnerText);
					} catch {
						UnicodeInText = -1;
					}
				}
				XmlNode timeoutNode = settingsNode.SelectSingleNode("timeout");
				if (timeoutNode != null) {
					try {
						Timeout = int.Parse(timeoutNode.InnerText);
					} catch {
						// An unparsable timeout gives -1, not the initial 5000.
						Timeout = -1;
					}
				}
				XmlNode xtoyresNode = settingsNode.SelectSingleNode("xtoyres");
				if (xtoyresNode != null) {
					try {
						Xtoyres = int.Parse(xtoyresNode.InnerText);
					} catch {
						Xtoyres = -1;
					}
				}
				XmlNode colortypeNode = settingsNode.SelectSingleNode("colortype");
				if (colortypeNode != null) {
					try {
						Colortype = int.Parse(colortypeNode.InnerText);
					} catch {
						// Colortype's fallback of 0 differs from the -1 used by the neighbouring
						// fields.
						Colortype = 0;
					}
				}
				XmlNode gaptospaceNode = settingsNode.SelectSingleNode("gaptospace");
				if (gaptospaceNode != null) {
					try {
						Gaptospace = int.Parse(gaptospaceNode.InnerText);
					} catch {
						Gaptospace = -1;
					}
				}
				XmlNode depthNode = settingsNode.SelectSingleNode("depth");
				if (depthNode != null) {
					try {
						Depth = int.Parse(depthNode.InnerText);
					} catch {
						Depth = -1;
					}
				}
				XmlNode adapt_environmentNode = settingsNode.SelectSingleNode("adapt_environment");
				if (adapt_environmentNode != null) {
					try {
						// This is the last element read; fields after a failure are not skipped,
						// because each parse has its own try.
						AdaptEnvironment = int.Parse(adapt_environmentNode.InnerText);
					} catch {
						AdaptEnvironment = -1;
					}
				}
			} catch(Exception ex) {
				// The exception is only written to the console and not rethrown, so the caller
				// cannot tell that the load failed.
				Console.WriteLine(this.GetType().FullName + " EX>>>  " + ex);
			}
		}
	}
}
