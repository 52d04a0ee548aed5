/*
 * Stand-in for the accounting program's native SDK (MGWSERVICIOS.DLL), built as a shared library that Mono loads for
 * both spellings of the name. It exports the functions of ComLib's Invoke.cs that Admin calls, with their signatures
 * and return codes (0 success; any other code is an error whose text fError gives), and does the work on the same
 * SQLite company databases as the SQL Server stand-in (stubs/sqlserver): <data>/<company>.db, where <data> is the
 * environment variable COBRA_SDK_DATA or else the working folder (the SDK's base folder, set by fSetDirectoryComercial).
 *
 * Records follow the SDK's model: Busca/BuscaId make a record current, Inserta/Edita open an edit, SetDato sets a field
 * by name (case-insensitive; a name the stand-in's schema lacks is accepted and not kept), Guarda inserts or updates,
 * LeeDato reads a field of the current record (a field the schema lacks reads as 0). Stamping is local: the certificate
 * password is admParametros.CCONTRASENACSD, the UUID is random, and the delivered XML/PDF are plain files.
 */
#include <sqlite3.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#pragma pack(push, 4)
typedef struct {
    double aFolio; int aNumMoneda; double aTipoCambio, aImporte, aDescuentoDoc1, aDescuentoDoc2; int aSistemaOrigen;
    char aCodConcepto[31], aSerie[12], aFecha[24], aCodigoCteProv[31], aCodigoAgente[31], aReferencia[21];
    int aAfecta; double aGasto1, aGasto2, aGasto3;
} tDocumento;
typedef struct {
    char cCodCteProv[31]; int cTipoCatalogo, cTipoDireccion;
    char cNombreCalle[61], cNumeroExterior[7], cNumeroInterior[7], cColonia[61], cCodigoPostal[7], cTelefono1[16],
        cTelefono2[16], cTelefono3[16], cTelefono4[16], cEmail[51], cDireccionWeb[51], cCiudad[61], cMunicipio[61],
        cEstado[61], cPais[61], cTextoExtra[61], cSucursal[61];
} tDireccion;
#pragma pack(pop)

#define MAXF 96
typedef struct {
    const char *table, *idcol, *codecol;
    long long id; int mode; /* 0 none, 1 insert, 2 edit */
    int n; char *names[MAXF], *vals[MAXF];
} Rec;

static sqlite3 *db;
static char err_msg[512];
static char cancel_pass[128];
static long long mov_filter;
static Rec R_UNI = {"admUnidadesMedidaPeso", "CIDUNIDAD", "CNOMBREUNIDAD"}, R_ALM = {"admAlmacenes", "CIDALMACEN", "CCODIGOALMACEN"},
    R_PRO = {"admProductos", "CIDPRODUCTO", "CCODIGOPRODUCTO"}, R_AGE = {"admAgentes", "CIDAGENTE", "CCODIGOAGENTE"},
    R_CTE = {"admClientes", "CIDCLIENTEPROVEEDOR", "CCODIGOCLIENTE"}, R_CPT = {"admConceptos", "CIDCONCEPTODOCUMENTO", "CCODIGOCONCEPTO"},
    R_DIR = {"admDomicilios", "CIDDIRECCION", NULL}, R_DOC = {"admDocumentos", "CIDDOCUMENTO", NULL},
    R_MOV = {"admMovimientos", "CIDMOVIMIENTO", NULL};

static int fail(int code, const char *fmt, const char *arg) {
    snprintf(err_msg, sizeof err_msg, fmt, arg ? arg : "");
    return code;
}

static int dbfail(void) { return fail(9, "Error de base de datos: %s", db ? sqlite3_errmsg(db) : "sin empresa abierta"); }

/* Runs sql with text arguments (NULL ends them); with out, the first column of the first row. */
static int q(const char *sql, char *out, int outlen, ...) {
    if (!db) return fail(2, "No hay una empresa abierta.%s", NULL);
    sqlite3_stmt *st;
    if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) != SQLITE_OK) return dbfail();
    va_list ap; va_start(ap, outlen);
    for (int i = 1; i <= sqlite3_bind_parameter_count(st); i++) sqlite3_bind_text(st, i, va_arg(ap, const char *), -1, SQLITE_TRANSIENT);
    va_end(ap);
    int rc = sqlite3_step(st), found = rc == SQLITE_ROW;
    if (rc != SQLITE_ROW && rc != SQLITE_DONE) { sqlite3_finalize(st); return dbfail(); }
    if (out && outlen > 0) {
        out[0] = 0;
        if (found && sqlite3_column_type(st, 0) == SQLITE_FLOAT) {
            double d = sqlite3_column_double(st, 0);
            if (d == (long long)d) snprintf(out, outlen, "%lld", (long long)d); else snprintf(out, outlen, "%.10g", d);
        } else if (found && sqlite3_column_text(st, 0)) snprintf(out, outlen, "%s", sqlite3_column_text(st, 0));
    }
    sqlite3_finalize(st);
    return found ? 0 : -1;
}
static long long qid(const char *sql, const char *a, const char *b, const char *c) {
    char v[64];
    return q(sql, v, sizeof v, a, b, c) == 0 && v[0] ? atoll(v) : 0;
}

static const char *num(char *buf, double d) { snprintf(buf, 32, "%.10g", d); return buf; }
static const char *inum(char *buf, long long v) { snprintf(buf, 32, "%lld", v); return buf; }

/* The column of the table with that name (case-insensitive, SDK short names mapped), or NULL. */
static const char *column(const char *table, const char *field, char *out) {
    static const char *alias[][2] = {{"CSERIEDO01", "CSERIEDOCUMENTO"}, {NULL, NULL}};
    for (int i = 0; alias[i][0]; i++) if (!strcasecmp(field, alias[i][0])) field = alias[i][1];
    char sql[256]; snprintf(sql, sizeof sql, "SELECT name FROM pragma_table_info('%s') WHERE name = ? COLLATE NOCASE", table);
    return q(sql, out, 64, field) == 0 ? out : NULL;
}

