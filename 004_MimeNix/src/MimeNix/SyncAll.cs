/*
 * Runs one synchronization pass. It checks that the service is reachable and loads the
 * configuration, then, for each company, validates it, starts a session and runs the upload steps
 * when the session state is defined. Next it creates one SDK instance and, for each company kept
 * in the static worker list, commits first loads and runs the payment, signing, cancellation and
 * file steps with that company open. Uploads for every company finish before the SDK is
 * initialized. The worker list is static and is emptied at the end, so one pass's companies do not
 * carry into the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Comun;
using System.Configuration;
using System.IO;
using System.Xml.Linq;
using DalriRen;
using SoldeRex;
using EvveLor;
using ComLib;
namespace MimeNix
{
    public class SyncAll
    {
        static List<TWeldevoSyncData> WeldevoUploadWorkers = new List<TWeldevoSyncData>();

        public static void MainSync(string[] args)
        {            
            if (args != null && args.Length > 0)
            {
                // Only a first argument of exactly "-h" hides the console, and command 0 hides the
                // window.
                if (args[0] == "-h")
                {
                    var hwnd = WinSysInvoke.GetConsoleWindow();
                    WinSysInvoke.ShowWindow(hwnd, 0);
                }
            }

            Log.Info("Inicia sincronización.");
            var ping = ApiInvoke.IsPing();
            // An unreachable service ends the pass before the configuration is read.
            if (!ping)
            {
                Log.Error("BriteVex Cobra URL no es accesible. Verifique conexión a internet.");
                return;
            }
            //cargar configuracion de archivo
            if (!File.Exists(Const.WeldevoSyncEmpresasPath))
            {
                // A missing file is only logged. The Load below then throws, and the catch ends
                // the pass.
                Log.Error("El archivo [{0}] debe existir en la ruta especificada.", Const.WeldevoSyncEmpresasPath);
            }
            XDocument configCliente = null;
            try
            {
                configCliente = XDocument.Load(Const.WeldevoSyncEmpresasPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return;
            }

            //obtener la configuracion del sistema
            var sysConfig = WeldevoEmpresasConfigFile.GetConfigDocument()
                                    .Element("CobraSync")
                                    .Element("AppSettings");

            //configuracion avanzada
            var empresas = from emp in configCliente.Element("CobraSync").Elements("Empresas").Elements("Empresa")
                           select emp;
            // Each company is handled on its own: a validation or session failure skips only that
            // company.
            foreach (var item in empresas)
            {
                TWeldevoSyncType syncType;
                try
                {
                    DalriRen.SyncAdmin.ValidaDatosEmpresa(item);
                    syncType = DalriRen.SyncAdmin.GetSyncType(item);
                }
                catch (UnauthorizedAccessException)
                {
                    // Raised from the validation or session calls. The message assumes the rfc and
                    // licence attributes are present.
                    Log.Error("Las credenciales de la empresa [{0}] no són válidas, verifique que la licencia [{1}] de BriteVex Cobra sea correcta y que los RFC coincidan", item.Attribute("rfc").Value, item.Attribute("licence").Value);
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    continue;
                }

                // SyncUndefined covers status 0 and any unknown status, so such companies wait and
                // take no part in the download phase.
                if (syncType != TWeldevoSyncType.SyncUndefined)
                {
                    //primera carga
                    var syncData = new TWeldevoSyncData()
                    {
                        Empresa = item,
                        SyncType = syncType //solo cambia cuando inicia desencadenamiento de works
                    };
                    // The company is added before the upload, and it is removed on failure only
                    // when it is a first load. Other modes still reach the download phase after a
                    // failed upload.
                    WeldevoUploadWorkers.Add(syncData);
                    try
                    {
                        DalriRen.SyncAdmin.DoSyncUploadSerialize(syncData);
                        // Saves the session id only after every upload step has finished without
                        // an exception.
                        DalriRen.SyncAdmin.WriteSyncId(syncData.Empresa);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        //una primera carga incompleta no se compromete
                        if (syncType == TWeldevoSyncType.SyncIntialFromCommit) WeldevoUploadWorkers.Remove(syncData);
                    }
                }
                else
                {
                    Log.Info("En espera de autorización por parte del usuario en portal BriteVex Cobra para iniciar primer carga.");
                }
            }
            // A single SDK instance serves every company in turn, opening and closing each one.
            SdkComercial sdkComercial = new SdkComercial();
            try
            {
                sdkComercial.fInicializaSdk(
                                 sysConfig.Element("Comercial").Attribute("usuario").Value,
                                 sysConfig.Element("Comercial").Attribute("password").Value);
                //Por cada empresa que cuente con una sincronización inicial se realiza compromiso, nomás se requiere un
                //commit por cada cuenta, no es necesario por cada empresa
                //primero se realiza la validación de sync inicial
                //Codigo para desencadenar commit cuando es la primera sincronizacion de pedidos
                foreach (var item in WeldevoUploadWorkers)
                {
                    var empresa = item.Empresa;
                    // Only first loads are committed. A rejected commit is logged, and the
                    // company's download steps still run.
                    if (item.SyncType == TWeldevoSyncType.SyncIntialFromCommit)
                    {
                        //haciendo commit
                        string data = ApiInvoke.SynchronizatioCommit(empresa.Attribute("rfc").Value, empresa.Attribute("licence").Value);
                        var xmlData = XDocument.Parse(data);
                        if (xmlData.Element("SyncronizationsResponse").Element("Success").Value != "1")
                        {
                            Log.Error("Empresa [{0}] weldevo notificacion [{1}]",
                                empresa.Attribute("alias").Value,
                                xmlData.ToString(SaveOptions.DisableFormatting));
                        }
                    }
                    //read al portal
                    try
                    {
                        //entrar en la carpeta de la empresa
                        sdkComercial.fAbreEmpresaPorAlias(empresa.Attribute("alias").Value);
                        //valida la primer fecha de la cual comenzar a descargar, usar primera carga para la logica
                        var lastModificated = "";
                        // Detailed logging is on only for the exact text "true", which is
                        // case-sensitive.
                        var enableLog = false;
                        if (empresa.Attributes("fechaMinima").Any())
                        {
                            lastModificated = empresa.Attribute("fechaMinima").Value;
                        }
                        if (empresa.Attributes("enableLog").Any())
                        {
                            enableLog = empresa.Attribute("enableLog").Value == "true";
                        }
                        //iniciar actualizacion de cuentas y pagos
                        var workData = new object[]
                        {
                            empresa.Attribute("alias").Value,
                            empresa.Attribute("rfc").Value,
                            empresa.Attribute("licence").Value,
                            sdkComercial,
                            empresa.Attribute("certificadoPassword").Value,
                            ConfigurationManager.AppSettings["CobraSync_GenerarArchivos"],
                            lastModificated,
                            enableLog
                        };

                        // All six steps share this array: index 3 is the opened SDK, 4 the
                        // certificate password (encrypted or plain), 5 the GenerarArchivos
                        // setting, 6 the minimum date and 7 the log flag. An exception in any step
                        // skips the remaining steps for this company.
                        DalriRen.SyncPayments.Run(workData);
                        DalriRen.SyncPaymentsDelete.Run(workData);
                        DalriRen.SyncPaymentsEdited.Run(workData);
                        //empresa que cuente con una primera carga de timbrado que
                        SyncPaymentsSign.Run(workData);
                        // Cancellations run after signing in the same pass, then the CFDI files
                        // are sent.
                        DalriRen.SyncPaymentsSignCancel.Run(workData);
                        DalriRen.SyncArchivos.Run(workData);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                    finally
                    {
                        // The company is closed after each iteration, even when a step failed, so
                        // the next alias opens cleanly.
                        sdkComercial.fCierraEmpresa();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                // Runs even when SDK initialization failed, closing any open company before ending
                // the SDK.
                sdkComercial.fCierraEmpresa();
                sdkComercial.fTerminaSdk();
            }
            //end all
            WeldevoUploadWorkers.Clear();
            Log.Info("Finaliza sincronización.");
        }
    }
}
