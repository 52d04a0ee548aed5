/*
 * Pulls pending payments from a remote API, creates each one as a payment document through
 * SdkComercial and notifies the API of the outcome. Run stores the company path, RFC and license
 * in static fields that WeldevoPaymentError and getCurrencyByShortName read later, so those
 * helpers depend on Run having set them first. Each payment is validated, turned into a one-row
 * table by GetPagoDataTable and created with fAltaDocumento. AplicaPago then builds the rows that
 * fSaldarDocumento uses to link the payment to its charge documents. If linking fails,
 * BorraAsociaciones and BorraDocumentoAbono undo what was created. SDK failures are read from
 * WeldevoEvents.LastException after each call instead of being caught.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using ComLib;
using System.Linq;
using Comun;
using DalriRen;
using System.Data;
using System.Data.SqlClient;

namespace DalriRen
{
	public static class SyncPayments
	{
		/// <summary>
		/// Set at the start of each Run and read by the helpers below, so they reflect the company
		/// of the most recent Run call.
		/// </summary>
		static String EmpresaRuta = null;
		static String EmpresaRFC = null;
		static String EmpresaLicense = null;
		/// <summary>
		/// Alias derived from EmpresaRuta; getCurrencyByShortName substitutes it into the currency
		/// query.
		/// </summary>
		static String lEmpresaAlias = null;

		/// <summary>
		/// args must be an Object[] holding the path, RFC, license and SdkComercial at indexes 0 to
		/// 3 and a Boolean at index 7; indexes 4 to 6 are not read here.
		/// </summary>
		public static void Run( object args = null )
		{
			Object[] vArgs = args as Object[];

			EmpresaRuta = vArgs[0] as String;
			EmpresaRFC = vArgs[1] as String;
			EmpresaLicense = vArgs[2] as String;
			SdkComercial SdkComercial = vArgs[3] as SdkComercial;
			Boolean SiVerEnConsola = (Boolean) vArgs[7];

			lEmpresaAlias = SyncAdmin.ComercialPathToAlias(EmpresaRuta);

			// The handlers come from WeldevoEvents, and the loop reads WeldevoEvents.LastException
			// after the create and settle calls instead of wrapping them in try/catch.
			SdkComercial.onAltaDocumentoErrorEvent += new EventHandler<SdkComercialArgs>(WeldevoEvents.onAltaDocumentoErrorEvent);
			SdkComercial.onSaldarDocumentoErrorEvent += new EventHandler<SdkComercialArgs>(WeldevoEvents.onSaldarDocumentoErrorEvent);
			SdkComercial.onSaldarDocumentoAftertEvent += new EventHandler<SdkComercialArgs>(WeldevoEvents.onSaldarDocumentoAfterEvent);

				Int32 vRegistrosSincronizados = 0;
				// Obtener los pagos pendientes de sincronizar
				String vApiReturn = SoldeRex.ApiInvoke.GetPayments(EmpresaRFC, EmpresaLicense);
				// The document must have a root named Pagos with at least one Pago child;
				// otherwise Run returns without logging anything.
				XDocument vDocumento = XDocument.Parse(vApiReturn);
				// Si no hay pagos que sincronizar salir 
				if (!vDocumento.Elements("Pagos").Any() || !vDocumento.Element("Pagos").Elements("Pago").Any())
					return;
				
				Log.Info("Sincronizando Pagos.");

				// Each payment has its own try/catch, so one failing payment is reported and
				// logged while the rest still run.
				foreach (XElement vPagoElement in vDocumento.Element("Pagos").Elements("Pago"))
				{
					try
					{
						String PagoId = vPagoElement.Element("PagoId").Value;
						
						#region codigo para validar el estado de documentos bloqueados
						// Every charge document must exist and be unlocked before anything is
						// created, so a bad reference stops this payment before any document is
						// written. A missing Abonos element also throws here and ends in the outer
						// catch.
						foreach(XElement vAbono in vPagoElement.Element("Abonos").Elements("Abono"))
						{
							int vAbonoDocumentoId = Convert.ToInt32(vAbono.Element("DocumentoId").Value);
							try
							{
								SdkComercial.fBuscarIdDocumento(vAbonoDocumentoId);
							}
							catch
							{
								throw new Exception(string.Format("Documento de cargo id [{0}] no está registrado.", vAbonoDocumentoId));
							}
							if (SdkComercial.fDocumentoBloqueado(vAbonoDocumentoId))
							{
								throw new Exception(string.Format("Documento de cargo id [{0}] está bloqueado. Validar que no se encuentre abierto en BriteVex Comercial", vAbonoDocumentoId));
							}
						}
						#endregion

						// Initialize is called before fAltaDocumento so that LastException
						// reflects only this call.
						DataTable vDtPago = GetPagoDataTable(vPagoElement);
						WeldevoEvents.Initialize();
						SdkComercial.fAltaDocumento(vDtPago, true);
						// If creation failed, the error is reported and nothing needs to be
						// undone. On success, doc_ide is read from the same row that
						// GetPagoDataTable created with 0, so the id is whatever the row holds
						// after fAltaDocumento.
						if( WeldevoEvents.LastException != null )
						{
							WeldevoPaymentError(WeldevoEvents.LastException, PagoId);
							continue;
						}
						// Obtener el id del nuevo documento
						int IdDocumento = (int) vDtPago.Rows[0]["doc_ide"];
						// Aplicar el pago a los documentos correspondientes. AplicaPago retorna nulo si no hay que aplicar algo
						DataTable vDtAplicaPago = AplicaPago(vDtPago, vPagoElement.Element("Abonos"));
                        // Esta limpieza la pongo aqui por si el alta de abonos empieza a generar comisiones que obliguen a instanciar y limpiar antes de saldar
                        WeldevoEvents.Initialize();
                        // With no Abono elements AplicaPago returns null and no settle call is
                        // made, but LastException is still checked below.
                        if ( vDtAplicaPago != null )
                        {
                            SdkComercial.fSaldarDocumento(vDtAplicaPago);
                        }
                        // Settling failed after the payment document was created. The associations
                        // recorded in WeldevoEvents.Asociaciones are removed first, then the
                        // payment document itself. Both helpers log and swallow their own errors,
                        // so this cleanup does not throw.
                        if( WeldevoEvents.LastException != null )
						{
							WeldevoPaymentError(WeldevoEvents.LastException, PagoId);
							BorraAsociaciones(WeldevoEvents.Asociaciones, SdkComercial);
							BorraDocumentoAbono(IdDocumento, SdkComercial);
							continue;
						}
						// Resultado copies the payment's Operacion value, and the empty error
						// fields mark success.
						XElement vPagoResultado = new XElement("PagoResultado",
							new XElement("Pago",
								new XElement("PagoId", PagoId),
								new XElement("DocumentoId", IdDocumento.ToString()),
								new XElement("Resultado", vPagoElement.Element("Operacion").Value),
								new XElement("ErrorCodigo", String.Empty),
								new XElement("ErrorDescripcion", String.Empty)
							)
						);

						// Avisar a la empresa que vamos a actualizar los registros
						try
						{
							String vApiPostValue = SoldeRex.ApiInvoke.PutPayments(EmpresaRFC, EmpresaLicense, new XDocument(vPagoResultado));
							XDocument vDocumentoRetorno = XDocument.Parse(vApiPostValue);

							// The counter only grows when the API answers Success 1; any other
							// answer is logged with the raw response.
							if( vDocumentoRetorno.Element("PaymentsResponse").Element("Success").Value == "1" )
							{
								vRegistrosSincronizados++;
								if( SiVerEnConsola )
								{
									Log.Info("Empresa [{0}] pago registrado exitosamente id [{1}] en documento [{2} {3} {4}]", 
									EmpresaRuta, 
									PagoId, 
									vDtPago.Rows[0]["cpt_cod"],
									vDtPago.Rows[0]["doc_ser"],
									vDtPago.Rows[0]["doc_fol"]);
								}
								
							}
							else
							{
								Log.Error("Empresa [{0}] notifica aplicacion del pago [{1}]", 
								EmpresaRuta,
								vDocumentoRetorno.ToString(SaveOptions.DisableFormatting));
							}
						}
						catch (Exception ex)
						{
							// A failed notification is only logged; the payment document stays
							// created and is not reported as an error.
							if( ! ex.Data.Contains("EmpresaRuta") )
								ex.Data.Add("EmpresaRuta", EmpresaRuta);
							Log.Error(ex);
						}
					}
					catch (Exception ex)
					{
						// Any exception from validation, table building or currency lookup ends
						// here. The failure is reported to the API with the payment's id and
						// logged.
						if( ! ex.Data.Contains("EmpresaRuta") )
							ex.Data.Add("EmpresaRuta", EmpresaRuta);
						WeldevoPaymentError(ex, vPagoElement.Element("PagoId").Value);
						Log.Error(ex);
					}
				}
				Log.Info("Se sincronizaron [{0}] Pagos.", vRegistrosSincronizados);
		}
		/// <summary>
		/// Reports a failed payment to the API with Resultado 3 and an empty DocumentoId.
		/// ErrorCodigo takes the SdkErrNum entry from the exception's Data when present, and that
		/// entry must be a boxed Int32 for the cast. Without it, ErrorCodigo is 400. The API's
		/// answer is parsed but not inspected, and notification errors are only logged.
		/// </summary>
		private static void WeldevoPaymentError(Exception aException, String aPagoId)
		{
			if( ! aException.Data.Contains("EmpresaRuta") )
				aException.Data.Add("EmpresaRuta", EmpresaRuta);
			Log.Error(aException);

			XElement vPagoResultado = new XElement("PagoResultado",
				new XElement("Pago",
					new XElement("PagoId", aPagoId),
					new XElement("DocumentoId", String.Empty),
					new XElement("Resultado", "3"),
					new XElement("ErrorCodigo", aException.Data.Contains("SdkErrNum")? (int) aException.Data["SdkErrNum"] : 400 ),
					new XElement("ErrorDescripcion", aException.Message)
				)
			);

			// Avisar a la empresa que vamos a actualizar los registros
			try
			{
				String vApiPostValue = SoldeRex.ApiInvoke.PutPayments(EmpresaRFC, EmpresaLicense, new XDocument(vPagoResultado));
				XDocument vDocumentoRetorno = XDocument.Parse(vApiPostValue);
			}
			catch (Exception ex)
			{
				if( ! ex.Data.Contains("EmpresaRuta") )
					ex.Data.Add("EmpresaRuta", EmpresaRuta);
				Log.Error(ex);
			}
		}



        /// <summary>
        /// Tries every association independently; a failure is logged and the loop moves on, so the
        /// remaining ones are still attempted. SyncPaymentsDelete calls this too.
        /// </summary>
        public static void BorraAsociaciones(List<TAsociacion> aAsociaciones, SdkComercial aSdk)
        {
            foreach (TAsociacion Asociacion in aAsociaciones)
            {
				try
				{
	              aSdk.fBorrarAsociacion(Asociacion.CargoConceptoCodigo, Asociacion.CargoDocumentoSerie, Asociacion.CargoDocumentoFolio, Asociacion.AbonoConceptoCodigo, Asociacion.AbonoDocumentoSerie, Asociacion.AbonoDocumentoFolio);
				}
				catch (Exception ex){
					Log.Error(ex);
				}
            }
        }

        /// <summary>
        /// Deletes the document by id and logs any failure instead of rethrowing it.
        /// </summary>
        public static void BorraDocumentoAbono(int aDocumentoAbonoId, SdkComercial aSdk)
        {
            try
            {
                aSdk.fBorraDocumento(aDocumentoAbonoId);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

		#region pagos
		/// <summary>
		/// Builds a one-row table describing the new payment. Required child elements that are
		/// missing throw NullReferenceException, while DocumentoReferencia and
		/// DocumentoObservaciones fall back to empty strings. Date and number conversions use the
		/// current culture.
		/// </summary>
		private static DataTable GetPagoDataTable(XElement aPagoElement)
		{
			#region código para recuperar la información de un documento
            DataTable vPago = new DataTable();
			vPago.Columns.Clear();
			vPago.Columns.Add("doc_key", typeof(String));
			vPago.Columns.Add("doc_ide", typeof(Int32));
			vPago.Columns.Add("cpt_cod", typeof(String));
			vPago.Columns.Add("doc_fec", typeof(DateTime));
			vPago.Columns.Add("doc_hor", typeof(String));
			vPago.Columns.Add("doc_ser", typeof(String));
			vPago.Columns.Add("doc_fol", typeof(Double));
			vPago.Columns.Add("cte_cod", typeof(String));
			vPago.Columns.Add("mon_ide", typeof(String));
			vPago.Columns.Add("doc_tca", typeof(Double));
			vPago.Columns.Add("doc_ref", typeof(String));
			vPago.Columns.Add("doc_obs", typeof(String));
			vPago.Columns.Add("doc_cbb", typeof(String));
			vPago.Columns.Add("doc_cbo", typeof(String));
			vPago.Columns.Add("doc_con", typeof(String));
			vPago.Columns.Add("doc_exp", typeof(String));
			vPago.Columns.Add("doc_met", typeof(String));
			vPago.Columns.Add("doc_cta", typeof(String));
			vPago.Columns.Add("doc_uso", typeof(String));
			vPago.Columns.Add("doc_nop", typeof(String));
			vPago.Columns.Add("doc_tx1", typeof(String));
			vPago.Columns.Add("doc_tx2", typeof(String));
			vPago.Columns.Add("doc_tx3", typeof(String));
			vPago.Columns.Add("doc_dtn", typeof(String));
			vPago.Columns.Add("doc_fx1", typeof(DateTime));
			vPago.Columns.Add("doc_ix1", typeof(Double));
			vPago.Columns.Add("doc_ix2", typeof(Double));
			vPago.Columns.Add("doc_ix3", typeof(Double));
			vPago.Columns.Add("doc_ix4", typeof(Double));
			vPago.Columns.Add("doc_net", typeof(Double));

			DataRow vRow = vPago.NewRow();

			vRow["doc_key"] = aPagoElement.Element("PagoId").Value;
			// Series and folio start empty and 0. Run and AplicaPago read doc_ide, doc_ser and
			// doc_fol back from this row after fAltaDocumento.
			vRow["doc_ide"] = 0;
			vRow["cpt_cod"] = aPagoElement.Element("ConceptoCodigo").Value;
			vRow["doc_fec"] = Convert.ToDateTime(aPagoElement.Element("PagoFecha").Value);
			vRow["doc_hor"] = aPagoElement.Element("PagoHora").Value;
			vRow["doc_ser"] = String.Empty;
			vRow["doc_fol"] = 0.0;
			vRow["cte_cod"] = aPagoElement.Element("ClienteCodigo").Value;
			// The currency id is stored as text in this String column. AplicaPago copies it into
			// an Int32 column, which converts it back, so id 1 becomes "1" and then 1 again.
			vRow["mon_ide"] = getCurrencyByShortName(aPagoElement.Element("MonedaClaveSat").Value);
			vRow["doc_tca"] = Convert.ToDouble(aPagoElement.Element("PagoTipoCambio").Value);
			vRow["doc_ref"] = aPagoElement.Elements("DocumentoReferencia").Any() ? aPagoElement.Element("DocumentoReferencia").Value : String.Empty;
			vRow["doc_obs"] = aPagoElement.Elements("DocumentoObservaciones").Any() ? aPagoElement.Element("DocumentoObservaciones").Value : String.Empty;
			vRow["doc_cbb"] = aPagoElement.Element("CuentaBancoBeneficiarioId").Value;
			vRow["doc_cbo"] = aPagoElement.Element("CuentaBancoOrdenanteId").Value;
			vRow["doc_con"] = String.Empty;
			vRow["doc_exp"] = aPagoElement.Element("LugarExpedicion").Value;
			vRow["doc_met"] = aPagoElement.Element("FomaPagoClave").Value;
			// These values do not depend on the payment: a fixed account text and today's date.
			vRow["doc_cta"] = "NO IDENTIFICADO";
			vRow["doc_uso"] = aPagoElement.Element("UsoDelCFDi").Value;
			vRow["doc_nop"] = aPagoElement.Element("NumeroOperacion").Value;
			vRow["doc_tx1"] = String.Empty;
			vRow["doc_tx2"] = String.Empty;
			vRow["doc_tx3"] = String.Empty;
            vRow["doc_dtn"] = String.Empty;
			vRow["doc_fx1"] = DateTime.Today;
			vRow["doc_ix1"] = 0.0;
			vRow["doc_ix2"] = 0.0;
			vRow["doc_ix3"] = 0.0;
			vRow["doc_ix4"] = 0.0;
			vRow["doc_net"] = Convert.ToDouble(aPagoElement.Element("PagoTotal").Value);
			vPago.Rows.Add(vRow);
			return vPago;
			#endregion
		}
		/// <summary>
		/// Returns null when there are no Abono elements. Otherwise it returns one row per Abono
		/// that pairs the charge document with this payment document and holds the amount applied
		/// to it.
		/// </summary>
		private static DataTable AplicaPago(DataTable aPago, XElement aAbonos)
        {
			if( !aAbonos.Elements("Abono").Any() )
				return null;

			#region Código para recuperar información de un documento
            DataRow vPagoRow = aPago.Rows[0];
            DataTable vDtAplica = new DataTable();
			vDtAplica.Columns.Clear();
			vDtAplica.Columns.Add("doc_key", typeof(String));
			vDtAplica.Columns.Add("car_cpt", typeof(String));
			vDtAplica.Columns.Add("car_ser", typeof(String));
			vDtAplica.Columns.Add("car_fol", typeof(Double));
			vDtAplica.Columns.Add("abo_cpt", typeof(String));
			vDtAplica.Columns.Add("abo_ser", typeof(String));
			vDtAplica.Columns.Add("abo_fol", typeof(Double));
			vDtAplica.Columns.Add("abo_imp", typeof(Double));
			vDtAplica.Columns.Add("mon_ide", typeof(Int32));

            // For example, two Abono elements give two rows with different car_* and abo_imp
            // values but the same abo_cpt, abo_ser, abo_fol and mon_ide, all taken from the
            // payment row.
            foreach (XElement vAbono in aAbonos.Elements("Abono"))
			{
				DataRow vAbonoRow = vDtAplica.NewRow();
				vAbonoRow["doc_key"] = vAbono.Element("DocumentoId").Value;
				vAbonoRow["car_cpt"] = vAbono.Element("ConceptoCodigo").Value;
				vAbonoRow["car_ser"] = vAbono.Element("DocumentoSerie").Value;
				vAbonoRow["car_fol"] = Convert.ToDouble( vAbono.Element("DocumentoFolio").Value );
				vAbonoRow["abo_cpt"] = vPagoRow["cpt_cod"];
				vAbonoRow["abo_ser"] = vPagoRow["doc_ser"];
				vAbonoRow["abo_fol"] = vPagoRow["doc_fol"];
				vAbonoRow["abo_imp"] = Convert.ToDouble( vAbono.Element("AsociacionImporte").Value );
				vAbonoRow["mon_ide"] = vPagoRow["mon_ide"];
				vDtAplica.Rows.Add(vAbonoRow);
			}
			return vDtAplica;
			#endregion
        }
		/// <summary>
		/// Looks up the company's currency id by its short name through a parameterized query. The
		/// query's table prefix comes from lEmpresaAlias, so Run must have set it first.
		/// </summary>
		private static int getCurrencyByShortName(string currencyName)
		{
			Int32 Ret = 1;
			try
			{
				String SqlQuery = CommandTexts.MONEDAS_EMPRESA_QUERY;
				SqlQuery = SqlQuery.Replace("{emp_ali}", lEmpresaAlias);
				
				SqlCommand SqlCommand = new SqlCommand();
				SqlCommand.CommandText = SqlQuery;
				SqlCommand.Parameters.AddWithValue("@UNI_MON", currencyName);

				DataTable Dt = Ado.ExecuteQuery(SqlCommand);
				// A null or empty result throws. The catch below logs a not-registered message and
				// rethrows, so the caller's per-payment catch reports the failure.
				if (Dt == null || Dt.Rows.Count == 0)
				{
					throw new Exception("La moneda " + currencyName + " No se encuentra registrada en el sistema comercial");
				}

				DataRow Dr = Dt.Rows[0];
				// Only the first matching row is used when several match.
				Ret = int.Parse(Dr["CIDMONEDA"].ToString());
				return Ret;
			}
			catch(Exception) 
			{
 				// The same message is logged for every failure here, including database errors
 				// unrelated to the currency.
 				Log.Error("La moneda " + currencyName + " No se encuentra registrada en el sistema comercial");
				throw;
			}
		}
		#endregion
	}
}