static void rec_clear(Rec *r) {
    for (int i = 0; i < r->n; i++) { free(r->names[i]); free(r->vals[i]); }
    r->n = 0; r->mode = 0;
}

static int rec_exists(Rec *r, long long id) {
    char sql[256], b[32]; snprintf(sql, sizeof sql, "SELECT %s FROM %s WHERE %s = ?", r->idcol, r->table, r->idcol);
    return q(sql, NULL, 0, inum(b, id)) == 0;
}

static int rec_busca_id(Rec *r, long long id) {
    char b[32];
    if (!rec_exists(r, id)) return fail(3, "No existe el registro con id %s.", inum(b, id));
    r->id = id; return 0;
}

static int rec_busca(Rec *r, const char *code) {
    char sql[256]; snprintf(sql, sizeof sql, "SELECT %s FROM %s WHERE RTRIM(%s) = RTRIM(?)", r->idcol, r->table, r->codecol);
    long long id = qid(sql, code, NULL, NULL);
    if (!id) return fail(3, "No existe el código [%s].", code);
    r->id = id; return 0;
}

static int rec_inserta(Rec *r) { rec_clear(r); r->mode = 1; return 0; }
static int rec_edita(Rec *r) {
    if (!r->id) return fail(4, "No hay un registro actual para editar.%s", NULL);
    rec_clear(r); r->mode = 2; return 0;
}
static int rec_cancela(Rec *r) { rec_clear(r); return 0; }

static int rec_set(Rec *r, const char *field, const char *value) {
    char col[64];
    if (!r->mode) return fail(5, "El registro no está en edición: [%s].", field);
    if (!column(r->table, field, col)) return 0;
    char date[32];
    int mm, dd, yy;
    if (!strncasecmp(col, "CFECHA", 6) && sscanf(value, "%d/%d/%d", &mm, &dd, &yy) == 3) {
        snprintf(date, sizeof date, "%04d-%02d-%02d 00:00:00", yy, mm, dd); value = date;
    }
    for (int i = 0; i < r->n; i++) if (!strcmp(r->names[i], col)) { free(r->vals[i]); r->vals[i] = strdup(value); return 0; }
    if (r->n == MAXF) return fail(5, "Demasiados campos: [%s].", field);
    r->names[r->n] = strdup(col); r->vals[r->n++] = strdup(value);
    return 0;
}

static const char *rec_get(Rec *r, const char *col) {
    for (int i = 0; i < r->n; i++) if (!strcasecmp(r->names[i], col)) return r->vals[i];
    return NULL;
}

static int rec_guarda(Rec *r) {
    char sql[8192], b[32];
    if (!r->mode) return fail(5, "El registro no está en edición.%s", NULL);
    sqlite3_stmt *st;
    if (r->mode == 1) {
        snprintf(sql, sizeof sql, "SELECT COALESCE(MAX(%s), 0) + 1 FROM %s", r->idcol, r->table);
        long long id = qid(sql, NULL, NULL, NULL);
        int len = snprintf(sql, sizeof sql, "INSERT INTO %s (%s", r->table, r->idcol);
        for (int i = 0; i < r->n; i++) if (strcasecmp(r->names[i], r->idcol)) len += snprintf(sql + len, sizeof sql - len, ", %s", r->names[i]);
        len += snprintf(sql + len, sizeof sql - len, ") VALUES (%lld", id);
        for (int i = 0; i < r->n; i++) if (strcasecmp(r->names[i], r->idcol)) len += snprintf(sql + len, sizeof sql - len, ", ?");
        snprintf(sql + len, sizeof sql - len, ")");
        r->id = id;
    } else {
        int len = snprintf(sql, sizeof sql, "UPDATE %s SET %s = %s", r->table, r->idcol, r->idcol);
        for (int i = 0; i < r->n; i++) if (strcasecmp(r->names[i], r->idcol)) len += snprintf(sql + len, sizeof sql - len, ", %s = ?", r->names[i]);
        snprintf(sql + len, sizeof sql - len, " WHERE %s = %s", r->idcol, inum(b, r->id));
    }
    if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) != SQLITE_OK) return dbfail();
    for (int i = 0, p = 1; i < r->n; i++) if (strcasecmp(r->names[i], r->idcol)) sqlite3_bind_text(st, p++, r->vals[i], -1, SQLITE_TRANSIENT);
    int rc = sqlite3_step(st); sqlite3_finalize(st);
    rec_clear(r);
    return rc == SQLITE_DONE ? 0 : dbfail();
}

static int rec_lee(Rec *r, const char *field, char *out, int len) {
    char col[64], sql[256], b[32];
    if (!r->id) return fail(4, "No hay un registro actual.%s", NULL);
    if (!column(r->table, field, col)) { snprintf(out, len, "0"); return 0; }
    snprintf(sql, sizeof sql, "SELECT %s FROM %s WHERE %s = ?", col, r->table, r->idcol);
    return q(sql, out, len, inum(b, r->id)) == 0 ? 0 : fail(3, "No existe el registro actual.%s", NULL);
}

#define CATALOG(Name, R) \
    int fInserta##Name(void) { return rec_inserta(&R); } \
    int fEdita##Name(void) { return rec_edita(&R); } \
    int fGuarda##Name(void) { return rec_guarda(&R); } \
    int fCancelarModificacion##Name(void) { return rec_cancela(&R); } \
    int fSetDato##Name(const char *c, const char *v) { return rec_set(&R, c, v); } \
    int fLeeDato##Name(const char *c, char *v, int l) { return rec_lee(&R, c, v, l); }
