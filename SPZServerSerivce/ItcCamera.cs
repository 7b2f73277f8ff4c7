using System;
using System.IO;
using System.Net;
using System.Threading;
using SPZCommons;
using static SPZCommons.ServerCommon;

namespace SPZServerSerivce{
  /// <summary>
  /// A Dahua ITC camera, which reads the plates itself. Init logs in to its event stream
  /// (snapManager.cgi attachFileProc: a text part with Text=<plate>, then the JPEG) and hands each
  /// plate read with its image to the callback; the last read stays for GetPictureWithPlate.
  /// RelayOn / RelayOff drive the camera's alarm outputs (configManager.cgi AlarmOut[n].Mode).
  /// </summary>
  class ItcCamera : Camera {

    HttpWebRequest m_req;
    HttpWebResponse m_response;
    protected string url { get; set; }
    enum ReadState {
      eStartNew   ,
      eReadHeader ,
      eReadImageLength ,
      eReadImage ,
      eReadTimeout
    }
    bool RUN = true;
    BinaryReader binaryReader;

    ReadState actualState = ReadState.eStartNew;
    PlateInfo m_plateITC = new PlateInfo();
    int headerLength = 0;
    int imageLength = 0;
    protected string tIP = "*IP*";
    readonly Action<PlateInfo, int> m_onPlate;
    PlateInfo m_lastRead = new PlateInfo();
    Thread m_reader;

    /// <summary>
    /// manual is true where the lane's ITC state is Manual, relayOutput only for the lane's relay
    /// camera; reading and relays work the same either way.
    /// </summary>
    public ItcCamera(Camera cam, Action<PlateInfo, int> onPlate, bool manual, bool relayOutput) : base(cam) {
      m_onPlate = onPlate;
      // The *IP* placeholder is replaced with the camera address on every request in
      // GetResponseFromServer.
      url = $"http://{tIP}/cgi-bin/snapManager.cgi?action=attachFileProc&Flags[0]=Event&Events=[All]";
    }

    /// <summary>
    /// Starts reading the event stream on its own thread; a camera without an address reads nothing.
    /// </summary>
    public override void Init() {
      if (string.IsNullOrEmpty(m_IP) || (m_reader != null && m_reader.IsAlive))
        return;
      RUN = true;
      m_reader = new Thread(() => {
        while (RUN) {
          try {
            Start();
          } catch (Exception ex) {
            Logger.Log($"ITC: {ex}");
            Thread.Sleep(1000);
          }
        }
      }) { IsBackground = true };
      m_reader.Start();
    }

    public override void Stop() {
      RUN = false;
      if (m_req != null) m_req.Abort();
      if (m_reader != null) m_reader.Join(5000);
    }

    /// <summary>
    /// A copy of the last plate read with its image (NOPLATE and no image before the first one).
    /// </summary>
    public PlateInfo GetPictureWithPlate() {
      PlateInfo last = m_lastRead;
      return new PlateInfo { m_plate = last.m_plate, m_byteImg = last.m_byteImg, m_region = last.m_region,
        m_country_str = last.m_country_str, m_resolution = last.m_resolution };
    }

    public bool RelayOn(int relay, int timeout) {
      return SetAlarmOut(relay, 1, timeout);
    }

    public bool RelayOff(int relay, int timeout) {
      return SetAlarmOut(relay, 0, timeout);
    }

    /// <summary>
    /// Sets alarm output relay to mode 1 (forced on) or 0 (automatic, i.e. off). False for relay -1
    /// (none set) or when the camera does not answer OK within timeout ms.
    /// </summary>
    private bool SetAlarmOut(int relay, int mode, int timeout) {
      if (relay == -1) return false;
      try {
        HttpWebRequest req = (HttpWebRequest) WebRequest.Create($"http://{m_IP}/cgi-bin/configManager.cgi?action=setConfig&AlarmOut[{relay}].Mode={mode}");
        req.Credentials = new NetworkCredential(m_user, m_password);
        req.Timeout = timeout;
        req.ReadWriteTimeout = timeout;
        using (HttpWebResponse res = (HttpWebResponse) req.GetResponse())
        using (StreamReader reader = new StreamReader(res.GetResponseStream())) {
          return reader.ReadToEnd().StartsWith("OK");
        }
      } catch (Exception ex) {
        Logger.Log($"ITC relay {relay}: {ex.Message}");
        return false;
      }
    }

    public void Start() {
      // Reconnects forever until RUN is cleared. After a 500 error it waits 10 s, after a failed
      // connect 5 s (Mono words it ConnectFailure), and otherwise it retries at once.
      while (RUN) {
        string res = GetResponseFromServer();
        if (res.Contains("error: (500)") == true) {
          Thread.Sleep(10000);
        } else if (res.Contains("Unable to connect") == true || res.Contains("ConnectFailure")) {
          Thread.Sleep(5000);
        }
      }
    }
    /// <summary>
    /// Does one step of the stream parser: text length, text header, image length, image, then back
    /// to the start. Only a failed text length ends the loop.
    /// </summary>
    private ReadState DoNext() {
      switch (actualState) {
        case ReadState.eStartNew:
          headerLength = GetTextLength();
          if (headerLength == -1)
            actualState = ReadState.eReadTimeout;
          else
            actualState = ReadState.eReadHeader;
          break;
        case ReadState.eReadHeader:
          byte[] header = binaryReader.ReadBytes(headerLength);
          string plate = VyparsujZnacku(header);
          m_plateITC.m_plate = plate;
          headerLength = 0;
          actualState = ReadState.eReadImageLength;
          break;
        case ReadState.eReadImageLength:
          imageLength = GetImageLength();
          actualState = ReadState.eReadImage;
          break;
        case ReadState.eReadImage:
          byte[] image = binaryReader.ReadBytes(imageLength);
          headerLength = 0;
          // The image is copied into the plate, which becomes the last read and goes to the callback.
          m_plateITC.m_byteImg = (byte[])image.Clone();
          if (m_plateITC.m_byteImg != null) {
            m_plateITC.m_resolution = base.m_res;
            m_lastRead = m_plateITC;
            m_onPlate(m_plateITC, 0);
          }
          actualState = ReadState.eStartNew;
          break;
      }
      return actualState;
    }

