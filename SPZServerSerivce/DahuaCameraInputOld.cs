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

    protected  PlateInfo m_plateITC = new PlateInfo();
    public delProcesuj OnProcesuj { get; set; } = null;
    internal delegate void delProcesuj();
    public DahuaCameraInputOLD(string inputName, ESPZEngineVersion engineVersion, EngineSettings engineSettings) : base(inputName,engineVersion, engineSettings) {
      m_inp.m_type = ESPZInputType.eDisabled;
      m_lastPlate = new PlateInfo();
      m_bLastWasSave = false;
      m_bLastCount = 1;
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
        // GV inputs never save. The constructor disables the input (eDisabled), so something else
        // must change its type before saves can happen.
        if (m_inp.m_type == ESPZInputType.eDisabled) { ///pokud je GV tak ho zakazeme :) pouze ITC
          return false;
        }
                                   //definuji podminku pri kterou ulozim jinak zahazuji
        bool bok = false;
        DateTime start = DateTime.Now;
        if (emergency == (int)ESPZcamAemerg.eEmerg) {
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

    /// <summary>
    /// Reads the camera's event stream (ItcCamera) until it ends; each plate read becomes
    /// m_plateITC and goes to OnProcesuj, which must be assigned first.
    /// </summary>
    public void Start() {
      new ItcCamera(m_camera, (plate, emergency) => { m_plateITC = plate; OnProcesuj.Invoke(); }, false, false).Start();
    }
    /// <summary>
    /// rozlousklani image binary code
    /// </summary>
    /// <returns></returns>
    public Image Base64ToImage(string base64String)
    {
      // Convert Base64 String to byte[]
      byte[] imageBytes = Convert.FromBase64String(base64String);
      // Image.FromStream needs its stream kept open for the image's whole life, so the stream is
      // left to the image rather than disposed here.
      MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
      // Convert byte[] to Image
      return Image.FromStream(ms, false, false);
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
        return Convert.ToBase64String(imageBytes);
      }
    }

    

  }
}
