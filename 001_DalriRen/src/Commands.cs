/*
 * Holds the SQL text for reading and updating the tables of a company database, plus two routines
 * that mark customer charge documents for resynchronization when a remote API asks for it. The SQL
 * strings hold brace placeholders. {emp_ali} is replaced with the database alias and {hash_field}
 * with a column name before a SqlCommand is built. Values starting with @ are bound as parameters.
 * Each Ejecuta method fetches an XML response and writes the literal '#SYNC#' into that column,
 * either by date range or by document id. DOCUMENT_QUERY accepts any charge whose hash column is
 * non-blank, so a marked charge is read again even when its pending balance is below @SAL_MIN.
 */
using System;
using System.Linq;
using System.Resources;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Linq;

namespace DalriRen
{
    /// <summary>
    /// Every string except FORCE_SYNC_DOCUMENTO_BYDOCUMENT starts with SET TRANSACTION ISOLATION
    /// LEVEL READ UNCOMMITTED, so these reads can see rows that other sessions have not yet
    /// committed. Brace text is not valid SQL and must be replaced by string substitution before
    /// the command runs.
    /// </summary>
    static class CommandTexts
    {
        public static string MONEDAS_EMPRESA_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT * FROM [{emp_ali}].dbo.admMonedaS WHERE CCLAVESAT = @UNI_MON";

        public static string UNIDADMEDIDA_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT * FROM [{emp_ali}].dbo.admUnidadesMedidaPeso WHERE CABREVIATURA = @UNI_ABR";

        public static string UNIDADMEDIDA_UPDATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "UPDATE [{emp_ali}].dbo.admUnidadesMedidaPeso SET "
            + "  CNOMBREUNIDAD = @UNI_DES "
            + "WHERE CABREVIATURA = @UNI_ABR";

        public static string UNIDADMEDIDA_CREATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "INSERT INTO [{emp_ali}].dbo.admUnidadesMedidaPeso "
            + "  (CIDUNIDAD, CNOMBREUNIDAD, CABREVIATURA, CDESPLIEGUE, CCLAVEINT, CCLAVESAT) VALUES "
            + "  ((SELECT MAX(CIDUNIDAD) + 1 AS CIDUNIDAD FROM [{emp_ali}].dbo.admUnidadesMedidaPeso), "
            + "  @UNI_DES, @UNI_ABR, @UNI_ABR, '', '')";

        /// <summary>
        /// Lists concepts with CNATURALEZA 1 whose document model uses a customer and has
        /// CAFECTAEXISTENCIA 3, highest id first. The inner join drops concepts that have no
        /// matching model row.
        /// </summary>
        public static string CONCEPT_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT "
            + "  cpt.CIDCONCEPTODOCUMENTO AS cpt_ide, "
            + "  RTRIM(cpt.CCODIGOCONCEPTO) AS cpt_cod, RTRIM(cpt.CNOMBRECONCEPTO) AS cpt_des, "
            + "  cpt.CIDDOCUMENTODE AS doc_tip, "
            + "  RTRIM(cpt.CVERESQUE) AS cfd_ver, "
            + "  cpt.CESTATUS AS cfd_sts "
            + "FROM [{emp_ali}].dbo.admConceptos AS cpt "
            + "  INNER JOIN [{emp_ali}].dbo.admDocumentosModelo AS tip ON cpt.CIDDOCUMENTODE = tip.CIDDOCUMENTODE "
            + "WHERE "
            + "  cpt.CNATURALEZA=1 AND tip.CUSACLIENTE=1 AND tip.CAFECTAEXISTENCIA=3"
            + "ORDER BY cpt.CIDCONCEPTODOCUMENTO DESC";

        /// <summary>
        /// Returns agents of types 1, 2 or 3 with the substituted hash column as hash_record,
        /// highest id first.
        /// </summary>
        public static string AGENT_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT "
            + "  {hash_field} AS hash_record, "
            + "  CIDAGENTE AS age_ide, RTRIM(CCODIGOAGENTE) AS age_cod, RTRIM(CNOMBREAGENTE) AS age_nom, CTIPOAGENTE AS age_tip, "
            + "  CCOMISIONVENTAAGENTE AS age_cvt, CCOMISIONCOBROAGENTE AS age_ccb "
            + "FROM [{emp_ali}].dbo.admAgentes WHERE "
            + "  CTIPOAGENTE IN (1,2,3) "
            + "ORDER BY CIDAGENTE DESC";

