/*
 * Helpers for the connector tests. They run parameterised SQL against the local TDS server, create
 * a company database with two CFDI concepts, one customer and one invoice, describe the API's
 * companies and per-company files, write the settings file, and run MainSync in process while
 * capturing its console output. The usual order in a test is Company (which needs the SQL server
 * up), Settings with the returned element, ApiCompanies, ApiFile, Run, and then Received and
 * Scalar for the checks.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Comun;

namespace CobraSync.Tests
{
    /// <summary>
    /// Ayudas de las pruebas del conector: empresas en los sustitutos, archivo de configuración y una ejecución de MainSync.
    /// </summary>
    public static class SyncFixture
    {
        public static readonly string Entrega = Path.Combine(Fixture.Bin, "entrega");

        public static DataTable Sql(string aSql, params object[] aValues)
        {
            var lCommand = new SqlCommand(aSql);
            for (int i = 0; i < aValues.Length; i++)
                lCommand.Parameters.AddWithValue("@P" + i, aValues[i]);
            using (var lConn = new SqlConnection("Data Source=127.0.0.1," + StandIns.SqlPort + ";User ID=sa;Password=" + StandIns.SqlPassword))
            {
                lConn.Open();
                lCommand.Connection = lConn;
                var lTable = new DataTable();
                new SqlDataAdapter(lCommand).Fill(lTable);
                return lTable;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as text. It throws if the query returns no
        /// rows.
        /// </summary>
        public static string Scalar(string aSql, params object[] aValues) { return Sql(aSql, aValues).Rows[0][0].ToString(); }

        /// <summary>Una empresa con los conceptos 4 (factura) y 9 (pago) como CFDI, de id igual a su código, el cliente C001 y la factura A1 de 1000.</summary>
        public static XElement Company(string aDb, string aRfc, string aLicence, string aCertPassword = "Csd#1")
        {
            // The script always receives the certificate password Csd#1, while aCertPassword goes,
            // encrypted, into the settings element. Passing a different value makes the two
            // disagree, which StampWithWrongCertificatePasswordIsReported relies on.
            var lSetup = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --data \"{1}\" --new-company {2} --name {2} --rfc {3} --cert-password \"{4}\"",
                Path.Combine(StandIns.Repo, "stubs/sqlserver/tds_server.py"), StandIns.SqlData, aDb, aRfc, "Csd#1")) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all the redirected output before WaitForExit keeps the child from blocking
            // on a full pipe.
            lSetup.StandardOutput.ReadToEnd();
            lSetup.WaitForExit();
            Directory.CreateDirectory(Entrega);
            // Both concepts are marked as CFDI (CESCFD 1) and deliver to the Entrega folder.
            // Concept 4 has naturaleza 0 and concept 9 has naturaleza 1.
            Sql("INSERT INTO [" + aDb + "].dbo.admConceptos (CIDCONCEPTODOCUMENTO, CCODIGOCONCEPTO, CNOMBRECONCEPTO, CIDDOCUMENTODE, CNATURALEZA, CESCFD, CRUTAENTREGA) "
                + "VALUES (4, '4', 'Factura', 4, 0, 1, @P0), (9, '9', 'Pago', 9, 1, 1, @P0)", Entrega);
            Sql("INSERT INTO [" + aDb + "].dbo.admClientes (CIDCLIENTEPROVEEDOR, CCODIGOCLIENTE, CRAZONSOCIAL, CRFC) VALUES (1, 'C001', 'Cliente Uno', 'XAXX010101000')");
            Factura(aDb, 1, 1000);
            // The id and razonSocial attributes are both the database name. campoHashSync names
            // the column where the sync stores each document's hash, and the certificate password
            // is encrypted with EncryptAES like the other stored passwords.
            return new XElement("Empresa", new XAttribute("id", aDb), new XAttribute("rfc", aRfc), new XAttribute("razonSocial", aDb),
                new XAttribute("alias", @"C:\Compac\Empresas\" + aDb), new XAttribute("licence", aLicence), new XAttribute("campoHashSync", "CTEXTOEXTRA3"),
                new XAttribute("saldoMinimoCobranza", "0"), new XAttribute("certificadoPassword", aCertPassword.EncryptAES()),
                new XAttribute("fechaMinima", ""), new XAttribute("enableLog", "true"));
        }

        public static void Factura(string aDb, int aFolio, double aTotal, int aBloqueado = 0)
        {
            // @P0 is used for both the document id and the folio, so invoice folio 2 becomes
            // document 2. The series is A, the concept is 4 and the client is 1. CPENDIENTE starts
            // equal to CTOTAL, and aBloqueado 1 marks the invoice as locked.
            Sql("INSERT INTO [" + aDb + "].dbo.admDocumentos (CIDDOCUMENTO, CIDDOCUMENTODE, CIDCONCEPTODOCUMENTO, CSERIEDOCUMENTO, CFOLIO, CFECHA, "
                + "CIDCLIENTEPROVEEDOR, CNATURALEZA, CTOTAL, CPENDIENTE, CBLOQUEADO) VALUES (@P0, 4, 4, 'A', @P0, '2026-12-01 00:00:00', 1, 0, @P1, @P1, @P2)",
                aFolio, aTotal, aBloqueado);
        }

        /// <summary>Las empresas del servicio: rfc, licencia y estado de la primera carga.</summary>
        public static void ApiCompanies(params string[] aRfcLicenceStatus)
        {
            var lRoot = new XElement("Companies");
            // The arguments come in triples of rfc, licence and status. In these tests status 2
            // lets the sync run, 1 triggers the first-load commit, and 0 leaves the company
            // waiting for authorisation.
            for (int i = 0; i < aRfcLicenceStatus.Length; i += 3)
            {
                lRoot.Add(new XElement("Company", new XAttribute("rfc", aRfcLicenceStatus[i]), new XAttribute("licence", aRfcLicenceStatus[i + 1]),
                    new XAttribute("status", aRfcLicenceStatus[i + 2])));
                var lFolder = Path.Combine(StandIns.ApiData, aRfcLicenceStatus[i]);
                // Each company's folder is recreated empty, so files left by an earlier test are
                // gone, including those under received.
                if (Directory.Exists(lFolder)) Directory.Delete(lFolder, true);
                Directory.CreateDirectory(lFolder);
            }
            lRoot.Save(Path.Combine(StandIns.ApiData, "companies.xml"));
        }

        public static void ApiFile(string aRfc, string aName, string aXml)
        {
            // Writes the file into the company's folder under ApiData, the same folder whose
            // received subfolder Received reads.
            File.WriteAllText(Path.Combine(StandIns.ApiData, aRfc, aName), aXml);
        }

        public static XDocument Received(string aRfc, string aName)
        {
            var lFile = Path.Combine(StandIns.ApiData, aRfc, "received", aName);
            // A missing file returns a document with root <Nada>, so tests can check Root.Name
            // instead of handling null.
            return File.Exists(lFile) ? XDocument.Load(lFile) : new XDocument(new XElement("Nada"));
        }

        public static void Settings(params XElement[] aEmpresas)
        {
            Fixture.ResetSettings();
            // The SQL password is stored encrypted to match what the settings code decrypts. The
            // Comercial password stays empty, and the interval is 5.
            new XDocument(new XElement("CobraSync",
                new XElement("AppSettings",
                    new XElement("SqlServer", new XAttribute("servidor", "127.0.0.1," + StandIns.SqlPort), new XAttribute("usuario", "sa"),
                        new XAttribute("password", StandIns.SqlPassword.EncryptAES())),
                    new XElement("Comercial", new XAttribute("usuario", "SUPERVISOR"), new XAttribute("password", "")),
                    new XElement("SincronizarCadaMinutos", "5")),
                new XElement("Empresas", aEmpresas))).Save(Fixture.SettingsFile);
            Fixture.ForgetSettings();
        }

        /// <summary>Una ejecución de MainSync como la hace el programa; regresa lo que escribió el log.</summary>
        public static string Run(params string[] aArgs)
        {
            // Clears the cached settings so that MainSync reads the file the test has just
            // written.
            Fixture.ForgetSettings();
            var lFolder = Directory.GetCurrentDirectory();
            // The console is replaced with a StringWriter for the duration of the call. The
            // console and the current directory are both restored in finally, even when MainSync
            // throws, and the returned text is everything written to the console.
            var lOut = Console.Out;
            var lWriter = new StringWriter();
            Console.SetOut(lWriter);
            try
            {
                MimeNix.SyncAll.MainSync(aArgs);
            }
            finally
            {
                Console.SetOut(lOut);
                Directory.SetCurrentDirectory(lFolder);
            }
            return lWriter.ToString();
        }

        public static string Pago(string aPagoId, double aTotal, int aCargoId, int aCargoFolio, double aImporte, string aEditedId = null)
        {
            // When aEditedId is given, the payment also carries DocumentIdBritevex, an empty Serie
            // and Folio 1, which identify the existing payment being edited. The single Abono
            // applies aImporte to charge aCargoId with folio aCargoFolio, concept 4, series A.
            // aTotal and aImporte are written with double.ToString, so whole numbers appear as,
            // for example, 400.
            return "<Pago><PagoId>" + aPagoId + "</PagoId>" + (aEditedId == null ? "" : "<DocumentIdBritevex>" + aEditedId + "</DocumentIdBritevex><Serie></Serie><Folio>1</Folio>")
                + "<ConceptoCodigo>9</ConceptoCodigo><PagoFecha>2026-12-10</PagoFecha><PagoHora>10:00:00</PagoHora>"
                + "<ClienteCodigo>C001</ClienteCodigo><MonedaClaveSat>MXN</MonedaClaveSat><PagoTipoCambio>1</PagoTipoCambio><CuentaBancoBeneficiarioId>0</CuentaBancoBeneficiarioId>"
                + "<CuentaBancoOrdenanteId>0</CuentaBancoOrdenanteId><LugarExpedicion>64000</LugarExpedicion><FomaPagoClave>03</FomaPagoClave><UsoDelCFDi>CP01</UsoDelCFDi>"
                + "<NumeroOperacion>1</NumeroOperacion><PagoTotal>" + aTotal + "</PagoTotal><Operacion>1</Operacion><Abonos><Abono><DocumentoId>" + aCargoId + "</DocumentoId>"
                + "<ConceptoCodigo>4</ConceptoCodigo><DocumentoSerie>A</DocumentoSerie><DocumentoFolio>" + aCargoFolio + "</DocumentoFolio><AsociacionImporte>" + aImporte
                + "</AsociacionImporte></Abono></Abonos></Pago>";
        }
    }
}
