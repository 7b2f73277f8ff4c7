// Stands in for a serial speed sensor (a device) on the COM port of a <COM> lane, which 003's
// COMComunication reads at 9600 baud, 8 data bits, no parity, 2 stop bits. The port is a pty made
// by socat, its device linked at the path given: "COM5" in the service's working folder is where
// the lane's SerialPort finds port 5 under Mono. Each line typed on standard input is one reading,
// sent framed as the lane's input expects it: <start><line><end>, the texts around <speed> in the
// input's tcpID, "<r>" standing for a carriage return. A line "000" is the sensor's "no car".
//
//   SpeedSensor <device link> [start [end]]      e.g. SpeedSensor COM5 "" "<r>"
//
// It prints "ready: <device link>" once the port is there, then "sent: <frame>" for each reading.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SpeedSensor
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 3)
            {
                Console.Error.WriteLine("usage: SpeedSensor <device link> [start [end]]");
                return 2;
            }
            string link = Path.GetFullPath(args[0]);
            string start = Frame(args.Length > 1 ? args[1] : "");
            string end = Frame(args.Length > 2 ? args[2] : "<r>");
            try
            {
                // socat writes what it reads on its standard input to the pty and never reads the
                // pty, so the lane may close and open the port again as often as it likes.
                var psi = new ProcessStartInfo("socat", "-u STDIN PTY,raw,echo=0,link=\"" + link + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                };
                using (Process socat = Process.Start(psi))
                {
                    for (int i = 0; i < 100 && !File.Exists(link) && !socat.HasExited; i++)
                        Thread.Sleep(50);
                    if (!File.Exists(link))
                    {
                        Console.Error.WriteLine("socat made no pty at " + link);
                        return 1;
                    }
                    Console.WriteLine("ready: " + link);

                    StreamWriter port = socat.StandardInput;
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line == "")
                            continue;
                        port.Write(start + line + end);
                        port.Flush();
                        Console.WriteLine("sent: " + (start + line + end).Replace("\r", "<r>"));
                    }
                    port.Close();
                    socat.WaitForExit(2000);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>A framing text as the lane's tcpID writes it: "<r>" is a carriage return.</summary>
        static string Frame(string text)
        {
            return text.Replace("<r>", "\r");
        }
    }
}
