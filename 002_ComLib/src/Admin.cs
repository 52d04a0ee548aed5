/*
 * Wraps the commercial system's SDK, reached through the Invoke class, in static helpers that
 * manage process cleanup, installation paths from the registry, the session, opening a company,
 * and reading and editing records: units, warehouses, agents, products, customers/suppliers,
 * document concepts, addresses, documents and movements. Almost every wrapper passes Invoke's
 * integer status to fError and throws an Exception carrying its text when that status is nonzero,
 * so callers handle failures with try/catch instead of checking codes. Field reads go through a
 * 512-character StringBuilder that Invoke fills, and typed readers parse that text with fallback
 * values. Apart from the Busca* lookups, the record helpers take no record argument, so Edita,
 * SetDato, Lee, Guarda and Cancelar act on whatever current record Invoke holds between calls.
 */
using System;
using System.IO;

using Microsoft.Win32;

using System.Data;
using System.Data.Odbc;
using System.Text;
using System.Diagnostics;

using System.Xml.Serialization;

namespace ComLib {
    /// <summary>
    /// Holds no fields of its own; all state between calls, such as the open company and the
    /// current record of each kind, lives behind Invoke, so these methods are thin translators from
    /// status codes to exceptions.
    /// </summary>
    static class Admin {

        /// <summary>
        /// Builds the text placed in every exception this class throws, combining the numeric
        /// status with the message Invoke writes into a 512-character buffer for that code.
        /// </summary>
        public static string fError(int aErrorNumero) {
            var sMensaje = new StringBuilder(512);

            // A zero status means success, so no lookup is made and the message part stays empty:
            // fError(0) yields the code 0 followed by empty brackets.
            if (aErrorNumero != 0) {
                Invoke.fError(aErrorNumero, sMensaje, 512);
            }

            // Both values go between square brackets, so an empty message still leaves a visible
            // pair of brackets after the code.
            return string.Format("BriteVex SDK Error No. [{0}] Mensaje [{1}]", aErrorNumero, sMensaje);
        }

        /// <summary>
        /// Forcibly ends every running process with this exact name; GetProcessesByName returns an
        /// empty array when none runs, so the loop then does nothing.
        /// </summary>
        public static void fKillComercialProccess() {
            var localByName = Process.GetProcessesByName("BriteVexComercial");
            foreach (var process in localByName) {
                // Each Kill sits in its own try so that a process that has already exited or
                // cannot be stopped does not prevent the remaining ones from being killed; such
                // failures are dropped silently.
                try {
                    process.Kill();
                } catch {

                }
            }
        }

        /// <summary>
        /// Same kill-all loop as fKillComercialProccess, applied to processes with a different
        /// name; a failure on one process is ignored and the loop moves on.
        /// </summary>
        public static void fKillComercialDBS() {
            var localByName = Process.GetProcessesByName("BriteVexDBS");
            foreach (var process in localByName) {
                try {
                    process.Kill();
                } catch {
                }
            }
        }

        /// <summary>
        /// Reads the data directory from HKLM; Convert.ToString turns a null result from a missing
        /// key into an empty string, and a missing value name returns the empty default, so either
        /// case reaches the length check and throws.
        /// </summary>
        public static string fGetDirectorioBinariosComercial() {
            var r = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Computación en Acción, SA CV\CONTPAQ I COMERCIAL", "DIRECTORIODATOS", string.Empty));
            if (r.Length == 0) {
                throw (new Exception("El directorio de binarios de BriteVex COMERCIAL es obligatorio."));
            }
            return r;
        }

        /// <summary>
        /// Same registry pattern as fGetDirectorioBinariosComercial, under a different key; an
        /// absent key or value throws rather than returning an empty path.
        /// </summary>
        public static string fGetDirectorioFormatosDigitales() {
            var r = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Computación en Acción, SA CV\CONTPAQ I Formatos Digitales", "DIRECTORIODATOS", string.Empty));
            if (r.Length == 0) {
                throw (new Exception("El directorio de Formatos Digitales de BriteVex COMERCIAL es obligatorio."));
            }
            return r;
        }

