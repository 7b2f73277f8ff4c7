using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Timers;
using SPZCommons;

namespace SPZServerSerivce {
  /// <summary>
  /// Serial-port device that watches a COM port and raises OnReceived with framed text cut out of
  /// each read. Only Connect, Disconect and OnTimer do work; the other interface members throw
  /// NotSupportedException.
  /// </summary>
  internal class COMComunication : ICommunicationDev {
      public Timer m_timer { get; set; } = new Timer();

      public int StopBits { get; set; } = 2;
      public int Parity   { get; set; } = 0;
      public int DataBits { get; set; } = 8;
      public int Handshake { get; set; } = 0;
      public int ComPort  { get; set; } = 1;
      public int Baud     { get; set; } = 9600;
      public int counter  { get; set; } = 0;
      public DateTime LastDataTime { get; set; } = DateTime.Now;

      public Dictionary<string, string> StartKeyEndValue { get; set; } = new Dictionary<string, string>();
     
      /// <summary>
      /// The watchdog timer starts here, before any Connect call. OnTimer does nothing until
      /// Connect has made MySerialPort.
      /// </summary>
      public COMComunication(int comport) {
      ComPort = comport;
      m_timer.Elapsed += OnTimer;
      m_timer.Interval = 5000;
      m_timer.Start();
    }

    public SerialPort MySerialPort { get; set; }
    // Set by Connect and cleared by Disconect: the watchdog reopens the port only while it is wanted.
    private bool m_wanted = false;
    private readonly object m_lock = new object();
    public bool Connect(string ip, int port)
    {
      try {
        m_wanted = true;
        // The assignment inside the string also stores the port number in ComPort, so a later
        // reconnect through Connect() reopens the same port.
        MySerialPort = new SerialPort("COM" + (ComPort = port));
        MySerialPort.BaudRate = Baud;
        // Parity, StopBits and Handshake are cast straight from ints to the SerialPort enums, so
        // each stored int must be a valid member of its enum.
        MySerialPort.Parity = (Parity)Parity;
        MySerialPort.StopBits = (StopBits)StopBits;
        MySerialPort.DataBits = DataBits;
        MySerialPort.Handshake = (Handshake)Handshake;
        MySerialPort.RtsEnable = true;
        // This overload sets an 8-byte ReadBufferSize, but the parameterless Connect used by the
        // watchdog does not.
        MySerialPort.ReadBufferSize = 8;
        MySerialPort.DataReceived += DataReceivedHandler;
        MySerialPort.ErrorReceived += ErrorReceivedHandler;
        Open();

        return true;
      } catch (Exception error) {
        Logger.Log(error, MethodBase.GetCurrentMethod().Name);
        // If new SerialPort threw, MySerialPort can still be null here, and Close would then throw
        // out of the catch block.
        MySerialPort.Close();
      }
      return false;
    }

    public bool Connect() {
      try {
        m_wanted = true;
        MySerialPort = new SerialPort("COM" + ComPort);
        MySerialPort.BaudRate = Baud;
        MySerialPort.Parity = (Parity) Parity;
        MySerialPort.StopBits = (StopBits) StopBits;
        MySerialPort.DataBits = DataBits;
        MySerialPort.Handshake = (Handshake) Handshake;
        MySerialPort.RtsEnable = true;
        MySerialPort.DataReceived += DataReceivedHandler;
         MySerialPort.ErrorReceived += ErrorReceivedHandler;
        Open();
        
        return true;
      } catch (Exception error) {
        Logger.Log(error, MethodBase.GetCurrentMethod().Name);
        MySerialPort.Close();
      }
      return false;
    }

    /// <summary>
    /// Opens MySerialPort. Mono's SerialPort never raises DataReceived, so under Mono a thread hands
    /// what arrives to DataReceivedHandler until the port is closed or fails.
    /// </summary>
    private void Open() {
      SerialPort port = MySerialPort;
      port.Open();
      if (Type.GetType("Mono.Runtime") == null)
        return;
      new System.Threading.Thread(() => {
        try {
          while (port.IsOpen) {
            if (port.BytesToRead > 0)
              DataReceivedHandler(port, null);
            System.Threading.Thread.Sleep(20);
          }
        } catch (Exception error) {
          Logger.Log(error, "COMComunication.Open");
        }
      }) { IsBackground = true }.Start();
    }

    private void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)  {
      Logger.Log($"ERROR COMPORT DATA RECIEVED {ComPort}");
      // A line error is handled like silence: OnTimer reconnects only if no data has arrived for
      // more than 5 seconds.
      OnTimer(null, null);
    }

    public delegate void ReceiveDataHandler(object sender, EventArgs e);
    public event ReceiveDataHandler OnReceived;
    private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e) {
      try  {
        LastDataTime = DateTime.Now;
        SerialPort sp = sender as SerialPort;
        string ret = sp.ReadExisting();
        foreach (string key in StartKeyEndValue.Keys) {
          string start = key;
          string end = StartKeyEndValue[key];
          Logger.Log("**" + ret + "_");
          string data = string.Empty;
          // A start or end marker that is not found counts as index 0 rather than -1, so the
          // branches below never get a negative offset.
          int from = ret.IndexOf(start, StringComparison.Ordinal) == -1 ? 0 : ret.IndexOf(start, StringComparison.Ordinal);
          int to = ret.IndexOf(end, StringComparison.Ordinal) == -1 ? 0 : ret.IndexOf(end, StringComparison.Ordinal);
          var startToEnd = (to - from);

            if (ret.Contains(start)) {
                if (startToEnd > 0) {
                  // The +1 keeps the first character of the end marker. For example, with start at
                  // 2 and end at 7, the slice is 6 characters, indexes 2 to 7.
                  data = ret.Substring(from, startToEnd + 1);
                  OnReceived?.Invoke(data, e);
                } else {
                  // If there is no end marker, or it comes before the start, everything from the
                  // start marker to the end of the read is passed on.
                  data = ret.Substring(from, ret.Length - from);
                  OnReceived?.Invoke(data, e);
                }
            } else if (ret.Contains(end)) {
                // If only the end marker arrived, the text from index 0 through its first
                // character is passed on.
                data = ret.Substring(from, to + 1);
                OnReceived?.Invoke(data, e);
            }
        }
      } catch (Exception error) {
        Logger.Log(error, MethodBase.GetCurrentMethod().Name);
      }
    }

    public void Disconect() {
      try {
        m_wanted = false;
        MySerialPort.Close();
      } catch (Exception error) {
        Logger.Log(error, MethodBase.GetCurrentMethod().Name);
      }
    }

    public string ReceiveData() {
      throw new NotSupportedException();
    }

    public int GetPort() {
      throw new NotSupportedException();
    }

    public bool IsServer() {
      throw new NotSupportedException();
    }

    public void SendMsg(byte[] msg) {
      throw new NotSupportedException();
    }

    public void ListenForClients() {
      throw new NotSupportedException();
    }

    public void OnTimer(Object source, Object e) {
      try {
        // The port is reopened when it has been open but silent for more than 5 seconds, or when
        // it is wanted but closed (its opening failed), and this is checked every 5 seconds by the
        // timer. The lock keeps a line error's call and the timer's from reconnecting together.
        lock (m_lock) {
          if (MySerialPort != null && (MySerialPort.IsOpen ? DateTime.Now > LastDataTime.AddSeconds(5) : m_wanted)) {
            Logger.Log($"RECCONECT ComPort: {ComPort} ");
            Disconect();
            Connect();
          }
        }
      } catch (Exception error) {
        Logger.Log(error, MethodBase.GetCurrentMethod().Name);
      }
    }
  }
}
