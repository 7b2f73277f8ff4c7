// Stands in for a Barix I/O module (a device): its ASCII commands over TCP as 003's
// BarixComunication speaks them. Commands end with "\r". The lane sends "getio,N" as a heartbeat
// (answered "state,N,0": the stand-in keeps no relay state) and "setio,R,V" to switch relay R (V: 0
// off, 1 on, more: on for V tenths of a second); the module sends "statechange,20N,1" when input N goes on.
//
//   BarixModule <port>                  listens on 127.0.0.1:<port> (0 picks a free one), as the module does
//   BarixModule --connect <host> <port> connects to a lane that is itself a TCP server (isTCPServer)
//
// Standard input: "1".."4" sends "statechange,20N,1" for that input; any other line is sent as it is
// (a lane in TCP-message mode). Every line received is printed as "received: <line>".
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BarixModule
{
    static class Program
    {
        static readonly List<NetworkStream> m_streams = new List<NetworkStream>();

        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 3 && args[0] == "--connect")
                {
                    string host = args[1];
                    int port = int.Parse(args[2]);
                    new Thread(() => ConnectLoop(host, port)) { IsBackground = true }.Start();
                }
                else if (args.Length == 1)
                {
                    var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
                    listener.Start();
                    Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                    new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
                }
                else
                {
                    Console.Error.WriteLine("usage: BarixModule <port> | BarixModule --connect <host> <port>");
                    return 2;
                }

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == "")
                        continue;
                    int input;
                    string text = int.TryParse(line, out input) && input >= 1 && input <= 4 ? "statechange,20" + input + ",1" : line;
                    Send(text + "\r");
                    Console.WriteLine("sent: " + text);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Console.WriteLine("connected: " + client.Client.RemoteEndPoint);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void ConnectLoop(string host, int port)
        {
            while (true)
            {
                try
                {
                    var client = new TcpClient(host, port);
                    Console.WriteLine("connected: " + host + ":" + port);
                    Serve(client);
                }
                catch (SocketException)
                {
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>Reads the lane's commands until it disconnects, printing and answering each.</summary>
        static void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            lock (m_streams) m_streams.Add(stream);
            try
            {
                var pending = new StringBuilder();
                var buffer = new byte[1024];
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, length));
                    string[] parts = pending.ToString().Split('\r', '\n');
                    pending.Clear();
                    // The last part has no terminator yet; a message with none at all (a lane's
                    // TCP reply) counts as complete once nothing more is waiting.
                    int complete = stream.DataAvailable ? parts.Length - 1 : parts.Length;
                    for (int i = 0; i < complete; i++)
                        if (parts[i] != "")
                            Handle(stream, parts[i]);
                    if (complete < parts.Length)
                        pending.Append(parts[parts.Length - 1]);
                }
            }
            catch (Exception)
            {
            }
            lock (m_streams) m_streams.Remove(stream);
            client.Close();
            Console.WriteLine("disconnected");
        }

        static void Handle(NetworkStream stream, string line)
        {
            Console.WriteLine("received: " + line);
            string[] f = line.Split(',');
            int io, value;
            if (f.Length == 2 && f[0] == "getio" && int.TryParse(f[1], out io))
            {
                byte[] answer = Encoding.ASCII.GetBytes("state," + io + ",0\r");
                stream.Write(answer, 0, answer.Length);
            }
            else if (f.Length == 3 && f[0] == "setio" && int.TryParse(f[1], out io) && int.TryParse(f[2], out value))
                Console.WriteLine("relay " + io + (value == 0 ? " off" : value == 1 ? " on" : " on for " + (value / 10.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s"));
        }

        static void Send(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            lock (m_streams)
            {
                foreach (NetworkStream stream in m_streams.ToArray())
                {
                    try
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    catch (Exception)
                    {
                        m_streams.Remove(stream);
                    }
                }
            }
        }
    }
}