        /// <summary>
        /// Appends a fixed relative subfolder to the digital formats directory, so it throws the
        /// same exception when that registry value is missing.
        /// </summary>
        public static string fGetDirectorioReportesServidor() {
            return Path.Combine(fGetDirectorioFormatosDigitales(), @"reportes_Servidor\COMERCIAL");
        }

        /// <summary>
        /// Makes the installation's base directory the process-wide current directory, which
        /// affects every relative path used afterwards by this process.
        /// </summary>
        public static void fSetDirectoryComercial() {
            var obj = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Computación en Acción, SA CV\CONTPAQ I COMERCIAL", "DIRECTORIOBASE", string.Empty);

            // Registry.GetValue returns null only when the key itself is absent; when the key
            // exists but the value is missing, the string.Empty default is returned instead.
            if (obj == null)
                throw (new Exception("BriteVex COMERCIAL no esta instalado en esta computadora, verifique por favor."));

            var directorioBase = obj.ToString();

            // An empty base value also ends here, because Directory.Exists("") is false, so both
            // missing and invalid paths produce this exception with the offending path in
            // brackets.
            if (!Directory.Exists(directorioBase))
                throw (new Exception("El directorio base de BriteVex COMERCIAL [" + directorioBase + "] debe ser válido y accesible."));

            System.IO.Directory.SetCurrentDirectory(directorioBase);
        }

