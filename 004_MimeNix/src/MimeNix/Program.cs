/*
 * Entry point that optionally attaches a console and counts running processes with a fixed name.
 * When two or more exist, it logs the other instances and kills itself. Otherwise it runs
 * SyncAll.MainSync with the command-line arguments, then kills every process found under that
 * name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Comun;
using ComLib;
namespace MimeNix
{
    class Program
    {
        /// <summary>
        /// Win32 value that tells AttachConsole to use the parent process's console.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);
        static void Main(string[] args)
        {
            var showConsole = args.Contains("--console", StringComparer.OrdinalIgnoreCase);
            if (showConsole)
            {
                // Attaching reuses the launching shell's console; when the parent has none,
                // AllocConsole creates a new window so log output can be seen.
                if (!AttachConsole(ATTACH_PARENT_PROCESS))
                    AllocConsole();
            }
            //busqueda procesos en ejecucion
            var parentProcess = Process.GetCurrentProcess();
            Log.Info("Inicio conector con la instancia [{0}] id [{1}].", parentProcess.ProcessName, parentProcess.Id);
            var processes = Process.GetProcessesByName("CobraComSync");
            // A single match lets the sync proceed; two or more take the exit path below.
            var otherExecutions = processes.Length >= 2;
            Log.Info("Procesos de CobraComSync: {0}", processes.Length);
            Log.Info("Existen más de dos: {0}", otherExecutions);
            if (otherExecutions)
            {
                foreach (var item in processes)
                {
                    // Skips the current process so only other instances are reported with their
                    // start time and elapsed minutes.
                    if (item.Id != parentProcess.Id)
                    {
                        var elapsedTime = DateTime.Now - item.StartTime;
                        Log.Info("Instancia previa [{0}] id [{1}] en ejecución desde [{2}]", item.ProcessName, item.Id, item.StartTime.ToString("dd/MM/yyyy hh:mm:ss"));
                        Log.Info("Tarea con [{0} min.] de ejecución.", elapsedTime.TotalMinutes);
                    }
                }
                Log.Info("Finaliza la ejecución de esta instancia... [{0}]", parentProcess.Id);

                Log.Info("CobraComSync ya se encuentra procesando una tarea");
                Log.Info("probablemente primera carga, en caso contrario");
                Log.Info("el proceso se iniciará automaticamente, para sincronizar los documentos");
                // Kill ends this process at once, so the return after it is normally not reached.
                parentProcess.Kill();
                return;
            }
            //fin de validacion

            //sincronizar con weldevo y descargar pedidos/pagos CobraSync
            SyncAll.MainSync(args);
            //finalización de instancias anteriores
            var finalProcesses = Process.GetProcessesByName("CobraComSync");
            // The list is fetched by the same name, so every entry passes the name test and is
            // killed, including the current process when it carries that name.
            foreach (var item in finalProcesses)
            {
                if (item.ProcessName == "CobraComSync" || parentProcess.Id == item.Id)
                {
                    Log.Info("Finalizar proceso de conector: " + item.ProcessName);
                    item.Kill();
                }
            }
        }
    }
}
