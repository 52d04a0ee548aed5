/*
 * xUnit tests for the SdkComercial wrapper on company adLIB. Each test checks its results through
 * SQL queries on the company's tables. xUnit builds a new instance for every test, and the
 * constructor does the setup: it prepares adLIB through Company, inserts the document models and
 * concepts 19 (Compra) and 3 (Remision), starts the SDK and opens the company. Dispose closes the
 * company, ends the SDK and restores the working directory. Membership in the Settings collection
 * keeps these tests from running in parallel with other tests of that collection. Input reaches
 * the SDK either as XML built by Xml or as DataTables built by Table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ComLib;
using Xunit;
using static CobraSync.Tests.SyncFixture;

namespace CobraSync.Tests
{
    [Collection("Settings")]
    public class ComLibTests : IDisposable
    {
        /// <summary>
        /// Captured when the test instance is created so that Dispose can restore the working
        /// directory after the test.
        /// </summary>
        readonly string Folder = Directory.GetCurrentDirectory();
        readonly SdkComercial Sdk = new SdkComercial();

        public ComLibTests(StandIns aStands)
        {
            Company("adLIB", "LIB010101AAA", "LIC-LIB");
            Sql("INSERT INTO [adLIB].dbo.admDocumentosModelo VALUES (19, 'Compra', 0, 0, 1), (3, 'Remision', 0, 1, 2)");
            Sql("INSERT INTO [adLIB].dbo.admConceptos (CIDCONCEPTODOCUMENTO, CCODIGOCONCEPTO, CNOMBRECONCEPTO, CIDDOCUMENTODE, CNATURALEZA) VALUES (19, '19', 'Compra', 19, 0), (3, '3', 'Remision', 3, 0)");
            // The SDK is initialised before the company is opened, and Dispose undoes these two
            // steps in reverse order.
            Sdk.fInicializaSdk("SUPERVISOR", "");
            Sdk.fAbreEmpresaPorAlias(@"C:\Compac\Empresas\adLIB");
        }

        public void Dispose()
        {
            Sdk.fCierraEmpresa();
            Sdk.fTerminaSdk();
            Directory.SetCurrentDirectory(Folder);
        }

        static XDocument Xml(string aTable, params string[] aRows)
        {
            // Wraps each row fragment in an element named after the table, all under a Datos root.
            // For example, Xml("A", "<x>1</x>") parses <Datos><A><x>1</x></A></Datos>.
            return XDocument.Parse("<Datos>" + string.Concat(aRows.Select(r => "<" + aTable + ">" + r + "</" + aTable + ">")) + "</Datos>");
        }

        static DataTable Table(string aColumns, params object[][] aRows)
        {
            // Column names are separated by spaces. doc_ide and bit_tip are typed int so tests can
            // read them back with an (int) cast or Convert.ToInt32; every other column is a
            // string.
            var lTable = new DataTable();
            foreach (var lColumn in aColumns.Split(' '))
                lTable.Columns.Add(lColumn, lColumn == "doc_ide" || lColumn == "bit_tip" ? typeof(int) : typeof(string));
            foreach (var lRow in aRows) lTable.Rows.Add(lRow);
            return lTable;
        }

        [Fact]
        public void SessionOpensOnlyAKnownCompany()
        {
            Assert.Equal(StandIns.SqlData, SdkComercial.fGetDirectorioBinariosComercial());
            Assert.EndsWith("COMERCIAL", SdkComercial.fGetDirectorioReportesServidor());
            Sdk.fCierraEmpresa();
            // Opening a path that does not exist throws, and the message names the path.
            var lError = Assert.Throws<Exception>(() => Sdk.fAbreEmpresa(@"C:\Compac\Empresas\adNOEXISTE"));
            Assert.Contains("La empresa [C:\\Compac\\Empresas\\adNOEXISTE] no existe.", lError.Message);
            // A fresh SdkComercial that was never initialised cannot open a company, even a known
            // one.
            Assert.Throws<Exception>(() => new SdkComercial().fAbreEmpresa("adLIB"));
            // Reopens adLIB by name after the close above, so the test ends with the company open
            // again.
            Sdk.fAbreEmpresa("adLIB");
        }

        [Fact]
        public void CatalogsFromXmlInsertNewCodesAndEditKnownOnes()
        {
            Sdk.fAltaUnidad(Xml("UnidadesMedida", "<uni_cod>PZA</uni_cod><uni_des>Pieza</uni_des>", "<uni_cod>KG</uni_cod><uni_des>Kilogramo</uni_des>"));
            Sdk.fAltaUnidad(Xml("UnidadesMedida", "<uni_cod>PZ</uni_cod><uni_des>Pieza</uni_des>"));
            // The second import uses code PZ with the same description Pieza and still leaves two
            // units, Pieza with abbreviation PZ and KG. Units are therefore matched by uni_des,
            // not by code.
            Assert.Equal("2|PZ", Scalar("SELECT CONCAT(COUNT(*), '|', MAX(CASE WHEN CNOMBREUNIDAD = 'Pieza' THEN CABREVIATURA END)) FROM [adLIB].dbo.admUnidadesMedidaPeso"));

            Sdk.fAltaAlmacen(Xml("Almacenes", "<alm_cod>1</alm_cod><alm_des>General</alm_des><alm_tx1>Norte</alm_tx1>"));
            Sdk.fAltaAgentes(Xml("Agentes", "<age_cod>A1</age_cod><age_nom>Ana</age_nom><age_tip>1</age_tip>"));
            Sdk.fAltaProductos(Xml("Productos", "<pro_cod>P1</pro_cod><pro_des>Tornillo</pro_des><uni_des>Pieza</uni_des><pro_p01>2.5</pro_p01>"));
            Sdk.fAltaProductos(Xml("Productos", "<pro_cod>P1</pro_cod><pro_des>Tornillo largo</pro_des>"));
            // alm_tx1 ends up in CTEXTOEXTRA1.
            Assert.Equal("General|Norte", Scalar("SELECT CONCAT(CNOMBREALMACEN, '|', CTEXTOEXTRA1) FROM [adLIB].dbo.admAlmacenes WHERE CCODIGOALMACEN = '1'"));
            Assert.Equal("Ana", Scalar("SELECT CNOMBREAGENTE FROM [adLIB].dbo.admAgentes WHERE CCODIGOAGENTE = 'A1'"));
            // Re-importing P1 with only a new name keeps the price 2.5 from the first import, so
            // elements that are absent leave their fields as they were.
            Assert.Equal("Tornillo largo|2.5", Scalar("SELECT CONCAT(CNOMBREPRODUCTO, '|', CPRECIO1) FROM [adLIB].dbo.admProductos WHERE CCODIGOPRODUCTO = 'P1'"));

            Sdk.fAltaCteProv(Xml("Clientes", "<cte_cod>C002</cte_cod><cte_nom>Cliente Dos</cte_nom><cte_rfc>XEXX010101000</cte_rfc><cte_tip>1</cte_tip>"
                + "<fis_cal>Reforma</fis_cal><fis_cpo>06600</fis_cpo><env_cal>Juarez</env_cal>"));
            Assert.Equal("Cliente Dos", Scalar("SELECT CRAZONSOCIAL FROM [adLIB].dbo.admClientes WHERE CCODIGOCLIENTE = 'C002'"));
            // Importado otra vez, el cliente conserva una sola dirección fiscal, con la calle nueva.
            Sdk.fAltaCteProv(Xml("Clientes", "<cte_cod>C002</cte_cod><cte_nom>Cliente Dos</cte_nom><cte_rfc>XEXX010101000</cte_rfc><fis_cal>Insurgentes</fis_cal>"));
            Assert.Equal("1|Insurgentes|06600", Scalar("SELECT CONCAT(COUNT(*), '|', MAX(d.CNOMBRECALLE), '|', MAX(d.CCODIGOPOSTAL)) FROM [adLIB].dbo.admDomicilios d "
                + "JOIN [adLIB].dbo.admClientes c ON c.CIDCLIENTEPROVEEDOR = d.CIDCATALOGO WHERE c.CCODIGOCLIENTE = 'C002' AND d.CTIPODIRECCION = 0"));
            // The shipping street env_cal is stored as address type 1, apart from the fiscal
            // address of type 0.
            Assert.Equal("Juarez", Scalar("SELECT CNOMBRECALLE FROM [adLIB].dbo.admDomicilios WHERE CTIPODIRECCION = 1"));
        }

        [Fact]
        public void CatalogRowsTheSdkRefusesAreMarkedAndReported()
        {
            var lErrors = new List<object>();
            Sdk.onAltaProductoErrorEvent += (s, e) => lErrors.Add(e.key);
            Sdk.fAltaUnidad(Xml("UnidadesMedida", "<uni_cod>CJ</uni_cod><uni_des>Caja</uni_des>"));
            // P1 uses the unit Caja created just above; P2 uses Docena, which does not exist.
            var lProductos = Table("pro_cod pro_des uni_des bit_tip bit_des", new object[] { "P1", "Tornillo", "Caja", 0, "" }, new object[] { "P2", "Tuerca", "Docena", 0, "" });
            Sdk.fAltaProductos(lProductos);
            // bit_tip is written back into each row: EXITO for P1 and ERROR for P2. P2 is also
            // reported through the error event by its key and never written to the table.
            Assert.Equal(new[] { (int)BITACORA_TIPO.EXITO, (int)BITACORA_TIPO.ERROR }, lProductos.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["bit_tip"])));
            Assert.Equal(new object[] { "P2" }, lErrors);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM [adLIB].dbo.admProductos WHERE CCODIGOPRODUCTO = 'P2'"));

            // A unit without uni_des does not fail row by row. The whole call throws, the message
            // names the missing column, and no row is stored.
            var lSchemaError = Assert.Throws<Exception>(() => Sdk.fAltaUnidad(Xml("UnidadesMedida", "<uni_cod>SIN</uni_cod>")));
            Assert.Contains("uni_des", lSchemaError.Message);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM [adLIB].dbo.admUnidadesMedidaPeso WHERE CABREVIATURA = 'SIN'"));
        }

        [Fact]
        public void DocumentsWithMovementsCargoAbonoAndEmission()
        {
            Sdk.fSincronizaTodo(Xml("Documentos", "<doc_key>R1</doc_key><cpt_cod>3</cpt_cod><cte_cod>C001</cte_cod><cte_nom>Cliente Uno</cte_nom>"
                + "<pro_cod>P9</pro_cod><pro_des>Tuerca</pro_des><alm_cod>1</alm_cod><alm_des>General</alm_des><mov_can>4</mov_can><mov_pre>10</mov_pre>",
                "<doc_key>R1</doc_key><cpt_cod>3</cpt_cod><cte_cod>C001</cte_cod><cte_nom>Cliente Uno</cte_nom>"
                + "<pro_cod>P9</pro_cod><pro_des>Tuerca</pro_des><alm_cod>1</alm_cod><alm_des>General</alm_des><mov_can>1</mov_can><mov_pre>5</mov_pre>"));
            // Both rows share doc_key R1, so they form one document with two movements: 4 × 10 + 1
            // × 5 = 45 as total and as pending amount.
            Assert.Equal("45|45|2", Scalar("SELECT CONCAT(d.CTOTAL, '|', d.CPENDIENTE, '|', COUNT(m.CIDMOVIMIENTO)) FROM [adLIB].dbo.admDocumentos d "
                + "JOIN [adLIB].dbo.admMovimientos m ON m.CIDDOCUMENTO = d.CIDDOCUMENTO WHERE d.CIDCONCEPTODOCUMENTO = 3 GROUP BY d.CIDDOCUMENTO"));

            var lCargo = Table("doc_key cpt_cod cte_cod doc_net doc_ide doc_ser doc_fol emi_psw", new object[] { "F2", "4", "C001", "300", 0, "", "0", "Csd#1" });
            // Concept 4 is created with emission (second argument true) using the password in
            // emi_psw. Afterwards doc_ide, doc_ser and doc_fol hold the values written back by the
            // call, which the checks below use to find F<serie><folio>.xml and .pdf in Entrega.
            Sdk.fAltaDocumento(lCargo, true);
            var lId = (int)lCargo.Rows[0]["doc_ide"];
            Assert.Equal("300|300|0", Scalar("SELECT CONCAT(CTOTAL, '|', CPENDIENTE, '|', CBLOQUEADO) FROM [adLIB].dbo.admDocumentos WHERE CIDDOCUMENTO = @P0", lId));
            Assert.Equal("2", Scalar("SELECT CESTADO FROM [adLIB].dbo.admFoliosDigitales WHERE CIDDOCTO = @P0", lId));
            Assert.True(File.Exists(Path.Combine(Entrega, "F" + lCargo.Rows[0]["doc_ser"] + lCargo.Rows[0]["doc_fol"] + ".xml")));
            Assert.True(File.Exists(Path.Combine(Entrega, "F" + lCargo.Rows[0]["doc_ser"] + lCargo.Rows[0]["doc_fol"] + ".pdf")));

            var lErrors = new List<object>();
            Sdk.onAltaDocumentoErrorEvent += (s, e) => lErrors.Add(e.key);
            // F3 with the wrong password "mala" and F4 with the unknown client C999 are both
            // reported through the error event, and no document of 10 remains.
            Sdk.fAltaDocumento(Table("doc_key cpt_cod cte_cod doc_net doc_ide emi_psw", new object[] { "F3", "4", "C001", "10", 0, "mala" }), true);
            Sdk.fAltaDocumento(Table("doc_key cpt_cod cte_cod doc_net doc_ide", new object[] { "F4", "4", "C999", "10", 0 }), true);
            Assert.Equal(new object[] { "F3", "F4" }, lErrors);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM [adLIB].dbo.admDocumentos WHERE CTOTAL = 10"));

            // Un cargo sin importe de impuesto no se registra y el lote sigue.
            Sdk.fAltaDocumento(Table("doc_key cpt_cod cte_cod doc_net doc_ide doc_ii1 doc_ip1", new object[] { "F5", "4", "C001", "20", 0, "", "16" },
                new object[] { "F6", "4", "C001", "30", 0, "0", "16" }), true);
            // F5 has an empty tax amount doc_ii1 and is reported. F6 has 0 and is stored, so an
            // empty amount is refused while zero is accepted.
            Assert.Equal(new object[] { "F3", "F4", "F5" }, lErrors);
            Assert.Equal("0|1", Scalar("SELECT CONCAT(SUM(CASE WHEN CTOTAL = 20 THEN 1 ELSE 0 END), '|', SUM(CASE WHEN CTOTAL = 30 THEN 1 ELSE 0 END)) FROM [adLIB].dbo.admDocumentos"));
        }

        [Fact]
        public void DocumentOperations()
        {
            // Document 1 comes from the seeded data. Its lock flag is set by direct SQL and
            // cleared through the SDK.
            Assert.False(Sdk.fDocumentoBloqueado(1));
            Sql("UPDATE [adLIB].dbo.admDocumentos SET CBLOQUEADO = 1 WHERE CIDDOCUMENTO = 1");
            Assert.True(Sdk.fDocumentoBloqueado(1));
            Sdk.fDesbloqueaDocumento(1);
            Assert.False(Sdk.fDocumentoBloqueado(1));
            // fExisteDocumento returns 0 for an id that exists and non-zero for one that does not,
            // here 1 and 50.
            Assert.Equal(0, Sdk.fExisteDocumento(1));
            Assert.NotEqual(0, Sdk.fExisteDocumento(50));
            Assert.Contains("No existe el registro con id 50.", Assert.Throws<Exception>(() => Sdk.fBuscarIdDocumento(50)).Message);

            // doc_ide starts at 0 and is filled in by fAltaDocumento. The product and warehouse
            // rows are inserted just before the call.
            var lDoc = Table("doc_key cpt_cod cte_cod pro_cod mov_can mov_pre doc_ide", new object[] { "R2", "3", "C001", "P9", "2", "7", 0 });
            Sql("INSERT INTO [adLIB].dbo.admProductos (CIDPRODUCTO, CCODIGOPRODUCTO) VALUES (9, 'P9')");
            Sql("INSERT INTO [adLIB].dbo.admAlmacenes (CIDALMACEN, CCODIGOALMACEN) VALUES (1, '1')");
            Sdk.fAltaDocumento(lDoc);
            var lId = (int)lDoc.Rows[0]["doc_ide"];
            var lMov = int.Parse(Scalar("SELECT CIDMOVIMIENTO FROM [adLIB].dbo.admMovimientos WHERE CIDDOCUMENTO = @P0", lId));
            Sdk.fBuscarIdMovimiento(lMov);
            // The movement's net amount is 2 × 7 = 14. The movement is found, read, put into edit
            // and saved, in that order.
            Assert.Equal(14, Sdk.fLeeDoubleMovimiento("cNeto"));
            Sdk.EditarMovimiento();
            Assert.Equal(lId, Sdk.fLeeIntMovimiento("cIdDocumento"));
            Sdk.fGuardaMovimiento();

            Sdk.fEditaDocumento(lId, lDoc);
            Sdk.fCancelaDocumento(lId, "", "", "");
            // Cancelling sets CCANCELADO to 1 and the pending amount to 0, but the row stays until
            // fBorraDocumento deletes it.
            Assert.Equal("1|0", Scalar("SELECT CONCAT(CCANCELADO, '|', CPENDIENTE) FROM [adLIB].dbo.admDocumentos WHERE CIDDOCUMENTO = @P0", lId));
            Sdk.fBorraDocumento(lId);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM [adLIB].dbo.admDocumentos WHERE CIDDOCUMENTO = @P0", lId));
        }

        [Fact]
        public void SettleAndUnsettle()
        {
            // Payment of 250 with concept 9. The folio written back into this row identifies the
            // payment in the settlement below.
            var lAbono = Table("doc_key cpt_cod cte_cod doc_net doc_ide doc_ser doc_fol", new object[] { "P1", "9", "C001", "250", 0, "", "0" });
            Sdk.fAltaDocumento(lAbono, true);
            // Applies the payment against the charge with concept 4, serie A, folio 1, which is
            // document 1. Its pending amount drops by 250 to 750, and the later check of 1000
            // shows it started at 1000.
            var lSaldar = Table("doc_key car_cpt car_ser car_fol abo_cpt abo_ser abo_fol abo_imp mon_ide",
                new object[] { "1", "4", "A", "1", "9", "", lAbono.Rows[0]["doc_fol"], "250", "1" });
            Sdk.fSaldarDocumento(lSaldar);
            Assert.Equal("750", Scalar("SELECT CPENDIENTE FROM [adLIB].dbo.admDocumentos WHERE CIDDOCUMENTO = 1"));

            var lErrors = new List<object>();
            Sdk.onSaldarDocumentoErrorEvent += (s, e) => lErrors.Add(e.key);
            // Settling the same pair a second time is reported once through the error event and
            // does not throw.
            Sdk.fSaldarDocumento(lSaldar);
            Assert.Single(lErrors);
            Sdk.fBorrarAsociacion("4", "A", 1, "9", "", lAbono.Rows[0]["doc_fol"]);
            // Removing the association brings the pending amount back to 1000 and leaves no rows
            // in admAsocCargosAbonos.
            Assert.Equal("1000|0", Scalar("SELECT CONCAT(CPENDIENTE, '|', (SELECT COUNT(*) FROM [adLIB].dbo.admAsocCargosAbonos)) FROM [adLIB].dbo.admDocumentos WHERE CIDDOCUMENTO = 1"));
        }

        [Fact]
        public void StockAndCosts()
        {
            Sql("INSERT INTO [adLIB].dbo.admProductos (CIDPRODUCTO, CCODIGOPRODUCTO) VALUES (9, 'P9')");
            Sql("INSERT INTO [adLIB].dbo.admAlmacenes (CIDALMACEN, CCODIGOALMACEN) VALUES (1, '1')");
            Sql("INSERT INTO [adLIB].dbo.admClientes (CIDCLIENTEPROVEEDOR, CCODIGOCLIENTE, CTIPOCLIENTE) VALUES (2, 'PR1', 3)");
            // Two purchases of 10 units of P9 into warehouse 1 at costs 4 and 6 from provider PR1
            // (type 3), then a sale of 5 on the 3rd.
            Sdk.fAltaDocumento(Table("doc_key cpt_cod cte_cod pro_cod alm_cod mov_can mov_pre doc_fec", new object[] { "C1", "19", "PR1", "P9", "1", "10", "4", "2026-12-01" },
                new object[] { "C2", "19", "PR1", "P9", "1", "10", "6", "2026-12-02" }, new object[] { "R1", "3", "C001", "P9", "1", "5", "20", "2026-12-03" }));
            // Month-end stock in warehouse 1 is 10 + 10 − 5 = 15. On 2026-12-02, with no warehouse
            // given, the sale of the 3rd is not yet counted, giving 20.
            Assert.Equal(15, Sdk.fRegresaExistencia("P9", new DateTime(2026, 12, 31), "1"));
            Assert.Equal(20, Sdk.fRegresaExistencia("P9", new DateTime(2026, 12, 2)));
            // The last cost is 6, from the second purchase. The average cost is (10 × 4 + 10 × 6)
            // / 20 = 5.
            Assert.Equal(6, Sdk.fRegresaUltimoCosto("P9", new DateTime(2026, 12, 31), "1"));
            Assert.Equal(5, Sdk.fRegresaCostoPromedio("P9", new DateTime(2026, 12, 31)));
        }
    }
}