        /// <summary>
        /// Registers the system name with Invoke and throws with fError's text if the returned
        /// status is nonzero.
        /// </summary>
        public static void fSetNombreComercial() {
            var iRes = Invoke.fSetNombrePAQ("CONTPAQ I COMERCIAL");

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Forwards the user and password to Invoke unchanged.
        /// </summary>
        public static void fInicioSesionSDK(string aUsuario, string aContrasena) {
            Invoke.fInicioSesionSDK(aUsuario, aContrasena);
        }

        public static void fInicioSesionSDKBriteVex(string aUsuario, string aContrasena) {
            Invoke.fInicioSesionSDKBriteVex(aUsuario, aContrasena);
        }

        /// <summary>
        /// Opens the company stored in the given directory; a nonzero status becomes an exception
        /// whose message comes from fError.
        /// </summary>
        public static void fAbreEmpresa(string Directorio) {
            var iRes = Invoke.fAbreEmpresa(Directorio);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Forwards directly to Invoke with no status handling in this wrapper.
        /// </summary>
        public static void fCierraEmpresa() {
            Invoke.fCierraEmpresa();
        }

        public static void fTerminaSdk() {
            Invoke.fTerminaSDK();
        }

        /// <summary>
        /// The unit name is passed through ToString without trimming, unlike the field names and
        /// values in fSetDatoUnidad, so surrounding spaces reach the lookup; a null argument throws
        /// NullReferenceException before Invoke is called.
        /// </summary>
        public static void fBuscaUnidad(object aNombreUnidad) {
            var iRes = Invoke.fBuscaUnidad(aNombreUnidad.ToString());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Takes no record argument; it acts on Invoke's current unit state, and a nonzero status
        /// is converted into an exception.
        /// </summary>
        public static void fInsertaUnidad() {
            var iRes = Invoke.fInsertaUnidad();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Works on the unit Invoke currently holds, so a lookup or insert has to come first for
        /// there to be a record to edit.
        /// </summary>
        public static void fEditaUnidad() {
            var iRes = Invoke.fEditaUnidad();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaUnidad() {
            var iRes = Invoke.fGuardaUnidad();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelarModificacionUnidad() {
            var iRes = Invoke.fCancelarModificacionUnidad();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Both the field name and the value are converted with ToString and trimmed, so a value of
        /// "  kg " is sent as "kg"; a null field or value throws NullReferenceException here.
        /// </summary>
        public static void fSetDatoUnidad(object aCampo, object aValor) {
            var iRes = Invoke.fSetDatoUnidad(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Invoke writes the field's text into a 512-character buffer whose capacity is passed as
        /// the length, and the result is whatever it placed there; an unknown field name shows up
        /// as a nonzero status and an exception.
        /// </summary>
        public static string fLeeStringUnidad(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoUnidad(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        /// <summary>
        /// A read failure still throws, but text that does not parse as a double (for example an
        /// empty field) yields 0 instead of an error; parsing uses the current culture.
        /// </summary>
        public static double fLeeDoubleUnidad(object aCampo) {
            string sValor = fLeeStringUnidad(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        /// <summary>
        /// The cast truncates toward zero, so a stored value of 12.7 becomes 12 and -3.9 becomes
        /// -3; unparseable text gives 0.
        /// </summary>
        public static int fLeeIntUnidad(object aCampo) {
            return (int)(fLeeDoubleUnidad(aCampo));
        }

        /// <summary>
        /// Warehouse lookup by name; as with units, the name is not trimmed.
        /// </summary>
        public static void fBuscaAlmacen(object aNombreAlmacen) {
            int iRes = Invoke.fBuscaAlmacen(aNombreAlmacen.ToString());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fInsertaAlmacen() {
            int iRes = Invoke.fInsertaAlmacen();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditaAlmacen() {
            int iRes = Invoke.fEditaAlmacen();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaAlmacen() {
            int iRes = Invoke.fGuardaAlmacen();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelarModificacionAlmacen() {
            int iRes = Invoke.fCancelarModificacionAlmacen();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Trims field and value before sending them, as every SetDato wrapper in this class does.
        /// </summary>
        public static void fSetDatoAlmacen(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoAlmacen(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static string fLeeStringAlmacen(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoAlmacen(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        /// <summary>
        /// Unparseable warehouse field text yields 0, while a read failure from Invoke still
        /// throws.
        /// </summary>
        public static double fLeeDoubleAlmacen(object aCampo) {
            string sValor = fLeeStringAlmacen(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        public static int fLeeIntAlmacen(object aCampo) {
            return (int)(fLeeDoubleAlmacen(aCampo));
        }

        /// <summary>
        /// Looks up an agent by its code as text, while fBuscaIdAgente looks one up by numeric id;
        /// both leave the match as Invoke's current agent.
        /// </summary>
        public static void fBuscaAgente(object aCodAgente) {
            int iRes = Invoke.fBuscaAgente(aCodAgente.ToString());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fBuscaIdAgente(int aIdAgente) {
            int iRes = Invoke.fBuscaIdAgente(aIdAgente);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fInsertaAgente() {
            int iRes = Invoke.fInsertaAgente();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditaAgente() {
            int iRes = Invoke.fEditaAgente();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaAgente() {
            int iRes = Invoke.fGuardaAgente();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelarModificacionAgente() {
            int iRes = Invoke.fCancelarModificacionAgente();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fSetDatoAgente(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoAgente(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static string fLeeStringAgente(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoAgente(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        /// <summary>
        /// Text that DateTime.TryParse rejects under the current culture, including an empty field,
        /// returns DateTime.MinValue, so callers can treat MinValue as "no date".
        /// </summary>
        public static DateTime fLeeDateAgente(object aCampo) {
            string sValor = fLeeStringAgente(aCampo);

            DateTime returnValue;
            returnValue = DateTime.TryParse(sValor, out returnValue) ? returnValue : DateTime.MinValue;
            return returnValue;
        }

        public static double fLeeDoubleAgente(object aCampo) {
            string sValor = fLeeStringAgente(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        /// <summary>
        /// Truncates the parsed double toward zero, so 7.99 becomes 7.
        /// </summary>
        public static int fLeeIntAgente(object aCampo) {
            return (int)(fLeeDoubleAgente(aCampo));
        }

        /// <summary>
        /// Product lookup by code; fBuscaIdProducto does the same by numeric id.
        /// </summary>
        public static void fBuscaProducto(object aCodProducto) {
            int iRes = Invoke.fBuscaProducto(aCodProducto.ToString());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fBuscaIdProducto(int aIdProducto) {
            int iRes = Invoke.fBuscaIdProducto(aIdProducto);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fInsertaProducto() {
            int iRes = Invoke.fInsertaProducto();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditaProducto() {
            int iRes = Invoke.fEditaProducto();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaProducto() {
            int iRes = Invoke.fGuardaProducto();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelarModificacionProducto() {
            int iRes = Invoke.fCancelarModificacionProducto();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fSetDatoProducto(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoProducto(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static string fLeeStringProducto(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoProducto(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        /// <summary>
        /// Returns DateTime.MinValue for product field text that does not parse as a date.
        /// </summary>
        public static DateTime fLeeDateProducto(object aCampo) {
            string sValor = fLeeStringProducto(aCampo);

            DateTime returnValue;
            returnValue = DateTime.TryParse(sValor, out returnValue) ? returnValue : DateTime.MinValue;
            return returnValue;
        }

        public static double fLeeDoubleProducto(object aCampo) {
            string sValor = fLeeStringProducto(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        public static int fLeeIntProducto(object aCampo) {
            return (int)(fLeeDoubleProducto(aCampo));
        }

        /// <summary>
        /// Stock quantity of a product in a warehouse as of a date; Invoke writes the result into
        /// existeMedia, passed by ref and starting at 0.0, and that value is returned only when the
        /// status is zero.
        /// </summary>
        public static double fRegresaExistencia(string aCodigoProducto, DateTime aFecha, string aCodigoAlmacen) {
            var existeMedia = 0.0;
            // The date is split into year, month and day strings without zero padding, so month 3
            // is sent as "3" rather than "03".
            var i = Invoke.fRegresaExistencia(aCodigoProducto, aCodigoAlmacen, aFecha.Year.ToString(), aFecha.Month.ToString(), aFecha.Day.ToString(), ref existeMedia);
            if (i != 0) {
                throw new Exception(fError(i));
            }
            return existeMedia;
        }

        /// <summary>
        /// Last cost as of the given date; the buffer holds up to 255 characters and its text is
        /// converted with double.Parse, so text that is not a number in the current culture throws
        /// FormatException rather than returning 0.
        /// </summary>
        public static double fRegresaUltimoCosto(string aCodigoProducto, DateTime aFecha, string aCodigoAlmacen) {
            var costo = new StringBuilder(255);
            var i = Invoke.fRegresaUltimoCosto(aCodigoProducto, aCodigoAlmacen, aFecha.Year.ToString(), aFecha.Month.ToString(), aFecha.Day.ToString(), costo);
            if (i != 0) {
                throw new Exception(fError(i));
            }

            return (double.Parse(costo.ToString()));
        }

        /// <summary>
        /// Same flow as fRegresaUltimoCosto for the average cost, including the strict double.Parse
        /// at the end.
        /// </summary>
        public static double fRegresaCostoPromedio(string aCodigoProducto, DateTime aFecha, string aCodigoAlmacen) {
            var costo = new StringBuilder(255);
            var i = Invoke.fRegresaCostoPromedio(aCodigoProducto, aCodigoAlmacen, aFecha.Year.ToString(), aFecha.Month.ToString(), aFecha.Day.ToString(), costo);
            if (i != 0) {
                throw new Exception(fError(i));
            }

            return (double.Parse(costo.ToString()));
        }

        /// <summary>
        /// Customer/supplier lookup by code, left untrimmed.
        /// </summary>
        public static void fBuscaCteProv(object aCodCteProv) {
            int iRes = Invoke.fBuscaCteProv(aCodCteProv.ToString());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// The id is parsed with int.Parse from its text form, so "42" works but "42.0" or " 42"
        /// throws FormatException before Invoke is reached.
        /// </summary>
        public static void fBuscaIdCteProv(object aIdCteProv) {
            int iRes = Invoke.fBuscaIdCteProv(int.Parse(aIdCteProv.ToString()));

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fInsertaCteProv() {
            int iRes = Invoke.fInsertaCteProv();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditaCteProv() {
            int iRes = Invoke.fEditaCteProv();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaCteProv() {
            int iRes = Invoke.fGuardaCteProv();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelarModificacionCteProv() {
            int iRes = Invoke.fCancelarModificacionCteProv();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fSetDatoCteProv(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoCteProv(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static string fLeeStringCteProv(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoCteProv(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        /// <summary>
        /// Falls back to DateTime.MinValue when the customer/supplier field is not a valid date.
        /// </summary>
        public static DateTime fLeeDateCteProv(object aCampo) {
            string sValor = fLeeStringCteProv(aCampo);

            DateTime returnValue;
            returnValue = DateTime.TryParse(sValor, out returnValue) ? returnValue : DateTime.MinValue;
            return returnValue;
        }

        public static double fLeeDoubleCteProv(object aCampo) {
            string sValor = fLeeStringCteProv(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        /// <summary>
        /// Truncates the numeric field toward zero via fLeeDoubleCteProv.
        /// </summary>
        public static int fLeeIntCteProv(object aCampo) {
            return (int)(fLeeDoubleCteProv(aCampo));
        }

        /// <summary>
        /// Concepts can be found, edited, read and saved here; no insert or cancel wrapper exists
        /// for them in this class.
        /// </summary>
        public static void fBuscaConceptoDocto(object aCodConcepto) {
            int iRes = Invoke.fBuscaConceptoDocto(aCodConcepto.ToString());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditaConceptoDocto() {
            int iRes = Invoke.fEditaConceptoDocto();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaConceptoDocto() {
            int iRes = Invoke.fGuardaConceptoDocto();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fSetDatoConceptoDocto(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoConceptoDocto(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static string fLeeStringConceptoDocto(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoConceptoDocto(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        /// <summary>
        /// Unparseable concept field text returns 0.
        /// </summary>
        public static double fLeeDoubleConceptoDocto(object aCampo) {
            string sValor = fLeeStringConceptoDocto(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        public static int fLeeIntConceptoDocto(object aCampo) {
            return (int)(fLeeDoubleConceptoDocto(aCampo));
        }

        /// <summary>
        /// Takes no argument; it positions Invoke on the company's own address, which the Direccion
        /// readers then read.
        /// </summary>
        public static void fBuscaDireccionEmpresa() {
            int iRes = Invoke.fBuscaDireccionEmpresa();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// The customer/supplier code is trimmed and the address type byte is forwarded unchanged
        /// to select which of that party's addresses is found.
        /// </summary>
        public static void fBuscaDireccionCteProv(object aCodCteProv, byte aTipoDireccion) {
            int iRes = Invoke.fBuscaDireccionCteProv(aCodCteProv.ToString().Trim(), aTipoDireccion);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// The document id is trimmed, then parsed with int.Parse, so non-integer text throws
        /// FormatException.
        /// </summary>
        public static void fBuscaDireccionDocumento(object aIdDocumento, byte aTipoDireccion) {
            int iRes = Invoke.fBuscaDireccionDocumento(int.Parse(aIdDocumento.ToString().Trim()), aTipoDireccion);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// iTipoDir starts at 0 and is passed by ref; whatever Invoke writes back into it is not
        /// returned to the caller.
        /// </summary>
        public static void fAltaDireccion(tDireccion astDireccion) {
            int iTipoDir = 0;

            int iRes = Invoke.fAltaDireccion(ref iTipoDir, ref astDireccion);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Passes the address record by ref to Invoke to update an existing address.
        /// </summary>
        public static void fActualizaDireccion(tDireccion astDireccion) {
            int iRes = Invoke.fActualizaDireccion(ref astDireccion);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Calls the same Invoke fill routine as fLlenaRegistroDireccionActualiza; the only
        /// difference is the second argument, 1 here versus 2 there.
        /// </summary>
        public static void fLlenaRegistroDireccionAlta(tDireccion astDireccion) {
            int iRes = Invoke.fLlenaRegistroDireccion(ref astDireccion, 1);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Passes 2 to the shared fill routine, the counterpart of the 1 passed by
        /// fLlenaRegistroDireccionAlta.
        /// </summary>
        public static void fLlenaRegistroDireccionActualiza(tDireccion astDireccion) {
            int iRes = Invoke.fLlenaRegistroDireccion(ref astDireccion, 2);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fInsertaDireccion() {
            int iRes = Invoke.fInsertaDireccion();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditaDireccion() {
            int iRes = Invoke.fEditaDireccion();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaDireccion() {
            int iRes = Invoke.fGuardaDireccion();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelarModificacionDireccion() {
            int iRes = Invoke.fCancelarModificacionDireccion();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Trims both field and value before setting them on Invoke's current address.
        /// </summary>
        public static void fSetDatoDireccion(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoDireccion(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Reads into a 512-character buffer and throws on a nonzero status.
        /// </summary>
        public static string fLeeStringDireccion(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoDireccion(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        public static double fLeeDoubleDireccion(object aCampo) {
            string sValor = fLeeStringDireccion(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        /// <summary>
        /// Truncates the parsed value toward zero; unparseable text gives 0.
        /// </summary>
        public static int fLeeIntDireccion(object aCampo) {
            return (int)(fLeeDoubleDireccion(aCampo));
        }

        /// <summary>
        /// Both out values are set to empty and 0 first, as C# requires, so they are defined even
        /// though an exception can follow.
        /// </summary>
        public static void fSiguienteFolio(string aCodigoConcepto, out string aSerie, out double aFolio) {
            aSerie = string.Empty;
            aFolio = 0;

            StringBuilder sSerie = new StringBuilder(512);
            // Invoke writes the series into the buffer and the folio number directly into aFolio
            // through the ref argument.
            int iRes = Invoke.fSiguienteFolio(aCodigoConcepto, sSerie, ref aFolio);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            // The series is copied from the buffer only after a zero status; on failure the method
            // throws instead.
            aSerie = sSerie.ToString();
        }

        /// <summary>
        /// As with fAltaDireccion, the ref integer starts at 0 and whatever Invoke writes into it
        /// is discarded.
        /// </summary>
        public static void fAltaDocumento(tDocumento atDocumento) {
            int iTipoDir = 0;

            int iRes = Invoke.fAltaDocumento(ref iTipoDir, ref atDocumento);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Forwards the document record by ref to Invoke's charge/payment variant of document
        /// creation.
        /// </summary>
        public static void fAltaDocumentoCargoAbono(tDocumento atDocumento) {
            int iRes = Invoke.fAltaDocumentoCargoAbono(ref atDocumento);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditarDocumento() {
            int iRes = Invoke.fEditarDocumento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelarModificacionDocumento() {
            int iRes = Invoke.fCancelarModificacionDocumento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaDocumento() {
            int iRes = Invoke.fGuardaDocumento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Two separate values come back: iRet is the call status, which throws if nonzero, and
        /// iRes is the result Invoke writes by ref, which is what the caller receives.
        /// </summary>
        public static int fDocumentoBloqueado() {
            int iRes = 0;
            int iRet = Invoke.fDocumentoBloqueado(ref iRes);

            if (iRet != 0) {
                throw (new Exception(fError(iRet)));
            }

            return iRes;
        }

        public static void fDesbloqueaDocumento() {
            int iRes = Invoke.fDesbloqueaDocumento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Passes the certificate password through untrimmed; a nonzero status throws.
        /// </summary>
        public static void fCancelaDoctoInfo(string aCertPass) {
            int iRes = Invoke.fCancelaDoctoInfo(aCertPass);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Chooses between two Invoke calls depending on whether a cancellation reason was given;
        /// both results pass through the same status check.
        /// </summary>
        public static void fCancelaDocumento(string aMotivoCancelacion, string aUUIDReemplaza) {
            int res = 0;
            // Only an exact empty string selects the plain cancel; a null reason is not equal to
            // "" and goes to the variant with a reason, and a reason of spaces is not trimmed and
            // does the same.
            if (aMotivoCancelacion != "") {
                res = Invoke.fCancelaDocumentoConMotivo(aMotivoCancelacion, aUUIDReemplaza);
            } else {
                res = Invoke.fCancelaDocumento();
            }

            if (res != 0)
                throw new Exception(fError(res));
        }

        public static void fBorraDocumento() {
            int iRes = Invoke.fBorraDocumento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Trims field and value before setting them on the current document.
        /// </summary>
        public static void fSetDatoDocumento(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoDocumento(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Reads a document field into a 512-character buffer; a nonzero status throws.
        /// </summary>
        public static string fLeeStringDocumento(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoDocumento(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        public static double fLeeDoubleDocumento(object aCampo) {
            string sValor = fLeeStringDocumento(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        /// <summary>
        /// Truncates toward zero, so a stored 3.6 becomes 3.
        /// </summary>
        public static int fLeeIntDocumento(object aCampo) {
            return (int)(fLeeDoubleDocumento(aCampo));
        }

        /// <summary>
        /// Convert.ToInt32 accepts strings and numbers; a double is rounded to the nearest integer
        /// with ties to even, so 14.5 becomes 14 and 15.5 becomes 16, while text such as "abc"
        /// throws FormatException.
        /// </summary>
        public static void fBuscarIdDocumento(object aIdDocumento) {
            int iIdDocumento = Convert.ToInt32(aIdDocumento);

            int iRes = Invoke.fBuscarIdDocumento(iIdDocumento);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Performs the same lookup as fBuscarIdDocumento but returns the raw status instead of
        /// throwing, so 0 means the document was found and any other value is the failure code.
        /// </summary>
        public static int fExisteDocumento(object aIdDocumento) {
            int iIdDocumento = Convert.ToInt32(aIdDocumento);
            return Invoke.fBuscarIdDocumento(iIdDocumento);
        }

        /// <summary>
        /// Uses TrimEnd rather than Trim, so trailing spaces are removed while leading spaces stay;
        /// the folio is sent as text here, not as a number.
        /// </summary>
        public static void fBuscarDocumento(object aCodConcepto, object aSerie, object aFolio) {
            int iRes = Invoke.fBuscarDocumento(aCodConcepto.ToString().TrimEnd(), aSerie.ToString().TrimEnd(), aFolio.ToString().TrimEnd());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Applies a payment to a charge document, each identified by concept, series and folio,
        /// with the amount and the currency id taken from the last two parameters.
        /// </summary>
        public static void fSaldarDocumento(object aCarCpt, object aCarSer, object aCarFol, object aAboCpt, object aAboSer, object aAboFol, object aAboImp, object aMonIde) {
            // Uses today's date, not a caller-supplied one, in month/day/year order with padding,
            // e.g. month 3 and day 7 become 03/07 followed by the four-digit year.
            string cFecha = System.DateTime.Today.ToString("MM/dd/yyyy");

            int iRes = Invoke.fSaldarDocumento_Param(aCarCpt.ToString().Trim(), aCarSer.ToString().Trim(),
                    Convert.ToDouble(aCarFol),
                    aAboCpt.ToString().Trim(),
                    aAboSer.ToString().Trim(),
                    Convert.ToDouble(aAboFol),
                    Convert.ToDouble(aAboImp),
                    Convert.ToInt32(aMonIde),
                    cFecha);


            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Removes the link between a charge and a payment document, converting the arguments the
        /// same way as fSaldarDocumento but without an amount, currency or date.
        /// </summary>
        public static void fBorrarAsociacion(object aCarCpt, object aCarSer, object aCarFol, object aAboCpt, object aAboSer, object aAboFol) {
            int iRes = Invoke.fBorrarAsociacion_Param(aCarCpt.ToString().Trim(), aCarSer.ToString().Trim(),
                    Convert.ToDouble(aCarFol),
                    aAboCpt.ToString().Trim(),
                    aAboSer.ToString().Trim(),
                    Convert.ToDouble(aAboFol));


            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Positions Invoke on the movement with the given id; a nonzero status throws.
        /// </summary>
        public static void fBuscarIdMovimiento(int aIdMovimiento) {
            int iRes = Invoke.fBuscarIdMovimiento(aIdMovimiento);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Like the other Inserta/Edita wrappers, works on Invoke's current movement state and
        /// throws on a nonzero status.
        /// </summary>
        public static void fInsertarMovimiento() {
            int iRes = Invoke.fInsertarMovimiento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fEditarMovimiento() {
            int iRes = Invoke.fEditarMovimiento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fGuardaMovimiento() {
            int iRes = Invoke.fGuardaMovimiento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static void fCancelaCambiosMovimiento() {
            int iRes = Invoke.fCancelaCambiosMovimiento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Trims both field and value, so padded input is sent without its outer spaces.
        /// </summary>
        public static void fSetDatoMovimiento(object aCampo, object aValor) {
            int iRes = Invoke.fSetDatoMovimiento(aCampo.ToString().Trim(), aValor.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        public static string fLeeStringMovimiento(object aCampo) {
            StringBuilder sValor = new StringBuilder(512);

            int iRes = Invoke.fLeeDatoMovimiento(aCampo.ToString().Trim(), sValor, 512);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }

            return sValor.ToString();
        }

        /// <summary>
        /// Unparseable movement field text returns 0.
        /// </summary>
        public static double fLeeDoubleMovimiento(object aCampo) {
            string sValor = fLeeStringMovimiento(aCampo);

            double returnValue;
            returnValue = double.TryParse(sValor, out returnValue) ? returnValue : 0;

            return returnValue;
        }

        public static int fLeeIntMovimiento(object aCampo) {
            return (int)(fLeeDoubleMovimiento(aCampo));
        }

        /// <summary>
        /// Restricts Invoke's movement navigation to the given document id; fPosPrimerMovimiento
        /// then moves to the first movement under that filter.
        /// </summary>
        public static void fSetFiltroMovimiento(int aIdDocumento) {
            int iRes = Invoke.fSetFiltroMovimiento(aIdDocumento);

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// A nonzero status, such as one returned when no movement can be reached, is converted
        /// into an exception, so callers looping over movements should be ready for it.
        /// </summary>
        public static void fPosPrimerMovimiento() {
            int iRes = Invoke.fPosPrimerMovimiento();

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// The folio is trimmed and parsed with double.Parse, so non-numeric text throws
        /// FormatException before Invoke is called; the password is trimmed as well.
        /// </summary>
        public static void fEmitirDocumento(object aCodConcepto, object aSerie, object aFolio, object aPassword) {

            var iRes = Invoke.fEmitirDocumento(
                aCodConcepto.ToString().Trim(),
                aSerie.ToString().Trim(),
                double.Parse(aFolio.ToString().Trim()),
                aPassword.ToString().Trim(), "");

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Passes format 0 to fEntregEnDisco.
        /// </summary>
        public static void fEntregEnDiscoXML(object aCodConcepto, object aSerie, object aFolio, object aFormatoAmigable) {
            fEntregEnDisco(aCodConcepto, aSerie, aFolio, 0, aFormatoAmigable);
        }

        /// <summary>
        /// Passes format 1 to fEntregEnDisco; both variants end in the same Invoke call.
        /// </summary>
        public static void fEntregEnDiscoPDF(object aCodConcepto, object aSerie, object aFolio, object aFormatoAmigable) {
            fEntregEnDisco(aCodConcepto, aSerie, aFolio, 1, aFormatoAmigable);
        }

        public static void fEntregEnDisco(object aCodConcepto, object aSerie, object aFolio, int aFormato, object aFormatoAmigable) {
            int iRes = Invoke.fEntregEnDiscoXML(
                aCodConcepto.ToString().Trim(),
                aSerie.ToString().Trim(),
                Convert.ToDouble(aFolio.ToString().Trim()),
                aFormato,
                aFormatoAmigable.ToString().Trim());

            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
        }

        /// <summary>
        /// Invoke writes its result into a 512-character buffer, and that text is returned through
        /// aUUID.
        /// </summary>
        public static void fTimbraXML(string aRutaXML, string aCodConcepto, out string aUUID, string aRutaResultado, string aPass, string aRutaFormato) {
            StringBuilder sRes = new StringBuilder(512);
            int iRes = Invoke.fTimbraXML(aRutaXML, aCodConcepto, sRes, "", aRutaResultado, aPass, aRutaFormato);

            // On a nonzero status the exception leaves the method before aUUID is assigned, so
            // callers get a value only on success.
            if (iRes != 0) {
                throw (new Exception(fError(iRes)));
            }
            aUUID = sRes.ToString();
        }
    }
}