        public static string AGENT_UPDATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "UPDATE [{emp_ali}].dbo.admAgentes SET "
            + "  {hash_field}=@HASH_VALUE "
            + "WHERE CIDAGENTE=@AGE_IDE";

        /// <summary>
        /// cte_status takes the linked client's status only when the join found a client with id
        /// above 0. With no matching client, CIDCLIENTEPROVEEDOR is NULL, the test is not true, and
        /// the value falls to 1. The same happens for a client id of 0. The CIDCUENTA &gt; 0 filter
        /// leaves out an account with id 0.
        /// </summary>
        public static string ACCOUNT_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT  "
            + "cbc.{hash_field} AS hash_record, "
            + "   cbc.CIDCUENTA AS cta_ide, "
            + " cbc.CIDCATALOGO AS cte_ide, "
            + "   RTRIM(cbc.CNUMEROCUENTA) AS cta_num, RTRIM(cbc.CNOMBRECUENTA) AS cta_nom, RTRIM(cbc.CCLABE) AS cta_cbe, "
            + "RTRIM(cbc.CCLAVE) AS ban_cod, RTRIM(cbc.CNOMBANEXT) AS ban_nom, RTRIM(cbc.CRFCBANCO) AS ban_rfc, "
            + "CAST( CASE WHEN cte.CIDCLIENTEPROVEEDOR > 0"
            + "THEN cte.CESTATUS "
            + "ELSE 1 "
            + "END AS INT) AS cte_status, "
            + "cbc.CESTATUS AS cbc_status "
            + "FROM [{emp_ali}].dbo.admCuentasBancarias AS cbc "
            + "LEFT JOIN [{emp_ali}].dbo.admClientes AS cte ON cbc.CIDCATALOGO = cte.CIDCLIENTEPROVEEDOR "
            + "WHERE"
            + "\t   cbc.CIDCUENTA > 0 "
            + "ORDER BY cbc.CIDCUENTA DESC ";

        public static string ACCOUNT_UPDATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "UPDATE [{emp_ali}].dbo.admCuentasBancarias SET "
            + "  {hash_field}=@HASH_VALUE "
            + "WHERE CIDCUENTA=@CTA_IDE";

        /// <summary>
        /// Returns one row per customer with CTIPOCLIENTE below 3 and id above 0. Each row carries
        /// the fiscal address (CTIPODIRECCION 0, CTIPOCATALOGO 1) and the codes of the collection
        /// and sales agents. The left joins keep customers without an address or agents, with those
        /// columns null. A customer with two matching addresses appears twice.
        /// </summary>
        public static string CUSTOMER_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT "
            + "  cte.{hash_field} AS hash_record, "
            + "  cte.CIDCLIENTEPROVEEDOR AS cte_ide, "
            + "  RTRIM(cte.CCODIGOCLIENTE) AS cte_cod, RTRIM(cte.CRAZONSOCIAL) AS cte_nom, RTRIM(cte.CRFC) As cte_rfc, "
            + "  cte.CDIASCREDITOCLIENTE AS cte_dia, cte.CLIMITECREDITOCLIENTE AS cte_lim, cte.CLIMDOCTOS AS cte_doc, "
            + "RTRIM(cte.CBANEXCEDERCREDITO) AS cte_exc, "
            + "  RTRIM(cob.CCODIGOAGENTE) as cob_cod, RTRIM(vta.CCODIGOAGENTE) AS vta_cod, "
            + "  RTRIM(fis.CNOMBRECALLE) AS fis_cal, RTRIM(fis.CNUMEROEXTERIOR) AS fis_nex, RTRIM(fis.CNUMEROINTERIOR) AS fis_nin, "
            + "  RTRIM(fis.CCOLONIA) As fis_col, RTRIM(fis.CCODIGOPOSTAL) AS fis_cpo, "
            + "  RTRIM(fis.CCIUDAD) AS fis_loc, RTRIM(fis.CMUNICIPIO) As fis_mun, RTRIM(fis.CESTADO) AS fis_edo, "
            + "RTRIM(fis.CPAIS) AS fis_pai, "
            + "  RTRIM(fis.CTELEFONO1) AS fis_te1, RTRIM(fis.CTELEFONO2) AS fis_te2, "
            + "RTRIM(fis.CTELEFONO3) AS fis_te3, RTRIM(fis.CTELEFONO4) AS fis_te4, "
            + "  RTRIM(cte.CEMAIL1) AS cte_co1, RTRIM(cte.CEMAIL2) AS cte_co2, RTRIM(cte.CEMAIL3) AS cte_co3, "
            + "cte.CESTATUS AS cte_sts "
            + "FROM [{emp_ali}].dbo.admClientes AS cte "
            + "  LEFT JOIN [{emp_ali}].dbo.admDomicilios AS fis ON cte.CIDCLIENTEPROVEEDOR = fis.CIDCATALOGO AND fis.CTIPODIRECCION = 0 AND fis.CTIPOCATALOGO = 1 "
            + "  LEFT JOIN [{emp_ali}].dbo.admAgentes    AS cob ON cte.CIDAGENTECOBRO = cob.CIDAGENTE "
            + "  LEFT JOIN [{emp_ali}].dbo.admAgentes    AS vta ON cte.CIDAGENTEVENTA = vta.CIDAGENTE "
            + "WHERE "
            + "  cte.CTIPOCLIENTE < 3 AND CIDCLIENTEPROVEEDOR > 0 "
            + "ORDER BY cte.CIDCLIENTEPROVEEDOR DESC";

