/*
 * Tests of the service class. Each start resets the settings, calls the non-public OnStart and
 * OnStop by reflection, and collects the timer interval in milliseconds together with the
 * Application event log entries written in between. One test runs the service executable in its
 * own AppDomain, fires a single timer tick, and waits on the connector's log file for the sync
 * that tick launches. Classes in the "Settings" collection share the settings file and StandIns,
 * and xUnit runs them one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BriteVexCobraSync.Clases;
using Xunit;
using Servicio = BriteVexCobraSync.BriteVexCobraSync;

namespace CobraSync.Tests
{
    [Collection("Settings")]
    public class ServiceTests
    {
        /// <summary>
        /// Returns an array whose first item is the timer interval as text, followed by the message
        /// of every event log entry written during the start and stop. The last of those messages
        /// must be the stop message.
        /// </summary>
        static string[] StartService(Action aSettings)
        {
            Fixture.ResetSettings();
            aSettings();
            var lService = new Servicio();
            // The entry count taken before the start lets Skip(lBefore) keep only the entries
            // written by this run.
            int lBefore = new EventLog("Application").Entries.Count;
            typeof(Servicio).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lService, new object[] { new string[0] });
            // The interval is read before OnStop, because OnStop leaves the static _timer null, as
            // the assertion after it checks.
            var lTimer = (System.Timers.Timer)typeof(Servicio).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var lInterval = lTimer.Interval;
            typeof(Servicio).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lService, null);
            Assert.Null(typeof(Servicio).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            var lEntries = new EventLog("Application").Entries.Cast<EventLogEntry>().Skip(lBefore).Select(e => e.Message).ToList();
            Assert.Equal("Detenido el servicio de respuesta de mensajes BriteVexCobraSync", lEntries.Last());
            // Putting the interval first lets each test compare the interval and the first
            // messages with a single Take.
            lEntries.Insert(0, lInterval.ToString());
            return lEntries.ToArray();
        }

        [Fact]
        public void StartTakesTheIntervalOfEachFormOfTheSetting()
        {
            // "5 minutos" gives 5 × 60 000 = 300000 ms, and "1 hora" below gives 60 × 60 000 =
            // 3600000 ms.
            var lEntries = StartService(() => Fixture.WriteSettings("5 minutos"));
            Assert.Equal(new[] { "300000", "Se inicializa CobraSync cada 5 minutos" }, lEntries.Take(2));

            lEntries = StartService(() => Fixture.WriteSettings("1 hora"));
            Assert.Equal(new[] { "3600000", "Se inicializa CobraSync cada 1 hora" }, lEntries.Take(2));

            // An empty value and a missing file both fall back to the 5-minute default, and each
            // case writes its own message.
            lEntries = StartService(() => Fixture.WriteSettings(""));
            Assert.Equal(new[] { "300000", "No se encontró valor en minutos en CobraSyncEmpresas.xml. 5 minutos default" }, lEntries.Take(2));

            lEntries = StartService(() => { });
            Assert.Equal(new[] { "300000", "Archivo CobraSyncEmpresas.xml no existe. 5 minutos default", "Se inicializa CobraSync cada 5 minutos default" }, lEntries.Take(3));

            // A file holding only an unclosed root element still produces the 300000 default. Only
            // the prefix of the start message is checked here, not its full wording.
            lEntries = StartService(() => File.WriteAllText(Fixture.SettingsFile, "<CobraSync>"));
            Assert.Equal("300000", lEntries[0]);
            Assert.Contains("Se inicializa CobraSync cada ", lEntries);
        }

        [Fact]
        public void ConfiguracionSavesTheIntervalTheServiceTakes()
        {
            var lEntries = StartService(() =>
            {
                // Configuracion keeps its own cached ConfigDocument. Clearing it makes SetTarea
                // and Save work on a fresh document, and "30 minutos" then gives 30 × 60 000 =
                // 1800000 ms.
                typeof(Configuracion).GetField("ConfigDocument", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Configuracion.SetTarea("30 minutos");
                Configuracion.Save();
            });
            Assert.Equal(new[] { "1800000", "Se inicializa CobraSync cada 30 minutos" }, lEntries.Take(2));
        }

        [Fact]
        public void TickStartsCobraComSync()
        {
            Fixture.ResetSettings();
            // The log grows across runs, so its current length becomes the offset from which
            // ReadFrom returns only the text this tick adds.
            var lLogFile = Path.Combine(Fixture.Bin, "logs", "CobraComSync.log");
            long lLength = File.Exists(lLogFile) ? new FileInfo(lLogFile).Length : 0;
            new Servicio().Dispose();
            int lBefore = new EventLog("Application").Entries.Count;

            // El servicio toma su carpeta de la asamblea de entrada: se ejecuta en un dominio propio.
            var lDomain = AppDomain.CreateDomain("Servicio", null, new AppDomainSetup { ApplicationBase = Fixture.Bin });
            // ExecuteAssembly runs the executable's entry point inside the new domain. DoCallBack
            // then runs Tick in that same domain, so OnTimedEvent resolves its folder from the
            // executable rather than from the test runner.
            lDomain.ExecuteAssembly(Path.Combine(Fixture.Bin, "ServicioBriteVexCobraSync.exe"));
            lDomain.DoCallBack(Tick);
            AppDomain.Unload(lDomain);

            // The first two new entries report the launch and the full path of CobraComSync.exe
            // inside the bin folder.
            var lEntries = new EventLog("Application").Entries.Cast<EventLogEntry>().Skip(lBefore).Select(e => e.Message).ToArray();
            Assert.Equal("Iniciando CobraComSync.exe", lEntries[0]);
            Assert.EndsWith(Fixture.Bin + "/CobraComSync.exe", lEntries[1]);
            // Polls up to 300 times at 100 ms intervals, about 30 seconds, until "Finaliza"
            // appears in the new log text. It then checks that the connector logged its start.
            for (int i = 0; i < 300 && !ReadFrom(lLogFile, lLength).Contains("Finaliza"); i++)
                Thread.Sleep(100);
            Assert.Contains("Inicio conector con la instancia [CobraComSync]", ReadFrom(lLogFile, lLength));
        }

        static void Tick()
        {
            // The handler is called directly with both event arguments null, instead of waiting
            // for the timer to elapse.
            typeof(Servicio).GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Servicio(), new object[] { null, null });
        }

        static string ReadFrom(string aFile, long aOffset)
        {
            // A missing log reads as empty text, so the polling loop keeps waiting instead of
            // throwing.
            if (!File.Exists(aFile)) return "";
            // FileShare.ReadWrite allows the read while the connector process may still have the
            // log open for writing.
            using (var lStream = new FileStream(aFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                lStream.Seek(aOffset, SeekOrigin.Begin);
                return new StreamReader(lStream).ReadToEnd();
            }
        }
    }
}
