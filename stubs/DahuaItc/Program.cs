// Stands in for a Dahua ITC camera (a device) on 127.0.0.1:<port>, behind digest authentication.
// It serves
//   GET /cgi-bin/snapManager.cgi?action=attachFileProc...  the plate event stream: a multipart
//       stream in which each plate read is a text/plain part holding Events[0].Object.Text=<plate>,
//       then an image/jpeg part with the read's picture;
//   GET /cgi-bin/configManager.cgi?action=setConfig&AlarmOut[<n>].Mode=<m>  sets alarm output n
//       (1 forces it on, 0 gives it back to automatic, i.e. off);
//   GET /cgi-bin/snapshot.cgi  the picture of the last read.
// Told "plate <PLATE> <file.jpg>" on its standard input, it sends that read with the JPEG to every
// open event stream, or keeps it until a stream opens. It prints the reads it sends, the streams
// and the alarm output commands it receives.
// Usage: mono DahuaItc.exe <port> <user> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DahuaItc
{
    class Program
    {
        const string Boundary = "myboundary";
        const string Realm = "Login to DahuaItc";
        static readonly string s_nonce = Guid.NewGuid().ToString("N");
        static string s_user, s_password;
        static readonly List<NetworkStream> s_streams = new List<NetworkStream>();
        static readonly List<byte[]> s_pending = new List<byte[]>();
        static byte[] s_lastImage;

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: DahuaItc.exe <port> <user> <password>");
                return 2;
            }
            s_user = args[1];
            s_password = args[2];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            new Thread(ReadCommands) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "plate")
                    SendRead(words[1], File.ReadAllBytes(words[2]));
                else if (words.Length > 0)
                    Console.WriteLine("unknown command: " + line);
            }
        }

        static void WritePart(Stream to, string contentType, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("--" + Boundary + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\n\r\n");
            to.Write(head, 0, head.Length);
            to.Write(body, 0, body.Length);
        }

        static void SendRead(string plate, byte[] jpeg)
        {
            MemoryStream read = new MemoryStream();
            WritePart(read, "text/plain", Encoding.ASCII.GetBytes("Events[0].EventBaseInfo.Code=TrafficJunction\r\n"
                + "Events[0].Object.ObjectType=Plate\r\nEvents[0].Object.Text=" + plate + "\r\n"));
            read.Write(new byte[] { 13, 10 }, 0, 2);
            WritePart(read, "image/jpeg", jpeg);
            byte[] bytes = read.ToArray();
            lock (s_streams)
            {
                s_lastImage = jpeg;
                if (s_streams.Count == 0)
                {
                    s_pending.Add(bytes);
                    Console.WriteLine("plate " + plate + " kept until a stream opens");
                    return;
                }
                foreach (NetworkStream stream in s_streams.ToArray())
                {
                    try
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    catch (IOException)
                    {
                        s_streams.Remove(stream);
                    }
                }
                Console.WriteLine("plate " + plate + " sent");
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    string authorization = null, line;
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
                            authorization = line.Substring(14).Trim();
                    if (request.Length < 2)
                        return;
                    string target = Uri.UnescapeDataString(request[1]);
                    if (!Authorized(request[0], request[1], authorization))
                    {
                        Answer(stream, "401 Unauthorized", "WWW-Authenticate: Digest realm=\"" + Realm + "\", qop=\"auth\", nonce=\"" + s_nonce + "\"\r\n", "text/plain", new byte[0]);
                        return;
                    }
                    if (target.StartsWith("/cgi-bin/snapManager.cgi") && target.Contains("action=attachFileProc"))
                        ServeEvents(stream);
                    else if (target.StartsWith("/cgi-bin/configManager.cgi") && target.Contains("action=setConfig"))
                    {
                        // Only AlarmOut[n].Mode keys are read and printed; any other setConfig key
                        // is ignored but still answered OK, where a real camera would apply it or
                        // report an error.
                        foreach (Match m in Regex.Matches(target, @"AlarmOut\[(\d+)\]\.Mode=(\d+)"))
                            Console.WriteLine("relay " + m.Groups[1].Value + (m.Groups[2].Value == "1" ? " on" : m.Groups[2].Value == "0" ? " off" : " mode " + m.Groups[2].Value));
                        Answer(stream, "200 OK", "", "text/plain", Encoding.ASCII.GetBytes("OK\r\n"));
                    }
                    else if (target.StartsWith("/cgi-bin/snapshot.cgi") && s_lastImage != null)
                        Answer(stream, "200 OK", "", "image/jpeg", s_lastImage);
                    else
                        Answer(stream, "404 Not Found", "", "text/plain", Encoding.ASCII.GetBytes("Error\r\n"));
                }
                catch (IOException)
                {
                }
            }
        }

        static void Answer(Stream stream, string status, string headers, string contentType, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Content-Type: " + contentType
                + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>Sends the stream's head, hands the stream the reads kept for it and keeps it open until the client closes it.</summary>
        static void ServeEvents(NetworkStream stream)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=" + Boundary + "\r\nConnection: close\r\n\r\n");
            lock (s_streams)
            {
                stream.Write(head, 0, head.Length);
                foreach (byte[] read in s_pending)
                    stream.Write(read, 0, read.Length);
                s_pending.Clear();
                s_streams.Add(stream);
            }
            Console.WriteLine("stream opened");
            try
            {
                while (stream.Read(new byte[256], 0, 256) > 0)
                {
                }
            }
            finally
            {
                lock (s_streams)
                    s_streams.Remove(stream);
                Console.WriteLine("stream closed");
            }
        }

        static bool Authorized(string method, string uri, string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Digest "))
                return false;
            Dictionary<string, string> p = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(authorization.Substring(7), @"(\w+)=(?:""([^""]*)""|([^,\s]*))"))
                p[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            string ha1 = Md5(s_user + ":" + Realm + ":" + s_password);
            string ha2 = Md5(method + ":" + (p.ContainsKey("uri") ? p["uri"] : uri));
            string expected = p.ContainsKey("qop")
                ? Md5(ha1 + ":" + s_nonce + ":" + p["nc"] + ":" + p["cnonce"] + ":" + p["qop"] + ":" + ha2)
                : Md5(ha1 + ":" + s_nonce + ":" + ha2);
            return p.ContainsKey("username") && p["username"] == s_user && p.ContainsKey("nonce") && p["nonce"] == s_nonce
                && p.ContainsKey("response") && p["response"] == expected;
        }

        static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
}
