/*
 * Runs a Windows service that, on start, reads the sync interval from the shared XML settings
 * file, logs it, and starts a repeating timer that launches CobraComSync.exe from the service's
 * own folder on every tick. OnStart calls SetupProcessingTimer, which sets intervalo and minutos
 * before the timer is built. OnTimedEvent uses only the event log and the entry assembly's
 * location. OnStop stops and drops the static timer. A failure while reading the settings is
 * logged, and the timer still starts with the interval as it stood.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using System.Xml.Linq;

namespace BriteVexCobraSync
{
    public class BriteVexCobraSync : ServiceBase
    {
        /// <summary>
        /// Static and created only in SetupProcessingTimer, so OnStop depends on OnStart having
        /// reached the timer setup.
        /// </summary>
        private static System.Timers.Timer _timer;
        private IContainer components;
        private EventLog EventosCobraSync;
        /// <summary>
        /// Milliseconds. It starts at five minutes and keeps that value when the settings file is
        /// missing, empty or unreadable.
        /// </summary>
        private double intervalo = 5 * 60 * 1000;
        /// <summary>
        /// Text used only in log messages: the raw setting when one is read, otherwise a default
        /// note.
        /// </summary>
        private string minutos = string.Empty;

        /// <summary>
        /// Same path that Configuracion reads and writes, so the service and the settings code
        /// share one file.
        /// </summary>
        private readonly string pathConf = @"C:\ProgramData\CobraSync\CobraSyncEmpresas.xml";

        public BriteVexCobraSync()
        {
            InitializeComponent();

            EventosCobraSync = new EventLog();
            // CreateEventSource fails for a source that already exists, hence the check. The
            // EventLog bound here replaces the one built in InitializeComponent.
            if (!EventLog.SourceExists("BriteVexCobraSync"))
            {
                EventLog.CreateEventSource("BriteVexCobraSync", "Application");
            }
            EventosCobraSync.Source = "BriteVexCobraSync";
            EventosCobraSync.Log = "Application";
        }

        private void SetupProcessingTimer()
        {
            try
            {
                if (File.Exists(pathConf))
                {
                    var xml = XDocument.Load(pathConf);

                    // If any element along this path is missing, the chain gives null and throws,
                    // and the catch below handles it.
                    var valor = xml.Element("CobraSync").Element("AppSettings").Element("SincronizarCadaMinutos");
                    minutos = valor.Value;
                    if (!string.IsNullOrEmpty(minutos))
                    {
                        // Only the first whitespace-separated token is matched, so "30 minutos"
                        // selects 30 and "1 hora" selects one hour. For example, "10" gives 10 ×
                        // 60 × 1000 = 600000 ms.
                        switch (minutos.Split()[0])
                        {
                            case "5":
                                intervalo = 5 * 60 * 1000;//cinco minutos
                                break;
                            case "10":
                                intervalo = 10 * 60 * 1000;//diez minutos
                                break;
                            case "15":
                                intervalo = 15 * 60 * 1000;//quince minutos
                                break;
                            case "30":
                                intervalo = 30 * 60 * 1000;//media hora
                                break;
                            // Here "1" means one hour, not one minute.
                            case "1":
                                intervalo = 60 * 60 * 1000;//una hora
                                break;
                            // Unrecognised values such as "20" fall back to five minutes, while
                            // minutos still logs the raw text.
                            default:
                                intervalo = 5 * 60 * 1000;//cinco minutos
                                break;
                        }
                    }
                    else
                    {
                        minutos = "5 minutos default";
                        EventosCobraSync.WriteEntry("No se encontró valor en minutos en CobraSyncEmpresas.xml. " + minutos);
                    }
                }
                else
                {
                    minutos = "5 minutos default";
                    EventosCobraSync.WriteEntry("Archivo CobraSyncEmpresas.xml no existe. " + minutos);
                }
            }
            catch (Exception e)
            {
                EventosCobraSync.WriteEntry(e.Message);
            }

            EventosCobraSync.WriteEntry("Se inicializa CobraSync cada " + minutos);

            // The 20-second value passed to the constructor is replaced by intervalo before
            // Enabled is set, so the first launch comes one full interval after start.
            _timer = new System.Timers.Timer(1000 * 20);
            // AutoReset keeps the ticks recurring, and each Elapsed handler runs on a thread-pool
            // thread.
            _timer.AutoReset = true;
            _timer.Elapsed += OnTimedEvent;
            _timer.Interval = intervalo;//valor de tarea programada
            _timer.Enabled = true;                                       //esto es lo mas importante
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            EventosCobraSync.WriteEntry("Iniciando CobraComSync.exe");

            string assemblyFullName = Assembly.GetEntryAssembly().FullName;
            // Removing the executable's file name from its full path leaves the folder with its
            // trailing backslash, e.g. C:\Svc\ServicioBriteVexCobraSync.exe becomes C:\Svc\.
            string folder = Assembly.GetEntryAssembly().Location.Replace("ServicioBriteVexCobraSync.exe", "");

            EventosCobraSync.WriteEntry("Ejecutando(" + assemblyFullName + "): " + folder + "CobraComSync.exe");
            // Process.Start returns without waiting for the program to finish, so a long run can
            // still be going when the next tick launches another; only the handle is released.
            using (Process.Start(folder + "CobraComSync.exe")) { }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                SetupProcessingTimer();
            }
            catch (Exception e)
            {
                EventosCobraSync.WriteEntry(e.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            EventosCobraSync.WriteEntry("Detenido el servicio de respuesta de mensajes BriteVexCobraSync");
            try
            {
                // If the timer was never created, the resulting exception is logged here instead
                // of escaping OnStop.
                _timer.Stop();
                _timer = null;
            }
            catch (Exception e)
            {
                EventosCobraSync.WriteEntry(e.Message, EventLogEntryType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            EventosCobraSync = new EventLog();
            ((ISupportInitialize)EventosCobraSync).BeginInit();
            // 
            // BriteVexCobraSync
            // 
            EventosCobraSync.Log = "Application";
            ServiceName = "BriteVexCobraSync";
            ((ISupportInitialize)EventosCobraSync).EndInit();
        }
    }
}