CATALOG(Unidad, R_UNI) CATALOG(Almacen, R_ALM) CATALOG(Producto, R_PRO) CATALOG(Agente, R_AGE) CATALOG(CteProv, R_CTE)
CATALOG(Direccion, R_DIR)
int fBuscaUnidad(const char *c) { return rec_busca(&R_UNI, c); }
int fBuscaAlmacen(const char *c) { return rec_busca(&R_ALM, c); }
int fBuscaProducto(const char *c) { return rec_busca(&R_PRO, c); }
int fBuscaIdProducto(int id) { return rec_busca_id(&R_PRO, id); }
int fBuscaAgente(const char *c) { return rec_busca(&R_AGE, c); }
int fBuscaIdAgente(int id) { return rec_busca_id(&R_AGE, id); }
int fBuscaCteProv(const char *c) { return rec_busca(&R_CTE, c); }
int fBuscaIdCteProv(int id) { return rec_busca_id(&R_CTE, id); }
int fBuscaConceptoDocto(const char *c) { return rec_busca(&R_CPT, c); }
int fBuscaIdConceptoDocto(int id) { return rec_busca_id(&R_CPT, id); }
int fEditaConceptoDocto(void) { return rec_edita(&R_CPT); }
int fGuardaConceptoDocto(void) { return rec_guarda(&R_CPT); }
int fSetDatoConceptoDocto(const char *c, const char *v) { return rec_set(&R_CPT, c, v); }
int fLeeDatoConceptoDocto(const char *c, char *v, int l) { return rec_lee(&R_CPT, c, v, l); }

/* ---- session ---------------------------------------------------------------------------------------------------- */
int fSetNombrePAQ(const char *n) { (void)n; return 0; }
void fInicioSesionSDK(const char *u, const char *p) { (void)u; (void)p; }
void fInicioSesionSDKBriteVex(const char *u, const char *p) { (void)u; (void)p; }

void fCierraEmpresa(void) {
    Rec *all[] = {&R_UNI, &R_ALM, &R_PRO, &R_AGE, &R_CTE, &R_CPT, &R_DIR, &R_DOC, &R_MOV};
    for (int i = 0; i < 9; i++) { rec_clear(all[i]); all[i]->id = 0; }
    if (db) sqlite3_close(db);
    db = NULL;
}
void fTerminaSDK(void) { fCierraEmpresa(); }

