/*
 * Parses a fixed settings document with RecognitionSetting.GetSettings and checks each kind of
 * device, its inputs, the cameras, the image folder and a pairing. It then writes a parsed device
 * back to XML and parses it again. Parse wraps the given inputs in a fixed cameras and pairings
 * section and turns single quotes into double ones, so the constants need no escaping. The last
 * test makes one input id non-numeric and checks that only the barix list is lost.
 */
using System.Xml;
using SPZCommons;
using Xunit;

namespace SPZ.Tests
{
    // Issue 2: the input settings XML (type 1) as RecognitionSetting.GetSettings parses it.
    public class RecognitionSettingTests
    {
        /// <summary>
        /// One active barix device with a full plate input, an active TCP server device, a COM
        /// device with a non-numeric port and no activated attribute, and the folder element.
        /// </summary>
        const string Inputs =
            "<barix id='1' activated='1' ip='10.1.1.5' port='12302'>" +
            "<input id='2'><type>1</type><name>Entry</name><id>S1,B12</id><camera>cam1</camera><secCamera>cam2</secCamera>" +
            "<engine>0</engine><output>3</output><outputId>S1,B1</outputId><tcpPort>5000</tcpPort><RequiredPay>1</RequiredPay><FreeHours>30</FreeHours></input></barix>" +
            "<tcp id='0' activated='1' port='7000' tcpID='GATE' isTCPServer='1'><input id='0'><type>2</type><name>Exit</name><camera>cam2</camera><engine>1</engine></input></tcp>" +
            "<COM id='3' ip='/dev/ttyS0' port='x'><input id='1'><type>9</type></input></COM>" +
            "<folder onlyOne='1' onlyOneName='Entry'>/srv/in</folder>";

        static RecognitionSetting Parse(string inputs)
        {
            string xml = "<settings><inputs>" + inputs + "</inputs><cameras>" +
                "<camera><ip>10.1.1.9:8080</ip><name>cam1</name><picture>snap.jpg</picture><user>u</user><password>p</password><timeout>2500</timeout><res>1920x1080</res></camera>" +
                "<camera><name>cam2</name><timeout>bad</timeout></camera></cameras>" +
                "<pairings><pair><ignoreMode>1</ignoreMode><timeout>60</timeout><firstGate>S1,B12</firstGate><secondGate>S1,T00</secondGate>" +
                "<firstGateName>Entry</firstGateName><secondGateName>Exit</secondGateName></pair></pairings></settings>";
            var rs = new RecognitionSetting();
            // GetSettings returns whether parsing succeeded; each test here expects success, even
            // when a device kind is dropped.
            Assert.True(RecognitionSetting.GetSettings(xml.Replace('\'', '"'), rs));
            return rs;
        }

