/*
 * Entry point that either installs or uninstalls the service from an interactive command line or,
 * when started by the service control manager, runs it. Installing reinstalls over any existing
 * registration and then starts the service. Uninstalling stops a running instance before removing
 * it. Both paths use ManagedInstallerClass, which finds ProjectInstaller in this assembly. Any
 * exception is written to the error output and ends the program with exit code 1.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace BriteVexCobraSync
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                // UserInteractive is false when the service control manager starts the process, so
                // that case goes to ServiceBase.Run.
                if (Environment.UserInteractive)
                {
                    // Arguments are joined with no separator, so only a lone "--install" or
                    // "--uninstall" matches. Any other input does nothing.
                    var parameter = string.Concat(args);
                    switch (parameter)
                    {
                        case "--install":
                            var existeservicio = ServiceController.GetServices().Where(s => s.ServiceName == "BriteVexCobraSync").FirstOrDefault();
                            // An existing registration is removed first so that the install starts
                            // from a clean registration of the same name.
                            if (existeservicio != null)
                            {
                                //desinstalamos el anterior
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });

                                #region installarlos desde codigo

                                //instalamos el servicio nuevo
                                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });

                                //iniciar el servicio
                                using (var sr = new ServiceController("BriteVexCobraSync"))
                                {
                                    // Start only sends the start request; it returns without
                                    // waiting for the Running state.
                                    sr.Start();
                                }

                                #endregion installarlos desde codigo
                            }
                            else
                            {
                                //instalamos el servicio
                                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });

                                //iniciar el servicio
                                using (var sr = new ServiceController("BriteVexCobraSync"))
                                {
                                    sr.Start();
                                }
                            }
                            break;

                        case "--uninstall":
                            //desinstalamos el servicio
                            using (var svr = new ServiceController("BriteVexCobraSync"))
                            {
                                if (svr.Status == ServiceControllerStatus.Running)
                                {
                                    // Stop only sends the stop request and returns without waiting
                                    // for the Stopped state before the uninstall call.
                                    svr.Stop();
                                }
                            }

                            ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                            break;
                    }
                }
                else
                {
                    ServiceBase.Run(new ServiceBase[] { new BriteVexCobraSync() });
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
