using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using SPZCommons;
using System.Threading;

namespace SPZServerSerivce{
   
  /// <summary>
  /// trida zajistujici komunikaci s barionetem (ano barionet je univerzalni, tedy muze byt std pouze server)
  /// a nebo v pripade potreby i std client)
  /// </summary>
  class BarixComunication : ICommunicationDev {
    public string ipAddress { get; set; }
    private NetworkStream m_stream = null;
    private TcpClient m_client = null;
    private TcpListener m_server = null;
    
    private int m_port;
    private int m_timeout;

    protected System.Timers.Timer m_timer = null;
    private Thread listenThread;

    private bool bRun    = false;
    private bool bEnd    = false;
    private bool isTCPServer = false;

    public BarixComunication(bool isServer = false) {
      m_port = BarixInfo.defaultBarixPort;
      // The same 10 s value sets the heartbeat interval, which is only used in client mode.
      m_timeout = 10000;

      isTCPServer = isServer;
      bEnd = false;
      m_clients = new List<TcpClient>();
      m_clientsLock = new object();

      m_timer = new System.Timers.Timer();
      m_timer.Interval = m_timeout;
      m_timer.Elapsed += OnTimer;
    }
    /// <summary>
    /// nejake inicializace
    /// </summary>
    /// <param name="ip"></param>
    /// <param name="port"></param>
    /// <returns></returns>
    public bool Connect(string ip, int port) {
      try {
        
        bRun = true;
        bEnd = false;
        ipAddress = ip;
        m_port = port;

        // In client mode nothing connects here. The first timer tick fails on the null stream, and
        // its catch block then calls Connect.
        if (ipAddress != "" && !isTCPServer) m_timer.Start();
        if (isTCPServer) Connect();
      } catch (Exception ex) {
        Logger.Log(ex, "");
        return false;
      }
      return true;
    }

    /// <summary>
    /// ukonceni komunikace
    /// </summary>
    public void Disconect() {
      try {
        m_timer.Stop();
        bEnd = true;
        bRun = false;

        // Clients are closed but never removed, so the list keeps disposed clients until
        // ReceiveData removes them.
        lock (m_clientsLock) {
          foreach (TcpClient itm in m_clients) {
            itm.Close();
          }
        }
        if (m_client != null) m_client.Close();
        if (m_server != null) m_server.Stop();
        m_stream = null;
        // The stopped listener ends the accept thread; it is aborted only if it does not end (under
        // Mono an abort that meets the thread's own SocketException brings the process down).
        if (listenThread != null && !listenThread.Join(1000)) listenThread.Abort();
      } catch (Exception ex) {
        Logger.Log(ex, "");
        m_stream = null;
      }
    }

    private object m_clientsLock = null;

    /// <summary>
    /// heart beat pro server client mozna bude eliminovano vypinanim barixu
    /// </summary>
	  /// <param name="source"></param>
	  /// <param name="e"></param>
    public void OnTimer(Object source, Object e) {
      try {
        // The timer is stopped while writing so that ticks do not overlap. It is only restarted
        // after a successful write, or after reconnecting and a 10 s pause.
        m_timer.Stop();

        /// zprava pro firmware barix F_HB - get_io 1 (1 rele - zde snow)
        /// 1 = 0,01s 2 = 0,02s ... 10 = 0,1s  getIO 0,2 snow info
        string sendMessage = "getio,1\r";

        Byte[] data = System.Text.Encoding.ASCII.GetBytes(sendMessage);
        m_stream.Write(data, 0, data.Length); //zde vstupuje barix odesle ip kterou ten barix umi k "getio" => 1 pokud nejaka ip umi => heartbeat udrzuje spojeni nastavene parskrat za min
        m_stream.Flush();
        m_timer.Start();
      } catch (Exception) {
        /// dojde k chybe pokud server unspodlek a spoje s klientem
        Logger.Log(string.Format("ODPOJENY BARIONET: {0}:{1}", ipAddress, m_port));
        if (ipAddress != "" && !isTCPServer) {
          Connect();
          Thread.Sleep(10000);
          m_timer.Start();
        }
      }
    }
    public bool Connect() {
      try {
        /// zavolam rebuild spojeni
        Logger.Log(string.Format("PRIPAJAM... BARIONET: {0}:{1}", ipAddress, m_port));
        if (isTCPServer) {
          if (m_server != null) m_server.Stop();
          m_server = new TcpListener(IPAddress.Any, m_port);
          // Stops any earlier accept thread before binding a new one to the same port.
          if (listenThread != null && !listenThread.Join(1000)) listenThread.Abort();

          listenThread = new Thread(new ThreadStart(ListenForClients));
          listenThread.Start();
        } else {
          m_timer.Stop();
          if (bRun && ipAddress != "" && !isTCPServer) {
            if (m_client != null) m_client.Close();
            m_client = new TcpClient(ipAddress, m_port);
            m_stream = m_client.GetStream();
            m_stream.WriteTimeout = 3000;
            m_timer.Start();
          } else {
            return false;
          }
        }
      } catch (Exception ex) {
        Logger.Log(ex, "");
        return false;
      }
      Logger.Log(string.Format("PRIPOJENY BARIONET: {0}:{1}", ipAddress, m_port));
      return true;
    }

