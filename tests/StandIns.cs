/*
 * Shared fixture for the "Settings" collection. On construction it empties the data folders,
 * starts two Python scripts from stubs/ (a TDS server on SqlPort with SqlPassword, and the web API
 * on port 18080), and waits until each port accepts TCP connections. Tests call StopApi and
 * StartApi to make the API unreachable or to serve it under another URL prefix. Dispose kills
 * whichever process is still running.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Comun;
using Xunit;

namespace CobraSync.Tests
{
    /// <summary>
    /// Starts the SQL Server and web service stand-ins of stubs/ for the tests; the SDK stand-in works in bin/sdk.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const int SqlPort = 14330;
        public const string SqlPassword = "Sql#Clave1";
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Fixture.Bin, ".."));
        public static readonly string SqlData = Path.Combine(Fixture.Bin, "sdk");
        public static readonly string ApiData = Path.Combine(Fixture.Bin, "api");
        Process Sql, Api;

        public StandIns()
        {
            // The tests start from empty stand-in data.
            foreach (var lFile in Directory.GetFiles(SqlData, "*.db*")) File.Delete(lFile);
            if (Directory.Exists(ApiData)) Directory.Delete(ApiData, true);
            Sql = Start("stubs/sqlserver/tds_server.py", "--data", SqlData, "--port", SqlPort.ToString(), "--password", SqlPassword);
            StartApi();
            // StartApi already waits on port 18080, so only the SQL port is waited on here.
            WaitFor(SqlPort);
        }

        /// <summary>
        /// aPrefix is passed to the API script as its URL path prefix. An empty prefix serves the
        /// API at the root of the URL.
        /// </summary>
        public void StartApi(string aPrefix = "cobrasync")
        {
            Directory.CreateDirectory(ApiData);
            Api = Start("stubs/cobra_api/cobra_api.py", "--data", ApiData, "--prefix", aPrefix);
            WaitFor(18080);
        }

        public void StopApi()
        {
            Api.Kill();
            Api.WaitForExit();
        }

        static Process Start(string aScript, params string[] aArgs)
        {
            // Each argument is wrapped in double quotes, so a path containing spaces reaches the
            // script as a single argument.
            var lInfo = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, aScript) + "\" \"" + string.Join("\" \"", aArgs) + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            var lProcess = Process.Start(lInfo);
            // Standard output is redirected and read asynchronously with an empty handler. This
            // keeps the pipe drained so the script does not block on a full buffer.
            lProcess.OutputDataReceived += (s, e) => { };
            lProcess.BeginOutputReadLine();
            return lProcess;
        }

        static void WaitFor(int aPort)
        {
            // Makes up to 100 attempts, 100 ms apart, which is about 10 seconds before throwing.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", aPort)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("El sustituto no inició en el puerto " + aPort);
        }

        public void Dispose()
        {
            // An API that StopApi killed has already been restarted by the test, so both processes
            // are normally alive here.
            foreach (var lProcess in new[] { Sql, Api })
                if (!lProcess.HasExited) lProcess.Kill();
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Settings")] receives this single StandIns instance and
    /// runs sequentially with the others.
    /// </summary>
    [CollectionDefinition("Settings")]
    public class SettingsCollection : ICollectionFixture<StandIns> { }
}
