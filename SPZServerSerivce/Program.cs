/*
 * Either performs a one-shot service-management action chosen by command-line switches or runs the
 * service: as a console test when interactive, and under the service control manager otherwise.
 * The switches install or remove the executable, start or stop the service, store the main-server
 * setting, and send custom commands to a running service. Global exception and exit handlers log
 * failures and flush the logger's buffer, which Main also flushes in its finally block.
 */
using System;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using SPZCommons;
using System.Security.Permissions;
using System.Configuration.Install;
using System.Windows.Forms;
using System.Reflection;
using System.Security.Principal;
using System.Collections;
using Microsoft.Win32;

namespace SPZServerSerivce
{
	internal static class Defines
	{
		/// <summary>
		/// Custom service control codes must lie in 128–255; SETTINGS_CHANGE is 129 and
		/// CHECK_LICENSE follows as 130, the values the service's OnCustomCommand switches on.
		/// </summary>
		public enum eCommands { SETTINGS_CHANGE = 129, CHECK_LICENSE };
	}

	static class Program
	{
        static void SetRecoveryOptions(string serviceName)
        {
            int exitCode;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Asks for a restart after zero milliseconds on each of the first three failures,
                // with the failure count reset after 24 * 60 * 60 = 86400 seconds; the service
                // name is fixed here.
                startInfo.Arguments = string.Format("failure \"{0}\"  actions= restart/0/restart/0/restart/0 reset= {1}", "SPZServerService", 24 * 60 * 60);
                process.Start();
                process.WaitForExit();

                exitCode = process.ExitCode;
            }

            // A nonzero sc exit code becomes an exception, which the -install branch catches and
            // prints.
            if (exitCode != 0)
                throw new InvalidOperationException();
        }

