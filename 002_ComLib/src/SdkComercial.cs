/*
 * Loads catalogs and documents into a company database through static Admin calls. Input comes
 * either as DataTables or as XDocuments that are first validated against an XSD and read into a
 * DataSet. The caller starts the SDK, opens a company, runs batch loads, then closes the company
 * and ends the SDK; two private flags decide whether the open, close and shutdown calls reach
 * Admin. Each catalog load clears its result columns and walks the rows, reporting progress and
 * checking cancellation through an optional BackgroundWorker. It upserts each record with a Row
 * helper and raises Init, per-row After or Error, and End events. fSincronizaTodo splits one flat
 * document table into unit, warehouse, agent, product and client tables and loads them in that
 * order before the documents.
 */
using Comun;
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.ComponentModel;

namespace ComLib
{
    /// <summary>
    /// Instances carry state. The two flags below record whether this object started the SDK and
    /// opened a company, so a single instance is meant to drive the whole start, open, load, close
    /// and end sequence.
    /// </summary>
    public class SdkComercial
    {
        /// <summary>
        /// Becomes true only after every step of fInicializaSdk has returned. If any setup or login
        /// call throws, it stays false: fAbreEmpresa then refuses to run and fTerminaSdk skips the
        /// Admin shutdown call.
        /// </summary>
        private bool HaySesionIniciada;
        /// <summary>
        /// Set by fAbreEmpresa only after Admin has opened the company. fCierraEmpresa calls Admin
        /// only while this is true, so closing twice, or closing before opening, makes no Admin
        /// call.
        /// </summary>
        private bool HayEmpresaAbierta;

        /// <summary>
        /// Optional worker, read only by ReportProgress and CancellationPending. When it is null,
        /// both become no-ops and every batch load runs to its end without progress reports.
        /// </summary>
        public BackgroundWorker Worker { get; private set; }

        /// <summary>
        /// Both flags start false, so a new instance has to go through fInicializaSdk before a
        /// company can be opened on it.
        /// </summary>
        public SdkComercial(BackgroundWorker aWorker)
        {
            this.HaySesionIniciada = false;
            this.HayEmpresaAbierta = false;
            this.Worker = aWorker;
        }

        /// <summary>
        /// Builds an instance without a worker, for callers that run the loads synchronously and
        /// need neither progress nor cancellation.
        /// </summary>
        public SdkComercial() : this(null) { }


        /// <summary>
        /// Static pass-through to Admin that needs no instance. fAbreEmpresaPorAlias joins this
        /// directory with an alias to form a company path.
        /// </summary>
        public static string fGetDirectorioBinariosComercial()
        {
            return Admin.fGetDirectorioBinariosComercial();
        }

        /// <summary>
        /// Static pass-through to Admin that needs no instance.
        /// </summary>
        public static string fGetDirectorioReportesServidor()
        {
            return Admin.fGetDirectorioReportesServidor();
        }

        /// <summary>
        /// Runs the startup steps in a fixed order: set the program directory, log in to the SDK,
        /// set the program name, then make a second login call with the same credentials. The flag
        /// is raised last. A failure in any step propagates to the caller and leaves the instance
        /// marked as not logged in.
        /// </summary>
        public void fInicializaSdk(string aUsuario, string aContrasena)
        {
            Admin.fSetDirectoryComercial();
            Admin.fInicioSesionSDK(aUsuario, aContrasena);
            Admin.fSetNombreComercial();
            Admin.fInicioSesionSDKBriteVex(aUsuario, aContrasena);
            this.HaySesionIniciada = true;
        }

        /// <summary>
        /// Precondition: fInicializaSdk must have succeeded on this instance; otherwise an
        /// Exception is thrown before Admin is touched. The flag changes only after
        /// Admin.fAbreEmpresa returns, so a failed open leaves HayEmpresaAbierta as it was.
        /// </summary>
        public void fAbreEmpresa(string aEmpresa)
        {
            if (!this.HaySesionIniciada) throw new Exception("Es obligatorio iniciar primero sesión.");
            Admin.fAbreEmpresa(aEmpresa);
            this.HayEmpresaAbierta = true;
        }

        /// <summary>
        /// Path.Combine joins the binaries directory and the alias. For example, directory D:\bin
        /// with alias EMP1 gives D:\bin\EMP1. An alias that is itself a rooted path replaces the
        /// directory, as Path.Combine does with rooted second arguments. The result then goes
        /// through the same session check as fAbreEmpresa.
        /// </summary>
        public void fAbreEmpresaPorAlias(string aAlias)
        {
            string lFile = Path.Combine(fGetDirectorioBinariosComercial(), aAlias);
            fAbreEmpresa(lFile);
        }

        /// <summary>
        /// Calls Admin only when this instance opened a company. The flag is cleared either way, so
        /// every call after the first makes no Admin call.
        /// </summary>
        public void fCierraEmpresa()
        {
            if (this.HayEmpresaAbierta) Admin.fCierraEmpresa();
            this.HayEmpresaAbierta = false;
        }

        /// <summary>
        /// Follows the same pattern as fCierraEmpresa, applied to the SDK session.
        /// Admin.fTerminaSdk runs only after a successful fInicializaSdk, and the flag is cleared
        /// regardless.
        /// </summary>
        public void fTerminaSdk()
        {
            if (this.HaySesionIniciada) Admin.fTerminaSdk();
            this.HaySesionIniciada = false;
        }

        /// <summary>
        /// Upserts every row of aUnidades as a unit of measure. The table needs uni_cod and
        /// uni_des. The bit_tip, bit_des and uni_ide columns are optional; when present they
        /// receive the outcome and the id assigned by Admin. A failing row has its pending record
        /// cancelled, is logged and marked ERROR, and the loop moves on. Only cancellation through
        /// the worker ends the loop early.
        /// </summary>
        public void fAltaUnidad(DataTable aUnidades)
        {
            Log.Trace("inicio alta unidades de medida.");
            ReportProgress(0, "inicio alta de unidades de medida.");
            onAltaUnidadInit(new SdkComercialArgs(aUnidades));
            // A first pass clears the result columns of every row before any work starts. Rows
            // never reached because of a cancel therefore keep bit_tip 0, an empty bit_des and id
            // 0, not values left from an earlier run.
            foreach (DataRow lUnidad in aUnidades.Rows)
            {
                // Each reset is guarded by Columns.Contains, because writing a missing column
                // through the DataRow indexer throws ArgumentException. The same guard precedes
                // every optional column write in this class.
                if (aUnidades.Columns.Contains("bit_tip")) lUnidad["bit_tip"] = 0;
                if (aUnidades.Columns.Contains("bit_des")) lUnidad["bit_des"] = string.Empty;
                if (aUnidades.Columns.Contains("uni_ide")) lUnidad["uni_ide"] = 0;
            }

            // lCount is pre-incremented inside the message, so it is 1-based when used for
            // progress. With 8 rows, row 3 reports 3*100/8 = 37 by integer division, and the last
            // row reports 100. An empty table never enters the loop, so the division by Rows.Count
            // never runs with zero.
            int lCount = 0;
            foreach (DataRow lUnidad in aUnidades.Rows)
            {
                // The message reads uni_cod outside the per-row try. A table without that column
                // throws here and aborts the whole batch instead of marking a single row.
                string lMsg = string.Format("unidad de medida {0} de {1} codigo {2}", ++lCount, aUnidades.Rows.Count, lUnidad["uni_cod"]);
                Log.Trace(lMsg);
                ReportProgress(lCount * 100 / aUnidades.Rows.Count, lMsg);
                // Cancellation is checked after the row's progress report but before the row is
                // processed. The reported row is skipped and no later row is touched.
                if (CancellationPending())
                {
                    break;
                }

                // On success, the After event fires before bit_tip and bit_des are written, so
                // handlers still see the cleared values on the row.
                try
                {
                    fAltaUnidadRow(lUnidad);
                    Log.Trace("unidad de medida {0} registrada exitosamente.", lUnidad["uni_cod"]);
                    // The event args for a row carry the table and the row's code, so a handler
                    // can locate the row itself.
                    onAltaUnidadAfter(new SdkComercialArgs(aUnidades, lUnidad["uni_cod"]));
                    if (aUnidades.Columns.Contains("bit_tip")) lUnidad["bit_tip"] = BITACORA_TIPO.EXITO;
                    if (aUnidades.Columns.Contains("bit_des")) lUnidad["bit_des"] = "registrada exitosamente";
                }
                catch (Exception lException)
                {
                    // Any exception from the row helper, including a failed save, lands here. The
                    // Admin cancel is attempted first, and any exception it throws is swallowed so
                    // the original failure is the one logged and passed to the Error event.
                    // bit_des is not written in this branch and keeps the empty string from the
                    // first pass.
                    try
                    {
                        Admin.fCancelarModificacionUnidad();
                    }
                    catch { }
                    Log.Error("unidad de medida {0} mensaje {1} trazado {2}", lUnidad["uni_cod"], lException.Message, lException.StackTrace);
                    onAltaUnidadError(new SdkComercialArgs(aUnidades, lUnidad["uni_cod"], lException));
                    if (aUnidades.Columns.Contains("bit_tip")) lUnidad["bit_tip"] = BITACORA_TIPO.ERROR;
                }
            }
            // The End event and the final 100% report run after a cancellation break as well as
            // after a full pass.
            Log.Trace("fin alta unidades de medida.");
            onAltaUnidadEnd(new SdkComercialArgs(aUnidades));
            ReportProgress(100, "fin alta unidades de medida.");
        }

        /// <summary>
        /// Validates aXUnidades against the units schema file named by Const before anything is
        /// loaded. The schema reader is added to an XmlSchemaSet with an empty target namespace.
        /// </summary>
        public void fAltaUnidad(XDocument aXUnidades)
        {
            var lSchemaStream = new XmlTextReader(Const.GetSchemaUnidadesMedidaFilename());
            var lSchemas = new XmlSchemaSet();
            lSchemas.Add("", lSchemaStream);
            // Stays empty when no validation callback fired. Each callback replaces the text, so
            // when several nodes fail only the last message reaches the thrown Exception, and no
            // unit is loaded.
            string lErrorMsg = string.Empty;
            System.Xml.Schema.Extensions.Validate(aXUnidades, lSchemas, (o, e) =>
            {
                lErrorMsg = e.Message;
            });
            if (!string.IsNullOrEmpty(lErrorMsg)) throw new Exception(lErrorMsg);

            // The DataSet takes its tables and column types from the schema before reading the XML
            // text. The UnidadesMedida table therefore has the column names the DataTable overload
            // looks up, such as uni_cod and uni_des.
            DataSet lSchema = new DataSet();
            lSchema.ReadXmlSchema(lSchemaStream);
            lSchemaStream.Close();
            lSchema.ReadXml(new StringReader(aXUnidades.ToString()));
            DataTable lUnidades = lSchema.Tables["UnidadesMedida"];
            fAltaUnidad(lUnidades);
        }

        /// <summary>
        /// Upsert keyed on the unit's description. If fBuscaUnidad or fEditaUnidad throws, the unit
        /// is treated as new and inserted; an insert failure is rethrown to fAltaUnidad's per-row
        /// handler. A new unit gets both name and abbreviation, while an existing unit only has its
        /// abbreviation overwritten from uni_cod.
        /// </summary>
        private void fAltaUnidadRow(DataRow aUnidad)
        {
            bool lEsAlta = true;
            try
            {
                // The lookup uses uni_des, not uni_cod. For example, two rows with description
                // Caja and codes CJ and CX update the same unit, and CX, from the later row, is
                // the abbreviation left after the batch.
                Admin.fBuscaUnidad(aUnidad["uni_des"]);
                Admin.fEditaUnidad();
                lEsAlta = false;
            }
            catch
            {
                try
                {
                    Admin.fInsertaUnidad();
                }
                catch (Exception lException)
                {
                    throw lException;
                }
            }

            if (lEsAlta)
            {
                //Campos Obligatorios En El Alta
                Admin.fSetDatoUnidad("cNombreUnidad", aUnidad["uni_des"]);
            }
            Admin.fSetDatoUnidad("cAbreviatura", aUnidad["uni_cod"]);
            Admin.fGuardaUnidad();
            // The id is read from Admin after fGuardaUnidad and stored only when the table has
            // uni_ide. A failed save skips this line and leaves the 0 written by fAltaUnidad.
            if (aUnidad.Table.Columns.Contains("uni_ide")) aUnidad["uni_ide"] = Admin.fLeeIntUnidad("cIdUnidad");
        }

        /// <summary>
        /// Batch upsert of warehouses following the fAltaUnidad pattern. Result columns are cleared
        /// first; each row gets one progress report and one cancellation check. alm_cod identifies
        /// the row in messages and events, alm_ide receives the assigned id, and failures are
        /// cancelled through Admin, logged and marked ERROR without stopping the loop.
        /// </summary>
        public void fAltaAlmacen(DataTable aAlmacenes)
        {
            Log.Trace("inicio alta almacenes.");
            ReportProgress(0, "inicio alta de almacenes.");
            onAltaAlmacenInit(new SdkComercialArgs(aAlmacenes));
            foreach (DataRow lAlmacen in aAlmacenes.Rows)
            {
                if (aAlmacenes.Columns.Contains("bit_tip")) lAlmacen["bit_tip"] = 0;
                if (aAlmacenes.Columns.Contains("bit_des")) lAlmacen["bit_des"] = string.Empty;
                if (aAlmacenes.Columns.Contains("alm_ide")) lAlmacen["alm_ide"] = 0;
            }

            int lCount = 0;
            foreach (DataRow lAlmacen in aAlmacenes.Rows)
            {
                // alm_cod is read here, outside the per-row try, so the column is required for the
                // batch to run at all.
                string lMsg = string.Format("almacen {0} de {1} codigo {2}", ++lCount, aAlmacenes.Rows.Count, lAlmacen["alm_cod"]);
                Log.Trace(lMsg);
                ReportProgress(lCount * 100 / aAlmacenes.Rows.Count, lMsg);
                if (CancellationPending())
                {
                    break;
                }

                try
                {
                    fAltaAlmacenRow(lAlmacen);
                    Log.Trace("almacen {0} registrada exitosamente.", lAlmacen["alm_cod"]);
                    onAltaAlmacenAfter(new SdkComercialArgs(aAlmacenes, lAlmacen["alm_cod"]));
                    if (aAlmacenes.Columns.Contains("bit_tip")) lAlmacen["bit_tip"] = BITACORA_TIPO.EXITO;
                    if (aAlmacenes.Columns.Contains("bit_des")) lAlmacen["bit_des"] = "registrado exitosamente";
                }
                catch (Exception lException)
                {
                    try
                    {
                        Admin.fCancelarModificacionAlmacen();
                    }
                    catch { }
                    Log.Error("almacen {0} mensaje {1} trazado {2}", lAlmacen["alm_cod"], lException.Message, lException.StackTrace);
                    onAltaAlmacenError(new SdkComercialArgs(aAlmacenes, lAlmacen["alm_cod"], lException));
                    if (aAlmacenes.Columns.Contains("bit_tip")) lAlmacen["bit_tip"] = BITACORA_TIPO.ERROR;
                }
            }
            Log.Trace("fin alta almacenes.");
            onAltaAlmacenEnd(new SdkComercialArgs(aAlmacenes));
            ReportProgress(100, "fin alta almacenes.");
        }

