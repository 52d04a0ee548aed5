/*
 * Pulls payment documents pending deletion from a remote API and, for each one, removes its links
 * to charge documents and then the payment document through SdkComercial. The static fields are
 * set by Run and read by WeldevoPaymentDeleteError. The query finds the payment's association
 * rows, and the removal itself reuses SyncPayments.BorraAsociaciones and
 * SyncPayments.BorraDocumentoAbono. Each document's result is reported back with
 * PutPaymentsDelete: Resultado 1 when processing finishes, Resultado 0 through
 * WeldevoPaymentDeleteError when it throws.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using ComLib;
using System.Linq;
using Comun;
using System.Data;


namespace DalriRen
{
	public static class SyncPaymentsDelete
	{
		/// <summary>
		/// Set at the start of each Run, so WeldevoPaymentDeleteError reports against the company
		/// of the latest call.
		/// </summary>
		static String EmpresaRuta = null;
		static String EmpresaRFC = null;
		static String EmpresaLicense = null;

		public static void Run( object args = null )
		{
			Object[] vArgs = args as Object[];

			EmpresaRuta = vArgs[0] as String;
			EmpresaRFC = vArgs[1] as String;
			EmpresaLicense = vArgs[2] as String;
			SdkComercial SdkComercial = vArgs[3] as SdkComercial;
			Boolean SiVerEnConsola = (Boolean) vArgs[7];
			
			String EmpresaAlias = SyncAdmin.ComercialPathToAlias(EmpresaRuta);

			Int32 vRegistrosSincronizados = 0;
			// Obtener los pagos pendientes de eliminar
			String vApiReturn = SoldeRex.ApiInvoke.GetPaymentsDelete(EmpresaRFC, EmpresaLicense);
			// The loop only runs when the root is named Documentos and has at least one
			// DocumentoRow.
			XDocument vDocumento = XDocument.Parse(vApiReturn);
			// Si no hay pagos que sincronizar salir 
			if (!vDocumento.Elements().Any() || !vDocumento.Elements("Documentos").Any() || !vDocumento.Element("Documentos").Elements("DocumentoRow").Any())
				return;
			
			Log.Info("Sincronizando Eliminar Pagos.");

			foreach (XElement vDocumentoElement in vDocumento.Element("Documentos").Elements("DocumentoRow"))
			{

				try
				{
					Int32 vDocumentoId = Convert.ToInt32( vDocumentoElement.Element("DocumentoId").Value );
					#region obtener información del pago
					String Query = CommandTexts.BORRARPAGO_QUERY;
					Query = Query.Replace("{emp_ali}", EmpresaAlias);
					System.Data.SqlClient.SqlCommand Command = new System.Data.SqlClient.SqlCommand();
					Command.CommandText = Query;
					Command.Parameters.AddWithValue("@ABO_IDE", vDocumentoId);
					// Each row returned is one association of the payment document with a charge.
					// When no rows come back, nothing is deleted, but the document is still
					// reported below with Resultado 1.
					DataTable Dt = Ado.ExecuteQuery(Command);
					if (Dt != null && Dt.Rows.Count > 0)
					{
						// A locked payment document, or a non-blank abo_uid on the first row,
						// aborts this document before any deletion.
						if (SdkComercial.fDocumentoBloqueado(vDocumentoId))
							throw new Exception(string.Format("El documento de abono id [{0}] está bloqueado por otro usuario, no puede eliminarse.", vDocumentoId));
						
						if (!string.IsNullOrWhiteSpace(Dt.Rows[0]["abo_uid"].ToString()))
							throw new Exception("El documento de abono esta emitido, no puede eliminarse.");

						List<TAsociacion> Asociaciones = new List<TAsociacion>();
						// Every charge is checked before any deletion starts, so a single locked
						// charge leaves all associations and the payment document untouched.
						foreach(DataRow dr in Dt.Rows)
						{
							int vCargoDocumentoId = Convert.ToInt32(dr["car_ide"]);
							try
							{
								SdkComercial.fBuscarIdDocumento(vCargoDocumentoId);
							}
							catch
							{
								// A charge that the SDK cannot find is skipped and gets no
								// association, without failing the deletion.
								continue;
							}
							if (SdkComercial.fDocumentoBloqueado(vCargoDocumentoId))
							{
								throw new Exception(string.Format("El documento de cargo id [{0}] está bloqueado por otro usuario, no puede eliminarse el pago.", vCargoDocumentoId));
							}

							// Rows whose car_ide is 0 also contribute no association.
							if (Convert.ToInt32(dr["car_ide"]) == 0)
								continue;
							
							TAsociacion asociacion = new TAsociacion();
							asociacion.AbonoConceptoCodigo = dr["abo_cpt"].ToString();
							asociacion.AbonoDocumentoSerie = dr["abo_ser"].ToString();
							asociacion.AbonoDocumentoFolio = Convert.ToDouble(dr["abo_fol"].ToString());
							asociacion.CargoConceptoCodigo = dr["car_cpt"].ToString();
							asociacion.CargoDocumentoSerie = dr["car_ser"].ToString();
							asociacion.CargoDocumentoFolio = Convert.ToDouble(dr["car_fol"]);
							Asociaciones.Add(asociacion);
						}
						// Associations are removed before the payment document. Both helpers log
						// and swallow errors, so the document is still reported as processed even
						// if a removal failed.
						DalriRen.SyncPayments.BorraAsociaciones(Asociaciones, SdkComercial);
						DalriRen.SyncPayments.BorraDocumentoAbono(vDocumentoId, SdkComercial);
					}
					#endregion

					XElement vPagoResultado = new XElement("PagoResultado",
						new XElement("Pago",
							new XElement("DocumentoId", vDocumentoId.ToString()),
							new XElement("Resultado", "1"),
							new XElement("ErrorCodigo", String.Empty),
							new XElement("ErrorDescripcion", String.Empty)
						)
					);

					// Avisar a la empresa que vamos a actualizar los registros
					try
					{
						String vApiPostValue = SoldeRex.ApiInvoke.PutPaymentsDelete(EmpresaRFC, EmpresaLicense, new XDocument(vPagoResultado));
						XDocument vDocumentoRetorno = XDocument.Parse(vApiPostValue);
						// The counter grows once the response parses, whether or not Success is 1.
						// Non-success answers are logged only when SiVerEnConsola is true.
						vRegistrosSincronizados++;
						if( vDocumentoRetorno.Element("PaymentsDeleteResponse").Element("Success").Value == "1" )
						{
							if( SiVerEnConsola )
							{
								Log.Info("Empresa [{0}] pago eliminado exitosamente id [{1}]", EmpresaRuta, vDocumentoId);
							}
						}
						else
						{
							if( SiVerEnConsola )
							{
								Log.Error("Empresa [{0}] notifica eliminación del pago [{1}]", 
								EmpresaRuta,
								vDocumentoRetorno.ToString(SaveOptions.DisableFormatting));
							}
						}
					}
					catch (Exception ex)
					{
						if( ! ex.Data.Contains("EmpresaRuta") )
							ex.Data.Add("EmpresaRuta", EmpresaRuta);
						Log.Error(ex);
					}
				}
				catch (Exception ex)
				{
					if( ! ex.Data.Contains("EmpresaRuta") )
						ex.Data.Add("EmpresaRuta", EmpresaRuta);
					// The error is reported using the raw DocumentoId text, so this still works
					// when it could not be converted to an integer.
					WeldevoPaymentDeleteError(ex, vDocumentoElement.Element("DocumentoId").Value);
					Log.Error(ex);
				}
			}
			Log.Info("Se eliminaron [{0}] Pagos.", vRegistrosSincronizados);
		}

		/// <summary>
		/// Works like SyncPayments.WeldevoPaymentError, but reports Resultado 0 keyed by
		/// DocumentoId. ErrorCodigo comes from SdkErrNum, which must be a boxed Int32, or else it
		/// is 400.
		/// </summary>
		private static void WeldevoPaymentDeleteError(Exception aException, String aDocumentoId)
		{
			if( ! aException.Data.Contains("EmpresaRuta") )
				aException.Data.Add("EmpresaRuta", EmpresaRuta);
			Log.Error(aException);

			XElement vPagoResultado = new XElement("PagoResultado",
				new XElement("Pago",
					new XElement("DocumentoId", aDocumentoId),
					new XElement("Resultado", "0"),
					new XElement("ErrorCodigo", aException.Data.Contains("SdkErrNum")? (int) aException.Data["SdkErrNum"] : 400 ),
					new XElement("ErrorDescripcion", aException.Message)
				)
			);

			// Avisar a la empresa que vamos a actualizar los registros
			try
			{
				String vApiPostValue = SoldeRex.ApiInvoke.PutPaymentsDelete(EmpresaRFC, EmpresaLicense, new XDocument(vPagoResultado));
				XDocument vDocumentoRetorno = XDocument.Parse(vApiPostValue);
			}
			catch (Exception ex)
			{
				if( ! ex.Data.Contains("EmpresaRuta") )
					ex.Data.Add("EmpresaRuta", EmpresaRuta);
				Log.Error(ex);
			}
		}
	}
}