    private string VyparsujZnacku(byte[] header) {
       try {
          var strHeader = System.Text.Encoding.Default.GetString(header);
        Logger.Log($"VYPARSUJ ZNACKU head.Contains(Text = ): {strHeader.Contains("Text=")}");
        if (header != null && strHeader.Contains("Text=")) {
          // The value is the text after "Text=" up to the next CR LF, as the camera ends its lines.
          // If none follows, Substring throws and NoPlate is returned.
          int start = strHeader.IndexOf("Text=") + 5;
          int end = strHeader.IndexOf("\r\n", start);
          string ret = strHeader.Substring(start, end - start);
          // This replaces m_plateITC, which drops any earlier image. DoNext then stores the
          // returned text into the new object.
          m_plateITC = new PlateInfo();
          return ret;
        }
      } catch(Exception ex) { Logger.Log($"VYPARSUJ ZNACKU ex: {ex}"); }
      return NoPlate;
    }

    private int GetTextLength() {
      try {
        int ret = -1;
        // Any exception here, including a non-numeric length, returns -1, which ends the current
        // stream.
        if (!binaryReader.BaseStream.CanRead) return -1;
        byte a = binaryReader.ReadByte();

        if (a == 1.3) {
          binaryReader.ReadBytes(56);
        } else {
          binaryReader.ReadBytes(54);
        }

        byte[] dLen = new byte[10];

        byte singleByte = 0;
        int i = 0;

        // The decimal length digits are read up to CR, and at most 9 digits are accepted. Bytes
        // not written stay 0 in dLen before parsing.
        while ((singleByte = binaryReader.ReadByte()) != 0x0d) {
          dLen[i] = singleByte;

          if (i == 9) { return -1; }

          i++;
        }

        // These 3 bytes are skipped, which moves past the rest of the line ending before the body.
        binaryReader.ReadBytes(3);

        string strInt = System.Text.Encoding.Default.GetString(dLen);
        ret = Int32.Parse(strInt);
        // Two extra bytes are added so that the trailing line break after the text block is read
        // together with the header.
        ret = ret + 2;
        return ret;
      } catch (Exception) {
        return -1;
      }

    }

    private int GetImageLength() {
      try {
        int ret = -1;
        // This prefix before the length digits is a fixed 55 bytes, unlike the 54 or 56 used for
        // the text part.
        binaryReader.ReadBytes(55);


        byte[] dLen = new byte[10];

        byte singleByte = 0;
        int i = 0;

        while ((singleByte = binaryReader.ReadByte()) != 0x0d) {
          dLen[i] = singleByte;

          if (i == 9) { return -1; }

          i++;
        }

        binaryReader.ReadBytes(3);

        string strInt = System.Text.Encoding.Default.GetString(dLen);
        ret = Int32.Parse(strInt);
        return ret;
      } catch (Exception) {
        return -1;
      }
    }

    /// <summary>
    /// metoda pro dotaz na server ,pripraveni streamu pro binary reader 
    /// provolani binary reader zpracovavajici stream
    /// </summary>
    /// <returns></returns>
    public string GetResponseFromServer() {
      try {
        string ret = "";
        string newUrl = url.Replace(tIP, m_IP);
        m_req = (HttpWebRequest) HttpWebRequest.Create(newUrl);
        m_req.Credentials = new NetworkCredential(m_user, m_password);
        m_req.AllowAutoRedirect = true;
        m_req.ContentType = "image/jpeg";
        m_req.KeepAlive = true;
        m_req.Method = "GET";
        // The request is sent as HTTP/1.0, and each blocking read times out after 3 s. A timeout
        // ends the parse loop through the -1 length path.
        m_req.ProtocolVersion = HttpVersion.Version10;
        m_req.Timeout = m_timeout;
        m_req.ReadWriteTimeout = 3000;
        m_response = (HttpWebResponse) m_req.GetResponse();
        if (m_response.StatusCode == HttpStatusCode.OK) {
          using(Stream stream = m_response.GetResponseStream()) {
            binaryReader = new BinaryReader(stream);
            // Each stream is parsed from its start: the state a timeout left behind would end it at once.
            actualState = ReadState.eStartNew;
            #region read header length i/and image length
            //  hl hl hlxl xhl imgsize4
            //  4b text 2b crlf 2b crlf, v headru zacina header/field na 392b od konce hl=length of field 4b, hlxl: headerlenght = 3b
            // imgSize = 4b  najdu zacatek imgsize konec = imgsize = length of img and x 496 , header1 = need x fields 
            #endregion
            while (RUN) {
              ReadState s = DoNext();
              if (s == ReadState.eReadTimeout) {
                break;
              }
            }
            // This is returned whenever the stream ends, whether or not plates were processed.
            return "<PLATE>NOPLATE</PLATE>" + Environment.NewLine;
          }
        }
        m_req.Abort();
        m_response.Close();
        return $"<msg>{ret}</msg>{Environment.NewLine}";
      } catch(WebException ex) {
        if (m_req != null) m_req.Abort();
        if (m_response != null) m_response.Close();
        Logger.Log($"ITC: {ex}");
        return "<msg>" + ex.Message + "</msg>" + Environment.NewLine;
      }
    }
  }
}