        /// <summary>
        /// Same validate-then-load sequence as the units overload, using the warehouse schema and
        /// the Almacenes table. Any validation message aborts before a single warehouse is touched.
        /// </summary>
        public void fAltaAlmacen(XDocument aXAlmacenes)
        {
            var lSchemaStream = new XmlTextReader(Const.GetSchemaAlmacenesFilename());
            var lSchemas = new XmlSchemaSet();
            lSchemas.Add("", lSchemaStream);
            string lErrorMsg = string.Empty;
            System.Xml.Schema.Extensions.Validate(aXAlmacenes, lSchemas, (o, e) =>
            {
                lErrorMsg = e.Message;
            });
            if (!string.IsNullOrEmpty(lErrorMsg)) throw new Exception(lErrorMsg);

            DataSet lSchema = new DataSet();
            lSchema.ReadXmlSchema(lSchemaStream);
            lSchemaStream.Close();
            lSchema.ReadXml(new StringReader(aXAlmacenes.ToString()));
            DataTable lAlmacenes = lSchema.Tables["Almacenes"];
            fAltaAlmacen(lAlmacenes);
        }

        /// <summary>
        /// Warehouses are matched by code. When fBuscaAlmacen or fEditaAlmacen throws, a new record
        /// is inserted and given its code and today's date, formatted with the pattern MM/dd/yyyy.
        /// The name comes from alm_des on every call, for new and existing warehouses alike.
        /// </summary>
        private void fAltaAlmacenRow(DataRow aAlmacen)
        {
            bool lEsAlta = true;
            try
            {
                Admin.fBuscaAlmacen(aAlmacen["alm_cod"]);
                Admin.fEditaAlmacen();
                lEsAlta = false;
            }
            catch
            {
                try
                {
                    Admin.fInsertaAlmacen();
                }
                catch (Exception lException)
                {
                    throw lException;
                }
            }

            if (lEsAlta)
            {
                //Campos Obligatorios En El Alta
                Admin.fSetDatoAlmacen("cCodigoAlmacen", aAlmacen["alm_cod"]);
                Admin.fSetDatoAlmacen("cFechaAltaAlmacen", DateTime.Today.ToString("MM/dd/yyyy"));
            }
            // alm_des is read without a Contains guard, so a table lacking it fails every row
            // through the per-row handler.
            Admin.fSetDatoAlmacen("cNombreAlmacen", aAlmacen["alm_des"]);
            // Optional columns map one-to-one onto Admin fields and are written only when the
            // table has them. A column that exists but holds DBNull is still passed on as that
            // value.
            if (aAlmacen.Table.Columns.Contains("alm_sc1")) Admin.fSetDatoAlmacen("cSegContAlmacen", aAlmacen["alm_sc1"]);
            if (aAlmacen.Table.Columns.Contains("alm_tx1")) Admin.fSetDatoAlmacen("cTextoExtra1", aAlmacen["alm_tx1"]);
            if (aAlmacen.Table.Columns.Contains("alm_tx2")) Admin.fSetDatoAlmacen("cTextoExtra2", aAlmacen["alm_tx2"]);
            if (aAlmacen.Table.Columns.Contains("alm_tx3")) Admin.fSetDatoAlmacen("cTextoExtra3", aAlmacen["alm_tx3"]);
            // alm_fx1 is parsed with DateTime.Parse under the current culture and reformatted with
            // the MM/dd/yyyy pattern. A value that does not parse throws FormatException and the
            // row ends as ERROR; this includes DBNull, whose text is empty.
            if (aAlmacen.Table.Columns.Contains("alm_fx1")) Admin.fSetDatoAlmacen("cFechaExtra", DateTime.Parse(aAlmacen["alm_fx1"].ToString()).ToString("MM/dd/yyyy"));
            if (aAlmacen.Table.Columns.Contains("alm_ix1")) Admin.fSetDatoAlmacen("cTextoExtra1", aAlmacen["alm_ix1"]);
            if (aAlmacen.Table.Columns.Contains("alm_ix2")) Admin.fSetDatoAlmacen("cTextoExtra2", aAlmacen["alm_ix2"]);
            if (aAlmacen.Table.Columns.Contains("alm_ix3")) Admin.fSetDatoAlmacen("cTextoExtra3", aAlmacen["alm_ix3"]);
            if (aAlmacen.Table.Columns.Contains("alm_ix4")) Admin.fSetDatoAlmacen("cTextoExtra4", aAlmacen["alm_ix4"]);

            // The save runs after all fields are set. alm_ide is filled only once the save
            // succeeds.
            Admin.fGuardaAlmacen();
            if (aAlmacen.Table.Columns.Contains("alm_ide")) aAlmacen["alm_ide"] = Admin.fLeeIntAlmacen("cIdAlmacen");
        }

        /// <summary>
        /// Pass-through to Admin for one warehouse. The two-argument overload below sends the
        /// literal "(Ninguno)" as the warehouse code instead.
        /// </summary>
        public double fRegresaExistencia(string aCodigoProducto, DateTime aFecha, string aCodigoAlmacen)
        {
            return Admin.fRegresaExistencia(aCodigoProducto, aFecha, aCodigoAlmacen);
        }

        /// <summary>
        /// Same query with "(Ninguno)" as the warehouse code. fAltaDocumentoRow uses the same
        /// literal for a missing agent code.
        /// </summary>
        public double fRegresaExistencia(string aCodigoProducto, DateTime aFecha)
        {
            return Admin.fRegresaExistencia(aCodigoProducto, aFecha, "(Ninguno)");
        }

        /// <summary>
        /// Same pair of overloads as fRegresaExistencia: either an explicit warehouse code or
        /// "(Ninguno)".
        /// </summary>
        public double fRegresaUltimoCosto(string aCodigoProducto, DateTime aFecha, string aCodigoAlmacen)
        {
            return Admin.fRegresaUltimoCosto(aCodigoProducto, aFecha, aCodigoAlmacen);
        }

        public double fRegresaUltimoCosto(string aCodigoProducto, DateTime aFecha)
        {
            return Admin.fRegresaUltimoCosto(aCodigoProducto, aFecha, "(Ninguno)");
        }

        /// <summary>
        /// Same overload pattern again, forwarding to Admin.fRegresaCostoPromedio.
        /// </summary>
        public double fRegresaCostoPromedio(string aCodigoProducto, DateTime aFecha, string aCodigoAlmacen)
        {
            return Admin.fRegresaCostoPromedio(aCodigoProducto, aFecha, aCodigoAlmacen);
        }

        public double fRegresaCostoPromedio(string aCodigoProducto, DateTime aFecha)
        {
            return Admin.fRegresaCostoPromedio(aCodigoProducto, aFecha, "(Ninguno)");
        }

        /// <summary>
        /// Batch upsert of products following the fAltaUnidad pattern, with pro_cod in messages and
        /// events and the id written to pro_ide. A unit named in uni_des must already exist,
        /// because fAltaProductoRow looks it up with no insert fallback. fSincronizaTodo loads
        /// units before products, which meets this.
        /// </summary>
        public void fAltaProductos(DataTable aProductos)
        {
            Log.Trace("inicio alta producto.");
            ReportProgress(0, "inicio alta de producto.");
            onAltaProductoInit(new SdkComercialArgs(aProductos));
            foreach (DataRow lProducto in aProductos.Rows)
            {
                if (aProductos.Columns.Contains("bit_tip")) lProducto["bit_tip"] = 0;
                if (aProductos.Columns.Contains("bit_des")) lProducto["bit_des"] = string.Empty;
                if (aProductos.Columns.Contains("pro_ide")) lProducto["pro_ide"] = 0;
            }

            int lCount = 0;
            foreach (DataRow lProducto in aProductos.Rows)
            {
                string lMsg = string.Format("producto {0} de {1} codigo {2}", ++lCount, aProductos.Rows.Count, lProducto["pro_cod"]);
                Log.Trace(lMsg);
                ReportProgress(lCount * 100 / aProductos.Rows.Count, lMsg);
                if (CancellationPending())
                {
                    break;
                }

                try
                {
                    fAltaProductoRow(lProducto);
                    Log.Trace("producto {0} registrado exitosamente.", lProducto["pro_cod"]);
                    onAltaProductoAfter(new SdkComercialArgs(aProductos, lProducto["pro_cod"]));
                    if (aProductos.Columns.Contains("bit_tip")) lProducto["bit_tip"] = BITACORA_TIPO.EXITO;
                    if (aProductos.Columns.Contains("bit_des")) lProducto["bit_des"] = "registrado exitosamente";
                }
                catch (Exception lException)
                {
                    try
                    {
                        Admin.fCancelarModificacionProducto();
                    }
                    catch { }
                    Log.Error("producto {0} mensaje {1} trazado {2}", lProducto["pro_cod"], lException.Message, lException.StackTrace);
                    onAltaProductoError(new SdkComercialArgs(aProductos, lProducto["pro_cod"], lException));
                    if (aProductos.Columns.Contains("bit_tip")) lProducto["bit_tip"] = BITACORA_TIPO.ERROR;
                }
            }
            Log.Trace("fin alta producto.");
            onAltaProductoEnd(new SdkComercialArgs(aProductos));
            ReportProgress(100, "fin alta productos.");
        }

        /// <summary>
        /// Validate-then-load for products using the Productos table. A validation message throws
        /// before any product is touched.
        /// </summary>
        public void fAltaProductos(XDocument aXProductos)
        {
            var lSchemaStream = new XmlTextReader(Const.GetSchemaProductosFilename());
            var lSchemas = new XmlSchemaSet();
            lSchemas.Add("", lSchemaStream);
            string lErrorMsg = string.Empty;
            System.Xml.Schema.Extensions.Validate(aXProductos, lSchemas, (o, e) =>
            {
                lErrorMsg = e.Message;
            });
            if (!string.IsNullOrEmpty(lErrorMsg)) throw new Exception(lErrorMsg);

            DataSet lSchema = new DataSet();
            lSchema.ReadXmlSchema(lSchemaStream);
            lSchemaStream.Close();
            lSchema.ReadXml(new StringReader(aXProductos.ToString()));
            DataTable lProductos = lSchema.Tables["Productos"];

            fAltaProductos(lProductos);
        }

        /// <summary>
        /// Products are matched by pro_cod. The name from pro_des is written on both insert and
        /// update, while the fields inside the lEsAlta block are set only for new products.
        /// Changing pro_tip or uni_des for an existing product therefore has no effect through this
        /// method.
        /// </summary>
        private void fAltaProductoRow(DataRow aProducto)
        {
            bool lEsAlta = true;
            try
            {
                Admin.fBuscaProducto(aProducto["pro_cod"]);
                Admin.fEditaProducto();
                lEsAlta = false;
            }
            catch
            {
                try
                {
                    Admin.fInsertaProducto();
                }
                catch (Exception lException)
                {
                    throw lException;
                }
            }

            Admin.fSetDatoProducto("cNombreProducto", aProducto["pro_des"]);
            if (lEsAlta)
            {
                // Campos Obligatorios En El Alta
                Admin.fSetDatoProducto("cCodigoProducto", aProducto["pro_cod"]);
                // Without a pro_tip column, a new product defaults to PRODUCTO_TIPO.SERVICIO.
                // Costing method "1" and status 1 are fixed on every insert.
                if (aProducto.Table.Columns.Contains("pro_tip")) Admin.fSetDatoProducto("cTipoProducto", aProducto["pro_tip"]); else Admin.fSetDatoProducto("cTipoProducto", (int)PRODUCTO_TIPO.SERVICIO);
                Admin.fSetDatoProducto("cFechaAltaProducto", DateTime.Today.ToString("MM/dd/yyyy"));
                Admin.fSetDatoProducto("cMetodoCosteo", "1");
                Admin.fSetDatoProducto("cStatusProducto", 1);
                // With uni_des, the unit is found by description and its id becomes the base,
                // purchase and sale unit, with stock controlled in units. If fBuscaUnidad throws,
                // the exception reaches fAltaProductos' handler and the product is cancelled and
                // marked ERROR. Without uni_des, the product gets
                // PRODUCTO_CONTROL_EXISTENCIA.NINGUNO.
                if (aProducto.Table.Columns.Contains("uni_des"))
                {
                    Admin.fBuscaUnidad(aProducto["uni_des"]);
                    int lUnidadId = Admin.fLeeIntUnidad("cIdUnidad");

                    Admin.fSetDatoProducto("cControlExistencia", (int)PRODUCTO_CONTROL_EXISTENCIA.UNIDADES);
                    Admin.fSetDatoProducto("cIdUnidadBase", lUnidadId);
                    Admin.fSetDatoProducto("cIdUniCom", lUnidadId);
                    Admin.fSetDatoProducto("cIdUniVen", lUnidadId);
                }
                else
                {
                    Admin.fSetDatoProducto("cControlExistencia", (int)PRODUCTO_CONTROL_EXISTENCIA.NINGUNO);
                }
            }
            // Taxes, withholdings, the ten price levels and the extra fields apply to new and
            // existing products alike, each only when its column exists.
            if (aProducto.Table.Columns.Contains("pro_ip1")) Admin.fSetDatoProducto("cImpuesto1", aProducto["pro_ip1"]);
            if (aProducto.Table.Columns.Contains("pro_ip2")) Admin.fSetDatoProducto("cImpuesto2", aProducto["pro_ip2"]);
            if (aProducto.Table.Columns.Contains("pro_ip3")) Admin.fSetDatoProducto("cImpuesto3", aProducto["pro_ip3"]);
            if (aProducto.Table.Columns.Contains("pro_rt1")) Admin.fSetDatoProducto("cRetenci01", aProducto["pro_rt1"]);
            if (aProducto.Table.Columns.Contains("pro_rt2")) Admin.fSetDatoProducto("cRetenci02", aProducto["pro_rt2"]);
            if (aProducto.Table.Columns.Contains("pro_p01")) Admin.fSetDatoProducto("cPrecio1", aProducto["pro_p01"]);
            if (aProducto.Table.Columns.Contains("pro_p02")) Admin.fSetDatoProducto("cPrecio2", aProducto["pro_p02"]);
            if (aProducto.Table.Columns.Contains("pro_p03")) Admin.fSetDatoProducto("cPrecio3", aProducto["pro_p03"]);
            if (aProducto.Table.Columns.Contains("pro_p04")) Admin.fSetDatoProducto("cPrecio4", aProducto["pro_p04"]);
            if (aProducto.Table.Columns.Contains("pro_p05")) Admin.fSetDatoProducto("cPrecio5", aProducto["pro_p05"]);
            if (aProducto.Table.Columns.Contains("pro_p06")) Admin.fSetDatoProducto("cPrecio6", aProducto["pro_p06"]);
            if (aProducto.Table.Columns.Contains("pro_p07")) Admin.fSetDatoProducto("cPrecio7", aProducto["pro_p07"]);
            if (aProducto.Table.Columns.Contains("pro_p08")) Admin.fSetDatoProducto("cPrecio8", aProducto["pro_p08"]);
            if (aProducto.Table.Columns.Contains("pro_p09")) Admin.fSetDatoProducto("cPrecio9", aProducto["pro_p09"]);
            if (aProducto.Table.Columns.Contains("pro_p10")) Admin.fSetDatoProducto("cPrecio10", aProducto["pro_p10"]);
            if (aProducto.Table.Columns.Contains("pro_tx1")) Admin.fSetDatoProducto("cTextoExtra1", aProducto["pro_tx1"]);
            if (aProducto.Table.Columns.Contains("pro_tx2")) Admin.fSetDatoProducto("cTextoExtra2", aProducto["pro_tx2"]);
            if (aProducto.Table.Columns.Contains("pro_tx3")) Admin.fSetDatoProducto("cTextoExtra3", aProducto["pro_tx3"]);
            // pro_fx1 goes through DateTime.Parse with the current culture and is sent using the
            // MM/dd/yyyy pattern. An unparsable or empty value throws and fails the row.
            if (aProducto.Table.Columns.Contains("pro_fx1")) Admin.fSetDatoProducto("cFechaExtra", DateTime.Parse(aProducto["pro_fx1"].ToString()).ToString("MM/dd/yyyy"));
            if (aProducto.Table.Columns.Contains("pro_ix1")) Admin.fSetDatoProducto("cTextoExtra1", aProducto["pro_ix1"]);
            if (aProducto.Table.Columns.Contains("pro_ix2")) Admin.fSetDatoProducto("cTextoExtra2", aProducto["pro_ix2"]);
            if (aProducto.Table.Columns.Contains("pro_ix3")) Admin.fSetDatoProducto("cTextoExtra3", aProducto["pro_ix3"]);
            if (aProducto.Table.Columns.Contains("pro_ix4")) Admin.fSetDatoProducto("cTextoExtra4", aProducto["pro_ix4"]);

            // pro_ide receives the id read after the save, for inserts and updates alike.
            Admin.fGuardaProducto();
            if (aProducto.Table.Columns.Contains("pro_ide")) aProducto["pro_ide"] = Admin.fLeeIntProducto("cIdProducto");
        }