        public static string CUSTOMER_UPDATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "UPDATE [{emp_ali}].dbo.admClientes SET "
            + "  {hash_field} = @HASH_VALUE "
            + "WHERE CIDCLIENTEPROVEEDOR=@CTE_IDE";

        public static string FORCE_SYNC_DOCUMENTO_BYDATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "UPDATE [{emp_ali}].dbo.admDocumentos SET "
            + "  {hash_field}='#SYNC#' WHERE "
            + "  CFECHA BETWEEN @FEC_INI AND @FEC_FIN AND "
            + "  CUSACLIENTE = 1 AND CNATURALEZA = 0";

        /// <summary>
        /// Marks a single document. Because of the CUSACLIENTE and CNATURALEZA checks, the id of a
        /// payment or of a non-customer document matches no row, and ForceSyncDocumentoByDocument
        /// counts that as not marked.
        /// </summary>
        public static string FORCE_SYNC_DOCUMENTO_BYDOCUMENT = "UPDATE [{emp_ali}].dbo.admDocumentos SET "
            + "  {hash_field}='#SYNC#' WHERE CIDDOCUMENTO=@DOC_IDE AND CUSACLIENTE = 1 AND CNATURALEZA = 0";

        public static string DOCUMENT_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;" +
            @"
            SELECT
                car.{hash_field} AS hash_record,
                car.CIDDOCUMENTO AS car_ide,
                car.CIDDOCUMENTODE AS car_tip,
                RTRIM(ccp.CCODIGOCONCEPTO) AS ccp_cod,
                RTRIM(car.CSERIEDOCUMENTO) AS car_ser,
                car.CFOLIO AS car_fol,
                FORMAT (car.CFECHA,'yyyy-MM-dd') AS car_fec,
                RTRIM(cfo.CUSUBAN03) AS car_hor,
                FORMAT (car.CFECHAVENCIMIENTO, 'yyyy-MM-dd') AS car_fve,
                RTRIM(cmo.CCLAVESAT) AS cmo_sat,
                car.CTIPOCAMBIO AS car_tca,
                car.CIDCLIENTEPROVEEDOR AS cte_ide,
                car.CIDAGENTE AS age_ide,
                RTRIM(car.CREFERENCIA) AS car_ref,
                car.COBSERVACIONES AS car_obs,
                car.CTOTAL AS car_tot,
                car.CPENDIENTE AS car_pen,
                car.CCANCELADO AS car_edo,
                RTRIM(cfo.CUUID) AS cfo_uid,
                cfo.CAUTUSBA01 AS cfo_edo,
                abo.CIDDOCUMENTO AS abo_ide,
                abo.CIDDOCUMENTODE AS abo_tip,
                RTRIM(acp.CCODIGOCONCEPTO) AS acp_cod,
                RTRIM(abo.CSERIEDOCUMENTO) AS abo_ser,
                abo.CFOLIO AS abo_fol,
                FORMAT(abo.CFECHA,'yyyy-MM-dd') AS abo_fec,
                RTRIM(afo.CUSUBAN03) AS abo_hor,
                FORMAT (abo.CFECHAVENCIMIENTO, 'yyyy-MM-dd') AS abo_fve,
                RTRIM(amo.CCLAVESAT) AS amo_sat,
                abo.CTIPOCAMBIO AS abo_tca,
                RTRIM(abo.CREFERENCIA) AS abo_ref,
                abo.COBSERVACIONES AS abo_obs,
                abo.CTOTAL AS abo_tot,
                abo.CPENDIENTE AS abo_pen,
                RTRIM(afo.CUUID) AS afo_uid,
                RTRIM(abo.CMETODOPAG) AS abo_met,
                abo.CNUMPARCIA AS abo_npa,
                abo.CCANTPARCI AS abo_cpa,
                abo.CIDMONEDCA AS ord_cta,
                abo.CIDCUENTA AS ben_cta,
                rel.CIMPORTEABONO AS rel_imp,
                rel.CFECHAABONOCARGO AS rel_fec,
                afo.CAUTUSBA01 AS afo_edo
            FROM
                [{emp_ali}].dbo.admDocumentos AS car
            INNER JOIN [{emp_ali}].dbo.admConceptos AS ccp ON car.CIDCONCEPTODOCUMENTO = ccp.CIDCONCEPTODOCUMENTO
            INNER JOIN [{emp_ali}].dbo.admMonedas AS cmo ON car.CIDMONEDA = cmo.CIDMONEDA  
            LEFT  JOIN [{emp_ali}].dbo.admFoliosDigitales AS cfo ON car.CIDDOCUMENTO = cfo.CIDDOCTO
            LEFT  JOIN [{emp_ali}].dbo.admAsocCargosAbonos AS rel ON car.CIDDOCUMENTO = rel.CIDDOCUMENTOCARGO
            LEFT  JOIN [{emp_ali}].dbo.admDocumentos AS abo ON rel.CIDDOCUMENTOABONO = abo.CIDDOCUMENTO  
            LEFT  JOIN [{emp_ali}].dbo.admConceptos AS acp ON abo.CIDCONCEPTODOCUMENTO = acp.CIDCONCEPTODOCUMENTO   
            LEFT  JOIN [{emp_ali}].dbo.admMonedas AS amo ON abo.CIDMONEDA = amo.CIDMONEDA 
            LEFT  JOIN [{emp_ali}].dbo.admFoliosDigitales AS afo ON abo.CIDDOCUMENTO = afo.CIDDOCTO   
            LEFT  JOIN [{emp_ali}].dbo.admClientes AS cli ON car.CIDCLIENTEPROVEEDOR = cli.CIDCLIENTEPROVEEDOR 
            WHERE   
                car.CUSACLIENTE=1 AND
                car.CNATURALEZA=0 AND
                cli.CESTATUS=1 AND 
                (
	                car.CPENDIENTE>=@SAL_MIN OR 
	                LEN(RTRIM(car.{hash_field})) > 0 OR
		            car.CCANCELADO = 1
                )
                {query_date}
            ORDER BY
                car_ide DESC,
                abo_ide DESC";