        [Fact]
        public void GetSettingsParsesDevicesInputsCamerasFolderAndPairing()
        {
            RecognitionSetting rs = Parse(Inputs);

            BarixInfo barix = rs.m_barixList[1];
            Assert.True(barix.m_bActive);
            Assert.Equal("10.1.1.5", barix.m_ipAddress);
            Assert.Equal(12302, barix.m_port);
            InputInfo entry = barix.m_inputs[2];
            Assert.Equal(ESPZInputType.eInput, entry.m_type);
            // Tuples compare element by element, so one assert checks several fields at once.
            Assert.Equal(("Entry", "S1,B12", "cam1", "cam2", "S1,B1"), (entry.m_inputName, entry.m_id, entry.m_camID, entry.m_secCamID, entry.m_outputBarixID));
            // Engine 0 parses to eZALVINIALpr and RequiredPay 1 to true; FreeHours 30 is kept as
            // 30 in m_freeParkingMinutes.
            Assert.Equal((ESPZEngineVersion.eZALVINIALpr, 3, 5000, true, 30), (entry.m_version, entry.m_outputRele, entry.m_tcpPort, entry.m_bRequiredPayed, entry.m_freeParkingMinutes));
            Assert.IsType<LprSettings>(entry.m_engineSettings);

            BarixInfo tcp = rs.m_TCPList[0];
            Assert.Equal(("GATE", true, 7000), (tcp.m_tcpID, tcp.m_isTCPServer, tcp.m_port));
            // Type 2 parses to eOutput and engine 1 to eParking.
            Assert.Equal((ESPZInputType.eOutput, ESPZEngineVersion.eParking), (tcp.m_inputs[0].m_type, tcp.m_inputs[0].m_version));

            BarixInfo com = rs.m_COMList[3];
            // Port "x" is not a number, so the default port is kept; with no activated attribute
            // the device stays inactive, and type 9 gives eDisabled.
            Assert.Equal(("/dev/ttyS0", false, BarixInfo.defaultBarixPort), (com.m_ipAddress, com.m_bActive, com.m_port));
            Assert.Equal(ESPZInputType.eDisabled, com.m_inputs[1].m_type);

            Assert.Equal(("/srv/in", true, "Entry"), (rs.m_folderPath, rs.m_onlyOneInput, rs.m_oneInputName));

            CameraInfo cam1 = rs.m_cameraList["cam1"];
            Assert.Equal(("10.1.1.9:8080", "snap.jpg", "u", "p", 2500), (cam1.m_IP, cam1.m_picturePath, cam1.m_user, cam1.m_password, cam1.m_timeout));
            // The resolution text is split at the x into width 1920 and height 1080.
            Assert.Equal(("1920x1080", 1920, 1080), (cam1.m_res, cam1.m_resX, cam1.m_resY));
            // cam2's unreadable timeout falls back to 3000.
            Assert.Equal(3000, rs.m_cameraList["cam2"].m_timeout);

            // A pairing is keyed "firstGateName-secondGateName"; ignoreMode 1 gives
            // eIgnoreOposite, and an absent second timeout is -1.
            PairingInfo pair = rs.m_pairingList["Entry-Exit"];
            Assert.Equal((ESPZPairingModes.eIgnoreOposite, 60L, -1L), (pair.m_ignoreMode, pair.m_timeout, pair.m_timeout2));
            // m_inputsInPairs maps each gate name in a pair to its gate id.
            Assert.Equal("S1,B12", rs.m_inputsInPairs["Entry"]);
            Assert.Equal("S1,T00", rs.m_inputsInPairs["Exit"]);
        }

        // A device parsed with inputs missing is written back whole, and each engine's colour type
        // comes back from its saved XML.
        [Fact]
        public void ParsedSettingsAreWrittenBackAndReadAgain()
        {
            var doc = new XmlDocument();
            XmlNode inputs = doc.AppendChild(doc.CreateElement("inputs"));
            // The device is written back with CreateXML under a fresh inputs element, and
            // ParseBarixs reads it again keyed by device id.
            inputs.AppendChild(Parse(Inputs).m_barixList[1].CreateXML(ref doc, "S1"));
            BarixInfo barix = BarixInfo.ParseBarixs(inputs)[1];
            Assert.Equal(("10.1.1.5", "S1,B12", "cam1"), (barix.m_ipAddress, barix.m_inputs[2].m_id, barix.m_inputs[2].m_camID));

            XmlNode parking = new ParkingSettings { Colortype = 3 }.CreateXML(doc);
            XmlNode freeFlow = new FreeFlowSettings { m_colortype = 3 }.CreateXML(doc);
            // CreateFromXML's second argument picks the settings class (1 for parking, 2 for
            // free-flow, as the casts require), and the colour type must survive the round trip.
            Assert.Equal(3, ((ParkingSettings)EngineSettings.CreateFromXML(parking, 1)).Colortype);
            Assert.Equal(3, ((FreeFlowSettings)EngineSettings.CreateFromXML(freeFlow, 2)).m_colortype);
        }

        [Fact]
        public void ANonNumericInputIdDropsThatKindOfDeviceOnly()
        {
            RecognitionSetting rs = Parse(Inputs.Replace("<input id='2'>", "<input id='two'>"));
            // The whole barix list is null, yet the TCP list is still parsed.
            Assert.Null(rs.m_barixList);
            Assert.Equal("GATE", rs.m_TCPList[0].m_tcpID);
        }
    }
}