        /// <summary>
        /// Batch upsert of agents following the fAltaUnidad pattern, keyed by age_cod in messages
        /// and events and writing the id to age_ide. As in the other catalog loads, age_cod is read
        /// outside the per-row try and must exist.
        /// </summary>
        public void fAltaAgentes(DataTable aAgentes)
        {
            Log.Trace("inicio alta agente.");
            ReportProgress(0, "inicio alta de agente.");
            onAltaAgenteInit(new SdkComercialArgs(aAgentes));
            foreach (DataRow lAgente in aAgentes.Rows)
            {
                if (aAgentes.Columns.Contains("bit_tip")) lAgente["bit_tip"] = 0;
                if (aAgentes.Columns.Contains("bit_des")) lAgente["bit_des"] = string.Empty;
                if (aAgentes.Columns.Contains("age_ide")) lAgente["age_ide"] = 0;
            }

            int lCount = 0;
            foreach (DataRow lAgente in aAgentes.Rows)
            {
                string lMsg = string.Format("agente {0} de {1} codigo {2}", ++lCount, aAgentes.Rows.Count, lAgente["age_cod"]);
                Log.Trace(lMsg);
                ReportProgress(lCount * 100 / aAgentes.Rows.Count, lMsg);
                if (CancellationPending())
                {
                    break;
                }

                try
                {
                    fAltaAgenteRow(lAgente);
                    Log.Trace("agente {0} registrado exitosamente.", lAgente["age_cod"]);
                    onAltaAgenteAfter(new SdkComercialArgs(aAgentes, lAgente["age_cod"]));
                    if (aAgentes.Columns.Contains("bit_tip")) lAgente["bit_tip"] = BITACORA_TIPO.EXITO;
                    if (aAgentes.Columns.Contains("bit_des")) lAgente["bit_des"] = "registrado exitosamente";
                }
                catch (Exception lException)
                {
                    try
                    {
                        Admin.fCancelarModificacionAgente();
                    }
                    catch { }
                    Log.Error("agente {0} mensaje {1} trazado {2}", lAgente["age_cod"], lException.Message, lException.StackTrace);
                    onAltaAgenteError(new SdkComercialArgs(aAgentes, lAgente["age_cod"], lException));
                    if (aAgentes.Columns.Contains("bit_tip")) lAgente["bit_tip"] = BITACORA_TIPO.ERROR;
                }
            }
            Log.Trace("fin alta agente.");
            onAltaAgenteEnd(new SdkComercialArgs(aAgentes));
            ReportProgress(100, "fin alta agentes.");
        }

        /// <summary>
        /// Validate-then-load for agents using the Agentes table. Any validation message stops the
        /// load before the first agent.
        /// </summary>
        public void fAltaAgentes(XDocument aXAgentes)
        {
            var lSchemaStream = new XmlTextReader(Const.GetSchemaAgentesFilename());
            var lSchemas = new XmlSchemaSet();
            lSchemas.Add("", lSchemaStream);
            string lErrorMsg = string.Empty;
            System.Xml.Schema.Extensions.Validate(aXAgentes, lSchemas, (o, e) =>
            {
                lErrorMsg = e.Message;
            });
            if (!string.IsNullOrEmpty(lErrorMsg)) throw new Exception(lErrorMsg);

            DataSet lSchema = new DataSet();
            lSchema.ReadXmlSchema(lSchemaStream);
            lSchemaStream.Close();
            lSchema.ReadXml(new StringReader(aXAgentes.ToString()));
            DataTable lAgentes = lSchema.Tables["Agentes"];
            fAltaAgentes(lAgentes);
        }

        /// <summary>
        /// Agents are matched by age_cod. The name from age_nom is set on every call. Code, type
        /// and creation date are set only for new agents, with the type defaulting to
        /// AGENTE_TIPO.VENTA when age_tip is absent.
        /// </summary>
        private void fAltaAgenteRow(DataRow aAgente)
        {
            bool lEsAlta = true;
            try
            {
                Admin.fBuscaAgente(aAgente["age_cod"]);
                Admin.fEditaAgente();
                lEsAlta = false;
            }
            catch
            {
                try
                {
                    Admin.fInsertaAgente();
                }
                catch (Exception lException)
                {
                    throw lException;
                }
            }

            Admin.fSetDatoAgente("cNombreAgente", aAgente["age_nom"]);
            if (lEsAlta)
            {
                // Campos Obligatorios En El Alta
                Admin.fSetDatoAgente("cCodigoAgente", aAgente["age_cod"]);
                if (aAgente.Table.Columns.Contains("age_tip")) Admin.fSetDatoAgente("cTipoAgente", aAgente["age_tip"]); else Admin.fSetDatoAgente("cTipoAgente", (int)AGENTE_TIPO.VENTA);
                Admin.fSetDatoAgente("cFechaAltaAgente", DateTime.Today.ToString("MM/dd/yyyy"));
            }
            if (aAgente.Table.Columns.Contains("age_tx1")) Admin.fSetDatoAgente("cTextoExtra1", aAgente["age_tx1"]);
            if (aAgente.Table.Columns.Contains("age_tx2")) Admin.fSetDatoAgente("cTextoExtra2", aAgente["age_tx2"]);
            if (aAgente.Table.Columns.Contains("age_tx3")) Admin.fSetDatoAgente("cTextoExtra3", aAgente["age_tx3"]);
            // age_fx1 is parsed under the current culture; an unparsable value throws and the
            // agent row ends as ERROR.
            if (aAgente.Table.Columns.Contains("age_fx1")) Admin.fSetDatoAgente("cFechaExtra", DateTime.Parse(aAgente["age_fx1"].ToString()).ToString("MM/dd/yyyy"));
            if (aAgente.Table.Columns.Contains("age_ix1")) Admin.fSetDatoAgente("cTextoExtra1", aAgente["age_ix1"]);
            if (aAgente.Table.Columns.Contains("age_ix2")) Admin.fSetDatoAgente("cTextoExtra2", aAgente["age_ix2"]);
            if (aAgente.Table.Columns.Contains("age_ix3")) Admin.fSetDatoAgente("cTextoExtra3", aAgente["age_ix3"]);
            if (aAgente.Table.Columns.Contains("age_ix4")) Admin.fSetDatoAgente("cTextoExtra4", aAgente["age_ix4"]);

            // age_ide receives the id read after a successful save.
            Admin.fGuardaAgente();
            if (aAgente.Table.Columns.Contains("age_ide")) aAgente["age_ide"] = Admin.fLeeIntAgente("cIdAgente");
        }

        /// <summary>
        /// Loads clients and suppliers using the shared batch pattern, plus a second, separate step
        /// per row that writes addresses. Address failures are logged and raise the client Error
        /// event, but the row keeps the EXITO status set in the first step. bit_tip alone therefore
        /// does not show a failed address.
        /// </summary>
        public void fAltaCteProv(DataTable aClientes)
        {
            Log.Trace("inicio alta cliente.");
            ReportProgress(0, "inicio alta de cliente.");
            onAltaClienteInit(new SdkComercialArgs(aClientes));
            foreach (DataRow lCliente in aClientes.Rows)
            {
                if (aClientes.Columns.Contains("bit_tip")) lCliente["bit_tip"] = 0;
                if (aClientes.Columns.Contains("bit_des")) lCliente["bit_des"] = string.Empty;
                if (aClientes.Columns.Contains("cte_ide")) lCliente["cte_ide"] = 0;
            }

            int lCount = 0;
            foreach (DataRow lCliente in aClientes.Rows)
            {
                string lMsg = string.Format("cliente {0} de {1} codigo {2}", ++lCount, aClientes.Rows.Count, lCliente["cte_cod"]);
                Log.Trace(lMsg);
                ReportProgress(lCount * 100 / aClientes.Rows.Count, lMsg);
                if (CancellationPending())
                {
                    break;
                }

                // These carry data from the record just saved into the address step. lDirCat is
                // read only after the first try succeeds, because its catch always leaves the
                // iteration.
                string lIdClienteProveedor = string.Empty;
                DIRECCION_TIPO_CATALOGO lDirCat;
                try
                {
                    fAltaCteProvRow(lCliente);
                    Log.Trace("cliente {0} registrado exitosamente.", lCliente["cte_cod"]);
                    onAltaClienteAfter(new SdkComercialArgs(aClientes, lCliente["cte_cod"]));
                    // The id is read as text and the client type as an integer right after the
                    // save and the After event. A supplier type sends addresses to the PROVEEDOR
                    // catalog and any other value to CLIENTE. For example, cTipoCliente equal to
                    // CLIENTE_PROVEEDOR_TIPO.PROVEEDOR gives DIRECCION_TIPO_CATALOGO.PROVEEDOR.
                    lIdClienteProveedor = Admin.fLeeStringCteProv("cIdClienteProveedor");
                    lDirCat = Admin.fLeeIntCteProv("cTipoCliente") == (int)CLIENTE_PROVEEDOR_TIPO.PROVEEDOR ? DIRECCION_TIPO_CATALOGO.PROVEEDOR : DIRECCION_TIPO_CATALOGO.CLIENTE;
                    if (aClientes.Columns.Contains("bit_tip")) lCliente["bit_tip"] = BITACORA_TIPO.EXITO;
                    if (aClientes.Columns.Contains("bit_des")) lCliente["bit_des"] = "registrado exitosamente";
                }
                catch (Exception lException)
                {
                    try
                    {
                        Admin.fCancelarModificacionCteProv();
                    }
                    catch { }
                    Log.Error("cliente {0} mensaje {1} trazado {2}", lCliente["cte_cod"], lException.Message, lException.StackTrace);
                    onAltaClienteError(new SdkComercialArgs(aClientes, lCliente["cte_cod"], lException));
                    if (aClientes.Columns.Contains("bit_tip")) lCliente["bit_tip"] = BITACORA_TIPO.ERROR;
                    // continue skips the address step, so a client whose main record failed never
                    // gets addresses written. The Error event fires once for such a row.
                    continue;
                }

                // Fiscal and shipping addresses are each written only when their street column,
                // fis_cal or env_cal, exists. Both share one try, so if the fiscal address throws,
                // the shipping one is not attempted.
                try
                {
                    if (aClientes.Columns.Contains("fis_cal"))
                    {
                        Log.Trace("cliente {0} dirección fiscal.", lCliente["cte_cod"]);
                        fAltaDireccionCteProv(lCliente, lIdClienteProveedor, lDirCat, DIRECCION_TIPO.FISCAL);
                    }
                    if (aClientes.Columns.Contains("env_cal"))
                    {
                        Log.Trace("cliente {0} dirección envío.", lCliente["cte_cod"]);
                        fAltaDireccionCteProv(lCliente, lIdClienteProveedor, lDirCat, DIRECCION_TIPO.ENVIO);
                    }
                }
                catch (Exception lException)
                {
                    Log.Error("cliente direccion {0} mensaje {1} trazado {2}", lCliente["cte_cod"], lException.Message, lException.StackTrace);
                    onAltaClienteError(new SdkComercialArgs(aClientes, lCliente["cte_cod"], lException));
                }
            }
            Log.Trace("fin alta cliente.");
            onAltaClienteEnd(new SdkComercialArgs(aClientes));
            ReportProgress(100, "fin alta clientes.");
        }

        /// <summary>
        /// Validate-then-load for clients using the Clientes table. A validation message throws
        /// before any client is written.
        /// </summary>
        public void fAltaCteProv(XDocument aXClientes)
        {
            var lSchemaStream = new XmlTextReader(Const.GetSchemaClientesFilename());
            var lSchemas = new XmlSchemaSet();
            lSchemas.Add("", lSchemaStream);
            string lErrorMsg = string.Empty;
            System.Xml.Schema.Extensions.Validate(aXClientes, lSchemas, (o, e) =>
            {
                lErrorMsg = e.Message;
            });
            if (!string.IsNullOrEmpty(lErrorMsg)) throw new Exception(lErrorMsg);

            DataSet lSchema = new DataSet();
            lSchema.ReadXmlSchema(lSchemaStream);
            lSchemaStream.Close();
            lSchema.ReadXml(new StringReader(aXClientes.ToString()));
            DataTable lClientes = lSchema.Tables["Clientes"];
            fAltaCteProv(lClientes);
        }