        /// <summary>
        /// Returns customer payments (CNATURALEZA 1) of active clients, one row per payment. A
        /// payment qualifies if nothing of it is applied yet (CPENDIENTE equals CTOTAL), its hash
        /// is non-blank, or it is cancelled. For example, a payment with total 500 and pending 200
        /// is left out unless one of the other two holds. The {query_date} text is appended right
        /// after the closing parenthesis, so it must be empty or begin with AND.
        /// </summary>
        public static string DOCUMENT_ABONO_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;" +
            @"
            SELECT
                abo.{hash_field} AS hash_record,
	            abo.CIDDOCUMENTO AS abo_ide,
	            abo.CIDDOCUMENTODE AS abo_tip,
	            RTRIM(ccp.CCODIGOCONCEPTO) AS ccp_cod,
	            RTRIM(abo.CSERIEDOCUMENTO) AS abo_ser,
	            abo.CFOLIO AS abo_fol,
	            FORMAT (abo.CFECHA, 'yyyy-MM-dd') AS abo_fec,
	            RTRIM(cfo.CUSUBAN03) AS abo_hor,
	            FORMAT (abo.CFECHAVENCIMIENTO, 'yyyy-MM-dd') AS abo_fve,
	            RTRIM(cmo.CCLAVESAT) AS cmo_sat,
	            abo.CTIPOCAMBIO AS abo_tca,
	            abo.CIDCLIENTEPROVEEDOR AS cte_ide,
	            abo.CIDAGENTE AS age_ide,
	            RTRIM(abo.CREFERENCIA) AS abo_ref,
	            abo.COBSERVACIONES AS abo_obs,
	            abo.CTOTAL AS abo_tot,
	            abo.CPENDIENTE AS abo_pen,
	            abo.CCANCELADO AS abo_edo,
	            RTRIM(cfo.CUUID) AS cfo_uid,
	            cfo.CAUTUSBA01 AS cfo_edo,
	            abo.CMETODOPAG AS abo_mp 
            FROM 
	            [{emp_ali}].dbo.admDocumentos AS abo   
            INNER JOIN [{emp_ali}].dbo.admConceptos        AS ccp ON abo.CIDCONCEPTODOCUMENTO = ccp.CIDCONCEPTODOCUMENTO   
            INNER JOIN [{emp_ali}].dbo.admMonedas          AS cmo ON abo.CIDMONEDA = cmo.CIDMONEDA   
            LEFT  JOIN [{emp_ali}].dbo.admFoliosDigitales  AS cfo ON abo.CIDDOCUMENTO = cfo.CIDDOCTO   
            LEFT  JOIN [{emp_ali}].dbo.admClientes         AS cli ON abo.CIDCLIENTEPROVEEDOR = cli.CIDCLIENTEPROVEEDOR 
            WHERE   
	            abo.CUSACLIENTE=1 AND 
	            abo.CNATURALEZA=1 AND 
	            cli.CESTATUS=1 AND 
	            (
		            abo.CPENDIENTE=abo.CTOTAL OR 
		            LEN(RTRIM(abo.{hash_field})) > 0 OR
		            abo.CCANCELADO = 1
	            )
                {query_date}
            ORDER BY
                abo.CIDDOCUMENTO DESC";

