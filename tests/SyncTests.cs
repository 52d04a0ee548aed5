/*
 * End-to-end tests of the connector against the local SQL and API processes. Each test builds its
 * company through SyncFixture, sets what the API holds, runs MainSync in process or CobraComSync
 * as a child process, and then checks the log text, rows in the company database and the files the
 * API stored under received. The tests cover the single-instance check, an unreachable API and the
 * URL prefix, missing settings, licence validation and first load, upload of catalogs and changed
 * documents, the minimum balance, and applying, deleting, editing, stamping and cancelling
 * payments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static CobraSync.Tests.SyncFixture;

namespace CobraSync.Tests
{
    [Collection("Settings")]
    public class SyncTests
    {
        readonly StandIns Stands;
        /// <summary>
        /// xUnit injects the collection's shared StandIns, which some tests use to stop and restart
        /// the API.
        /// </summary>
        public SyncTests(StandIns aStands) { Stands = aStands; }

        /// <summary>Empresa adPAGOS con el pago P-1 de 400 aplicado a la factura A1.</summary>
        static void PaidCompany()
        {
            Settings(Company("adPAGOS", "PAG010101AAA", "LIC-PAG"));
            ApiCompanies("PAG010101AAA", "LIC-PAG", "2");
            ApiFile("PAG010101AAA", "payments.xml", "<Pagos>" + Pago("P-1", 400, 1, 1, 400) + "</Pagos>");
            Run();
            // 1000 − 400 = 600 confirms the payment was applied before the calling test continues.
            // Later tests address the created payment as document id 2.
            Assert.Equal("600", Scalar("SELECT CPENDIENTE FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 1"));
        }

        static Process StartSync(string aArgs)
        {
            // The argument string begins with "CobraComSync.exe", so the program receives that
            // name ahead of aArgs. The child runs in the bin folder with its output redirected.
            return Process.Start(new ProcessStartInfo(Path.Combine(Fixture.Bin, "CobraComSync"), "CobraComSync.exe " + aArgs)
            { WorkingDirectory = Fixture.Bin, UseShellExecute = false, RedirectStandardOutput = true });
        }

        [Fact]
        public void SecondInstanceStops()
        {
            // La primera instancia queda esperando a un SQL Server que acepta la conexión y no responde.
            var lSilent = new TcpListener(IPAddress.Loopback, 14399);
            // The listener accepts connections but never replies, so the first instance stays
            // blocked at the SQL step.
            lSilent.Start();
            var lEmpresa = Company("adUNO", "UNO010101AAA", "LIC-UNO");
            Settings(lEmpresa);
            var lDoc = XDocument.Load(Fixture.SettingsFile);
            lDoc.Root.Element("AppSettings").Element("SqlServer").SetAttributeValue("servidor", "127.0.0.1,14399");
            lDoc.Save(Fixture.SettingsFile);
            ApiCompanies("UNO010101AAA", "LIC-UNO", "2");
            var lFirst = StartSync("");
            try
            {
                // Waits up to 10 seconds for a pending connection, which shows the first instance
                // has reached SQL before the second one starts.
                for (int i = 0; i < 100 && !lSilent.Pending(); i++) Thread.Sleep(100);
                var lSecond = StartSync("");
                var lOutput = lSecond.StandardOutput.ReadToEnd();
                lSecond.WaitForExit();
                // The second instance must count two processes, report the busy task and exit
                // without starting a sync.
                Assert.Contains("Procesos de CobraComSync: 2", lOutput);
                Assert.Contains("CobraComSync ya se encuentra procesando una tarea", lOutput);
                Assert.DoesNotContain("Inicia sincronización", lOutput);
            }
            finally
            {
                // Killing the first instance and stopping the listener in finally leaves nothing
                // holding port 14399 if an assertion fails.
                if (!lFirst.HasExited) lFirst.Kill();
                lSilent.Stop();
            }
        }

        [Fact]
        public void UnreachableServiceStopsTheSync()
        {
            Settings(Company("adUNO", "UNO010101AAA", "LIC-UNO"));
            Stands.StopApi();
            try
            {
                var lLog = Run();
                // With the API down, the run reports the URL as unreachable and stops before
                // syncing any company.
                Assert.Contains("BriteVex Cobra URL no es accesible", lLog);
                Assert.DoesNotContain("Sincronizando", lLog);
                Assert.DoesNotContain("Finaliza sincronización", lLog);
            }
            finally
            {
                // Restarting in finally keeps the API available for the rest of this test and for
                // later tests.
                Stands.StartApi();
            }

            // Con el prefijo vacío en la configuración, los servicios se llaman en la raíz de la URL.
            var lConfig = Path.Combine(Fixture.Bin, "CobraComSync.exe.config");
            // The original exe.config text is kept and written back in finally. In between,
            // value="cobrasync" becomes an empty value, matching an API started with prefix "".
            var lOriginal = File.ReadAllText(lConfig);
            Stands.StopApi();
            Stands.StartApi("");
            try
            {
                File.WriteAllText(lConfig, lOriginal.Replace("value=\"cobrasync\"", "value=\"\""));
                ApiCompanies("UNO010101AAA", "LIC-UNO", "2");
                // The absence of a credentials error, together with validateCompany.xml arriving
                // with the right Rfc, shows the calls reached the root URL.
                Assert.DoesNotContain("no són válidas", Run());
                Assert.Equal("UNO010101AAA", Received("UNO010101AAA", "validateCompany.xml").Root.Element("Rfc").Value);
            }
            finally
            {
                File.WriteAllText(lConfig, lOriginal);
                Stands.StopApi();
                Stands.StartApi();
            }
        }

        [Fact]
        public void MissingSettingsFileIsReported()
        {
            Fixture.ResetSettings();
            var lLog = Run();
            // After ResetSettings no settings file exists, so the run reports the missing file and
            // never reaches the end message.
            Assert.Contains("CobraSyncEmpresas.xml] debe existir en la ruta especificada", lLog);
            Assert.DoesNotContain("Finaliza sincronización", lLog);
        }

        [Fact]
        public void RefusedLicenceAndUnauthorisedFirstLoadAreReported()
        {
            // adUNO's licence LIC-MALA does not match LIC-UNO on the API, so its credentials are
            // refused. adDOS matches but has status 0: it is validated, but documents.xml is never
            // sent, so Received returns Nada.
            Settings(Company("adUNO", "UNO010101AAA", "LIC-MALA"), Company("adDOS", "DOS010101AAA", "LIC-DOS"));
            ApiCompanies("UNO010101AAA", "LIC-UNO", "2", "DOS010101AAA", "LIC-DOS", "0");
            var lLog = Run();
            Assert.Contains("Las credenciales de la empresa [UNO010101AAA] no són válidas, verifique que la licencia [LIC-MALA]", lLog);
            Assert.Contains("En espera de autorización por parte del usuario en portal BriteVex Cobra para iniciar primer carga.", lLog);
            Assert.Equal("DOS010101AAA", Received("DOS010101AAA", "validateCompany.xml").Root.Element("Rfc").Value);
            Assert.Equal("Nada", Received("DOS010101AAA", "documents.xml").Root.Name.LocalName);
        }

        [Fact]
        public void UploadSendsCatalogsAndDocumentsAndResendsOnlyWhatChanged()
        {
            Settings(Company("adSUBE", "SUB010101AAA", "LIC-SUB"));
            Factura("adSUBE", 2, 50);
            // Together with invoices 1 (1000) and 2 (50), this inserts document 3 with concept 9,
            // naturaleza 1 and total 70. The log then counts 2 Documentos and 1 Documentos abonos.
            Sql("INSERT INTO [adSUBE].dbo.admDocumentos (CIDDOCUMENTO, CIDDOCUMENTODE, CIDCONCEPTODOCUMENTO, CFOLIO, CFECHA, CIDCLIENTEPROVEEDOR, "
                + "CNATURALEZA, CTOTAL, CPENDIENTE) VALUES (3, 9, 9, 3, '2026-12-02 00:00:00', 1, 1, 70, 70)");
            ApiCompanies("SUB010101AAA", "LIC-SUB", "2");
            ApiFile("SUB010101AAA", "payments.xml", "<Pagos>" + Pago("P-1", 400, 1, 1, 400) + "</Pagos>");
            var lLog = Run();
            Assert.Contains("se sincronizaron [2] Documentos.", lLog);
            Assert.Contains("se sincronizaron [1] Documentos abonos.", lLog);
            Assert.Equal("70", Received("SUB010101AAA", "documents.xml").Root.Elements("DocumentoRow").Single(d => d.Element("DocumentoId").Value == "3").Element("DocumentoTotal").Value);
            Assert.Equal("9", Received("SUB010101AAA", "concepts.xml").Root.Element("Concepto").Element("ConceptoCodigo").Value);
            Assert.Contains(Received("SUB010101AAA", "customers.xml").Descendants(), e => e.Value == "C001");
            // The hash stored in CTEXTOEXTRA3, the campoHashSync column, is 32 characters long and
            // equals the DocumentoVerHash sent for document 2. The third run below shows that
            // documents whose hash is unchanged are not sent again.
            var lHash = Scalar("SELECT CTEXTOEXTRA3 FROM [adSUBE].dbo.admDocumentos WHERE CIDDOCUMENTO = 2");
            Assert.Equal(32, lHash.Length);
            Assert.Equal(lHash, Received("SUB010101AAA", "documents.xml").Root.Elements("DocumentoRow").Single(d => d.Element("DocumentoId").Value == "2").Element("DocumentoVerHash").Value);

            // El pago aplicado cambia la factura 1 y crea el abono: se envían en la siguiente ejecución, la factura 2 no.
            ApiFile("SUB010101AAA", "force_documents.xml", "<Documentos><DocumentoRow><DocumentoId>2</DocumentoId></DocumentoRow><DocumentoRow><DocumentoId>77</DocumentoId></DocumentoRow></Documentos>");
            // Of the two forced ids, 2 exists and 77 does not, which gives "marcaron [1] y no se
            // marcaron [1]" and returns 77 in force_notified.xml. Invoice 1 is sent with the 400
            // abono from the payment applied in the first run.
            lLog = Run();
            Assert.Contains("se marcaron [1] y no se marcaron [1]", lLog);
            Assert.Contains("se sincronizaron [2] Documentos.", lLog);
            Assert.Equal("77", Received("SUB010101AAA", "force_notified.xml").Root.Element("DocumentoRow").Element("DocumentoId").Value);
            var lAbonos = Received("SUB010101AAA", "documents.xml").Root.Elements("DocumentoRow").Single(d => d.Element("DocumentoId").Value == "1").Element("Abonos");
            Assert.Equal("400", lAbonos.Element("Abono").Element("AsociacionImporte").Value);

            // A third run with nothing changed sends zero documents, abonos and customers.
            lLog = Run();
            Assert.Contains("se sincronizaron [0] Documentos.", lLog);
            Assert.Contains("se sincronizaron [0] Documentos abonos.", lLog);
            Assert.Contains("se sincronizaron [0] Clientes.", lLog);

            // Una licencia que el servicio deja de aceptar a media subida detiene la de clientes.
            ApiCompanies("SUB010101AAA", "LIC-OTRA", "2");
            // The API is restarted after companies.xml changes, so that it refuses the licence
            // LIC-SUB.
            Stands.StopApi();
            Stands.StartApi();
            // Calls SyncCustomers.Ejecuta directly with its argument array: company folder, rfc,
            // licence LIC-SUB, hash column, minimum balance "0" and upload-only mode. With the
            // licence refused, the call throws UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => DalriRen.SyncCustomers.Ejecuta(new object[] { @"C:\Compac\Empresas\adSUBE", "SUB010101AAA", "LIC-SUB",
                "CTEXTOEXTRA3", "0", Comun.TWeldevoSyncType.OnlyUpload, "", null, true }));
        }

        [Fact]
        public void DocumentsBelowTheMinimumBalanceAreNotSent()
        {
            var lEmpresa = Company("adSUBE", "SUB010101AAA", "LIC-SUB");
            // With a minimum of 100, invoice 2 with 50 pending is left out, and only invoice 1
            // with 1000 pending is sent.
            lEmpresa.SetAttributeValue("saldoMinimoCobranza", "100");
            Settings(lEmpresa);
            Factura("adSUBE", 2, 50);
            ApiCompanies("SUB010101AAA", "LIC-SUB", "2");
            Assert.Contains("se sincronizaron [1] Documentos.", Run());
            Assert.Equal("1", Received("SUB010101AAA", "documents.xml").Root.Elements("DocumentoRow").Single().Element("DocumentoId").Value);
        }

        [Fact]
        public void FirstLoadIsCommitted()
        {
            Settings(Company("adUNO", "UNO010101AAA", "LIC-UNO"));
            // Status 1 makes the run commit the first load. The API marks the company with status
            // 2, and the syncId it assigns is written into the Empresa element of the settings
            // file.
            ApiCompanies("UNO010101AAA", "LIC-UNO", "1");
            Run();
            var lCompany = XDocument.Load(Path.Combine(StandIns.ApiData, "companies.xml")).Root.Element("Company");
            Assert.Equal("2", lCompany.Attribute("status").Value);
            Assert.Equal(lCompany.Attribute("syncId").Value, XDocument.Load(Fixture.SettingsFile).Root.Element("Empresas").Element("Empresa").Attribute("syncId").Value);
        }

        [Fact]
        public void PaymentsAreAppliedAndFailuresReported()
        {
            Settings(Company("adPAGOS", "PAG010101AAA", "LIC-PAG"));
            // Invoice 2 of 300 is locked (aBloqueado 1), and invoice 3 of 30 is open.
            Factura("adPAGOS", 2, 300, 1);
            Factura("adPAGOS", 3, 30);
            ApiCompanies("PAG010101AAA", "LIC-PAG", "2");
            // P-4 salda 100 de la factura 1 y luego excede el saldo de la factura 3: no queda abono ni asociación.
            var lSplit = Pago("P-4", 150, 1, 1, 100).Replace("</Abono></Abonos>", "</Abono><Abono><DocumentoId>3</DocumentoId><ConceptoCodigo>4</ConceptoCodigo>"
                + "<DocumentoSerie>A</DocumentoSerie><DocumentoFolio>3</DocumentoFolio><AsociacionImporte>50</AsociacionImporte></Abono></Abonos>");
            // P-2 targets the unknown document 99, P-3 targets the locked invoice 2, and P-5 is in
            // EUR after "MXN" is replaced.
            ApiFile("PAG010101AAA", "payments.xml", "<Pagos>" + Pago("P-1", 400, 1, 1, 400) + Pago("P-2", 10, 99, 99, 10) + Pago("P-3", 10, 2, 2, 10) + lSplit
                + Pago("P-5", 20, 1, 1, 20).Replace("MXN", "EUR") + "</Pagos>");
            Run();
            var lResults = Received("PAG010101AAA", "results_payments.xml").Root.Elements("PagoResultado").Select(r => r.Element("Pago")).ToList();
            var lOk = lResults.Single(r => r.Element("PagoId").Value == "P-1");
            Assert.Equal("1", lOk.Element("Resultado").Value);
            var lAbono = lOk.Element("DocumentoId").Value;
            Assert.Equal("400", Scalar("SELECT CTOTAL FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = @P0", int.Parse(lAbono)));
            // 1000 − 400 = 600 also shows that P-4's 100 against invoice 1 was undone when its
            // second abono failed.
            Assert.Equal("600", Scalar("SELECT CPENDIENTE FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 1"));
            Assert.Equal("400", Scalar("SELECT CIMPORTEABONO FROM [adPAGOS].dbo.admAsocCargosAbonos WHERE CIDDOCUMENTOCARGO = 1 AND CIDDOCUMENTOABONO = @P0", int.Parse(lAbono)));
            Assert.Contains("no está registrado", lResults.Single(r => r.Element("PagoId").Value == "P-2").Element("ErrorDescripcion").Value);
            var lLocked = lResults.Single(r => r.Element("PagoId").Value == "P-3");
            Assert.Equal("3", lLocked.Element("Resultado").Value);
            Assert.Contains("está bloqueado", lLocked.Element("ErrorDescripcion").Value);
            Assert.Equal("300", Scalar("SELECT CPENDIENTE FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 2"));
            Assert.Contains("excede el saldo pendiente", lResults.Single(r => r.Element("PagoId").Value == "P-4").Element("ErrorDescripcion").Value);
            // Only one concept-9 document exists, the one created by P-1, and invoice 3 still has
            // 30 pending, so P-4 left no document behind.
            Assert.Equal("1", Scalar("SELECT COUNT(*) FROM [adPAGOS].dbo.admDocumentos WHERE CIDCONCEPTODOCUMENTO = 9"));
            Assert.Equal("30", Scalar("SELECT CPENDIENTE FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 3"));
            Assert.Contains("La moneda EUR No se encuentra registrada", lResults.Single(r => r.Element("PagoId").Value == "P-5").Element("ErrorDescripcion").Value);
            // Once processed, payments.xml on the API is left with no payments.
            Assert.Empty(XDocument.Load(Path.Combine(StandIns.ApiData, "PAG010101AAA", "payments.xml")).Root.Elements());
        }

        [Fact]
        public void DeletedPaymentIsRemoved()
        {
            PaidCompany();
            ApiFile("PAG010101AAA", "payments_delete.xml", "<Documentos><DocumentoRow><DocumentoId>2</DocumentoId></DocumentoRow></Documentos>");
            Run();
            Assert.Equal("1", Received("PAG010101AAA", "results_payments_delete.xml").Root.Element("PagoResultado").Element("Pago").Element("Resultado").Value);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 2"));
            Assert.Equal("1000", Scalar("SELECT CPENDIENTE FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 1"));
        }

        [Fact]
        public void EditedPaymentIsSettledAgain()
        {
            PaidCompany();
            // P-9 refers to payment id 7, which does not exist, so it gets result 3 and "no está
            // registrado". P-1 edits payment 2 to apply 250 instead of 400, leaving 1000 − 250 =
            // 750 pending and an association of 250.
            ApiFile("PAG010101AAA", "payments_edited.xml", "<Pagos>" + Pago("P-9", 10, 99, 99, 10, "7") + Pago("P-1", 400, 1, 1, 250, "2") + "</Pagos>");
            Run();
            var lMissing = Received("PAG010101AAA", "results_payments.xml").Root.Elements("PagoResultado").Select(r => r.Element("Pago")).Single(p => p.Element("PagoId").Value == "7");
            Assert.Equal("3", lMissing.Element("Resultado").Value);
            Assert.Contains("no está registrado", lMissing.Element("ErrorDescripcion").Value);
            // Last() picks the result for payment 2, since it is listed after the one for 7.
            var lResult = Received("PAG010101AAA", "results_payments.xml").Root.Elements("PagoResultado").Last().Element("Pago");
            Assert.Equal("1", lResult.Element("Resultado").Value);
            Assert.Equal("750", Scalar("SELECT CPENDIENTE FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 1"));
            Assert.Equal("250", Scalar("SELECT CIMPORTEABONO FROM [adPAGOS].dbo.admAsocCargosAbonos WHERE CIDDOCUMENTOABONO = 2"));
        }

        [Fact]
        public void PaymentIsStampedCancelledAndItsFileSent()
        {
            PaidCompany();
            // Asks the connector to stamp payment document 2. Success is shown by result 1, a
            // folio row with CESTADO 2 whose CUUID matches both DocumentoFolioFiscal and the
            // TimbreFiscalDigital UUID in cfdi.xml, and F1.xml delivered to Entrega.
            ApiFile("PAG010101AAA", "payments_sign.xml", "<Documentos><Documento><DocumentoId>2</DocumentoId><ConceptoCodigo>9</ConceptoCodigo><DocumentoSerie></DocumentoSerie><DocumentoFolio>1</DocumentoFolio></Documento></Documentos>");
            Run();
            var lSigned = Received("PAG010101AAA", "results_payments_sign.xml").Root.Element("PagoResultado").Element("Pago");
            Assert.Equal("1", lSigned.Element("Resultado").Value);
            var lUuid = Scalar("SELECT CUUID FROM [adPAGOS].dbo.admFoliosDigitales WHERE CIDDOCTO = 2 AND CESTADO = 2");
            Assert.Equal(lUuid, lSigned.Element("DocumentoFolioFiscal").Value);
            Assert.Equal(lUuid, Received("PAG010101AAA", "cfdi.xml").Descendants("TimbreFiscalDigital").Single().Attribute("UUID").Value);
            Assert.Equal("201", Scalar("SELECT CNOORDEN FROM [adPAGOS].dbo.admFoliosDigitales WHERE CIDDOCTO = 2"));
            Assert.True(File.Exists(Path.Combine(Entrega, "F1.xml")));

            // Cancelling with reason 02 sets the folio to CESTADO 3, marks the payment CCANCELADO
            // 1, and restores invoice 1 to 1000 pending.
            ApiFile("PAG010101AAA", "payments_cancel.xml", "<Documentos><DocumentoRow><DocumentoId>2</DocumentoId><ConceptoCodigo>9</ConceptoCodigo><DocumentoSerie></DocumentoSerie><DocumentoFolio>1</DocumentoFolio><MotivoCancelacion>02</MotivoCancelacion></DocumentoRow></Documentos>");
            Run();
            Assert.Equal("1", Received("PAG010101AAA", "results_payments_cancel.xml").Root.Element("PagoResultado").Element("Pago").Element("Resultado").Value);
            Assert.Equal("3", Scalar("SELECT CESTADO FROM [adPAGOS].dbo.admFoliosDigitales WHERE CIDDOCTO = 2"));
            Assert.Equal("1", Scalar("SELECT CCANCELADO FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 2"));
            Assert.Equal("1000", Scalar("SELECT CPENDIENTE FROM [adPAGOS].dbo.admDocumentos WHERE CIDDOCUMENTO = 1"));
        }

        [Fact]
        public void StampWithWrongCertificatePasswordIsReported()
        {
            // "mala" differs from the certificate password Csd#1 given to the company database.
            // Stamping therefore fails with result 0, and the folio stays at CESTADO 1.
            Settings(Company("adPAGOS", "PAG010101AAA", "LIC-PAG", "mala"));
            ApiCompanies("PAG010101AAA", "LIC-PAG", "2");
            ApiFile("PAG010101AAA", "payments.xml", "<Pagos>" + Pago("P-1", 400, 1, 1, 400) + "</Pagos>");
            ApiFile("PAG010101AAA", "payments_sign.xml", "<Documentos><Documento><DocumentoId>2</DocumentoId><ConceptoCodigo>9</ConceptoCodigo><DocumentoSerie></DocumentoSerie><DocumentoFolio>1</DocumentoFolio></Documento></Documentos>");
            Run();
            var lResult = Received("PAG010101AAA", "results_payments_sign.xml").Root.Element("PagoResultado").Element("Pago");
            Assert.Equal("0", lResult.Element("Resultado").Value);
            Assert.Contains("contraseña del certificado", lResult.Element("ErrorDescripcion").Value);
            Assert.Equal("1", Scalar("SELECT CESTADO FROM [adPAGOS].dbo.admFoliosDigitales WHERE CIDDOCTO = 2"));
        }

        [Fact]
        public void ConsoleAndHiddenSwitchesStartTheSync()
        {
            Fixture.ResetSettings();
            // Each switch starts a sync in a child process. Because the settings were reset, both
            // runs report the missing settings file.
            foreach (var lSwitch in new[] { "--console", "-h" })
            {
                var lProcess = StartSync(lSwitch);
                var lOutput = lProcess.StandardOutput.ReadToEnd();
                lProcess.WaitForExit();
                Assert.Contains("Inicia sincronización.", lOutput);
                Assert.Contains("debe existir en la ruta especificada", lOutput);
            }
        }
    }
}