		[STAThread]
		[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.AllFlags)]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Flushes buffered log output when the process exits, whichever path ends it.
            AppDomain.CurrentDomain.ProcessExit += (sender, eventArgs) =>
            {
                Logger.WriteAndClearBufferAppendstring();
			};
            

            Application.ThreadException += Application_ThreadException;
            Application.ThreadExit += ApplicationOnThreadExit;
            try
			{
				// A true result means a command-line action was handled, so the service itself is
				// not run.
				if (ParseCommandLine(args))
					return;

                // An interactive session runs the service in the console through
                // TestStartupAndStop; otherwise the SCM hosts it.
                if (Environment.UserInteractive == true)
                {
                    SPZServerService _service = new SPZServerService();
                    _service.Disposed += (sender, eventArgs) =>
                    {
                        Logger.WriteAndClearBufferAppendstring();
                    };
                    _service.TestStartupAndStop(args);
                }
				else
				{
					ServiceBase[] ServicesToRun = new ServiceBase[] { new SPZServerService() };
					ServiceBase.Run(ServicesToRun);
				}
			}
            catch (Exception exc)
            {
                Logger.Log("PADLA NIEKTE V MAINE " + exc);
                Console.WriteLine("PADLA NIEKTE V MAINE");
            }

            finally
			{
                Logger.WriteAndClearBufferAppendstring();
            }
		} // Main()

		/// <summary>
		/// Walks the arguments in order and returns true as soon as an action switch is handled;
		/// -server alone keeps scanning after consuming the next argument as its value. For
		/// example, "-server host1 -start" stores host1, then starts the service and returns true
		/// without ApplySettings, while "-server host1" alone reaches the end and calls
		/// ApplySettings. Arguments shorter than two characters or not starting with '-' are
		/// skipped; no match returns false.
		/// </summary>
		static private bool ParseCommandLine(string[] args)
		{
			try
			{
				string arg = "";

				IEnumerator stringEnum = args.GetEnumerator();
				bool bServerFound = false;
				while (stringEnum.MoveNext())
				{
					arg = stringEnum.Current.ToString();

					if ((arg.Length < 2) || (arg[0] != '-'))
						continue;

					switch (arg)
					{
						case "-install":
							try
							{
								string platformSpecificExecutable = AppDomain.CurrentDomain.BaseDirectory;
								platformSpecificExecutable += "SPZServerService.exe";

                                ManagedInstallerClass.InstallHelper(new string[] { platformSpecificExecutable });
							}
							catch (Exception exp)
							{
								Console.WriteLine(" static bool ParseCommandLine EX 1>>>  " + exp);
							}

							try
							{
								// The assembly full name starts with its simple name before the
								// first comma, and Split always yields at least one element.
								var serviceNameString = System.Reflection.Assembly.GetExecutingAssembly().FullName;
								var serviceNameValue = serviceNameString.Split(',');
								if (serviceNameValue.Length != 0)
									SetRecoveryOptions(serviceNameValue[0]);
							}
							catch (Exception exc)
							{
								Console.WriteLine("static bool ParseCommandLine EX 2>>>  " + exc);
							}
							// Returns true even if either step failed, so the service is never run
							// after -install.
							return true;

						case "-remove":
							try
							{
								string platformSpecificExecutable = AppDomain.CurrentDomain.BaseDirectory;
								platformSpecificExecutable += "SPZServerService.exe";
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", platformSpecificExecutable });
							}
							catch (Exception exp)
							{
								Console.WriteLine("static bool ParseCommandLine Ex 3>>>  " + exp);
							}
							return true;
						
						case "-start":
							StartService();
							return true;

						case "-stop":
							StopService();
							return true;

						case "-server":
							// A -server without a value writes nothing, and the service is not run.
							if (!stringEnum.MoveNext())
							{
								Console.WriteLine("-server needs the main server's host");
								return true;
							}
							ChangeSettings("mainServer", stringEnum.Current.ToString());
							bServerFound = true;
							continue;

						case "-test":
                            // No setting is written; ChangeSettings treats this key as a request
                            // to send SETTINGS_CHANGE.
                            ChangeSettings("test", "");
                            return true;
                    }
				}

				if (bServerFound == true)
				{
					ApplySettings();
					return true;
				}
			}
			catch (Exception exc)
			{
				Console.WriteLine("static bool ParseCommandLine Ex 4>>>  " + exc);
			}

			return false;
		}

		static private void InstallService()
		{
		}

		static private void StartService()
		{
			ServiceController c = new ServiceController("SPZServerService");
			// Waits up to five seconds for Running; a failed start or a timeout is swallowed
			// silently.
			try
			{
				TimeSpan timeout = TimeSpan.FromMilliseconds(5000);

				c.Start();
				c.WaitForStatus(ServiceControllerStatus.Running, timeout);
			}
			catch
			{
			}
		}

		static private void StopService()
		{
			ServiceController c = new ServiceController("SPZServerService");
			try
			{
				TimeSpan timeout = TimeSpan.FromMilliseconds(5000);

                Logger.WriteAndClearBufferAppendstring();
				c.Stop();
				c.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
			}
			catch
			{
			}
		}

		static private void ChangeSettings(string sRegkey, string sNewValue)
		{
			try
			{
				// The key "test" is a command, not a stored value: it is forwarded only to a
				// running or starting service.
				if (sRegkey == "test")
				{
					ServiceController sc = new ServiceController("SPZServerService");
					if ((sc.Status == ServiceControllerStatus.Running) || (sc.Status == ServiceControllerStatus.StartPending))
						sc.ExecuteCommand((int)Defines.eCommands.SETTINGS_CHANGE);
				}
				else
				{
					SPZCommons.Settings.SetValue(sRegkey, sNewValue, 1);
				}
			}
			catch
			{
			}
		}

		static private void ApplySettings()
		{
			try
			{
				ServiceController sc = new ServiceController("SPZServerService");
				// In any other state nothing is sent and no error is reported.
				if ((sc.Status == ServiceControllerStatus.Running) || (sc.Status == ServiceControllerStatus.StartPending))
					sc.ExecuteCommand((int)Defines.eCommands.SETTINGS_CHANGE);
				
			}
			catch
			{
			}
		}

		static private void CheckLicense()
		{
			try
			{
			}
			catch
			{
				ServiceController sc = new ServiceController("SPZServerService");
				if ((sc.Status == ServiceControllerStatus.Running) || (sc.Status == ServiceControllerStatus.StartPending))
					sc.ExecuteCommand((int)Defines.eCommands.CHECK_LICENSE);
			}
		}

		static void ApplicationOnThreadExit(object sender, EventArgs e)
		{
			Logger.Log("ThreadExit !!! " + e.ToString());
			System.Diagnostics.Debug.WriteLine(e.ToString());
		}

		/// <summary>
		/// ExceptionObject need not be an Exception; the as cast then yields null and only the
		/// prefix is logged.
		/// </summary>
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Logger.Log("UNHANDLED !!! " + (e.ExceptionObject as Exception));
			System.Diagnostics.Debug.WriteLine((e.ExceptionObject as Exception));
		}

		static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			Logger.Log("ThreadException !!! " + e.Exception);
			System.Diagnostics.Debug.WriteLine(e.Exception.StackTrace);
		}
	}
}