        /// <summary>
        /// Returns the charge–payment links of one payment with series, folio and concept of both
        /// sides and the linked amount. Here {hash_field} is compared with CIDDOCUMENTOABONO, so
        /// whatever replaces it decides which payment's links come back.
        /// </summary>
        public static string DOCUMENT_RELATED_DOCUMENTS = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT  "
            + "  cab.CIDDOCUMENTOCARGO AS doc_key, "
            + "  car.CIDCONCEPTODOCUMENTO AS car_cpt, "
            + "  car.CSERIEDOCUMENTO AS car_ser, "
            + "  car.CFOLIO AS car_fol, "
            + "  abo.CIDCONCEPTODOCUMENTO AS abo_cpt, "
            + "  abo.CSERIEDOCUMENTO AS abo_ser, "
            + "  abo.CFOLIO AS abo_fol, "
            + "  cab.CIMPORTEABONO AS abo_imp, "
            + "  abo.CIDMONEDA AS mon_ide "
            + "FROM [{emp_ali}].dbo.admAsocCargosAbonos AS cab  "
            + "  LEFT JOIN [{emp_ali}].dbo.admDocumentos AS car ON car.CIDDOCUMENTO = cab.CIDDOCUMENTOCARGO  "
            + "  LEFT JOIN [{emp_ali}].dbo.admDocumentos AS abo ON abo.CIDDOCUMENTO = cab.CIDDOCUMENTOABONO "
            + "WHERE "
            + "  cab.CIDDOCUMENTOABONO = {hash_field}";

