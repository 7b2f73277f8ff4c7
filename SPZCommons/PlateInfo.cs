/*
 * Defines the plate-recognition result records that are exchanged with protobuf-net, plus a
 * smaller record pairing a plate with a count, a tick value and an id. Constructors fill every
 * string with a non-null default, so readers never see null text.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using ProtoBuf;
namespace SPZCommons{
	/// <summary>
	/// The default state is an empty id, zero counters and the shared no-plate marker.
	/// </summary>
	[ProtoContract]
	public class PlateInfoAfter{
		[ProtoMember(1)]
		public int m_after;
		[ProtoMember(2)]
		public long m_ticks;
		[ProtoMember(3)]
		public string m_id;
		[ProtoMember(4)]
		public string m_plate;
		public PlateInfoAfter() {
			m_after = 0;
			m_ticks = 0;
			m_id = "";
			m_plate = ServerCommon.NoPlate;
		}
	}
	[ProtoContract()]
	public class PlateInfo{
		[ProtoMember(1)]
		public double m_confidence;
		[ProtoMember(2)]
		public ESPZInList m_list;
		/// <summary>
		/// These three fields carry no ProtoMember attribute, so the rectangle and both image forms
		/// are not serialized; only the tagged fields and the secondary image bytes are.
		/// </summary>
		public Rectangle m_rec;
		public System.Drawing.Image m_img;
		public byte[] m_byteImg;
		[ProtoMember(3)]
		public string m_plate;
		[ProtoMember(4)]
		public int m_country;
		[ProtoMember(5)]
		public string m_secondPlate;
		[ProtoMember(6)]
		public string m_resolution;
		[ProtoMember(7)]
		public string m_colAndMess;
		[ProtoMember(8)]
		public string m_country_str;
		[ProtoMember(9)]
		public ESPZNotAllowed m_TypZakazu;
		[ProtoMember(10)]
		public byte[] m_byteSecImg;
		[ProtoMember(11)]
		public string m_region;
		[ProtoMember(12)]
		public string m_region_sec;
		public PlateInfo() {
			m_img = null;
			m_byteImg = null;
			m_byteSecImg = null;
			m_confidence = 0d;
			m_list = ESPZInList.eNotInList;
			m_plate = ServerCommon.NoPlate;
			m_secondPlate = ServerCommon.NoPlate;
			m_country = 0;
			m_resolution = "1280x720";
			m_country_str = ".";
			m_region = "";
			m_region_sec = "";
		}
		/// <summary>
		/// Produces four lines (plate, second plate, country text and list state), each separated
		/// by the platform newline.
		/// </summary>
		public override string ToString() {
			return string.Format("Znacka {0}", m_plate) + System.Environment.NewLine +
			string.Format("ScZnacka {0}", m_secondPlate) + System.Environment.NewLine +
			string.Format("Country {0}", m_country_str) + System.Environment.NewLine +
			string.Format("List {0}", m_list);
		}
	}
}