        /// <summary>
        /// Clients are matched by cte_cod. The business name and cte_rfc are written on every call,
        /// so cte_nom and cte_rfc must be columns of the table; the DataRow indexer throws on a
        /// missing column and the row fails.
        /// </summary>
        private void fAltaCteProvRow(DataRow aCteProv)
        {
            bool lEsAlta = true;
            try
            {
                Admin.fBuscaCteProv(aCteProv["cte_cod"]);
                Admin.fEditaCteProv();
                lEsAlta = false;
            }
            catch
            {
                try
                {
                    Admin.fInsertaCteProv();
                }
                catch (Exception lException)
                {
                    throw lException;
                }
            }

            Admin.fSetDatoCteProv("cRazonSocial", aCteProv["cte_nom"]);
            if (aCteProv.Table.Columns.Contains("cte_den")) Admin.fSetDatoCteProv("cDenComercial", aCteProv["cte_den"]);
            Admin.fSetDatoCteProv("cRfc", aCteProv["cte_rfc"]);
            if (lEsAlta)
            {
                // Campos Obligatorios En El Alta
                Admin.fSetDatoCteProv("cCodigoCliente", aCteProv["cte_cod"]);
                // New records take currency id "2" when cte_mon is absent. They always get
                // cIdMoneda2 "1", status "1", cBanVent01 "1", price list "1" and today's date, and
                // the type defaults to CLIENTE_PROVEEDOR_TIPO.CLIENTE.
                if (aCteProv.Table.Columns.Contains("cte_mon")) Admin.fSetDatoCteProv("cIdMoneda", aCteProv["cte_mon"]); else Admin.fSetDatoCteProv("cIdMoneda", "2");
                Admin.fSetDatoCteProv("cIdMoneda2", "1");
                if (aCteProv.Table.Columns.Contains("cte_tip")) Admin.fSetDatoCteProv("cTipoCliente", aCteProv["cte_tip"]); else Admin.fSetDatoCteProv("cTipoCliente", (int)CLIENTE_PROVEEDOR_TIPO.CLIENTE);
                Admin.fSetDatoCteProv("cEstatus", "1");
                Admin.fSetDatoCteProv("cBanVent01", "1");
                Admin.fSetDatoCteProv("cFechaAlta", DateTime.Today.ToString("MM/dd/yyyy"));
                Admin.fSetDatoCteProv("cListaPrecioCliente", "1");
            }
            if (aCteProv.Table.Columns.Contains("cte_co1")) Admin.fSetDatoCteProv("cEmail1", aCteProv["cte_co1"]);
            if (aCteProv.Table.Columns.Contains("cte_co2")) Admin.fSetDatoCteProv("cEmail2", aCteProv["cte_co2"]);
            if (aCteProv.Table.Columns.Contains("cte_co3")) Admin.fSetDatoCteProv("cEmail3", aCteProv["cte_co3"]);
            if (aCteProv.Table.Columns.Contains("cte_sc1")) Admin.fSetDatoCteProv("cSegContCliente1", aCteProv["cte_sc1"]);
            if (aCteProv.Table.Columns.Contains("cte_sc2")) Admin.fSetDatoCteProv("cSegContCliente2", aCteProv["cte_sc2"]);
            // One cte_dia value fills both the client and the supplier credit days.
            // fAltaDocumentoRow later reads whichever of the two matches the document to compute
            // its due date.
            if (aCteProv.Table.Columns.Contains("cte_dia"))
            {
                Admin.fSetDatoCteProv("cDiasCreditoCliente", aCteProv["cte_dia"]);
                Admin.fSetDatoCteProv("cDiasCreditoProveedor", aCteProv["cte_dia"]);
            }
            if (aCteProv.Table.Columns.Contains("cte_ip1")) Admin.fSetDatoCteProv("cImpuesto1", aCteProv["cte_ip1"]);
            if (aCteProv.Table.Columns.Contains("cte_ip2")) Admin.fSetDatoCteProv("cImpuesto2", aCteProv["cte_ip2"]);
            if (aCteProv.Table.Columns.Contains("cte_ip3")) Admin.fSetDatoCteProv("cImpuesto3", aCteProv["cte_ip3"]);
            if (aCteProv.Table.Columns.Contains("cte_rt1")) Admin.fSetDatoCteProv("cRetenci01", aCteProv["cte_rt1"]);
            if (aCteProv.Table.Columns.Contains("cte_rt2")) Admin.fSetDatoCteProv("cRetenci02", aCteProv["cte_rt2"]);
            if (aCteProv.Table.Columns.Contains("cte_tx1")) Admin.fSetDatoCteProv("cTextoExtra1", aCteProv["cte_tx1"]);
            if (aCteProv.Table.Columns.Contains("cte_tx2")) Admin.fSetDatoCteProv("cTextoExtra2", aCteProv["cte_tx2"]);
            if (aCteProv.Table.Columns.Contains("cte_tx3")) Admin.fSetDatoCteProv("cTextoExtra3", aCteProv["cte_tx3"]);
            // cte_fx1 is parsed with the current culture; a value that does not parse fails this
            // client row.
            if (aCteProv.Table.Columns.Contains("cte_fx1")) Admin.fSetDatoCteProv("cFechaExtra", DateTime.Parse(aCteProv["cte_fx1"].ToString()).ToString("MM/dd/yyyy"));
            if (aCteProv.Table.Columns.Contains("cte_ix1")) Admin.fSetDatoCteProv("cTextoExtra1", aCteProv["cte_ix1"]);
            if (aCteProv.Table.Columns.Contains("cte_ix2")) Admin.fSetDatoCteProv("cTextoExtra2", aCteProv["cte_ix2"]);
            if (aCteProv.Table.Columns.Contains("cte_ix3")) Admin.fSetDatoCteProv("cTextoExtra3", aCteProv["cte_ix3"]);
            if (aCteProv.Table.Columns.Contains("cte_ix4")) Admin.fSetDatoCteProv("cTextoExtra4", aCteProv["cte_ix4"]);

            Admin.fGuardaCteProv();
            // The id is stored here as an integer, while fAltaCteProv reads the same field as a
            // string to link the addresses.
            if (aCteProv.Table.Columns.Contains("cte_ide")) aCteProv["cte_ide"] = Admin.fLeeIntCteProv("cIdClienteProveedor");
        }