        public static string DOCUMENT_UPDATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "UPDATE [{emp_ali}].dbo.admDocumentos SET "
            + "  {hash_field} = @HASH_VALUE "
            + "WHERE CIDDOCUMENTO=@DOC_IDE";

        /// <summary>
        /// Returns digital folios with CNOORDEN 200 and CESTADO above 1. fec_emi joins the
        /// formatted date, a space and CHORAEMI as stored. cpt_pfj falls back to 'F' when the
        /// concept prefix is null or blank, and cpt_pla to an empty string. {query_date} lands
        /// before ORDER BY and must be empty or begin with AND.
        /// </summary>
        public static string FOLIOSFISCALES_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT "
            + "  fol.CIDDOCTO AS doc_ide, "
            + "  fol.CIDDOCTODE AS doc_tip, "
            + "  CONCAT(FORMAT (fol.CFECHAEMI, 'yyyy-MM-dd'),' ', fol.CHORAEMI) AS fec_emi, "
            + "  RTRIM(fol.CSERIE) AS doc_ser, fol.CFOLIO AS doc_fol, RTRIM(fol.CUUID) AS fol_uid, "
            + "  RTRIM(cpt.CCODIGOCONCEPTO) AS cpt_cod, "
            + "  RTRIM(ISNULL(cpt.CPLAMIGCFD,'')) AS cpt_pla, RTRIM(cpt.CRUTAENTREGA) AS cpt_ent, "
            + "  CASE WHEN LEN(RTRIM(ISNULL(cpt.CPREFIJOCONCEPTO,'')))=0 THEN 'F' ELSE RTRIM(ISNULL(cpt.CPREFIJOCONCEPTO,'')) END AS cpt_pfj "
            + "FROM [{emp_ali}].dbo.admFoliosDigitales AS fol "
            + "  INNER JOIN [{emp_ali}].dbo.admConceptos AS cpt ON fol.CIDCPTODOC = cpt.CIDCONCEPTODOCUMENTO "
            + "WHERE fol.CNOORDEN=200 AND fol.CESTADO>1 {query_date} ORDER BY fol.CIDDOCTO DESC";

        /// <summary>
        /// {doc_ids} is placed inside IN(...) as raw text, so it must be a non-empty
        /// comma-separated list of ids. Setting CNOORDEN to anything other than 200 removes those
        /// rows from FOLIOSFISCALES_QUERY.
        /// </summary>
        public static string FOLIOSFISCALES_UPDATE = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "UPDATE [{emp_ali}].dbo.admFoliosDigitales SET "
            + "  CNOORDEN = @FOL_VAL WHERE CIDDOCTO IN({doc_ids})";

        /// <summary>
        /// Returns one payment with its folio, one row per linked charge. With no link, ISNULL
        /// turns car_ide into 0 and the other car_ columns are null. The inner join on the concept
        /// means a payment without a concept row returns nothing.
        /// </summary>
        public static string BORRARPAGO_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT "
            + "  abo.CIDDOCUMENTO           AS abo_ide, cpa.CCODIGOCONCEPTO AS abo_cpt, abo.CSERIEDOCUMENTO AS abo_ser, abo.CFOLIO AS abo_fol, fol.CUUID AS abo_uid, "
            + "  ISNULL(car.CIDDOCUMENTO,0) AS car_ide, cpc.CCODIGOCONCEPTO AS car_cpt, car.CSERIEDOCUMENTO AS car_ser, car.CFOLIO AS car_fol "
            + "FROM [{emp_ali}].dbo.admDocumentos AS abo "
            + "  INNER JOIN [{emp_ali}].dbo.admConceptos AS cpa ON abo.CIDCONCEPTODOCUMENTO = cpa.CIDCONCEPTODOCUMENTO "
            + "  LEFT  JOIN [{emp_ali}].dbo.admFoliosDigitales AS fol ON abo.CIDDOCUMENTO = fol.CIDDOCTO "
            + "  LEFT  JOIN [{emp_ali}].dbo.admAsocCargosAbonos AS aso ON abo.CIDDOCUMENTO = aso.CIDDOCUMENTOABONO "
            + "  LEFT  JOIN [{emp_ali}].dbo.admDocumentos AS car ON aso.CIDDOCUMENTOCARGO = car.CIDDOCUMENTO "
            + "  LEFT  JOIN [{emp_ali}].dbo.admConceptos AS cpc ON car.CIDCONCEPTODOCUMENTO = cpc.CIDCONCEPTODOCUMENTO "
            + "WHERE abo.CIDDOCUMENTO = @ABO_IDE";

