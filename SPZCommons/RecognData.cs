/*
 * Turns a server's XML settings into a RecognitionSetting, and collects one such object per server
 * reported by an RPC connection. The connection-based GetSettings asks for the server list and
 * fetches each server's settings string. It passes each string to the string-based GetSettings,
 * which fills the inputs, cameras and pairings sections. Results are keyed by server IP. Duplicate
 * names or keys are mostly logged to the console and skipped. RetClass is a separate protobuf
 * record holding a name and a list of long values.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ProtoBuf;
namespace SPZCommons{
	/// <summary>
	/// Concrete engines decide how a plate is read into the PlateInfo that is passed by reference.
	/// </summary>
	public abstract class RecognEngine{
		public RecognEngine() {
		}
		public abstract bool RecognPlate(ref PlateInfo plateInfo);
		public abstract void InitEngine(int resX, int resY);
		public abstract void DeleteEngine();
	}
	public class RecognitionSetting{
		public Dictionary<string, CameraInfo> m_cameraList;
		public Dictionary<string, PairingInfo> m_pairingList;
		public Dictionary<string, string> m_inputsInPairs;
		public BarixInfo[] m_barixList;
		public BarixInfo[] m_TCPList;
		public BarixInfo[] m_COMList;
		public FFinfo[] m_ffList;
		public ITCinfo[] m_ITClist;
		public string m_folderPath;
		public bool m_onlyOneInput;
		public string m_oneInputName;
		public ServerInfoMsg m_server;
		/// <summary>
		/// Pre-fills four entries each in the Barix, TCP, COM and free-flow arrays, and eight ITC
		/// entries. A settings object that never goes through parsing therefore still has usable
		/// slots at those indexes.
		/// </summary>
		public RecognitionSetting() {
			m_cameraList = new Dictionary<string, CameraInfo>();
			m_pairingList = new Dictionary<string, PairingInfo>();
			m_inputsInPairs = new Dictionary<string, string>();
			m_barixList = new BarixInfo[4];
			m_TCPList = new BarixInfo[4];
			m_COMList = new BarixInfo[4];
			for (int i = 0; i < 4; i++) {
				m_barixList[i] = new BarixInfo();
				m_TCPList[i] = new BarixInfo();
				m_COMList[i] = new BarixInfo();
			}
			m_ffList = new FFinfo[4];
			m_ffList[0] = new FFinfo();
			m_ffList[1] = new FFinfo();
			m_ffList[2] = new FFinfo();
			m_ffList[3] = new FFinfo();
			m_ITClist = new ITCinfo[8];
			m_ITClist[0] = new ITCinfo();
			m_ITClist[1] = new ITCinfo();
			m_ITClist[2] = new ITCinfo();
			m_ITClist[3] = new ITCinfo();
			m_ITClist[4] = new ITCinfo();
			m_ITClist[5] = new ITCinfo();
			m_ITClist[6] = new ITCinfo();
			m_ITClist[7] = new ITCinfo();
			m_server = new ServerInfoMsg();
		}
		/// <summary>
		/// Fills the caller-supplied tmpSettings in place. When an inputs section exists, parsing
		/// replaces the preallocated arrays wholesale.
		/// </summary>
		public static bool GetSettings(string strSettings, RecognitionSetting tmpSettings, int ffCount = 4) {
			try {
				bool isError = false;
				XmlDocument doc = new XmlDocument();
				XmlElement root = null;
				try {
					doc.LoadXml(strSettings);
					root = doc.DocumentElement;
				} catch {
					isError = true;
				}
				if (root == null)
					isError = true;
				else if (root.Name != "settings")
					isError = true;
				// If the XML does not load or its root is not "settings", this exits before
				// touching tmpSettings, which keeps whatever it held before.
				if (isError) {
					return true;
				}
				XmlNode nodeInput = root.SelectSingleNode("inputs");
				if (nodeInput != null) {
					tmpSettings.m_barixList = BarixInfo.ParseBarixs(nodeInput, 0);
					tmpSettings.m_TCPList = BarixInfo.ParseBarixs(nodeInput, 1);
					tmpSettings.m_COMList = BarixInfo.ParseBarixs(nodeInput, 2);
					tmpSettings.m_ffList = Settings.ParseFreeFlow(nodeInput);
					// Reads twice as many ITC entries as free-flow entries, e.g. 8 when ffCount is
					// 4.
					tmpSettings.m_ITClist = Settings.ParseDahuaITC(nodeInput, ffCount * 2);
					// Only the first folder element is read. onlyOne enables the single-input mode
					// only when it is exactly "1", and a missing attribute counts as "0". Without
					// any folder element, the three folder fields are reset.
					XmlNodeList nodeListFolder = nodeInput.SelectNodes("folder");
					if (nodeListFolder.Count != 0) {
						tmpSettings.m_folderPath = nodeListFolder[0].InnerText;
						string strOnlyOne = nodeListFolder[0].Attributes["onlyOne"] != null ? nodeListFolder[0].Attributes["onlyOne"].Value : "0";
						tmpSettings.m_onlyOneInput = strOnlyOne == "1" ? true : false;
						string oneInputName = nodeListFolder[0].Attributes["onlyOneName"] != null ? nodeListFolder[0].Attributes["onlyOneName"].Value : "";
						tmpSettings.m_oneInputName = oneInputName;
					} else {
						tmpSettings.m_folderPath = "";
						tmpSettings.m_onlyOneInput = false;
						tmpSettings.m_oneInputName = "";
					}
				}
				XmlNode nodeCameras = root.SelectSingleNode("cameras");
				if (nodeCameras != null) {
					XmlNodeList nodeListCameras = nodeCameras.SelectNodes("camera");
					if (nodeListCameras.Count != 0) {
						List<CameraInfo> list = Settings.ParseCameras(nodeCameras);
						if (list != null) {
							foreach (CameraInfo info in list) {
								try {
									// Dictionary.Add throws on a repeated camera name; the
									// exception is logged, so the first camera with that name
									// wins.
									tmpSettings.m_cameraList.Add(info.m_name, info);
								} catch (Exception ex) {
									Console.WriteLine(string.Format("{0} EX>>>  ", "GetSettings") + ex);
								}
							}
						}
					}
				}
				XmlNode nodePairings = root.SelectSingleNode("pairings");
				if (nodePairings != null) {
					List<PairingInfo> listPairs = PairingInfo.ParsePairs(nodePairings);
					foreach (PairingInfo info in listPairs) {
						// This Add is outside the inner try blocks, so a repeated "first-second"
						// gate key reaches the outer catch and returns false, leaving the pairings
						// only partly filled.
						tmpSettings.m_pairingList.Add(info.m_firstGateName + "-" + info.m_secondGateName, info);
						try {
							// One gate name can appear in several pairs; only its first mapping is
							// kept, and later ones are logged.
							tmpSettings.m_inputsInPairs.Add(info.m_firstGateName, info.m_firstGate);
						} catch (Exception ex) {
							Console.WriteLine(string.Format("{0} EX 2>>>  ", "GetSettings") + ex);
						}
						try {
							tmpSettings.m_inputsInPairs.Add(info.m_secondGateName, info.m_secondGate);
						} catch (Exception ex) {
							Console.WriteLine(string.Format("{0} EX 3>>>  ", "GetSettings") + ex);
						}
					}
				}
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// Builds a fresh RecognitionSetting per server and keeps its server message even before
		/// the settings are parsed. Servers whose settings reply is null are skipped entirely.
		/// </summary>
		public static Dictionary<string, RecognitionSetting> GetSettings(IRPCService connection, int ffCount = 4) {
			try {
				Dictionary<string, RecognitionSetting> serverSettings = new Dictionary<string, RecognitionSetting>();
				ServersInfo serv_list = connection.GetServersInfo();
				foreach (ServerInfoMsg server in serv_list.m_list) {
					RecognitionSetting tmpSettings = new RecognitionSetting();
					tmpSettings.m_server = server;
					GetSettingsMsg ret_val = connection.GetSettings(1, server.m_hwToken, server.m_macAddress, server.m_ip);
					if (ret_val == null)
						continue;
					string strSettings = ret_val.m_settings;
					// The parse result is ignored, so a server whose XML is rejected is still
					// added with its constructor defaults.
					GetSettings(strSettings, tmpSettings, ffCount);
					try {
						// Two servers with the same IP keep only the first entry; the second is
						// logged.
						serverSettings.Add(server.m_ip, tmpSettings);
					} catch (Exception ex) {
						Console.WriteLine(string.Format("{0} EX 4>>>  ", "GetSettings") + ex);
					}
				}
				return serverSettings;
			} catch {
				// Any exception from the connection discards every server collected so far and
				// returns an empty dictionary.
				return new Dictionary<string, RecognitionSetting>();
			}
		}
	}
	[ProtoContract]
	public class RetClass {
		[ProtoMember(1)]
		public string m_name;
		[ProtoMember(2)]
		public List<long> m_from;
		public RetClass() {
			m_name = "";
			m_from = new List<long>();
		}
		/// <summary>
		/// Lists each value with its index, e.g. values 5 and 7 give "0- 5,1- 7,"; an empty list
		/// gives "".
		/// </summary>
		public override string ToString() {
			string str = "";
			for (int i = 0; i < m_from.Count; i++) {
				str += i + "- " + m_from[i] + ",";
			}
			return str;
		}
	}
}
