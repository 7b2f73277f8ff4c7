/*
 * Declares the operations a communication device must provide: connecting with or without an
 * explicit address and port, disconnecting, sending bytes, receiving text, listening, and a timer
 * callback.
 */
using System;
using System.Net; // IpAddress, IPEndPoint
using System.Net.Sockets; // TcpListener
using System.Text; // Encoding
using System.Drawing.Imaging;
using System.Timers;
using SPZCommons;

namespace SPZServerSerivce
{
	interface ICommunicationDev
	{
		bool Connect(string ip, int port);
		bool Connect();
		void Disconect();
		string ReceiveData();
		int GetPort();
		bool IsServer();
		void SendMsg(byte[] msg);
		void ListenForClients();
		
		void OnTimer(Object source, object e);
	}
}