        /// <summary>
        /// Restricted to customer payments, so any other document id returns no row. CIDDOCTO comes
        /// back as 0 when the payment has no digital folio row.
        /// </summary>
        public static string TIMBRARPAGO_QUERY = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;"
            + "SELECT  "
            + "  abo.CESCFD, abo.CCANCELADO, ISNULL(fol.CIDDOCTO,0) AS CIDDOCTO, fol.CESTADO, CONCAT(FORMAT (fol.CFECHAEMI, 'yyyy-MM-dd'),' ', fol.CHORAEMI) AS fec_emi, RTRIM(fol.CUUID) AS fol_uid "
            + "FROM [{emp_ali}].dbo.admDocumentos AS abo "
            + "  INNER JOIN [{emp_ali}].dbo.admConceptos AS cpt ON abo.CIDCONCEPTODOCUMENTO = cpt.CIDCONCEPTODOCUMENTO "
            + "  LEFT  JOIN [{emp_ali}].dbo.admFoliosDigitales AS fol ON abo.CIDDOCUMENTO = fol.CIDDOCTO "
            + "WHERE abo.CIDDOCUMENTO=@ABO_IDE AND abo.CUSACLIENTE=1 AND abo.CNATURALEZA=1";

        /// <summary>
        /// Static field initializers run in textual order, so this line must stay below
        /// TIMBRARPAGO_QUERY, or it would copy null. Both names share the same text.
        /// </summary>
        public static string CANCELARPAGO_QUERY = TIMBRARPAGO_QUERY;
    }

    public static class ForceSyncDocumentoByDate
    {
        /// <summary>
        /// args must be an object[] holding at least four entries: company path, user, key, and
        /// hash column name. These are read before the try block, so a failure here is not tagged
        /// with EmpresaRuta.
        /// </summary>
        public static void Ejecuta(object args = null)
        {
            object[] arguments = args as object[];
            string strEmpresa = arguments[0] as string;
            string strUsuario = arguments[1] as string;
            string strClave = arguments[2] as string;
            string strHashField = arguments[3] as string;
            DateTime fecIni;
            DateTime fecFin;

            try
            {
                // A blank response ends the call without touching the database.
                string strResponse = SoldeRex.ApiInvoke.ForceSyncDocumentsByDate(strUsuario, strClave);

                if (string.IsNullOrWhiteSpace(strResponse))
                    return;

                System.Xml.Linq.XDocument xDoc = System.Xml.Linq.XDocument.Parse(strResponse);
                // Expects a DateRange root with Sync, From and To children; a missing element
                // throws inside the try. Only the exact text "1" lets the marking proceed.
                if (xDoc.Element("DateRange").Element("Sync").Value.CompareTo("1") != 0)
                {
                    // No Existe Sincronizacion de documentos por fechas
                    return;
                }

                // Convert.ToDateTime parses with the current culture, so the API's date format
                // must match it.
                fecIni = Convert.ToDateTime(xDoc.Element("DateRange").Element("From").Value);
                fecFin = Convert.ToDateTime(xDoc.Element("DateRange").Element("To").Value);

                // The alias is resolved from the company path. The placeholders are distinct, so
                // the order of the two Replace calls does not matter.
                String strAlias = SyncAdmin.ComercialPathToAlias(strEmpresa);
                string strQuery = CommandTexts.FORCE_SYNC_DOCUMENTO_BYDATE;
                strQuery = strQuery.Replace("{emp_ali}", strAlias);
                strQuery = strQuery.Replace("{hash_field}", strHashField);
                SqlCommand sqlCommand = new SqlCommand(strQuery);
                sqlCommand.Parameters.AddWithValue("@FEC_INI", fecIni);
                sqlCommand.Parameters.AddWithValue("@FEC_FIN", fecFin);
                // The returned integer is what the log line below reports as the number of
                // documents marked.
                int iTot = Ado.ExecuteCommand(sqlCommand);

                Comun.Log.Info("Empresa [{0}] documentos marcados para sincronizacion del {1} al {2}, {3} documentos marcados.",
                    strEmpresa, fecIni.ToString("dd/MM/yyyy"), fecFin.ToString("dd/MM/yyyy"), iTot);
            }
            catch (Exception ex)
            {
                // Tags the exception with the company path only once, keeping a value already
                // added by a deeper call, then rethrows it to the caller.
                if (!ex.Data.Contains("EmpresaRuta"))
                    ex.Data.Add("EmpresaRuta", strEmpresa);

                throw ex;
            }
        }
    }

