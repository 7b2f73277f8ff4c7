using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Helper;
using Microsoft.CSharp;
using Xunit;

namespace SPZ.Tests
{
    // Job 17: LogHelper reads Type and Path from its executable's .config (Application.ExecutablePath),
    // so the test builds a tiny program that logs one line and an exception whose text has a line without
    // a space, and runs it with a .config of its own.
    public class LogHelperTests
    {
        [Fact]
        public void WritesALineAndAnExceptionToTheFileTheConfigNames()
        {
            string dir = Path.Combine(Path.GetTempPath(), "loghelper_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string helper = typeof(LogHelper).Assembly.Location;
            File.Copy(helper, Path.Combine(dir, Path.GetFileName(helper)));
            var parameters = new CompilerParameters(new[] { helper }, Path.Combine(dir, "LogUser.exe")) { GenerateExecutable = true };
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "class P { static void Main(string[] a) { Helper.LogHelper.WriteWithTime(a[0]); " +
                "Helper.LogHelper.WriteException(new System.Exception(\"plate\\r\\nunread\")); } }");
            Assert.Empty(built.Errors);
            string logDir = Path.Combine(dir, "logs");
            File.WriteAllText(Path.Combine(dir, "LogUser.exe.config"), "<configuration><appSettings><add key=\"Type\" value=\"2\"/>" +
                "<add key=\"Path\" value=\"" + logDir + "\"/></appSettings></configuration>");

            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "LogUser.exe") + "\" gate-opened") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(30000));

            string log = File.ReadAllText(Path.Combine(logDir, "Log.txt"));
            Assert.Matches(@"^DEMO\[\d{4}-\d\d-\d\d [\d:.]+\]\| gate-opened", log);
            Assert.Contains("System.Exception: plate\r\nunread", log);
            Directory.Delete(dir, true);
        }
    }
}