    public string ReceiveData() {
      try {
        string answer = "";

        if (isTCPServer) {
          /// cte vsechny klienty  
          lock (m_clientsLock)
          foreach (TcpClient item in m_clients.ToArray()) {
            NetworkStream tmpStream = null;
            if (item.Connected == false) {
              m_clients.Remove(item);
              continue;
            }

            try {
              tmpStream = item.GetStream();
            } catch {
              m_clients.Remove(item);
              continue;
            }
            
            if (tmpStream.CanRead) {
              Byte[] data = new byte[255];
              int length = 0;

              // Reads only the data already buffered and never waits, so a reply that is still
              // arriving is returned in pieces.
              while (tmpStream.DataAvailable) {
                length = tmpStream.Read(data, 0, data.Length);
                answer += Encoding.ASCII.GetString(data, 0, length);
              }
            }
          }
          return answer;
        }

        if (m_stream == null) return "";

        if (m_stream.CanRead) {
          Byte[] data = new byte[255];
          int length = 0;

          while (m_stream.DataAvailable) {
            length = m_stream.Read(data, 0, data.Length);
            answer += Encoding.ASCII.GetString(data, 0, length);
          }
        }

        return answer;
      } catch (Exception ex) {
        Logger.Log(ex, "");
        return "";
      }
    }

    public TcpListener GetServer() {
      return m_server;
    }

    public int GetPort() {
      return m_port;
    }

    public bool IsServer() {
      return isTCPServer;
    }

    /// <summary>
    /// posilani czethnutych dat 
    /// </summary>
    /// <param name="rele">cislo rele</param>
    /// <param name="sekundy">doba sepnuti rele</param>
    /// <param name="msgTCP">vlastni zprava misto prikazu setio</param>
    public bool SendData(int rele, int sekundy, string msgTCP = "") {
      try {
        Logger.Log("into ->SD rele: " + rele + " Hold=" + sekundy + " s" + Environment.NewLine);
        // With no client stream, which is always the case in server mode, the call reports success
        // without sending anything.
        if (m_stream == null) {
          //ez dostavame ked Barix odpaja a znova pripaja (TCP Server) hrozi to ak je potom plna konzola (stale ju prepisuje) 
          Logger.Log("SEND_DATA BX_m_strean is null");
          return true;
        }

        // The hold time is sent in units of 0.1 s. For example, 3 seconds is sent as 30, giving
        // "setio,2,30\r" for relay 2.
        string strSend = "setio," + rele + "," + (sekundy * 10) + "\r";
        if (msgTCP != "") {
          strSend = msgTCP;
        }
        byte[] data = Encoding.ASCII.GetBytes(strSend); //convertuje na casti = ASCī

        if (m_stream.CanWrite) {
          try {
            m_stream.Write(data, 0, data.Length);
            Logger.Log("100% ODOSLANE :) (rele: " + rele + " Hold=" + sekundy + string.Format("s) IP: {0}:{1}", ipAddress, m_port) + Environment.NewLine + Environment.NewLine);
            m_stream.Flush();
          } //sem chodlo pri spusteni windows 2008 "Barix_SendData_TCP __ female relay_NG" ale 1.2.2016 by mali spravit TcpClient Log :)
          catch { /// femelay_nG-> nepodareny pokus o write do streamu (disconmnected barix )
            Logger.Log("SD Nepodareny Write to stream");
            this.Disconect();
            Logger.Log("SD Nepodareny Write to stream Disconnect");
            // bRun is set back to true after Disconect so that Connect will rebuild the client.
            bRun = true;
            this.Connect();
            Logger.Log("SD Nepodareny Write to stream Reconect");
            return false;
          }
        }
        return true;
      } catch (Exception ex) {
        Logger.Log(ex, "");
        return false;
      }
    }

    public void SendMsg(byte[] msg) {
      try {
        lock (m_clientsLock)
        foreach (TcpClient item in m_clients) {
          try {
            NetworkStream tmpStream = item.GetStream();

            if (tmpStream.CanWrite) {
              try {
                tmpStream.Write(msg, 0, msg.Length);
                tmpStream.Flush();
              } catch (Exception ex) {
                Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
              }
            }
          } catch (Exception ex) {
            Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
          }

        }
      } catch (Exception ex) {
        Logger.Log(ex, "");
      }
    }

    List<TcpClient> m_clients;
    /// <summary>
    /// Accepts clients until bEnd is set. The loop stops only when Disconect stops the listener or
    /// aborts the thread.
    /// </summary>
    public void ListenForClients() {
      try {
        m_server.Start();

        while (!bEnd) {
          //blocks until a client has connected to the server
          TcpClient client = m_server.AcceptTcpClient();
          NetworkStream tmpStream = client.GetStream();
          tmpStream.WriteTimeout = 3000;
          lock (m_clientsLock) m_clients.Add(client);
        }
      } catch (Exception ex) {
        Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
      }
    }

    private void HandleClientComm(object client)
    {
      try
      {
        TcpClient tcpClient = (TcpClient)client;
        NetworkStream tmpStream = tcpClient.GetStream();
        tmpStream.WriteTimeout = 3000;
        lock (m_clientsLock) m_clients.Add(tcpClient);
      }
      catch (Exception ex) {
        Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
      }
    }
  }
}