        /// <summary>
        /// Creates or updates one stored address of a client or supplier, chosen by aDirTip. Column
        /// names are built from a prefix: FISCAL reads fis_cal, fis_cpo and so on, and ENVIO reads
        /// env_cal, env_cpo. Only an inserted address gets its owner fields: aCatCod as catalog id,
        /// aDirCat as catalog type and aDirTip as address type.
        /// </summary>
        private void fAltaDireccionCteProv(DataRow aDireccionRow, string aCatCod, DIRECCION_TIPO_CATALOGO aDirCat, DIRECCION_TIPO aDirTip)
        {
            tDireccion lDireccion = new tDireccion() { cCodCteProv = string.Empty };

            // For example, DIRECCION_TIPO.FISCAL gives fis_cal and fis_; any other type gives
            // env_cal and env_.
            string lCampoPrincipal = aDirTip == DIRECCION_TIPO.FISCAL ? "fis_cal" : "env_cal";
            string lCampoPrefijo = aDirTip == DIRECCION_TIPO.FISCAL ? "fis_" : "env_";

            // Same guard as the caller's: without this type's street column, the method returns
            // without touching Admin.
            if (!aDireccionRow.Table.Columns.Contains(lCampoPrincipal)) return;

            bool lEsAlta;
            try
            {
                // The lookup uses the row's cte_cod and the type cast to a byte. Any exception
                // from the search or the edit is taken to mean there is no address yet, and
                // fInsertaDireccion runs; its own failures propagate to the caller.
                Admin.fBuscaDireccionCteProv(aDireccionRow["cte_cod"], (byte)aDirTip);
                Admin.fEditaDireccion();
                lEsAlta = false;
            }
            catch
            {
                Admin.fInsertaDireccion();
                lEsAlta = true;
            }

            if (lEsAlta)
            {
                //Campos Obligatorios En El Alta
                Admin.fSetDatoDireccion("cIdCatalogo", aCatCod);
                // Catalog and address types are sent as their enum integer values.
                Admin.fSetDatoDireccion("cTipoCatalogo", (int)aDirCat);
                Admin.fSetDatoDireccion("cTipoDireccion", (int)aDirTip);
            }

            // Every field is optional and set only when its prefixed column exists. The suffix
            // maps to an Admin field, for example ema to cEMail and tx1 to cTextoExtra.
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "cal")) Admin.fSetDatoDireccion("cNombreCalle", aDireccionRow[lCampoPrefijo + "cal"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "nex")) Admin.fSetDatoDireccion("cNumeroExterior", aDireccionRow[lCampoPrefijo + "nex"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "nin")) Admin.fSetDatoDireccion("cNumeroInterior", aDireccionRow[lCampoPrefijo + "nin"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "col")) Admin.fSetDatoDireccion("cColonia", aDireccionRow[lCampoPrefijo + "col"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "cpo")) Admin.fSetDatoDireccion("cCodigoPostal", aDireccionRow[lCampoPrefijo + "cpo"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te1")) Admin.fSetDatoDireccion("cTelefono1", aDireccionRow[lCampoPrefijo + "te1"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te2")) Admin.fSetDatoDireccion("cTelefono2", aDireccionRow[lCampoPrefijo + "te2"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te3")) Admin.fSetDatoDireccion("cTelefono3", aDireccionRow[lCampoPrefijo + "te3"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te4")) Admin.fSetDatoDireccion("cTelefono4", aDireccionRow[lCampoPrefijo + "te4"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "ema")) Admin.fSetDatoDireccion("cEMail", aDireccionRow[lCampoPrefijo + "ema"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "web")) Admin.fSetDatoDireccion("cDireccionWeb", aDireccionRow[lCampoPrefijo + "web"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "ciu")) Admin.fSetDatoDireccion("cCiudad", aDireccionRow[lCampoPrefijo + "ciu"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "mun")) Admin.fSetDatoDireccion("cMunicipio", aDireccionRow[lCampoPrefijo + "mun"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "edo")) Admin.fSetDatoDireccion("cEstado", aDireccionRow[lCampoPrefijo + "edo"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "pai")) Admin.fSetDatoDireccion("cPais", aDireccionRow[lCampoPrefijo + "pai"]);
            if (aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "tx1")) Admin.fSetDatoDireccion("cTextoExtra", aDireccionRow[lCampoPrefijo + "tx1"]);
            // fGuardaDireccion stores the fields. Any exception here reaches the address handler
            // in fAltaCteProv.
            Admin.fGuardaDireccion();
        }

        /// <summary>
        /// Builds a document-catalog address for aDocIde from the row's prefixed columns, trimming
        /// each value. When the row gives no street, it falls back to the client's stored address
        /// of the same type. Nothing is written when both sources leave the street empty; otherwise
        /// a new address is inserted, never edited.
        /// </summary>
        private void fAltaDireccionDocumento(DataRow aDireccionRow, object aDocIde, DIRECCION_TIPO aDirTip)
        {
            tDireccion lDireccion = new tDireccion() { cNombreCalle = string.Empty };

            string lCampoPrincipal = aDirTip == DIRECCION_TIPO.FISCAL ? "fis_cal" : "env_cal";
            string lCampoPrefijo = aDirTip == DIRECCION_TIPO.FISCAL ? "fis_" : "env_";

            // The document id becomes the catalog id as text, for example document 57 gives "57",
            // and the catalog type is DOCUMENTO.
            lDireccion.cCodCteProv = aDocIde.ToString();
            lDireccion.cTipoCatalogo = (int)DIRECCION_TIPO_CATALOGO.DOCUMENTO;
            lDireccion.cTipoDireccion = (int)aDirTip;

            // cNombreCalle was just set to empty, so this condition reduces to whether this type's
            // street column exists.
            if (string.IsNullOrEmpty(lDireccion.cNombreCalle) && aDireccionRow.Table.Columns.Contains(lCampoPrincipal))
            {
                lDireccion.cNombreCalle = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "cal") ? aDireccionRow[lCampoPrefijo + "cal"].ToString().Trim() : string.Empty;
                lDireccion.cNumeroExterior = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "nex") ? aDireccionRow[lCampoPrefijo + "nex"].ToString().Trim() : string.Empty;
                lDireccion.cNumeroInterior = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "nin") ? aDireccionRow[lCampoPrefijo + "nin"].ToString().Trim() : string.Empty;
                lDireccion.cColonia = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "col") ? aDireccionRow[lCampoPrefijo + "col"].ToString().Trim() : string.Empty;
                lDireccion.cCodigoPostal = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "cpo") ? aDireccionRow[lCampoPrefijo + "cpo"].ToString().Trim() : string.Empty;
                lDireccion.cTelefono1 = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te1") ? aDireccionRow[lCampoPrefijo + "te1"].ToString().Trim() : string.Empty;
                lDireccion.cTelefono2 = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te2") ? aDireccionRow[lCampoPrefijo + "te2"].ToString().Trim() : string.Empty;
                lDireccion.cTelefono3 = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te3") ? aDireccionRow[lCampoPrefijo + "te3"].ToString().Trim() : string.Empty;
                lDireccion.cTelefono4 = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "te4") ? aDireccionRow[lCampoPrefijo + "te4"].ToString().Trim() : string.Empty;
                lDireccion.cEmail = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "ema") ? aDireccionRow[lCampoPrefijo + "ema"].ToString().Trim() : string.Empty;
                lDireccion.cDireccionWeb = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "web") ? aDireccionRow[lCampoPrefijo + "web"].ToString().Trim() : string.Empty;
                lDireccion.cCiudad = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "ciu") ? aDireccionRow[lCampoPrefijo + "ciu"].ToString().Trim() : string.Empty;
                lDireccion.cMunicipio = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "mun") ? aDireccionRow[lCampoPrefijo + "mun"].ToString().Trim() : string.Empty;
                lDireccion.cEstado = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "edo") ? aDireccionRow[lCampoPrefijo + "edo"].ToString().Trim() : string.Empty;
                lDireccion.cPais = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "pai") ? aDireccionRow[lCampoPrefijo + "pai"].ToString().Trim() : string.Empty;
                lDireccion.cTextoExtra = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "tx1") ? aDireccionRow[lCampoPrefijo + "tx1"].ToString().Trim() : string.Empty;
                lDireccion.cSucursal = aDireccionRow.Table.Columns.Contains(lCampoPrefijo + "suc") ? aDireccionRow[lCampoPrefijo + "suc"].ToString().Trim() : string.Empty;
            }
            // Fallback: when there is no street column, or its value is blank, the client's stored
            // address is copied field by field, using the row's cte_cod. If the lookup or any read
            // throws, the catch keeps whatever was read so far. An empty street still stops the
            // method on the next check.
            if (string.IsNullOrEmpty(lDireccion.cNombreCalle))
            {
                try
                {
                    Admin.fBuscaDireccionCteProv(aDireccionRow["cte_cod"], (byte)aDirTip);
                    lDireccion.cNombreCalle = Admin.fLeeStringDireccion("cNombreCalle");
                    lDireccion.cNumeroExterior = Admin.fLeeStringDireccion("cNumeroExterior");
                    lDireccion.cNumeroInterior = Admin.fLeeStringDireccion("cNumeroInterior");
                    lDireccion.cColonia = Admin.fLeeStringDireccion("cColonia");
                    lDireccion.cCodigoPostal = Admin.fLeeStringDireccion("cCodigoPostal");
                    lDireccion.cTelefono1 = Admin.fLeeStringDireccion("cTelefono1");
                    lDireccion.cTelefono2 = Admin.fLeeStringDireccion("cTelefono2");
                    lDireccion.cTelefono3 = Admin.fLeeStringDireccion("cTelefono3");
                    lDireccion.cTelefono4 = Admin.fLeeStringDireccion("cTelefono4");
                    lDireccion.cEmail = Admin.fLeeStringDireccion("cEmail");
                    lDireccion.cDireccionWeb = Admin.fLeeStringDireccion("cDireccionWeb");
                    lDireccion.cCiudad = Admin.fLeeStringDireccion("cCiudad");
                    lDireccion.cMunicipio = Admin.fLeeStringDireccion("cMunicipio");
                    lDireccion.cEstado = Admin.fLeeStringDireccion("cEstado");
                    lDireccion.cPais = Admin.fLeeStringDireccion("cPais");
                    lDireccion.cTextoExtra = Admin.fLeeStringDireccion("cTextoExtra");
                    lDireccion.cSucursal = Admin.fLeeStringDireccion("cSucursal");
                }
                catch { }
            }
            if (string.IsNullOrEmpty(lDireccion.cNombreCalle)) return;

            // The insert writes every field, including empty strings for columns the row did not
            // have.
            Admin.fInsertaDireccion();
            Admin.fSetDatoDireccion("cIdCatalogo", lDireccion.cCodCteProv);
            Admin.fSetDatoDireccion("cTipoCatalogo", lDireccion.cTipoCatalogo);
            Admin.fSetDatoDireccion("cTipoDireccion", lDireccion.cTipoDireccion);
            Admin.fSetDatoDireccion("cNombreCalle", lDireccion.cNombreCalle);
            Admin.fSetDatoDireccion("cNumeroExterior", lDireccion.cNumeroExterior);
            Admin.fSetDatoDireccion("cNumeroInterior", lDireccion.cNumeroInterior);
            Admin.fSetDatoDireccion("cColonia", lDireccion.cColonia);
            Admin.fSetDatoDireccion("cTelefono1", lDireccion.cTelefono1);
            Admin.fSetDatoDireccion("cTelefono2", lDireccion.cTelefono2);
            Admin.fSetDatoDireccion("cTelefono3", lDireccion.cTelefono3);
            Admin.fSetDatoDireccion("cTelefono4", lDireccion.cTelefono4);
            Admin.fSetDatoDireccion("cEmail", lDireccion.cEmail);
            Admin.fSetDatoDireccion("cDireccionWeb", lDireccion.cDireccionWeb);
            Admin.fSetDatoDireccion("cCiudad", lDireccion.cCiudad);
            Admin.fSetDatoDireccion("cMunicipio", lDireccion.cMunicipio);
            Admin.fSetDatoDireccion("cEstado", lDireccion.cEstado);
            Admin.fSetDatoDireccion("cPais", lDireccion.cPais);
            Admin.fSetDatoDireccion("cTextoExtra", lDireccion.cTextoExtra);
            Admin.fSetDatoDireccion("cSucursal", lDireccion.cSucursal);
            Admin.fGuardaDireccion();
        }

        /// <summary>
        /// Loads documents from a flat table in which each row is one movement and rows sharing
        /// doc_key form one document. The first row of each group supplies the header. For ordinary
        /// documents every row becomes a numbered movement; with aEsCargoAbono only the first row
        /// is used, as a charge or payment whose amount comes from doc_net. After the movements,
        /// the document is unlocked, issued and delivered as PDF and XML when emi_psw exists, and
        /// its id, series and folio are written back to all of its rows.
        /// </summary>
        public void fAltaDocumento(DataTable aDocumentos, bool aEsCargoAbono = false)
        {
            Log.Trace("inicio alta documentos.");
            ReportProgress(0, "inicio alta de documentos.");
            onAltaDocumentoInit(new SdkComercialArgs(aDocumentos));
            // bit_tip, bit_des and cte_ide are reset on every row before any document is
            // processed.
            foreach (DataRow lDocto in aDocumentos.Rows)
            {
                if (aDocumentos.Columns.Contains("bit_tip")) lDocto["bit_tip"] = 0;
                if (aDocumentos.Columns.Contains("bit_des")) lDocto["bit_des"] = string.Empty;
                if (aDocumentos.Columns.Contains("cte_ide")) lDocto["cte_ide"] = 0;
            }

            // Both queries group by one string column and keep the first row per key, so row order
            // decides which row supplies a document's header. Rows A1, A2 and B1 with doc_key A,
            // A, B give two documents headed by A1 and B1. doc_key and cpt_cod must exist and hold
            // text, or Field<string> throws. The queries are deferred, so each Count() call below
            // runs the grouping again.
            var lDoctos = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("doc_key") } into g select g.First();
            var lConceptos = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("cpt_cod") } into g select g.First();

            // Looks up each distinct concept once, before the loop, and caches its CPLAMIGCFD
            // text. That text is later passed as the template argument to the PDF and XML delivery
            // calls. If fBuscaConceptoDocto throws, the exception leaves the method before any
            // document is created, since this loop has no handler.
            var lConceptoCFDs = new System.Collections.Generic.Dictionary<object, string>();
            foreach (var lConceptoRow in lConceptos)
            {
                Admin.fBuscaConceptoDocto(lConceptoRow["cpt_cod"]);
                lConceptoCFDs.Add(lConceptoRow["cpt_cod"], Admin.fLeeStringConceptoDocto("CPLAMIGCFD"));
            }

            // These carry the current document's Admin values between the steps below; each
            // document resets or overwrites them.
            int lDoctoCount = 0;
            string lCptCod = string.Empty;
            string lDocSer = string.Empty;
            double lDocFol = 0;
            int lCteIde = 0;
            string lCteCod = string.Empty;
            int lDocIde = 0;
            int lMovIde = 0;
            int lMovNum = 0;
            foreach (var lDoctoRow in lDoctos)
            {
                string lDocKey = lDoctoRow["doc_key"].ToString();

                // Progress follows the same integer rule as the catalog loads, counting documents
                // rather than rows: document 2 of 3 reports 66. The Before event fires before the
                // cancellation check, so a handler can see Before for a document the cancel then
                // skips.
                string lMsg = string.Format("documento {0} de {1} key {2}", ++lDoctoCount, lDoctos.Count(), lDocKey);
                Log.Trace(lMsg);
                ReportProgress(lDoctoCount * 100 / lDoctos.Count(), lMsg);
                onAltaDocumentoBefore(new SdkComercialArgs(aDocumentos, lDocKey));
                if (CancellationPending())
                {
                    break;
                }


                // All rows of this document, in table order. A row's position in this sequence
                // becomes its cNumeroMovimiento, starting at 1.
                var lMovDoctoRows = from row in aDocumentos.AsEnumerable().Where(s => s.Field<string>("doc_key") == lDocKey) select row;
                var lMovCount = lMovDoctoRows.Count();

                lDocIde = 0;
                lCteIde = 0;
                lCteCod = string.Empty;
                // Creates the header from the first row and receives lDocIde through the out
                // parameter. Series, folio and client id are read back from Admin, so a folio
                // assigned by fSiguienteFolio is the one written to the rows later. A header
                // failure has already been cleaned up inside fAltaDocumentoRow; here it is only
                // logged, and the document is skipped.
                try
                {
                    fAltaDocumentoRow(out lDocIde, lMovDoctoRows.First(), aEsCargoAbono);
                    lDocSer = Admin.fLeeStringDocumento("cSerieDo01");
                    lDocFol = Admin.fLeeDoubleDocumento("cFolio");
                    lCteIde = Admin.fLeeIntDocumento("cIdClienteProveedor");
                    lCteCod = lMovDoctoRows.First()["cte_cod"].ToString();
                    lCptCod = lMovDoctoRows.First()["cpt_cod"].ToString();
                }
                catch (Exception lException)
                {
                    Log.Error("documento {0} mensaje {1} trazado {2}", lDocKey, lException.Message, lException.StackTrace);
                    onAltaDocumentoError(new SdkComercialArgs(aDocumentos, lDocKey, lException));
                    continue;
                }

                // A movement failure deletes the whole document, sets lDocIde to 0 and stops
                // adding movements. The check after the loop then skips unlocking, issuing and
                // write-back. With three rows and the second failing, movement 1 was saved and its
                // row already holds doc_ide from fAltaMovimientoRow; the document is then deleted.
                if (!aEsCargoAbono)
                {
                    lMovNum = 1;
                    foreach (var lMovRow in lMovDoctoRows)
                    {
                        lMovIde = 0;
                        try
                        {
                            Log.Trace("movimiento {0} de {1}", lMovNum, lMovDoctoRows.Count());
                            fAltaMovimientoRow(lDocIde, out lMovIde, lMovNum, lMovRow);
                            onAltaMovimientoAfter(new SdkComercialArgs(aDocumentos, lDocKey, lMovRow));
                        }
                        catch (Exception lException)
                        {
                            try
                            {
                                Admin.fBorraDocumento();
                            }
                            catch { }
                            Log.Error("movimiento {0} mensaje {1} trazado {2}", lMovNum, lException.Message, lException.StackTrace);
                            onAltaDocumentoError(new SdkComercialArgs(aDocumentos, lDocKey, lException));
                            lDocIde = 0;
                            break;
                        }
                        lMovNum++;
                    }
                    if (lDocIde == 0) continue;
                }
                else
                {
                    // Charge or payment documents have no movement loop. The first row may adjust
                    // the taxes of the movement Admin created, and a failure there deletes the
                    // document.
                    try
                    {
                        fAltaMovimientoCargoAbonoRow(lDocIde, lMovDoctoRows.First());
                    }
                    catch (Exception lException)
                    {
                        try
                        {
                            Admin.fBorraDocumento();
                        }
                        catch { }
                        Log.Error("documento {0} mensaje {1} trazado {2}", lDocKey, lException.Message, lException.StackTrace);
                        onAltaDocumentoError(new SdkComercialArgs(aDocumentos, lDocKey, lException));
                        continue;
                    }
                }

                // A failed unlock deletes the document and skips it, like a failure in the earlier
                // steps.
                try
                {
                    Admin.fDesbloqueaDocumento();
                }
                catch (Exception lException)
                {
                    try
                    {
                        Admin.fBorraDocumento();
                    }
                    catch { }
                    Log.Error("documento {0} mensaje {1} trazado {2}", lDocKey, lException.Message, lException.StackTrace);
                    onAltaDocumentoError(new SdkComercialArgs(aDocumentos, lDocKey, lException));
                    continue;
                }

                // Issuing happens only when the table has an emi_psw column, and the password
                // comes from the first row. Issue, PDF delivery and XML delivery run in that order
                // using the concept's cached template text; a failure in any of them deletes the
                // document.
                if (aDocumentos.Columns.Contains("emi_psw"))
                {
                    try
                    {
                        Log.Trace("documento {0} de {1} key {2} emisión.", lDoctoCount, lDoctos.Count(), lDocKey);
                        Admin.fEmitirDocumento(lCptCod, lDocSer, lDocFol, lMovDoctoRows.First()["emi_psw"]);
                        // The dictionary is indexed with the string lCptCod. The keys were stored
                        // as the cpt_cod cell objects, which compare equal when the column holds
                        // strings.
                        Admin.fEntregEnDiscoPDF(lCptCod, lDocSer, lDocFol, lConceptoCFDs[lCptCod]);
                        Admin.fEntregEnDiscoXML(lCptCod, lDocSer, lDocFol, lConceptoCFDs[lCptCod]);
                    }
                    catch (Exception lException)
                    {
                        try
                        {
                            Admin.fBorraDocumento();
                        }
                        catch { }
                        Log.Error("documento {0} mensaje {1} trazado {2}", lDocKey, lException.Message, lException.StackTrace);
                        onAltaDocumentoError(new SdkComercialArgs(aDocumentos, lDocKey, lException));
                        continue;
                    }
                }

                // The write-back to every row runs only after all earlier steps succeeded. A row
                // given doc_ide here belongs to a document that was created, unlocked and, when
                // requested, issued.
                foreach (var lMovRow in lMovDoctoRows)
                {
                    if (aDocumentos.Columns.Contains("doc_ide")) lMovRow["doc_ide"] = lDocIde;
                    if (aDocumentos.Columns.Contains("doc_ser")) lMovRow["doc_ser"] = lDocSer;
                    if (aDocumentos.Columns.Contains("doc_fol")) lMovRow["doc_fol"] = lDocFol;
                }

                Log.Trace("documento {0} de {1} key {2} registrado exitosamente.", lDoctoCount, lDoctos.Count(), lDocKey);
                onAltaDocumentoAfter(new SdkComercialArgs(aDocumentos, lDocKey));
            }
            Log.Trace("fin alta documento.");
            onAltaDocumentoEnd(new SdkComercialArgs(aDocumentos));
            ReportProgress(100, "fin alta documentos.");
        }

        /// <summary>
        /// Validate-then-load using the documents schema and its Documentos table; aEsCargoAbono is
        /// passed through unchanged.
        /// </summary>
        public void fAltaDocumento(XDocument aXDocumentos, bool aEsCargoAbono = false)
        {
            var lSchemaStream = new XmlTextReader(Const.GetSchemaDocumentosFilename());
            var lSchemas = new XmlSchemaSet();
            lSchemas.Add("", lSchemaStream);
            string lErrorMsg = string.Empty;
            System.Xml.Schema.Extensions.Validate(aXDocumentos, lSchemas, (o, e) =>
            {
                lErrorMsg = e.Message;
            });
            if (!string.IsNullOrEmpty(lErrorMsg)) throw new Exception(lErrorMsg);

            DataSet lSchema = new DataSet();
            lSchema.ReadXmlSchema(lSchemaStream);
            lSchemaStream.Close();
            lSchema.ReadXml(new StringReader(aXDocumentos.ToString()));
            DataTable lDocumentos = lSchema.Tables["Documentos"];
            fAltaDocumento(lDocumentos, aEsCargoAbono);
        }

        /// <summary>
        /// Creates one document header from aDocumento, then fills the remaining fields in a second
        /// edit. If that edit or its save fails, the edit is cancelled, the document deleted and
        /// aDocIde reset before the exception is rethrown. Because out parameters alias the
        /// caller's variable, the caller's lDocIde is also 0 when the exception reaches it.
        /// </summary>
        private void fAltaDocumentoRow(out int aDocIde, DataRow aDocumento, bool aEsCargoAbono = false)
        {
            aDocIde = 0;
            //Campos Obligatorios En El Alta
            string lCptCod = aDocumento["cpt_cod"].ToString();
            string lDocSer = aDocumento.Table.Columns.Contains("doc_ser") ? aDocumento["doc_ser"].ToString() : string.Empty;
            // doc_fol and doc_fec are parsed with the current culture, as are mon_ide and doc_tca
            // below. A non-numeric folio or a bad date throws before anything is created in Admin.
            double lDocFol = aDocumento.Table.Columns.Contains("doc_fol") ? double.Parse(aDocumento["doc_fol"].ToString()) : 0;
            DateTime lDocFec = aDocumento.Table.Columns.Contains("doc_fec") ? DateTime.Parse(aDocumento["doc_fec"].ToString()) : DateTime.Today;

            // A folio of 0 or less, including an absent doc_fol column, asks Admin for the
            // concept's next folio. fSiguienteFolio overwrites lDocSer too, so doc_ser "A" with
            // doc_fol "0" ends up with the series Admin returns.
            if (lDocFol <= 0)
            {
                Admin.fSiguienteFolio(lCptCod, out lDocSer, out lDocFol);
            }

            // Defaults when columns are missing: agent "(Ninguno)", an empty reference, currency 1
            // and exchange rate 1. Discounts, expenses, origin and the affect flag are fixed at 0.
            tDocumento lDocumento = default(tDocumento);
            lDocumento.aCodConcepto = lCptCod;
            lDocumento.aSerie = lDocSer;
            lDocumento.aFolio = lDocFol;
            lDocumento.aFecha = lDocFec.ToString("MM/dd/yyyy");
            lDocumento.aCodigoCteProv = aDocumento["cte_cod"].ToString();
            lDocumento.aCodigoAgente = aDocumento.Table.Columns.Contains("age_cod") ? aDocumento["age_cod"].ToString() : "(Ninguno)";
            lDocumento.aReferencia = aDocumento.Table.Columns.Contains("doc_ref") ? aDocumento["doc_ref"].ToString() : string.Empty;
            lDocumento.aNumMoneda = aDocumento.Table.Columns.Contains("mon_ide") ? int.Parse(aDocumento["mon_ide"].ToString()) : 1;
            lDocumento.aTipoCambio = aDocumento.Table.Columns.Contains("doc_tca") ? double.Parse(aDocumento["doc_tca"].ToString()) : 1;
            lDocumento.aDescuentoDoc1 = 0;
            lDocumento.aDescuentoDoc2 = 0;
            lDocumento.aSistemaOrigen = 0;
            lDocumento.aAfecta = 0;
            lDocumento.aGasto1 = 0;
            lDocumento.aGasto2 = 0;
            lDocumento.aGasto3 = 0;
            lDocumento.aImporte = 0;
            // Only charge or payment documents carry an amount at creation, taken from doc_net;
            // ordinary documents are created with an amount of 0.
            if (aEsCargoAbono && aDocumento.Table.Columns.Contains("doc_net")) lDocumento.aImporte = double.Parse(aDocumento["doc_net"].ToString());

            // The creating call depends on the kind of document. aDocIde is read right after
            // creation and later sent as cIdDocumento by fAltaMovimientoRow.
            if (!aEsCargoAbono) Admin.fAltaDocumento(lDocumento); else Admin.fAltaDocumentoCargoAbono(lDocumento);
            aDocIde = Admin.fLeeIntDocumento("cIdDocumento");

            // Credit days come from the document's client or supplier: cUsaCliente equal to 1
            // selects cDiasCreditoCliente, and anything else selects cDiasCreditoProveedor.
            int lCteIde = Admin.fLeeIntDocumento("cIdClienteProveedor");
            bool lEsCte = Admin.fLeeIntDocumento("cUsaCliente") == 1;
            Admin.fBuscaIdCteProv(lCteIde);
            double lDias = lEsCte ? Admin.fLeeDoubleCteProv("cDiasCreditoCliente") : Admin.fLeeDoubleCteProv("cDiasCreditoProveedor");
            int lAgenteId = aDocumento.Table.Columns.Contains("age_cod") ? 0 : Admin.fLeeIntCteProv("cIdAgenteVenta");

            try
            {
                Admin.fEditarDocumento();
                // Without doc_fve, the due date is the document date plus those credit days. With
                // 30 credit days it falls 30 days after doc_fec, or 30 days after today when
                // doc_fec is absent.
                if (aDocumento.Table.Columns.Contains("doc_fve")) Admin.fSetDatoDocumento("cFechaVencimiento", DateTime.Parse(aDocumento["doc_fve"].ToString()).ToString("MM/dd/yyyy")); else Admin.fSetDatoDocumento("cFechaVencimiento", lDocFec.AddDays(lDias).ToString("MM/dd/yyyy"));
                // Document-level tax percentages are applied only to charge or payment documents;
                // ordinary documents set taxes per movement in fAltaMovimientoRow.
                if (aEsCargoAbono)
                {
                    if (aDocumento.Table.Columns.Contains("doc_ip1")) Admin.fSetDatoDocumento("cPorcentajeImpuesto1", aDocumento["doc_ip1"]);
                    if (aDocumento.Table.Columns.Contains("doc_ip2")) Admin.fSetDatoDocumento("cPorcentajeImpuesto2", aDocumento["doc_ip2"]);
                }
                // The remaining fields are optional and apply to both kinds of document. doc_hor
                // goes to cUsuBan03.
                if (aDocumento.Table.Columns.Contains("doc_obs")) Admin.fSetDatoDocumento("cObservaciones", aDocumento["doc_obs"]);
                if (aDocumento.Table.Columns.Contains("doc_exp")) Admin.fSetDatoDocumento("cLugarExpe", aDocumento["doc_exp"]);
                if (aDocumento.Table.Columns.Contains("doc_met")) Admin.fSetDatoDocumento("cMetodoPag", aDocumento["doc_met"]);
                if (aDocumento.Table.Columns.Contains("doc_con")) Admin.fSetDatoDocumento("cCondiPago", aDocumento["doc_con"]);
                if (aDocumento.Table.Columns.Contains("doc_cta")) Admin.fSetDatoDocumento("cNumCtaPag", aDocumento["doc_cta"]);
                if (aDocumento.Table.Columns.Contains("doc_npr")) Admin.fSetDatoDocumento("cNumParcia", aDocumento["doc_npr"]);
                if (aDocumento.Table.Columns.Contains("doc_cpr")) Admin.fSetDatoDocumento("cCantParci", aDocumento["doc_cpr"]);
                if (aDocumento.Table.Columns.Contains("doc_hor")) Admin.fSetDatoDocumento("cUsuBan03", aDocumento["doc_hor"]);
                if (aDocumento.Table.Columns.Contains("doc_tx1")) Admin.fSetDatoDocumento("cTextoExtra1", aDocumento["doc_tx1"]);
                if (aDocumento.Table.Columns.Contains("doc_tx2")) Admin.fSetDatoDocumento("cTextoExtra2", aDocumento["doc_tx2"]);
                if (aDocumento.Table.Columns.Contains("doc_tx3")) Admin.fSetDatoDocumento("cTextoExtra3", aDocumento["doc_tx3"]);
                if (aDocumento.Table.Columns.Contains("doc_fx1")) Admin.fSetDatoDocumento("cFechaExtra", DateTime.Parse(aDocumento["doc_fx1"].ToString()).ToString("MM/dd/yyyy"));
                if (aDocumento.Table.Columns.Contains("doc_ix1")) Admin.fSetDatoDocumento("cImporteExtra1", aDocumento["doc_ix1"]);
                if (aDocumento.Table.Columns.Contains("doc_ix2")) Admin.fSetDatoDocumento("cImporteExtra2", aDocumento["doc_ix2"]);
                if (aDocumento.Table.Columns.Contains("doc_ix3")) Admin.fSetDatoDocumento("cImporteExtra3", aDocumento["doc_ix3"]);
                if (aDocumento.Table.Columns.Contains("doc_ix4")) Admin.fSetDatoDocumento("cImporteExtra4", aDocumento["doc_ix4"]);
                Admin.fGuardaDocumento();
                // doc_ide is written to this header row only after the save; fAltaDocumento later
                // writes it to every row of the document.
                if (aDocumento.Table.Columns.Contains("doc_ide")) aDocumento["doc_ide"] = aDocIde;
            }
            catch (Exception lException)
            {
                // Cleanup cancels the pending edit and then deletes the document. Each step
                // swallows its own error, so the exception rethrown is the original one.
                try
                {
                    Admin.fCancelarModificacionDocumento();
                }
                catch { }
                try
                {
                    Admin.fBorraDocumento();
                }
                catch { }
                aDocIde = 0;
                throw lException;
            }
        }

        /// <summary>
        /// Adds one movement numbered aMovNum to document aDocIde. The movement is saved once,
        /// after all fields are set. Its id, the document id and the number are then written back
        /// to the row when those columns exist.
        /// </summary>
        private void fAltaMovimientoRow(int aDocIde, out int aMovIde, int aMovNum, DataRow aMovimiento)
        {
            aMovIde = 0;
            try
            {
                Admin.fInsertarMovimiento();
                // The movement is bound to its document by id and number first. Product,
                // warehouse, quantity and price are always sent.
                Admin.fSetDatoMovimiento("cIdDocumento", aDocIde);
                Admin.fSetDatoMovimiento("cNumeroMovimiento", aMovNum);
                Admin.fSetDatoMovimiento("cCodigoProducto", aMovimiento["pro_cod"]);
                // When a column is absent, the literal "1" is sent. A table with only pro_cod and
                // mov_pre produces a movement in warehouse "1" with quantity 1 at the given price,
                // and captured and effective values match.
                Admin.fSetDatoMovimiento("cCodigoAlmacen", aMovimiento.Table.Columns.Contains("alm_cod") ? aMovimiento["alm_cod"] : "1");
                Admin.fSetDatoMovimiento("cUnidadesCapturadas", aMovimiento.Table.Columns.Contains("mov_can") ? aMovimiento["mov_can"] : "1");
                Admin.fSetDatoMovimiento("cUnidades", aMovimiento.Table.Columns.Contains("mov_can") ? aMovimiento["mov_can"] : "1");
                Admin.fSetDatoMovimiento("cPrecioCapturado", aMovimiento.Table.Columns.Contains("mov_pre") ? aMovimiento["mov_pre"] : "1");
                Admin.fSetDatoMovimiento("cPrecio", aMovimiento.Table.Columns.Contains("mov_pre") ? aMovimiento["mov_pre"] : "1");
                Admin.fSetDatoMovimiento("cMovtoOculto", "0");
                // Optional amounts, discount percentages and amounts, taxes, withholdings and
                // extra fields follow, each sent only when its column exists.
                if (aMovimiento.Table.Columns.Contains("mov_net")) Admin.fSetDatoMovimiento("cNeto", aMovimiento["mov_net"]);
                if (aMovimiento.Table.Columns.Contains("mov_dt1")) Admin.fSetDatoMovimiento("cPorcentajeDescuento1", aMovimiento["mov_dt1"]);
                if (aMovimiento.Table.Columns.Contains("mov_dt2")) Admin.fSetDatoMovimiento("cPorcentajeDescuento2", aMovimiento["mov_dt2"]);
                if (aMovimiento.Table.Columns.Contains("mov_dt3")) Admin.fSetDatoMovimiento("cPorcentajeDescuento3", aMovimiento["mov_dt3"]);
                if (aMovimiento.Table.Columns.Contains("mov_dt4")) Admin.fSetDatoMovimiento("cPorcentajeDescuento4", aMovimiento["mov_dt4"]);
                if (aMovimiento.Table.Columns.Contains("mov_dt5")) Admin.fSetDatoMovimiento("cPorcentajeDescuento5", aMovimiento["mov_dt5"]);
                if (aMovimiento.Table.Columns.Contains("mov_id1")) Admin.fSetDatoMovimiento("cDescuento1", aMovimiento["mov_id1"]);
                if (aMovimiento.Table.Columns.Contains("mov_id2")) Admin.fSetDatoMovimiento("cDescuento2", aMovimiento["mov_id2"]);
                if (aMovimiento.Table.Columns.Contains("mov_id3")) Admin.fSetDatoMovimiento("cDescuento3", aMovimiento["mov_id3"]);
                if (aMovimiento.Table.Columns.Contains("mov_id4")) Admin.fSetDatoMovimiento("cDescuento4", aMovimiento["mov_id4"]);
                if (aMovimiento.Table.Columns.Contains("mov_id5")) Admin.fSetDatoMovimiento("cDescuento5", aMovimiento["mov_id5"]);
                if (aMovimiento.Table.Columns.Contains("mov_ip1")) Admin.fSetDatoMovimiento("cPorcentajeImpuesto1", aMovimiento["mov_ip1"]);
                if (aMovimiento.Table.Columns.Contains("mov_ip2")) Admin.fSetDatoMovimiento("cPorcentajeImpuesto2", aMovimiento["mov_ip2"]);
                if (aMovimiento.Table.Columns.Contains("mov_ip3")) Admin.fSetDatoMovimiento("cPorcentajeImpuesto3", aMovimiento["mov_ip3"]);
                if (aMovimiento.Table.Columns.Contains("mov_rt1")) Admin.fSetDatoMovimiento("cPorcentajeRetencion1", aMovimiento["mov_rt1"]);
                if (aMovimiento.Table.Columns.Contains("mov_rt2")) Admin.fSetDatoMovimiento("cPorcentajeRetencion2", aMovimiento["mov_rt2"]);
                if (aMovimiento.Table.Columns.Contains("mov_ii1")) Admin.fSetDatoMovimiento("cImpuesto1", aMovimiento["mov_ii1"]);
                if (aMovimiento.Table.Columns.Contains("mov_ii2")) Admin.fSetDatoMovimiento("cImpuesto2", aMovimiento["mov_ii2"]);
                if (aMovimiento.Table.Columns.Contains("mov_ii3")) Admin.fSetDatoMovimiento("cImpuesto3", aMovimiento["mov_ii3"]);
                if (aMovimiento.Table.Columns.Contains("mov_ir1")) Admin.fSetDatoMovimiento("cRetencion1", aMovimiento["mov_ir1"]);
                if (aMovimiento.Table.Columns.Contains("mov_ir2")) Admin.fSetDatoMovimiento("cRetencion2", aMovimiento["mov_ir2"]);
                if (aMovimiento.Table.Columns.Contains("mov_tot")) Admin.fSetDatoMovimiento("cTotal", aMovimiento["mov_tot"]);
                if (aMovimiento.Table.Columns.Contains("mov_ref")) Admin.fSetDatoMovimiento("cReferencia", aMovimiento["mov_ref"]);
                if (aMovimiento.Table.Columns.Contains("mov_obs")) Admin.fSetDatoMovimiento("cObservaMov", aMovimiento["mov_obs"]);
                if (aMovimiento.Table.Columns.Contains("mov_tx1")) Admin.fSetDatoMovimiento("cTextoExtra1", aMovimiento["mov_tx1"]);
                if (aMovimiento.Table.Columns.Contains("mov_tx2")) Admin.fSetDatoMovimiento("cTextoExtra2", aMovimiento["mov_tx2"]);
                if (aMovimiento.Table.Columns.Contains("mov_tx3")) Admin.fSetDatoMovimiento("cTextoExtra3", aMovimiento["mov_tx3"]);
                // mov_fx1 is parsed with the current culture; a bad value throws, the movement is
                // cancelled and the caller deletes the document.
                if (aMovimiento.Table.Columns.Contains("mov_fx1")) Admin.fSetDatoMovimiento("cFechaExtra", DateTime.Parse(aMovimiento["mov_fx1"].ToString()).ToString("MM/dd/yyyy"));
                if (aMovimiento.Table.Columns.Contains("mov_ix1")) Admin.fSetDatoMovimiento("cImporteExtra1", aMovimiento["mov_ix1"]);
                if (aMovimiento.Table.Columns.Contains("mov_ix2")) Admin.fSetDatoMovimiento("cImporteExtra2", aMovimiento["mov_ix2"]);
                if (aMovimiento.Table.Columns.Contains("mov_ix3")) Admin.fSetDatoMovimiento("cImporteExtra3", aMovimiento["mov_ix3"]);
                if (aMovimiento.Table.Columns.Contains("mov_ix4")) Admin.fSetDatoMovimiento("cImporteExtra4", aMovimiento["mov_ix4"]);
                Admin.fGuardaMovimiento();
                // The id is read through this class's wrapper, which forwards to
                // Admin.fLeeIntMovimiento.
                aMovIde = fLeeIntMovimiento("CIDMOVIMIENTO");
                if (aMovimiento.Table.Columns.Contains("doc_ide")) aMovimiento["doc_ide"] = aDocIde;
                if (aMovimiento.Table.Columns.Contains("mov_ide")) aMovimiento["mov_ide"] = aMovIde;
                if (aMovimiento.Table.Columns.Contains("mov_num")) aMovimiento["mov_num"] = aMovNum;
            }
            catch (Exception lException)
            {
                // Pending movement changes are cancelled, ignoring any error from the cancel, and
                // the original exception returns to fAltaDocumento, which deletes the whole
                // document.
                try
                {
                    Admin.fCancelaCambiosMovimiento();
                }
                catch { }
                throw lException;
            }

        }

        /// <summary>
        /// Adjusts the first movement of a charge or payment document with tax data from the row.
        /// It does nothing unless the table has doc_ii1 or doc_ii2, and each tax slot also needs
        /// its percentage column.
        /// </summary>
        private void fAltaMovimientoCargoAbonoRow(int aDocIde, DataRow aMovimiento)
        {
            if (!aMovimiento.Table.Columns.Contains("doc_ii1") && !aMovimiento.Table.Columns.Contains("doc_ii2")) return;

            // The filter restricts movement navigation to this document, so positioning on the
            // first movement reaches the one tied to it.
            Admin.fSetFiltroMovimiento(aDocIde);
            Admin.fPosPrimerMovimiento();
            // mov_ide is written before the edit starts, so it keeps the movement id even if the
            // tax update then fails.
            if (aMovimiento.Table.Columns.Contains("mov_ide")) aMovimiento["mov_ide"] = Admin.fLeeIntMovimiento("cIdMovimiento");
            try
            {
                Admin.fEditarMovimiento();
                if (aMovimiento.Table.Columns.Contains("doc_ii1") && aMovimiento.Table.Columns.Contains("doc_ip1"))
                {
                    double lImpuesto = Convert.ToDouble(aMovimiento["doc_ii1"].ToString());
                    if (lImpuesto != 0)
                    {
                        Admin.fSetDatoMovimiento("CPORCENTAJEIMPUESTO1", aMovimiento["doc_ip1"]);
                        Admin.fSetDatoMovimiento("CIMPUESTO1", aMovimiento["doc_ii1"]);
                    }
                }
                if (aMovimiento.Table.Columns.Contains("doc_ii2") && aMovimiento.Table.Columns.Contains("doc_ip2"))
                {
                    double lImpuesto = Convert.ToDouble(aMovimiento["doc_ii2"].ToString());
                    if (lImpuesto != 0)
                    {
                        Admin.fSetDatoMovimiento("CPORCENTAJEIMPUESTO2", aMovimiento["doc_ip2"]);
                        Admin.fSetDatoMovimiento("CIMPUESTO2", aMovimiento["doc_ii2"]);
                    }
                }
                Admin.fGuardaMovimiento();
            }
            catch (Exception lException)
            {
                // Pending movement edits are cancelled before the exception is rethrown to
                // fAltaDocumento, which then deletes the document.
                Admin.fCancelaCambiosMovimiento();
                throw lException;
            }
        }

        /// <summary>
        /// Builds a document-catalog address either from the row's prefixed columns or, when this
        /// type's street column is missing, from the client's stored address found by aCteCod.
        /// cCodCteProv starts empty and only one of those branches fills it. The length check below
        /// ends the method when neither source applies; otherwise the address goes to
        /// fLlenaRegistroDireccionAlta.
        /// </summary>
        private void fSetDireccionDocumento(int aDocIde, int aCteIde, string aCteCod, DataRow aDocumento, DIRECCION_TIPO aDirTip)
        {
            tDireccion lDireccion = new tDireccion() { cCodCteProv = string.Empty };

            string lCampoPrincipal = aDirTip == DIRECCION_TIPO.FISCAL ? "fis_cal" : "env_cal";
            string lCampoPrefijo = aDirTip == DIRECCION_TIPO.FISCAL ? "fis_" : "env_";

            if (aDocumento.Table.Columns.Contains(lCampoPrincipal))
            {
                lDireccion = new tDireccion();
                lDireccion.cCodCteProv = aDocIde.ToString();
                lDireccion.cTipoCatalogo = (int)DIRECCION_TIPO_CATALOGO.DOCUMENTO;
                lDireccion.cTipoDireccion = 0;
                // Values are copied as they are, without trimming, and absent columns become empty
                // strings.
                lDireccion.cNombreCalle = aDocumento.Table.Columns.Contains(lCampoPrefijo + "cal") ? aDocumento[lCampoPrefijo + "cal"].ToString() : string.Empty;
                lDireccion.cNumeroExterior = aDocumento.Table.Columns.Contains(lCampoPrefijo + "nex") ? aDocumento[lCampoPrefijo + "nex"].ToString() : string.Empty;
                lDireccion.cNumeroInterior = aDocumento.Table.Columns.Contains(lCampoPrefijo + "nin") ? aDocumento[lCampoPrefijo + "nin"].ToString() : string.Empty;
                lDireccion.cColonia = aDocumento.Table.Columns.Contains(lCampoPrefijo + "col") ? aDocumento[lCampoPrefijo + "col"].ToString() : string.Empty;
                lDireccion.cCodigoPostal = aDocumento.Table.Columns.Contains(lCampoPrefijo + "cpo") ? aDocumento[lCampoPrefijo + "cpo"].ToString() : string.Empty;
                lDireccion.cTelefono1 = aDocumento.Table.Columns.Contains(lCampoPrefijo + "te1") ? aDocumento[lCampoPrefijo + "te1"].ToString() : string.Empty;
                lDireccion.cTelefono2 = aDocumento.Table.Columns.Contains(lCampoPrefijo + "te2") ? aDocumento[lCampoPrefijo + "te2"].ToString() : string.Empty;
                lDireccion.cTelefono3 = aDocumento.Table.Columns.Contains(lCampoPrefijo + "te3") ? aDocumento[lCampoPrefijo + "te3"].ToString() : string.Empty;
                lDireccion.cTelefono4 = aDocumento.Table.Columns.Contains(lCampoPrefijo + "te4") ? aDocumento[lCampoPrefijo + "te4"].ToString() : string.Empty;
                lDireccion.cEmail = aDocumento.Table.Columns.Contains(lCampoPrefijo + "ema") ? aDocumento[lCampoPrefijo + "ema"].ToString() : string.Empty;
                lDireccion.cDireccionWeb = aDocumento.Table.Columns.Contains(lCampoPrefijo + "web") ? aDocumento[lCampoPrefijo + "web"].ToString() : string.Empty;
                lDireccion.cCiudad = aDocumento.Table.Columns.Contains(lCampoPrefijo + "ciu") ? aDocumento[lCampoPrefijo + "ciu"].ToString() : string.Empty;
                lDireccion.cEstado = aDocumento.Table.Columns.Contains(lCampoPrefijo + "edo") ? aDocumento[lCampoPrefijo + "edo"].ToString() : string.Empty;
                lDireccion.cPais = aDocumento.Table.Columns.Contains(lCampoPrefijo + "pai") ? aDocumento[lCampoPrefijo + "pai"].ToString() : string.Empty;
                lDireccion.cTextoExtra = aDocumento.Table.Columns.Contains(lCampoPrefijo + "tx1") ? aDocumento[lCampoPrefijo + "tx1"].ToString() : string.Empty;
            }
            else
            {
                // A throwing lookup means the client has no stored address of this type, which
                // leaves lExisteDireccion false.
                bool lExisteDireccion = false;
                try
                {
                    Admin.fBuscaDireccionCteProv(aCteCod, (byte)aDirTip);
                    lExisteDireccion = true;
                }
                catch { }
                if (lExisteDireccion)
                {
                    lDireccion = new tDireccion();
                    lDireccion.cCodCteProv = aDocIde.ToString();
                    lDireccion.cTipoCatalogo = (int)DIRECCION_TIPO_CATALOGO.DOCUMENTO;
                    lDireccion.cTipoDireccion = (int)aDirTip;
                    lDireccion.cNombreCalle = Admin.fLeeStringDireccion("cNombreCalle");
                    lDireccion.cNumeroExterior = Admin.fLeeStringDireccion("cNumeroExterior");
                    lDireccion.cNumeroInterior = Admin.fLeeStringDireccion("cNumeroInterior");
                    lDireccion.cColonia = Admin.fLeeStringDireccion("cColonia");
                    lDireccion.cCodigoPostal = Admin.fLeeStringDireccion("cCodigoPostal");
                    lDireccion.cTelefono1 = Admin.fLeeStringDireccion("cTelefono1");
                    lDireccion.cTelefono2 = Admin.fLeeStringDireccion("cTelefono2");
                    lDireccion.cTelefono3 = Admin.fLeeStringDireccion("cTelefono3");
                    lDireccion.cTelefono4 = Admin.fLeeStringDireccion("cTelefono4");
                    lDireccion.cEmail = Admin.fLeeStringDireccion("cEmail");
                    lDireccion.cDireccionWeb = Admin.fLeeStringDireccion("cDireccionWeb");
                    lDireccion.cCiudad = Admin.fLeeStringDireccion("cCiudad");
                    lDireccion.cEstado = Admin.fLeeStringDireccion("cEstado");
                    lDireccion.cPais = Admin.fLeeStringDireccion("cPais");
                    lDireccion.cTextoExtra = Admin.fLeeStringDireccion("cTextoExtra");
                }
            }

            // Example: no fis_cal column and no stored fiscal address leave cCodCteProv empty, so
            // nothing is written.
            if (lDireccion.cCodCteProv.Length == 0) return;

            // The whole address is passed to Admin in one structure rather than through the
            // field-by-field fSetDatoDireccion calls used elsewhere.
            Admin.fLlenaRegistroDireccionAlta(lDireccion);
        }

        /// <summary>
        /// Positions Admin on the document first, so the lock flag read next belongs to that
        /// document; only the value 1 counts as locked.
        /// </summary>
        public bool fDocumentoBloqueado(int aDocumentoId)
        {
            Admin.fBuscarIdDocumento(aDocumentoId);
            return (Admin.fDocumentoBloqueado() == 1);
        }

        /// <summary>
        /// Returns true whenever both calls return; a failure reaches the caller as an exception,
        /// never as false.
        /// </summary>
        public bool fDesbloqueaDocumento(int aDocumentoId)
        {
            Admin.fBuscarIdDocumento(aDocumentoId);
            Admin.fDesbloqueaDocumento();
            return true;
        }

        public void fBuscarIdDocumento(int aDocumentoId)
        {
            Admin.fBuscarIdDocumento(aDocumentoId);
        }

        public int fExisteDocumento(int aDocumentoId)
        {
            return Admin.fExisteDocumento(aDocumentoId);
        }

        /// <summary>
        /// Deletion acts on the document Admin is positioned on, so the lookup by id comes first.
        /// </summary>
        public void fBorraDocumento(int aDocumentoId)
        {
            Admin.fBuscarIdDocumento(aDocumentoId);
            Admin.fBorraDocumento();
        }

        /// <summary>
        /// Locates the document, passes the certificate password as text, then requests
        /// cancellation with the reason and the replacing UUID. aCertPass is converted with
        /// ToString, so a null password throws NullReferenceException before cancellation is
        /// attempted.
        /// </summary>
        public void fCancelaDocumento(object aDocumentoId, string aMotivoCancelacion, string aUUIDReemplaza, object aCertPass)
        {
            Admin.fBuscarIdDocumento(aDocumentoId);
            Admin.fCancelaDoctoInfo(aCertPass.ToString());
            Admin.fCancelaDocumento(aMotivoCancelacion, aUUIDReemplaza);
        }

        /// <summary>
        /// Opens the document for editing and unlocks it when it is locked. Any failure cancels the
        /// modification and is rethrown with a bare throw, which keeps the original stack trace.
        /// </summary>
        public void fEditaDocumento(int aDocumentoId, DataTable aDocumento)
        {
            try
            {
                Admin.fBuscarIdDocumento(aDocumentoId);
                Admin.fEditarDocumento();
                // fDocumentoBloqueado and fDesbloqueaDocumento each look the document up by id
                // again, after fEditarDocumento has already been called.
                if (fDocumentoBloqueado(aDocumentoId))
                {
                    fDesbloqueaDocumento(aDocumentoId);
                }
            }
            catch (Exception lException)
            {
                Admin.fCancelarModificacionDocumento();
                Log.Trace("Ocurrió un error al intentar editar el documento");
                Log.Error("Aviso: {0}", lException.Message);
                throw;
            }
        }

        /// <summary>
        /// This method and the wrappers below expose Admin's movement lookup, edit, save and field
        /// reads; fAltaMovimientoRow uses fLeeIntMovimiento from this group.
        /// </summary>
        public void fBuscarIdMovimiento(int aMovimientoId)
        {
            Admin.fBuscarIdMovimiento(aMovimientoId);
        }

        public void EditarMovimiento()
        {
            Admin.fEditarMovimiento();
        }

        public void fGuardaMovimiento()
        {
            Admin.fGuardaMovimiento();
        }

        public string fLeeStringMovimiento(object aCampo)
        {
            return Admin.fLeeStringMovimiento(aCampo);
        }

        public int fLeeIntMovimiento(object aCampo)
        {
            return Admin.fLeeIntMovimiento(aCampo);
        }

        public Double fLeeDoubleMovimiento(object aCampo)
        {
            return Admin.fLeeDoubleMovimiento(aCampo);
        }

        /// <summary>
        /// Applies payments to charges row by row. Each row names a charge (car_cpt, car_ser,
        /// car_fol), a payment (abo_cpt, abo_ser, abo_fol), the amount abo_imp and the currency
        /// mon_ide. Rows are grouped by doc_key, and cancellation is checked once per group. A
        /// failed row logs, raises the Error event and skips the rest of its group; later groups
        /// still run.
        /// </summary>
        public void fSaldarDocumento(DataTable aDocumentos)
        {
            Log.Trace("inicio proceso de salda documentos.");
            ReportProgress(0, "inicio proceso de salda documentos.");
            onSaldarDocumentoInit(new SdkComercialArgs(aDocumentos));
            foreach (DataRow lDocto in aDocumentos.Rows)
            {
                if (aDocumentos.Columns.Contains("bit_tip")) lDocto["bit_tip"] = 0;
                if (aDocumentos.Columns.Contains("bit_des")) lDocto["bit_des"] = string.Empty;
            }

            // The grouping only drives iteration per group; the first row of each group is used
            // just for its key.
            var lDoctos = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("doc_key") } into g select g.First();

            int lDoctoCount = 0;
            foreach (var lDoctoRow in lDoctos)
            {
                string lDocKey = lDoctoRow["doc_key"].ToString();
                var lDoctoMovRows = from row in aDocumentos.AsEnumerable().Where(s => s.Field<string>("doc_key") == lDocKey) select row;

                if (CancellationPending())
                {
                    break;
                }

                // lDoctoCount grows once per row, so the numbers in the messages count rows
                // processed across all groups.
                foreach (var lDoctoMovRow in lDoctoMovRows)
                {
                    string lMsg = string.Format("salda documento {0} de {1} key {2}", ++lDoctoCount, lDoctos.Count(), lDocKey);
                    Log.Trace(lMsg);
                    ReportProgress(lDoctoCount * 100 / lDoctos.Count(), lMsg);
                    onSaldarDocumentoBefore(new SdkComercialArgs(aDocumentos, lDocKey));
                    try
                    {
                        // The cells go to Admin as raw objects. All eight columns must exist: a
                        // missing one makes the indexer throw inside this try, which counts as a
                        // failed row.
                        Admin.fSaldarDocumento(lDoctoMovRow["car_cpt"], lDoctoMovRow["car_ser"], lDoctoMovRow["car_fol"], lDoctoMovRow["abo_cpt"],
                            lDoctoMovRow["abo_ser"], lDoctoMovRow["abo_fol"], lDoctoMovRow["abo_imp"], lDoctoMovRow["mon_ide"]);
                    }
                    catch (Exception lException)
                    {
                        Log.Error("salda documento {0} mensaje {1} trazado {2}", lDoctoCount, lException.Message, lException.StackTrace);
                        onSaldarDocumentoError(new SdkComercialArgs(aDocumentos, lDocKey, lException));
                        break;
                    }
                    Log.Trace("salda documento {0} de {1} key {2} procesado exitosamente.", lDoctoCount, lDoctos.Count(), lDocKey);
                    onSaldarDocumentoAfter(new SdkComercialArgs(aDocumentos, lDocKey));
                }
            }
            Log.Trace("fin salda documento.");
            onSaldarDocumentoEnd(new SdkComercialArgs(aDocumentos));
            ReportProgress(100, "fin salda documentos.");
        }

        /// <summary>
        /// Pass-through taking the same six charge and payment identifiers that fSaldarDocumento
        /// reads from a row.
        /// </summary>
        public void fBorrarAsociacion(object aCarCpt, object aCarSer, object aCarFol, object aAboCpt, object aAboSer, object aAboFol)
        {
            Admin.fBorrarAsociacion(aCarCpt, aCarSer, aCarFol, aAboCpt, aAboSer, aAboFol);
        }

        /// <summary>
        /// Derives catalog tables from a flat document table and loads them before the documents.
        /// Each catalog is built only when both its key and its name column exist: uni_des with
        /// uni_cod, alm_cod with alm_des, age_cod with age_nom, pro_cod with pro_des, and cte_cod
        /// with cte_nom. Loading order is units, warehouses, agents, products, clients, then
        /// documents, which lets products find their units by uni_des.
        /// </summary>
        public void fSincronizaTodo(DataTable aDocumentos, bool aEsCargoAbono = false)
        {
            DataTable lUnidades = null;
            if (aDocumentos.Columns.Contains("uni_des") && aDocumentos.Columns.Contains("uni_cod"))
            {
                // CopyToDataTable copies whole rows with the document schema, so each catalog
                // table carries every document column. That is how product rows still have uni_des
                // and client rows still have fis_cal and env_cal. Ids and bitácora values written
                // by the catalog loads land in these copies, not in aDocumentos.
                var lUnQuery = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("uni_des") } into g select g.First();
                // Ordering by key fixes the load order. Rows with uni_des Caja, Pieza, Caja yield
                // two unit rows, Caja then Pieza.
                var lUnRows = from o in lUnQuery orderby o.Field<string>("uni_des") select o;
                if (lUnRows.Any()) lUnidades = lUnRows.CopyToDataTable();
            }

            DataTable lAlmacenes = null;
            if (aDocumentos.Columns.Contains("alm_cod") && aDocumentos.Columns.Contains("alm_des"))
            {
                var lUnQuery = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("alm_cod") } into g select g.First();
                var lUnRows = from o in lUnQuery orderby o.Field<string>("alm_cod") select o;
                if (lUnRows.Any()) lAlmacenes = lUnRows.CopyToDataTable();
            }

            DataTable lAgentes = null;
            if (aDocumentos.Columns.Contains("age_cod") && aDocumentos.Columns.Contains("age_nom"))
            {
                var lUnQuery = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("age_cod") } into g select g.First();
                var lUnRows = from o in lUnQuery orderby o.Field<string>("age_cod") select o;
                if (lUnRows.Any()) lAgentes = lUnRows.CopyToDataTable();
            }

            DataTable lProductos = null;
            if (aDocumentos.Columns.Contains("pro_cod") && aDocumentos.Columns.Contains("pro_des"))
            {
                var lUnQuery = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("pro_cod") } into g select g.First();
                var lUnRows = from o in lUnQuery orderby o.Field<string>("pro_cod") select o;
                if (lUnRows.Any()) lProductos = lUnRows.CopyToDataTable();
            }

            DataTable lClientes = null;
            if (aDocumentos.Columns.Contains("cte_cod") && aDocumentos.Columns.Contains("cte_nom"))
            {
                var lUnQuery = from row in aDocumentos.AsEnumerable() group row by new { Id = row.Field<string>("cte_cod") } into g select g.First();
                var lUnRows = from o in lUnQuery orderby o.Field<string>("cte_cod") select o;
                if (lUnRows.Any()) lClientes = lUnRows.CopyToDataTable();
            }

            // A null table means the columns were missing or no rows were found; the Rows.Count
            // test adds nothing beyond the Any check above.
            if (lUnidades != null && lUnidades.Rows.Count > 0)
            {
                fAltaUnidad(lUnidades);
            }

            if (lAlmacenes != null && lAlmacenes.Rows.Count > 0)
            {
                fAltaAlmacen(lAlmacenes);
            }

            if (lAgentes != null && lAgentes.Rows.Count > 0)
            {
                fAltaAgentes(lAgentes);
            }

            if (lProductos != null && lProductos.Rows.Count > 0)
            {
                fAltaProductos(lProductos);
            }

            if (lClientes != null && lClientes.Rows.Count > 0)
            {
                fAltaCteProv(lClientes);
            }

            // Documents load even when every catalog step was skipped. Catalog failures show only
            // in the copied tables and in the Error events, so a document that names a missing
            // record fails at its own step.
            fAltaDocumento(aDocumentos, aEsCargoAbono);
        }

        /// <summary>
        /// Validate-then-load using the schema for full synchronization and its Documentos table.
        /// This overload always loads ordinary documents, never charge or payment ones.
        /// </summary>
        public void fSincronizaTodo(XDocument aXDocumentos)
        {
            var lSchemaStream = new XmlTextReader(Const.GetSchemaSincronizaTodoFilename());
            var lSchemas = new XmlSchemaSet();
            lSchemas.Add("", lSchemaStream);
            string lErrorMsg = string.Empty;
            System.Xml.Schema.Extensions.Validate(aXDocumentos, lSchemas, (o, e) =>
            {
                lErrorMsg = e.Message;
            });
            if (!string.IsNullOrEmpty(lErrorMsg)) throw new Exception(lErrorMsg);

            DataSet lSchema = new DataSet();
            lSchema.ReadXmlSchema(lSchemaStream);
            lSchemaStream.Close();
            lSchema.ReadXml(new StringReader(aXDocumentos.ToString()));

            DataTable lDocumentos = lSchema.Tables["Documentos"];
            fSincronizaTodo(lDocumentos, false);
        }

        /// <summary>
        /// Public pass-throughs for issuing a document and writing its PDF and XML to disk;
        /// fAltaDocumento makes the same three calls when emi_psw is present.
        /// </summary>
        public void fEmitirDocumento(object aCodConcepto, object aSerie, object aFolio, object aPassword)
        {
            Admin.fEmitirDocumento(aCodConcepto, aSerie, aFolio, aPassword);
        }

        public void fEntregEnDiscoXML(object aCptCod, object aDocSer, object aDocFol, object aPlantillaCFD)
        {
            Admin.fEntregEnDiscoXML(aCptCod, aDocSer, aDocFol, aPlantillaCFD);
        }

        public void fEntregEnDiscoPDF(object aCptCod, object aDocSer, object aDocFol, object aPlantillaCFD)
        {
            Admin.fEntregEnDiscoPDF(aCptCod, aDocSer, aDocFol, aPlantillaCFD);
        }

        #region Eventos
        /// <summary>
        /// Each event has a protected internal virtual raiser that invokes it only when it has
        /// subscribers, with this instance as the sender; a derived class can override a raiser.
        /// For units, fAltaUnidad raises Init once, After or Error per row, and End once.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onAltaUnidadInitEvent;
        protected internal virtual void onAltaUnidadInit(SdkComercialArgs aArgs)
        {
            if (onAltaUnidadInitEvent != null) onAltaUnidadInitEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaUnidadEndEvent;
        protected internal virtual void onAltaUnidadEnd(SdkComercialArgs aArgs)
        {
            if (onAltaUnidadEndEvent != null) onAltaUnidadEndEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaUnidadBeforeEvent;
        protected internal virtual void onAltaUnidadBefore(SdkComercialArgs aArgs)
        {
            if (onAltaUnidadBeforeEvent != null) onAltaUnidadBeforeEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaUnidadAfterEvent;
        protected internal virtual void onAltaUnidadAfter(SdkComercialArgs aArgs)
        {
            if (onAltaUnidadAfterEvent != null) onAltaUnidadAfterEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaUnidadErrorEvent;
        protected internal virtual void onAltaUnidadError(SdkComercialArgs aArgs)
        {
            if (onAltaUnidadErrorEvent != null) onAltaUnidadErrorEvent(this, aArgs);
        }

        /// <summary>
        /// Warehouse events follow the unit pattern; for After and Error the args carry the row's
        /// alm_cod.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onAltaAlmacenInitEvent;
        protected internal virtual void onAltaAlmacenInit(SdkComercialArgs aArgs)
        {
            if (onAltaAlmacenInitEvent != null) onAltaAlmacenInitEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAlmacenEndEvent;
        protected internal virtual void onAltaAlmacenEnd(SdkComercialArgs aArgs)
        {
            if (onAltaAlmacenEndEvent != null) onAltaAlmacenEndEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAlmacenBeforeEvent;
        protected internal virtual void onAltaAlmacenBefore(SdkComercialArgs aArgs)
        {
            if (onAltaAlmacenBeforeEvent != null) onAltaAlmacenBeforeEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAlmacenAfterEvent;
        protected internal virtual void onAltaAlmacenAfter(SdkComercialArgs aArgs)
        {
            if (onAltaAlmacenAfterEvent != null) onAltaAlmacenAfterEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAlmacenErrorEvent;
        protected internal virtual void onAltaAlmacenError(SdkComercialArgs aArgs)
        {
            if (onAltaAlmacenErrorEvent != null) onAltaAlmacenErrorEvent(this, aArgs);
        }

        /// <summary>
        /// Product events follow the unit pattern, with pro_cod in the After and Error args.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onAltaProductoInitEvent;
        protected internal virtual void onAltaProductoInit(SdkComercialArgs aArgs)
        {
            if (onAltaProductoInitEvent != null) onAltaProductoInitEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaProductoEndEvent;
        protected internal virtual void onAltaProductoEnd(SdkComercialArgs aArgs)
        {
            if (onAltaProductoEndEvent != null) onAltaProductoEndEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaProductoBeforeEvent;
        protected internal virtual void onAltaProductoBefore(SdkComercialArgs aArgs)
        {
            if (onAltaProductoBeforeEvent != null) onAltaProductoBeforeEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaProductoAfterEvent;
        protected internal virtual void onAltaProductoAfter(SdkComercialArgs aArgs)
        {
            if (onAltaProductoAfterEvent != null) onAltaProductoAfterEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaProductoErrorEvent;
        protected internal virtual void onAltaProductoError(SdkComercialArgs aArgs)
        {
            if (onAltaProductoErrorEvent != null) onAltaProductoErrorEvent(this, aArgs);
        }

        /// <summary>
        /// Agent events follow the unit pattern, with age_cod in the After and Error args.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onAltaAgenteInitEvent;
        protected internal virtual void onAltaAgenteInit(SdkComercialArgs aArgs)
        {
            if (onAltaAgenteInitEvent != null) onAltaAgenteInitEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAgenteEndEvent;
        protected internal virtual void onAltaAgenteEnd(SdkComercialArgs aArgs)
        {
            if (onAltaAgenteEndEvent != null) onAltaAgenteEndEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAgenteBeforeEvent;
        protected internal virtual void onAltaAgenteBefore(SdkComercialArgs aArgs)
        {
            if (onAltaAgenteBeforeEvent != null) onAltaAgenteBeforeEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAgenteAfterEvent;
        protected internal virtual void onAltaAgenteAfter(SdkComercialArgs aArgs)
        {
            if (onAltaAgenteAfterEvent != null) onAltaAgenteAfterEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaAgenteErrorEvent;
        protected internal virtual void onAltaAgenteError(SdkComercialArgs aArgs)
        {
            if (onAltaAgenteErrorEvent != null) onAltaAgenteErrorEvent(this, aArgs);
        }

        /// <summary>
        /// Client events follow the unit pattern. Error fires either for the main record or for the
        /// addresses, never both for one row, because a failed record skips its addresses.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onAltaClienteInitEvent;
        protected internal virtual void onAltaClienteInit(SdkComercialArgs aArgs)
        {
            if (onAltaClienteInitEvent != null) onAltaClienteInitEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaClienteEndEvent;
        protected internal virtual void onAltaClienteEnd(SdkComercialArgs aArgs)
        {
            if (onAltaClienteEndEvent != null) onAltaClienteEndEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaClienteBeforeEvent;
        protected internal virtual void onAltaClienteBefore(SdkComercialArgs aArgs)
        {
            if (onAltaClienteBeforeEvent != null) onAltaClienteBeforeEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaClienteAfterEvent;
        protected internal virtual void onAltaClienteAfter(SdkComercialArgs aArgs)
        {
            if (onAltaClienteAfterEvent != null) onAltaClienteAfterEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaClienteErrorEvent;
        protected internal virtual void onAltaClienteError(SdkComercialArgs aArgs)
        {
            if (onAltaClienteErrorEvent != null) onAltaClienteErrorEvent(this, aArgs);
        }

        /// <summary>
        /// Document events carry doc_key rather than a code. Error can come from the header,
        /// movement, unlock or issue step, at most once per document, since each failure leaves
        /// that document's iteration.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onAltaDocumentoInitEvent;
        protected internal virtual void onAltaDocumentoInit(SdkComercialArgs aArgs)
        {
            if (onAltaDocumentoInitEvent != null) onAltaDocumentoInitEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaDocumentoEndEvent;
        protected internal virtual void onAltaDocumentoEnd(SdkComercialArgs aArgs)
        {
            if (onAltaDocumentoEndEvent != null) onAltaDocumentoEndEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaDocumentoBeforeEvent;
        protected internal virtual void onAltaDocumentoBefore(SdkComercialArgs aArgs)
        {
            if (onAltaDocumentoBeforeEvent != null) onAltaDocumentoBeforeEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaDocumentoAfterEvent;
        protected internal virtual void onAltaDocumentoAfter(SdkComercialArgs aArgs)
        {
            if (onAltaDocumentoAfterEvent != null) onAltaDocumentoAfterEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onAltaDocumentoErrorEvent;
        protected internal virtual void onAltaDocumentoError(SdkComercialArgs aArgs)
        {
            if (onAltaDocumentoErrorEvent != null) onAltaDocumentoErrorEvent(this, aArgs);
        }

        /// <summary>
        /// Raised after each movement is saved, with doc_key and the movement row in the args;
        /// charge or payment documents never raise it.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onAltaMovimientoAfterEvent;
        protected internal virtual void onAltaMovimientoAfter(SdkComercialArgs aArgs)
        {
            if (onAltaMovimientoAfterEvent != null) onAltaMovimientoAfterEvent(this, aArgs);
        }

        /// <summary>
        /// Settlement events: Init and End once per call, Before and After per row, and Error for
        /// the row that ends its group.
        /// </summary>
        public event EventHandler<SdkComercialArgs> onSaldarDocumentoInitEvent;
        protected internal virtual void onSaldarDocumentoInit(SdkComercialArgs aArgs)
        {
            if (onSaldarDocumentoInitEvent != null) onSaldarDocumentoInitEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onSaldarDocumentoBeforeEvent;
        protected internal virtual void onSaldarDocumentoBefore(SdkComercialArgs aArgs)
        {
            if (onSaldarDocumentoBeforeEvent != null) onSaldarDocumentoBeforeEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onSaldarDocumentoAftertEvent;
        protected internal virtual void onSaldarDocumentoAfter(SdkComercialArgs aArgs)
        {
            if (onSaldarDocumentoAftertEvent != null) onSaldarDocumentoAftertEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onSaldarDocumentoEndEvent;
        protected internal virtual void onSaldarDocumentoEnd(SdkComercialArgs aArgs)
        {
            if (onSaldarDocumentoEndEvent != null) onSaldarDocumentoEndEvent(this, aArgs);
        }

        public event EventHandler<SdkComercialArgs> onSaldarDocumentoErrorEvent;
        protected internal virtual void onSaldarDocumentoError(SdkComercialArgs aArgs)
        {
            if (onSaldarDocumentoErrorEvent != null) onSaldarDocumentoErrorEvent(this, aArgs);
        }

        #endregion

        #region WorkerFunctions

        //Worker functions
        private void ReportProgress(int aPercentProgress, object aUserState)
        {
            // Without a worker, progress is dropped. With one, BackgroundWorker.ReportProgress
            // throws InvalidOperationException unless WorkerReportsProgress is true.
            if (this.Worker == null) return;
            this.Worker.ReportProgress(aPercentProgress, aUserState);
        }

        private bool CancellationPending()
        {
            // Without a worker no cancellation can be requested, so every batch runs to its end.
            // With one, the flag reflects CancelAsync, which requires WorkerSupportsCancellation.
            if (this.Worker == null) return false;
            return this.Worker.CancellationPending;
        }

        #endregion
    }
}
