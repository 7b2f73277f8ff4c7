// Stands in for an IP camera (a device): answers every HTTP GET on 127.0.0.1:<port> with the JPEG
// file given on its command line (read again for each request), and asks for basic authentication
// when it is given a user and password. It prints each request it answers. The check is its own:
// under Mono, HttpListener's own Basic challenge now and then leaves the retried request unanswered.
// Usage: mono IpCamera.exe <port> <file.jpg> [user password]
using System;
using System.IO;
using System.Net;
using System.Text;

namespace IpCamera
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: IpCamera.exe <port> <file.jpg> [user password]");
                return 2;
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            string expected = args.Length == 4 ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3])) : null;
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string authorization = context.Request.Headers["Authorization"];
                HttpListenerResponse response = context.Response;
                if (expected == null || authorization == expected)
                {
                    byte[] image = File.ReadAllBytes(args[1]);
                    response.ContentType = "image/jpeg";
                    response.ContentLength64 = image.Length;
                    response.OutputStream.Write(image, 0, image.Length);
                }
                else
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"IpCamera\"");
                }
                response.Close();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + response.StatusCode + (authorization != null ? " with credentials" : ""));
            }
        }
    }
}
