using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SPZCommons;

namespace TcpVysielac
{
    /// <summary>
    /// The TCP output server of one input: clients connect to the lane's port, every message goes to
    /// all of them, and what a client answers is kept for the message it answers.
    /// </summary>
    class TcpServerZALVINIA
    {
        /// <summary>
        /// How long GetResponse waits for an answer, in ms.
        /// </summary>
        public const int responseTimeout = 500;
        /// <summary>
        /// Id given back when the message reached no client; the caller ignores it.
        /// </summary>
        public const long noMessage = 1;

        private TcpListener m_listener = null;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private readonly Dictionary<long, string> m_responses = new Dictionary<long, string>();
        private long m_lastId = noMessage;

        public void Start(int port)
        {
            Start(new TcpListener(IPAddress.Any, port));
        }

        public void Start(TcpListener listener)
        {
            m_listener = listener;
            m_listener.Start();
            new Thread(() => AcceptClients(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            try
            {
                if (m_listener != null) m_listener.Stop();
                m_listener = null;
                lock (m_clients)
                {
                    foreach (TcpClient client in m_clients) client.Close();
                    m_clients.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "");
            }
        }

        /// <summary>
        /// Sends the message to every connected client and returns its id, or noMessage when no
        /// client got it. The only caller passes false for the flag, and nothing tells what true
        /// would change.
        /// </summary>
        public long SetMessageByte(byte[] message, bool flag)
        {
            lock (m_clients)
            {
                // Only the last message's answer is kept.
                lock (m_responses) m_responses.Clear();
                // The id is the last one before the message goes out, so a quick answer is kept for it.
                long id = ++m_lastId;
                bool sent = false;
                foreach (TcpClient client in m_clients.ToArray())
                {
                    try
                    {
                        client.GetStream().Write(message, 0, message.Length);
                        sent = true;
                    }
                    catch (Exception)
                    {
                        client.Close();
                        m_clients.Remove(client);
                    }
                }
                return sent ? id : noMessage;
            }
        }

        /// <summary>
        /// What the clients answered to the message with this id, waiting up to responseTimeout
        /// for it; "" when nothing came.
        /// </summary>
        public string GetResponse(long id)
        {
            lock (m_responses)
            {
                DateTime end = DateTime.Now.AddMilliseconds(responseTimeout);
                TimeSpan left;
                while (id != noMessage && !m_responses.ContainsKey(id) && (left = end - DateTime.Now) > TimeSpan.Zero)
                    Monitor.Wait(m_responses, left);
                string response;
                if (!m_responses.TryGetValue(id, out response))
                    return "";
                m_responses.Remove(id);
                return response;
            }
        }

        private void AcceptClients(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (m_clients) m_clients.Add(client);
                    new Thread(() => ReadAnswers(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Text a client sends is the answer to the last message sent.
        /// </summary>
        private void ReadAnswers(TcpClient client)
        {
            try
            {
                byte[] data = new byte[1024];
                NetworkStream stream = client.GetStream();
                int length;
                while ((length = stream.Read(data, 0, data.Length)) > 0)
                {
                    lock (m_responses)
                    {
                        long id = Interlocked.Read(ref m_lastId);
                        if (id == noMessage)
                            continue;
                        string previous;
                        m_responses.TryGetValue(id, out previous);
                        m_responses[id] = previous + Encoding.UTF8.GetString(data, 0, length);
                        Monitor.PulseAll(m_responses);
                    }
                }
            }
            catch (Exception)
            {
                // The client or the server closed the connection.
            }
        }
    }
}
