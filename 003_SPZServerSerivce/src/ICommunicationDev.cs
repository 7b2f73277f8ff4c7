using System.Net.Sockets;

namespace SPZServerSerivce{
  /// <summary>
  /// univerzalni komunikacni interface 
  /// </summary>
  interface ICommunicationDev {
    bool Connect(string ip, int port);
    bool Connect();
    void Disconect();
    string ReceiveData();
    int GetPort();
    bool IsServer();
    void SendMsg(byte[] msg);
    void ListenForClients();
  }
}
