using System;
using System.IO;
using System.Net;
using System.Threading;
using SPZCommons;
using System.Drawing.Imaging;
using System.Drawing;
using System.Text;
using static SPZCommons.ServerCommon;

//camera
namespace SPZServerSerivce{
  /// <summary>
  /// trida pracujici s aktualni Dahua kamerou jak GV tak ITC
  /// </summary>
  class DahuaCameraInputOLD : FreeFlowInput {

    HttpWebRequest m_req;
    HttpWebResponse m_res;
    protected string url { get; set; }
    enum ReadState {
      eStartNew   ,
      eReadHeader ,
      eReadImageLength ,
      eReadImage ,
      eReadTimeout
    }
    public static bool RUN = true;
    BinaryReader binaryReader;

    ReadState actualState = ReadState.eStartNew;
    protected  PlateInfo m_plateITC = new PlateInfo();
    int headerLength = 0;
    int imageLength = 0;
    public delProcesuj OnProcesuj { get; set; } = null;
    internal delegate void delProcesuj();
    protected string tIP = "*IP*";
    public DahuaCameraInputOLD(string inputName, ESPZEngineVersion engineVersion, EngineSettings engineSettings) : base(inputName,engineVersion, engineSettings) {
      m_inp.m_type = ESPZInputType.GV;
      m_lastPlate = new PlateInfo();
      m_bLastWasSave = false;
      m_bLastCount = 1;
      // The *IP* placeholder is replaced with the camera address on every request in
      // GetResponseFromServer.
      url = $"http://{tIP}/cgi-bin/snapManager.cgi?action=attachFileProc&Flags[0]=Event&Events=[All]";
      RUN = true;
    }
    
    /// <summary>
    /// metoda provedxe ulozeni na zaklade udalosti zpracovani znacky
    /// </summary>
    /// <param name="emergency">pokud je 1 tak ukladame emergency znacku</param>
    /// <param name="bpriority">reference boolenu jestli je znacka prioritni, for => gate</param>
    /// <param name="bFolder">bool uklada se imgbase ukladame pro test</param>
    /// <param name="img">obrazek ktery ukladame</param>
    /// <returns></returns>
    public bool ProcessNewInput(int emergency, bool bmoreLogs, ref bool bpriority, bool bFolder = false, object img = null) {
      try {
        // GV inputs never save. The constructor sets the type to GV, so something else must change
        // it before saves can happen.
        if (m_inp.m_type == ESPZInputType.GV) { ///pokud je GV tak ho zakazeme :) pouze ITC
          return false;
        }
                                   //definuji podminku pri kterou ulozim jinak zahazuji
        bool bok = false;
        DateTime start = DateTime.Now;
        if (emergency == 1) {
          PlateInfo pi = new PlateInfo {
              m_byteImg = this.GetPicture(),
              m_resolution = m_camera.m_res,
              m_plate = ServerCommon.EmergPlate
            };
            bok = DoSave(pi, start, emergency, ref bpriority, true);
          } else {
          Logger.Log("MameZnacku_ITC| " + m_plateITC.m_plate + " |+>time:" + start.ToString("HH:mm:ss:ff -->> ") + m_inp.m_id + Environment.NewLine);
          bok = DoSave(m_plateITC, start, 0, ref bpriority, true);
          return bok;
          }
        return bok;
      } catch (Exception e) {
        Logger.Log(e, "");
        return false;
      }
    }

    public void Start() {
      // Reconnects forever until RUN is cleared. After a 500 error it waits 10 s, after a failed
      // connect 5 s, and otherwise it retries at once.
      while (RUN) {
        string res = GetResponseFromServer();
        if (res.Contains("error: (500)") == true) {
          Thread.Sleep(10000);
        } else if (res.Contains("Unable to connect") == true) {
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
          // The image is copied into the plate, and OnProcesuj is then invoked without a null
          // check, so it must be assigned before the stream is read.
          m_plateITC.m_byteImg = (byte[])image.Clone();
          image = null;
          if (m_plateITC.m_byteImg != null) {
            OnProcesuj.Invoke();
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
          // The value is the text after "Text=" up to the next Environment.NewLine. If no newline
          // follows, Substring throws and NoPlate is returned.
          int start = strHeader.IndexOf("Text=") + 5;
          int end = strHeader.IndexOf(Environment.NewLine, start);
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
        byte[] idirBytes;

        if (a == 1.3) {
          idirBytes = binaryReader.ReadBytes(56);
        } else {
          idirBytes = binaryReader.ReadBytes(54);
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
        byte[] textSize = binaryReader.ReadBytes(3);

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
        byte[] idirBytes = binaryReader.ReadBytes(55);


        byte[] dLen = new byte[10];

        byte singleByte = 0;
        int i = 0;

        while ((singleByte = binaryReader.ReadByte()) != 0x0d) {
          dLen[i] = singleByte;

          if (i == 9) { return -1; }

          i++;
        }

        byte[] textSize = binaryReader.ReadBytes(3);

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
        string newUrl = url.Replace(tIP, m_camera.m_IP);
        m_req = (HttpWebRequest) HttpWebRequest.Create(newUrl);
        m_req.Credentials = new NetworkCredential(m_camera.m_user, m_camera.m_password);
        m_req.AllowAutoRedirect = true;
        m_req.ContentType = "image/jpeg";
        m_req.KeepAlive = true;
        m_req.Method = "GET";
        // The request is sent as HTTP/1.0, and each blocking read times out after 3 s. A timeout
        // ends the parse loop through the -1 length path.
        m_req.ProtocolVersion = HttpVersion.Version10;
        m_req.Timeout = m_camera.m_timeout == -1 ? -1 : m_camera.m_timeout;
        m_req.ReadWriteTimeout = 3000;
        m_res = (HttpWebResponse) m_req.GetResponse();
        if (m_res.StatusCode == HttpStatusCode.OK) {
          using(Stream strzr = m_res.GetResponseStream()) {
            binaryReader = new BinaryReader(strzr);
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
        m_res.Close();
        return $"<msg>{ret}</msg>{Environment.NewLine}";
      } catch(WebException ex) {
        if (m_req != null) m_req.Abort();
        if (m_res != null) m_res.Close();
        Logger.Log($"ITC: {ex}");
        return "<msg>" + ex.Message + "</msg>" + Environment.NewLine;
      }
    }
    /// <summary>
    /// rozlousklani image binary code
    /// </summary>
    /// <returns></returns>
    public Image Base64ToImage(string base64String)
    {
      // Convert Base64 String to byte[]
      byte[] imageBytes = Convert.FromBase64String(base64String);
      // Image.FromStream needs its stream kept open for the image's whole life, so it matters that
      // this image is returned while the stream is disposed.
      using (MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length))
      {
      // Convert byte[] to Image
      Image image = Image.FromStream(ms, false, false);
      return image;
      }
    }

    /// <summary>
    /// prevod image do base64 retezce
    /// </summary>
    /// <param name="image"></param>
    /// <param name="format"></param>
    /// <returns></returns>
    public string ImageToBase64(Image image, ImageFormat format)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        // Convert Image to byte[]
        image.Save(ms, format);
        byte[] imageBytes = ms.ToArray();
        // Convert byte[] to Base64 String
        string base64String = Convert.ToBase64String(imageBytes);
        return base64String;
      }
    }

    

  }
}