    /// <summary>
    /// Forzar la sincronizacion de documentos especificos.
    /// </summary>
    public static class ForceSyncDocumentoByDocument
    {
        /// <summary>
        /// Takes the same four-entry object[] as ForceSyncDocumentoByDate.Ejecuta, read outside the
        /// try block.
        /// </summary>
        public static void Ejecuta(object args = null)
        {
            object[] arguments = args as object[];
            string strEmpresa = arguments[0] as string;
            string strUsuario = arguments[1] as string;
            string strClave = arguments[2] as string;
            string strHashField = arguments[3] as string;
            int iForced = 0, iNotForced = 0;

            try
            {
                string strResponse = SoldeRex.ApiInvoke.ForceSyncDocumentsByDocument(strUsuario, strClave);

                if (string.IsNullOrWhiteSpace(strResponse))
                    return;

                System.Xml.Linq.XDocument xDoc = System.Xml.Linq.XDocument.Parse(strResponse);

                Comun.Log.Info("Empresa [{0}], Sincronizando Documentos forzando rango de fechas.", strEmpresa);
                // With no DocumentoRow elements the method returns before resolving the alias and
                // sends no notification.
                if (xDoc.Element("Documentos").Elements("DocumentoRow").Any() == false)
                {
                    return;
                }

                String strAlias = SyncAdmin.ComercialPathToAlias(strEmpresa);
                // Collects the rows that matched nothing. It is sent to the API after the loop
                // even when it stays empty, that is, when every row was marked.
                XElement xNotForced = new XElement("Documentos", "");
                // Each row needs a DocumentoId that parses as Int64. A bad value throws and stops
                // the loop: earlier updates stay applied and no notification is sent.
                foreach (XElement xDocumento in xDoc.Element("Documentos").Elements("DocumentoRow"))
                {
                    string strQuery = CommandTexts.FORCE_SYNC_DOCUMENTO_BYDOCUMENT;
                    strQuery = strQuery.Replace("{emp_ali}", strAlias);
                    strQuery = strQuery.Replace("{hash_field}", strHashField);
                    SqlCommand sqlCommand = new SqlCommand(strQuery);
                    sqlCommand.Parameters.AddWithValue("@DOC_IDE", Convert.ToInt64(xDocumento.Element("DocumentoId").Value));
                    int response = Ado.ExecuteCommand(sqlCommand);
                    // A result of zero or less means no document met the id, customer and natureza
                    // conditions, so the row goes on the not-marked list.
                    if (response <= 0)
                    {
                        xNotForced.Add(xDocumento);
                        iNotForced++;
                    }
                    else
                        iForced++;
                }

                // Notificar a comercial los documentos forzados que no se pudieron marcar por estar en otro estado
                SoldeRex.ApiInvoke.ForceSyncDocumentsByDocumentNotify(strUsuario, strClave, new System.Xml.Linq.XDocument(xNotForced));
                Comun.Log.Info("Empresa [{0}], se marcaron [{1}] y no se marcaron [{2}].", strEmpresa, iForced, iNotForced);
            }
            catch (Exception ex)
            {
                // Same tagging and rethrow as in ForceSyncDocumentoByDate.
                if (!ex.Data.Contains("EmpresaRuta"))
                    ex.Data.Add("EmpresaRuta", strEmpresa);

                throw ex;
            }
        }
    }
}
