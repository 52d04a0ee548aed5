/*
 * Handles the SDK's informational events by recording their outcome in static state that every
 * caller shares. Initialize must run first, because the after-event handler adds to Asociaciones,
 * which stays null until then. Both error handlers keep only the latest exception and document
 * key. The after-event handler finds the event data row whose doc_key equals the event key and
 * stores its columns as a TAsociacion.
 */
using System;
using System.Collections.Generic;

//
// Implementación de manejadores de eventos informativos del SDK Comercial
//
namespace DalriRen
{
    internal static class WeldevoEvents
    {

#region Eventos informativos

        /// <summary>
        /// Gets at most one entry per after-event and is only emptied by Initialize.
        /// </summary>
        public static List<TAsociacion> Asociaciones { get; private set; }
        /// <summary>
        /// A later error replaces this value, and a successful after-event leaves it unchanged.
        /// </summary>
        public static Exception LastException { get; private set; }
        public static String LastDocKey { get; private set; }
        public static Int64 LastDocIde { get; private set; }

        /// <summary>
        /// Calling this again discards collected entries and any recorded error.
        /// </summary>
        public static void Initialize()
        {
            Asociaciones = new List<TAsociacion>();
            LastException = null;
            LastDocKey = String.Empty;
            LastDocIde = 0;
        }

        public static void onAltaDocumentoErrorEvent(object sender, ComLib.SdkComercialArgs e)
        {
            // e.Args must hold an Exception and e.key a string, or the casts throw.
            LastException = (Exception)e.Args;
            LastDocKey = (String)e.key;
            LastDocIde = 0;
        }

        public static void onSaldarDocumentoErrorEvent(object sender, ComLib.SdkComercialArgs e)
        {
            LastException = (Exception)e.Args;
            LastDocKey = (String)e.key;
            LastDocIde = 0;
        }

        public static void onSaldarDocumentoAfterEvent(object sender, ComLib.SdkComercialArgs e)
        {
            foreach (System.Data.DataRow lRow in e.Datos.Rows)
            {
                // Rows with another doc_key are skipped. The break keeps only the first match, so
                // duplicate keys still add a single entry.
                if (lRow["doc_key"].ToString() != (String)e.key) continue;
                Asociaciones.Add(new TAsociacion
                {
                    CargoConceptoCodigo = lRow["car_cpt"].ToString(),
                    CargoDocumentoSerie = lRow["car_ser"].ToString(),
                    CargoDocumentoFolio = Convert.ToDouble(lRow["car_fol"]),
                    AbonoConceptoCodigo = lRow["abo_cpt"].ToString(),
                    AbonoDocumentoSerie = lRow["abo_ser"].ToString(),
                    AbonoDocumentoFolio = Convert.ToDouble(lRow["abo_fol"])
                });
                break;
            }
        }
#endregion

    }

    /// <summary>
    /// Holds one pairing read from a matching row: the car_* columns fill the Cargo properties and
    /// the abo_* columns fill the Abono ones.
    /// </summary>
    public class TAsociacion
    {
        public String CargoConceptoCodigo { get; set; }
        public String CargoDocumentoSerie { get; set; }
        public Double CargoDocumentoFolio { get; set; }
        public String AbonoConceptoCodigo { get; set; }
        public String AbonoDocumentoSerie { get; set; }
        public Double AbonoDocumentoFolio { get; set; }
    }
}