int fAbreEmpresa(const char *dir) {
    const char *name = dir, *data = getenv("COBRA_SDK_DATA");
    for (const char *p = dir; *p; p++) if ((*p == '\\' || *p == '/') && p[1]) name = p + 1;
    char path[1024], clean[256];
    snprintf(clean, sizeof clean, "%s", name);
    for (char *p = clean + strlen(clean) - 1; p >= clean && (*p == '\\' || *p == '/'); p--) *p = 0;
    snprintf(path, sizeof path, "%s/%s.db", data && *data ? data : ".", clean);
    fCierraEmpresa();
    if (sqlite3_open_v2(path, &db, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK) {
        sqlite3_close(db); db = NULL;
        return fail(1, "La empresa [%s] no existe.", dir);
    }
    sqlite3_busy_timeout(db, 30000);
    return 0;
}

void fError(int n, char *msg, int len) { (void)n; snprintf(msg, len, "%s", err_msg); }

/* ---- stock and cost ---------------------------------------------------------------------------------------------- */
static int stock(const char *prod, const char *alm, const char *y, const char *m, const char *d, const char *what, const char *tail, char *out) {
    char fecha[32], sql[1024];
    if (!alm || !strcmp(alm, "(Ninguno)")) alm = "";  /* every warehouse */
    snprintf(fecha, sizeof fecha, "%04d-%02d-%02d 23:59:59", atoi(y), atoi(m), atoi(d));
    if (!qid("SELECT CIDPRODUCTO FROM admProductos WHERE RTRIM(CCODIGOPRODUCTO) = ?", prod, NULL, NULL))
        return fail(3, "No existe el producto [%s].", prod);
    snprintf(sql, sizeof sql, "SELECT %s FROM admMovimientos m JOIN admProductos p ON p.CIDPRODUCTO = m.CIDPRODUCTO "
             "LEFT JOIN admAlmacenes a ON a.CIDALMACEN = m.CIDALMACEN JOIN admDocumentos d ON d.CIDDOCUMENTO = m.CIDDOCUMENTO "
             "WHERE RTRIM(p.CCODIGOPRODUCTO) = ? AND (? = '' OR RTRIM(a.CCODIGOALMACEN) = ?) AND m.CFECHA <= ? AND d.CCANCELADO = 0 %s",
             what, tail);
    q(sql, out, 64, prod, alm, alm, fecha);
    if (!out[0]) strcpy(out, "0");
    return 0;
}
/* Entries are the movements of documents whose model has CAFECTAEXISTENCIA 1, exits those with 2. */
int fRegresaExistencia(const char *p, const char *a, const char *y, const char *m, const char *d, double *e) {
    char out[64];
    int rc = stock(p, a, y, m, d, "TOTAL(CASE m.CAFECTAEXISTENCIA WHEN 1 THEN m.CUNIDADES WHEN 2 THEN -m.CUNIDADES ELSE 0 END)", "", out);
    if (!rc) *e = atof(out);
    return rc;
}
int fRegresaUltimoCosto(const char *p, const char *a, const char *y, const char *m, const char *d, char *c) {
    char out[64];
    int rc = stock(p, a, y, m, d, "m.CPRECIO", "AND m.CAFECTAEXISTENCIA = 1 ORDER BY m.CFECHA DESC, m.CIDMOVIMIENTO DESC LIMIT 1", out);
    if (!rc) strcpy(c, out);
    return rc;
}
int fRegresaCostoPromedio(const char *p, const char *a, const char *y, const char *m, const char *d, char *c) {
    char out[64];
    int rc = stock(p, a, y, m, d, "COALESCE(TOTAL(CASE WHEN m.CAFECTAEXISTENCIA = 1 THEN m.CUNIDADES * m.CPRECIO END) / "
                   "NULLIF(TOTAL(CASE WHEN m.CAFECTAEXISTENCIA = 1 THEN m.CUNIDADES END), 0), 0)", "", out);
    if (!rc) strcpy(c, out);
    return rc;
}

/* ---- documents ---------------------------------------------------------------------------------------------------- */
static const char *today(char *buf, const char *fmt) { time_t t = time(NULL); strftime(buf, 32, fmt, localtime(&t)); return buf; }

int fSiguienteFolio(const char *cpt, char *serie, double *folio) {
    char ser[64] = "", f[64];
    long long cid = qid("SELECT CIDCONCEPTODOCUMENTO FROM admConceptos WHERE RTRIM(CCODIGOCONCEPTO) = ?", cpt, NULL, NULL);
    if (!cid) return fail(3, "No existe el concepto [%s].", cpt);
    q("SELECT RTRIM(CSERIEPOROMISION) FROM admConceptos WHERE CIDCONCEPTODOCUMENTO = ?", ser, sizeof ser, inum(f, cid));
    q("SELECT MAX(COALESCE((SELECT MAX(CFOLIO) FROM admDocumentos WHERE CIDCONCEPTODOCUMENTO = ?1 AND CSERIEDOCUMENTO = ?2), 0), "
      "(SELECT CNOFOLIO FROM admConceptos WHERE CIDCONCEPTODOCUMENTO = ?1)) + 1", f, sizeof f, inum(f, cid), ser);
    strcpy(serie, ser);
    *folio = atof(f);
    return 0;
}

/* Document totals follow its movements; the pending balance is the total less what is settled. */
static void recalcula(long long doc) {
    char b[32];
    if (qid("SELECT COUNT(*) FROM admMovimientos WHERE CIDDOCUMENTO = ?", inum(b, doc), NULL, NULL) == 0) return;
    q("UPDATE admDocumentos SET CNETO = (SELECT TOTAL(CNETO) FROM admMovimientos WHERE CIDDOCUMENTO = ?1), "
      "CIMPUESTO1 = (SELECT TOTAL(CIMPUESTO1) FROM admMovimientos WHERE CIDDOCUMENTO = ?1), "
      "CTOTAL = (SELECT TOTAL(CTOTAL) FROM admMovimientos WHERE CIDDOCUMENTO = ?1) WHERE CIDDOCUMENTO = ?1", NULL, 0, b);
    q("UPDATE admDocumentos SET CPENDIENTE = CTOTAL - (SELECT TOTAL(CIMPORTEABONO) FROM admAsocCargosAbonos "
      "WHERE CIDDOCUMENTOCARGO = ?1 OR CIDDOCUMENTOABONO = ?1) WHERE CIDDOCUMENTO = ?1", NULL, 0, b);
}

static int alta(tDocumento *d, int cargo_abono, int *id_out) {
    char sid[32], scpt[32], sfol[32], scte[32], sage[32], smon[32], stca[32], simp[32], fecha[32];
    long long cpt = qid("SELECT CIDCONCEPTODOCUMENTO FROM admConceptos WHERE RTRIM(CCODIGOCONCEPTO) = ?", d->aCodConcepto, NULL, NULL);
    if (!cpt) return fail(3, "No existe el concepto [%s].", d->aCodConcepto);
    long long cte = qid("SELECT CIDCLIENTEPROVEEDOR FROM admClientes WHERE RTRIM(CCODIGOCLIENTE) = ?", d->aCodigoCteProv, NULL, NULL);
    if (!cte) return fail(3, "No existe el cliente/proveedor [%s].", d->aCodigoCteProv);
    long long age = qid("SELECT CIDAGENTE FROM admAgentes WHERE RTRIM(CCODIGOAGENTE) = ?", d->aCodigoAgente, NULL, NULL);
    double folio = d->aFolio;
    char serie[64]; snprintf(serie, sizeof serie, "%s", d->aSerie);
    if (folio <= 0 && fSiguienteFolio(d->aCodConcepto, serie, &folio)) return 6;
    if (qid("SELECT CIDDOCUMENTO FROM admDocumentos WHERE CIDCONCEPTODOCUMENTO = ? AND CSERIEDOCUMENTO = ? AND CFOLIO = ?",
            inum(scpt, cpt), serie, num(sfol, folio)))
        return fail(7, "Ya existe un documento con ese concepto, serie y folio [%s].", sfol);
    int mm, dd, yy;
    if (sscanf(d->aFecha, "%d/%d/%d", &mm, &dd, &yy) != 3) today(fecha, "%Y-%m-%d 00:00:00");
    else snprintf(fecha, sizeof fecha, "%04d-%02d-%02d 00:00:00", yy, mm, dd);
    long long id = qid("SELECT COALESCE(MAX(CIDDOCUMENTO), 0) + 1 FROM admDocumentos", NULL, NULL, NULL);
    if (q("INSERT INTO admDocumentos (CIDDOCUMENTO, CIDDOCUMENTODE, CIDCONCEPTODOCUMENTO, CSERIEDOCUMENTO, CFOLIO, CFECHA, "
          "CFECHAVENCIMIENTO, CIDCLIENTEPROVEEDOR, CRAZONSOCIAL, CRFC, CIDAGENTE, CIDMONEDA, CTIPOCAMBIO, CREFERENCIA, CNATURALEZA, "
          "CUSACLIENTE, CNETO, CTOTAL, CPENDIENTE, CESCFD, CBLOQUEADO) "
          "SELECT ?1, c.CIDDOCUMENTODE, c.CIDCONCEPTODOCUMENTO, ?3, ?4, ?5, ?5, ?6, t.CRAZONSOCIAL, t.CRFC, ?7, ?8, ?9, ?10, "
          "m.CNATURALEZA, m.CUSACLIENTE, ?11, ?11, ?11, c.CESCFD, 1 FROM admConceptos c JOIN admDocumentosModelo m "
          "ON m.CIDDOCUMENTODE = c.CIDDOCUMENTODE JOIN admClientes t ON t.CIDCLIENTEPROVEEDOR = ?6 WHERE c.CIDCONCEPTODOCUMENTO = ?2",
          NULL, 0, inum(sid, id), scpt, serie, sfol, fecha, inum(scte, cte), inum(sage, age),
          inum(smon, d->aNumMoneda ? d->aNumMoneda : 1), num(stca, d->aTipoCambio ? d->aTipoCambio : 1), d->aReferencia,
          num(simp, cargo_abono ? d->aImporte : 0)) > 0) return dbfail();
    if (cargo_abono)
        q("INSERT INTO admMovimientos (CIDMOVIMIENTO, CIDDOCUMENTO, CNUMEROMOVIMIENTO, CIDDOCUMENTODE, CNETO, CTOTAL, CFECHA) "
          "SELECT COALESCE((SELECT MAX(CIDMOVIMIENTO) FROM admMovimientos), 0) + 1, ?1, 1, CIDDOCUMENTODE, ?2, ?2, CFECHA "
          "FROM admDocumentos WHERE CIDDOCUMENTO = ?1", NULL, 0, sid, simp);
    /* A document of a CFDI concept gets its fiscal record, not yet stamped. */
    q("INSERT INTO admFoliosDigitales (CIDDOCTODE, CIDCPTODOC, CIDDOCTO, CSERIE, CFOLIO, CESTADO) SELECT CIDDOCUMENTODE, "
      "CIDCONCEPTODOCUMENTO, CIDDOCUMENTO, CSERIEDOCUMENTO, CFOLIO, 1 FROM admDocumentos WHERE CIDDOCUMENTO = ? AND CESCFD = 1", NULL, 0, sid);
    rec_clear(&R_DOC);
    R_DOC.id = id;
    if (id_out) *id_out = (int)id;
    return 0;
}
int fAltaDocumento(int *id, tDocumento *d) { return alta(d, 0, id); }
int fAltaDocumentoCargoAbono(tDocumento *d) { return alta(d, 1, NULL); }
int fBuscarIdDocumento(int id) { return rec_busca_id(&R_DOC, id); }
int fBuscarDocumento(const char *cpt, const char *serie, const char *folio) {
    long long id = qid("SELECT d.CIDDOCUMENTO FROM admDocumentos d JOIN admConceptos c ON c.CIDCONCEPTODOCUMENTO = d.CIDCONCEPTODOCUMENTO "
                       "WHERE RTRIM(c.CCODIGOCONCEPTO) = ? AND RTRIM(d.CSERIEDOCUMENTO) = RTRIM(?) AND d.CFOLIO = ? + 0", cpt, serie, folio);
    if (!id) return fail(3, "No existe el documento [%s].", folio);
    R_DOC.id = id; return 0;
}
int fEditarDocumento(void) { return rec_edita(&R_DOC); }
int fCancelarModificacionDocumento(void) { return rec_cancela(&R_DOC); }
int fGuardaDocumento(void) { return rec_guarda(&R_DOC); }
int fSetDatoDocumento(const char *c, const char *v) { return rec_set(&R_DOC, c, v); }
int fLeeDatoDocumento(const char *c, char *v, int l) { return rec_lee(&R_DOC, c, v, l); }

/* The lock is the document's CBLOQUEADO: set while the SDK has it in an alta, or by a person or a test. */
int fDocumentoBloqueado(int *bloqueado) {
    char v[32], b[32];
    if (!R_DOC.id) return fail(4, "No hay un documento actual.%s", NULL);
    q("SELECT CBLOQUEADO FROM admDocumentos WHERE CIDDOCUMENTO = ?", v, sizeof v, inum(b, R_DOC.id));
    *bloqueado = atoi(v);
    return 0;
}
int fDesbloqueaDocumento(void) {
    char b[32];
    if (!R_DOC.id) return fail(4, "No hay un documento actual.%s", NULL);
    return q("UPDATE admDocumentos SET CBLOQUEADO = 0 WHERE CIDDOCUMENTO = ?", NULL, 0, inum(b, R_DOC.id)) > 0 ? dbfail() : 0;
}
int fBorraDocumento(void) {
    char b[32];
    if (!R_DOC.id) return fail(4, "No hay un documento actual.%s", NULL);
    inum(b, R_DOC.id);
    if (qid("SELECT COUNT(*) FROM admAsocCargosAbonos WHERE CIDDOCUMENTOCARGO = ?1 OR CIDDOCUMENTOABONO = ?1", b, NULL, NULL))
        return fail(8, "El documento %s tiene documentos asociados.", b);
    if (qid("SELECT COUNT(*) FROM admFoliosDigitales WHERE CIDDOCTO = ? AND CESTADO = 2", b, NULL, NULL))
        return fail(8, "El documento %s está timbrado.", b);
    q("DELETE FROM admMovimientos WHERE CIDDOCUMENTO = ?", NULL, 0, b);
    q("DELETE FROM admFoliosDigitales WHERE CIDDOCTO = ?", NULL, 0, b);
    q("DELETE FROM admDocumentos WHERE CIDDOCUMENTO = ?", NULL, 0, b);
    R_DOC.id = 0;
    return 0;
}
int fCancelaDoctoInfo(const char *pass) { snprintf(cancel_pass, sizeof cancel_pass, "%s", pass); return 0; }
static int check_password(const char *pass) {
    char v[128] = "";
    q("SELECT CCONTRASENACSD FROM admParametros", v, sizeof v);
    return strcmp(v, pass) ? fail(10, "La contraseña del certificado de sello digital es incorrecta.%s", NULL) : 0;
}
int fCancelaDocumentoConMotivo(const char *motivo, const char *uuid) {
    char b[32], hoy[32], hora[32];
    if (!R_DOC.id) return fail(4, "No hay un documento actual.%s", NULL);
    inum(b, R_DOC.id);
    if (qid("SELECT COUNT(*) FROM admFoliosDigitales WHERE CIDDOCTO = ? AND CESTADO = 2", b, NULL, NULL) && check_password(cancel_pass)) return 10;
    q("UPDATE admDocumentos SET CCANCELADO = 1, CPENDIENTE = 0 WHERE CIDDOCUMENTO = ?", NULL, 0, b);
    /* A cancelled payment settles nothing: its amounts go back to the documents it paid. */
    q("UPDATE admDocumentos SET CPENDIENTE = CPENDIENTE + (SELECT TOTAL(a.CIMPORTEABONO) FROM admAsocCargosAbonos a "
      "WHERE a.CIDDOCUMENTOABONO = ?1 AND a.CIDDOCUMENTOCARGO = admDocumentos.CIDDOCUMENTO) "
      "WHERE CIDDOCUMENTO IN (SELECT CIDDOCUMENTOCARGO FROM admAsocCargosAbonos WHERE CIDDOCUMENTOABONO = ?1)", NULL, 0, b);
    q("DELETE FROM admAsocCargosAbonos WHERE CIDDOCUMENTOABONO = ?", NULL, 0, b);
    q("UPDATE admFoliosDigitales SET CESTADO = 3, CFECHACANC = ?, CHORACANC = ? WHERE CIDDOCTO = ? AND CESTADO = 2", NULL, 0,
      today(hoy, "%Y-%m-%d 00:00:00"), today(hora, "%H:%M:%S"), b);
    (void)motivo; (void)uuid;
    return 0;
}
int fCancelaDocumento(void) { return fCancelaDocumentoConMotivo("", ""); }

/* ---- settling ------------------------------------------------------------------------------------------------------ */
static long long doc_id(const char *cpt, const char *serie, double folio) {
    char f[32];
    return qid("SELECT d.CIDDOCUMENTO FROM admDocumentos d JOIN admConceptos c ON c.CIDCONCEPTODOCUMENTO = d.CIDCONCEPTODOCUMENTO "
               "WHERE RTRIM(c.CCODIGOCONCEPTO) = ? AND RTRIM(d.CSERIEDOCUMENTO) = RTRIM(?) AND d.CFOLIO = ?", cpt, serie, num(f, folio));
}
int fSaldarDocumento_Param(const char *cptPagar, const char *serPagar, double folPagar, const char *cptPago, const char *serPago,
                           double folPago, double importe, int moneda, const char *fecha) {
    char sc[32], sa[32], si[32], pend[64], f[32];
    long long cargo = doc_id(cptPagar, serPagar, folPagar), abono = doc_id(cptPago, serPago, folPago);
    if (!cargo) return fail(3, "No existe el documento a pagar [%s].", cptPagar);
    if (!abono) return fail(3, "No existe el documento de pago [%s].", cptPago);
    inum(sc, cargo); inum(sa, abono); num(si, importe);
    q("SELECT MIN((SELECT CPENDIENTE FROM admDocumentos WHERE CIDDOCUMENTO = ?1), (SELECT CPENDIENTE FROM admDocumentos WHERE CIDDOCUMENTO = ?2))",
      pend, sizeof pend, sc, sa);
    if (importe <= 0 || importe > atof(pend) + 0.005) return fail(11, "El importe excede el saldo pendiente [%s].", pend);
    int mm, dd, yy;
    if (sscanf(fecha, "%d/%d/%d", &mm, &dd, &yy) == 3) snprintf(f, sizeof f, "%04d-%02d-%02d 00:00:00", yy, mm, dd);
    else snprintf(f, sizeof f, "%s", fecha);
    q("INSERT INTO admAsocCargosAbonos (CIDDOCUMENTOABONO, CIDDOCUMENTOCARGO, CIMPORTEABONO, CIMPORTECARGO, CFECHAABONOCARGO) "
      "VALUES (?1, ?2, ?3, ?3, ?4)", NULL, 0, sa, sc, si, f);
    q("UPDATE admDocumentos SET CPENDIENTE = CPENDIENTE - ?1 WHERE CIDDOCUMENTO IN (?2, ?3)", NULL, 0, si, sc, sa);
    (void)moneda;
    return 0;
}
int fBorrarAsociacion_Param(const char *cptPagar, const char *serPagar, double folPagar, const char *cptPago, const char *serPago, double folPago) {
    char sc[32], sa[32], imp[64];
    inum(sc, doc_id(cptPagar, serPagar, folPagar)); inum(sa, doc_id(cptPago, serPago, folPago));
    if (q("SELECT TOTAL(CIMPORTEABONO) FROM admAsocCargosAbonos WHERE CIDDOCUMENTOCARGO = ?1 AND CIDDOCUMENTOABONO = ?2 HAVING COUNT(*) > 0",
          imp, sizeof imp, sc, sa))
        return fail(3, "No existe la asociación entre los documentos.%s", NULL);
    q("DELETE FROM admAsocCargosAbonos WHERE CIDDOCUMENTOCARGO = ?1 AND CIDDOCUMENTOABONO = ?2", NULL, 0, sc, sa);
    q("UPDATE admDocumentos SET CPENDIENTE = CPENDIENTE + ?1 WHERE CIDDOCUMENTO IN (?2, ?3)", NULL, 0, imp, sc, sa);
    return 0;
}

/* ---- movements ----------------------------------------------------------------------------------------------------- */
int fSetFiltroMovimiento(int doc) { mov_filter = doc; return 0; }
int fPosPrimerMovimiento(void) {
    char b[32];
    long long id = qid("SELECT MIN(CIDMOVIMIENTO) FROM admMovimientos WHERE CIDDOCUMENTO = ?", inum(b, mov_filter), NULL, NULL);
    if (!id) return fail(3, "El documento %s no tiene movimientos.", b);
    R_MOV.id = id; return 0;
}
int fBuscarIdMovimiento(int id) { return rec_busca_id(&R_MOV, id); }
int fInsertarMovimiento(void) { return rec_inserta(&R_MOV); }
int fEditarMovimiento(void) { return rec_edita(&R_MOV); }
int fCancelaCambiosMovimiento(void) { return rec_cancela(&R_MOV); }
int fLeeDatoMovimiento(const char *c, char *v, int l) { return rec_lee(&R_MOV, c, v, l); }
int fSetDatoMovimiento(const char *c, const char *v) {
    char id[32];
    if (!strcasecmp(c, "CCODIGOPRODUCTO") || !strcasecmp(c, "CCODIGOALMACEN")) {
        int prod = !strcasecmp(c, "CCODIGOPRODUCTO");
        long long x = qid(prod ? "SELECT CIDPRODUCTO FROM admProductos WHERE RTRIM(CCODIGOPRODUCTO) = ?"
                               : "SELECT CIDALMACEN FROM admAlmacenes WHERE RTRIM(CCODIGOALMACEN) = ?", v, NULL, NULL);
        if (!x) return fail(3, prod ? "No existe el producto [%s]." : "No existe el almacén [%s].", v);
        return rec_set(&R_MOV, prod ? "CIDPRODUCTO" : "CIDALMACEN", inum(id, x));
    }
    return rec_set(&R_MOV, c, v);
}
int fGuardaMovimiento(void) {
    char b[32], doc[32];
    if (R_MOV.mode == 1 && !rec_get(&R_MOV, "CIDDOCUMENTO")) rec_set(&R_MOV, "CIDDOCUMENTO", inum(doc, R_DOC.id));
    int rc = rec_guarda(&R_MOV);
    if (rc) return rc;
    inum(b, R_MOV.id);
    q("UPDATE admMovimientos SET CNETO = CASE WHEN CNETO = 0 THEN CUNIDADES * CPRECIO ELSE CNETO END WHERE CIDMOVIMIENTO = ?", NULL, 0, b);
    q("UPDATE admMovimientos SET CTOTAL = CASE WHEN CTOTAL = 0 THEN CNETO + CIMPUESTO1 ELSE CTOTAL END, "
      "CIDDOCUMENTODE = (SELECT CIDDOCUMENTODE FROM admDocumentos d WHERE d.CIDDOCUMENTO = admMovimientos.CIDDOCUMENTO), "
      "CFECHA = (SELECT CFECHA FROM admDocumentos d WHERE d.CIDDOCUMENTO = admMovimientos.CIDDOCUMENTO), "
      "CAFECTAEXISTENCIA = (SELECT m.CAFECTAEXISTENCIA FROM admDocumentos d JOIN admDocumentosModelo m ON m.CIDDOCUMENTODE = d.CIDDOCUMENTODE "
      "WHERE d.CIDDOCUMENTO = admMovimientos.CIDDOCUMENTO) WHERE CIDMOVIMIENTO = ?", NULL, 0, b);
    recalcula(qid("SELECT CIDDOCUMENTO FROM admMovimientos WHERE CIDMOVIMIENTO = ?", b, NULL, NULL));
    return 0;
}

/* ---- addresses: CTIPOCATALOGO 1 customer/supplier, 3 document, 4 company ---------------------------------------- */
static int busca_direccion(int catalogo, long long id, int tipo) {
    char a[32], b[32], c[32];
    long long dir = qid("SELECT CIDDIRECCION FROM admDomicilios WHERE CTIPOCATALOGO = ? AND CIDCATALOGO = ? AND CTIPODIRECCION = ?",
                        inum(a, catalogo), inum(b, id), inum(c, tipo));
    if (!dir) return fail(3, "No existe la dirección.%s", NULL);
    R_DIR.id = dir; return 0;
}
int fBuscaDireccionEmpresa(void) { return busca_direccion(4, 0, 0); }
int fBuscaDireccionDocumento(int doc, unsigned char tipo) { return busca_direccion(3, doc, tipo); }
int fBuscaDireccionCteProv(const char *cod, unsigned char tipo) {
    long long cte = qid("SELECT CIDCLIENTEPROVEEDOR FROM admClientes WHERE RTRIM(CCODIGOCLIENTE) = ?", cod, NULL, NULL);
    if (!cte) return fail(3, "No existe el cliente/proveedor [%s].", cod);
    return busca_direccion(1, cte, tipo);
}
int fLlenaRegistroDireccion(tDireccion *d, int alta) {
    char b[3][32];
    long long cat = d->cTipoCatalogo == 3 ? atoll(d->cCodCteProv)
                  : qid("SELECT CIDCLIENTEPROVEEDOR FROM admClientes WHERE RTRIM(CCODIGOCLIENTE) = ?", d->cCodCteProv, NULL, NULL);
    if (!cat && d->cTipoCatalogo != 4) return fail(3, "No existe el catálogo de la dirección [%s].", d->cCodCteProv);
    if (alta == 1) rec_inserta(&R_DIR);
    else {
        int rc = busca_direccion(d->cTipoCatalogo, cat, d->cTipoDireccion);
        if (rc || (rc = rec_edita(&R_DIR))) return rc;
    }
    const char *f[][2] = {{"CIDCATALOGO", inum(b[0], cat)}, {"CTIPOCATALOGO", inum(b[1], d->cTipoCatalogo)},
        {"CTIPODIRECCION", inum(b[2], d->cTipoDireccion)}, {"CNOMBRECALLE", d->cNombreCalle}, {"CNUMEROEXTERIOR", d->cNumeroExterior},
        {"CNUMEROINTERIOR", d->cNumeroInterior}, {"CCOLONIA", d->cColonia}, {"CCODIGOPOSTAL", d->cCodigoPostal},
        {"CTELEFONO1", d->cTelefono1}, {"CTELEFONO2", d->cTelefono2}, {"CTELEFONO3", d->cTelefono3}, {"CTELEFONO4", d->cTelefono4},
        {"CEMAIL", d->cEmail}, {"CDIRECCIONWEB", d->cDireccionWeb}, {"CCIUDAD", d->cCiudad}, {"CMUNICIPIO", d->cMunicipio},
        {"CESTADO", d->cEstado}, {"CPAIS", d->cPais}, {"CTEXTOEXTRA", d->cTextoExtra}};
    for (unsigned i = 0; i < sizeof f / sizeof f[0]; i++) rec_set(&R_DIR, f[i][0], f[i][1]);
    return 0;
}
int fAltaDireccion(int *id, tDireccion *d) {
    int rc = fLlenaRegistroDireccion(d, 1);
    if (rc || (rc = rec_guarda(&R_DIR))) return rc;
    *id = (int)R_DIR.id; return 0;
}
int fActualizaDireccion(tDireccion *d) {
    int rc = fLlenaRegistroDireccion(d, 2);
    return rc ? rc : rec_guarda(&R_DIR);
}

/* ---- stamping, done locally: admFoliosDigitales.CESTADO 1 to stamp, 2 stamped, 3 cancelled --------------------- */
static void uuid(char *out) {
    static int seeded;
    if (!seeded) { srand((unsigned)time(NULL) ^ (unsigned)getpid()); seeded = 1; }
    snprintf(out, 37, "%08X-%04X-4%03X-%04X-%04X%08X", (unsigned)rand(), rand() & 0xFFFF, rand() & 0xFFF,
             (rand() & 0x3FFF) | 0x8000, rand() & 0xFFFF, (unsigned)rand());
}
int fEmitirDocumento(const char *cpt, const char *serie, double folio, const char *pass, const char *extra) {
    char b[32], u[40], hoy[32], hora[32];
    long long id = doc_id(cpt, serie, folio);
    if (!id) return fail(3, "No existe el documento a emitir [%s].", cpt);
    if (check_password(pass)) return 10;
    inum(b, id);
    if (!qid("SELECT COUNT(*) FROM admFoliosDigitales WHERE CIDDOCTO = ? AND CESTADO = 1", b, NULL, NULL))
        return fail(12, "El documento %s no tiene un registro fiscal por timbrar.", b);
    uuid(u);
    q("UPDATE admFoliosDigitales SET CUUID = ?, CESTADO = 2, CFECHAEMI = ?, CHORAEMI = ?, CUSUBAN03 = ?3 WHERE CIDDOCTO = ?4", NULL, 0,
      u, today(hoy, "%Y-%m-%d 00:00:00"), today(hora, "%H:%M:%S"), b);
    (void)extra;
    return 0;
}
/* Writes <delivery folder>/<prefix><serie><folio>.xml (format 0) or .pdf (format 1) of a stamped document. */
int fEntregEnDiscoXML(const char *cpt, const char *serie, double folio, int formato, const char *plantilla) {
    char b[32], ruta[512] = "", pref[64] = "", u[64] = "", total[64] = "", rfc[64] = "", path[1024];
    long long id = doc_id(cpt, serie, folio);
    if (!id) return fail(3, "No existe el documento [%s].", cpt);
    inum(b, id);
    if (q("SELECT RTRIM(CUUID) FROM admFoliosDigitales WHERE CIDDOCTO = ? AND CESTADO >= 2", u, sizeof u, b))
        return fail(12, "El documento %s no está timbrado.", b);
    q("SELECT RTRIM(c.CRUTAENTREGA) FROM admConceptos c JOIN admDocumentos d ON d.CIDCONCEPTODOCUMENTO = c.CIDCONCEPTODOCUMENTO WHERE d.CIDDOCUMENTO = ?", ruta, sizeof ruta, b);
    q("SELECT CASE WHEN LENGTH(RTRIM(COALESCE(c.CPREFIJOCONCEPTO, ''))) = 0 THEN 'F' ELSE RTRIM(c.CPREFIJOCONCEPTO) END FROM admConceptos c "
      "JOIN admDocumentos d ON d.CIDCONCEPTODOCUMENTO = c.CIDCONCEPTODOCUMENTO WHERE d.CIDDOCUMENTO = ?", pref, sizeof pref, b);
    q("SELECT CTOTAL FROM admDocumentos WHERE CIDDOCUMENTO = ?", total, sizeof total, b);
    q("SELECT RTRIM(CRFC) FROM admDocumentos WHERE CIDDOCUMENTO = ?", rfc, sizeof rfc, b);
    snprintf(path, sizeof path, "%s/%s%s%.0f.%s", ruta, pref, serie, folio, formato == 1 ? "pdf" : "xml");
    FILE *f = fopen(path, "w");
    if (!f) return fail(13, "No se puede escribir en la carpeta de entrega [%s].", ruta);
    if (formato == 1) fprintf(f, "%%PDF-1.4\n%% %s %s%.0f %s\n%%%%EOF\n", cpt, serie, folio, u);
    else fprintf(f, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Comprobante Serie=\"%s\" Folio=\"%.0f\" Total=\"%s\" Receptor=\"%s\" "
                    "Plantilla=\"%s\"><Complemento><TimbreFiscalDigital UUID=\"%s\"/></Complemento></Comprobante>\n",
                 serie, folio, total, rfc, plantilla, u);
    fclose(f);
    return 0;
}
int fTimbraXML(const char *xml, const char *cpt, char *uuid_out, const char *dda, const char *resultado, const char *pass, const char *formato) {
    char u[40], line[4096];
    if (check_password(pass)) return 10;
    FILE *in = fopen(xml, "r");
    if (!in) return fail(13, "No existe el archivo [%s].", xml);
    FILE *out = fopen(resultado, "w");
    if (!out) { fclose(in); return fail(13, "No se puede escribir [%s].", resultado); }
    uuid(u);
    while (fgets(line, sizeof line, in)) fputs(line, out);
    fprintf(out, "<!-- TimbreFiscalDigital UUID=\"%s\" -->\n", u);
    fclose(in); fclose(out);
    strcpy(uuid_out, u);
    (void)cpt; (void)dda; (void)formato;
    return 0;
}
