/*
 * Uploads one company's customers one at a time, sending only those whose content changed. Each
 * row becomes a Cliente element, and an MD5 of its unformatted XML is compared with the hash
 * stored in the row's hash column. A different hash, or the OnlyUpload sync type, triggers an
 * upload. On Success "1" the new hash is written back with CUSTOMER_UPDATE, so later runs skip the
 * customer until its data changes. Errors for a single customer are logged and the loop goes on;
 * only UnauthorizedAccessException stops the whole run.
 */
using System;
using System.Xml.Linq;
using System.Security.Cryptography;
using Comun;
using SoldeRex;
using Ado = DalriRen.Ado;
using Log = Comun.Log;
using System.Data;
using System.Data.SqlClient;

namespace DalriRen
{
	/// <summary>
	/// Métodos de sincronización de Clientes
	/// </summary>
	public static class SyncCustomers
	{
		/// <summary>
		/// Enviar clientes por Empresa
		/// </summary>
		public static void Ejecuta(object args = null)
		{
            // Uses the same argument slots as SyncConcepts: 0 path, 1 auth key, 2 key, 3 hash
            // column name, 5 sync type, 8 show-status flag.
            object[] _args = args as object[];
            string _comercialPath = _args[0] as string;
			string _authKey = _args[1] as string;
			string _key = _args[2] as string;
			string _hashField = _args[3] as string;
			bool _showStatus = (bool)_args[8];
			Comun.TWeldevoSyncType _syncType = (Comun.TWeldevoSyncType)_args[5];

			int _newCustomers = 0;

			string _lEmpAlias = SyncAdmin.ComercialPathToAlias(_comercialPath);

			string _sql = CommandTexts.CUSTOMER_QUERY;
			_sql = _sql.Replace("{emp_ali}", _lEmpAlias);
			// The same hash column name also goes into the update text below, so the value read
			// and the value written refer to one column.
			_sql = _sql.Replace("{hash_field}", _hashField);
			var _dt = Ado.ExecuteQuery(new SqlCommand(_sql));
			if (_dt == null)
				return;

			// Declared outside the loop so the outer catch can name the customer that was being
			// processed.
			string _customerId = string.Empty;
			Log.Info("Empresa [{0}], Sincronizando Clientes.", _comercialPath);
			foreach (DataRow _dr in _dt.Rows)
			{
				try
				{
					// String vacio para determinar errores en caso de existir
					_customerId = _dr["cte_cod"].ToString();

					// Hash saved after this customer's last accepted upload; an empty value never
					// matches, so the customer is sent.
					string _customerHashTo = _dr["hash_record"].ToString();
					// Genering the fiscal address Xml
					XElement _fiscalXml = new XElement("DomicilioFiscal");
					_fiscalXml.Add(new XElement("Calle", _dr["fis_cal"]));
					_fiscalXml.Add(new XElement("NumeroExterior", _dr["fis_nex"]));
					_fiscalXml.Add(new XElement("NumeroInterior", _dr["fis_nin"]));
					_fiscalXml.Add(new XElement("Colonia", _dr["fis_col"]));
					_fiscalXml.Add(new XElement("CodigoPostal", _dr["fis_cpo"]));
					_fiscalXml.Add(new XElement("Localidad", _dr["fis_loc"]));
					_fiscalXml.Add(new XElement("Municipio", _dr["fis_mun"]));
					_fiscalXml.Add(new XElement("Estado", _dr["fis_edo"]));
					_fiscalXml.Add(new XElement("Pais", _dr["fis_pai"]));
					_fiscalXml.Add(new XElement("Telefono01", _dr["fis_te1"]));
					_fiscalXml.Add(new XElement("Telefono02", _dr["fis_te2"]));
					_fiscalXml.Add(new XElement("Telefono03", _dr["fis_te3"]));
					_fiscalXml.Add(new XElement("Telefono04", _dr["fis_te4"]));

					// Generar la lista de correos
					XElement _xEmails = new XElement("Correos");
					// Blank or whitespace-only addresses are left out, so Correos may end up with
					// no children.
					if (!string.IsNullOrWhiteSpace(_dr["cte_co1"].ToString())) _xEmails.Add(new XElement("Correo", _dr["cte_co1"]));
					if (!string.IsNullOrWhiteSpace(_dr["cte_co2"].ToString())) _xEmails.Add(new XElement("Correo", _dr["cte_co2"]));
					if (!string.IsNullOrWhiteSpace(_dr["cte_co3"].ToString())) _xEmails.Add(new XElement("Correo", _dr["cte_co3"]));

                    // Generar el XML completo del Cliente
                    XElement _customerXml = new XElement("Cliente");
                    _customerXml.Add(new XElement("ClienteId", _dr["cte_ide"]));
                    _customerXml.Add(new XElement("ClienteCodigo", _dr["cte_cod"]));
                    _customerXml.Add(new XElement("ClienteNombre", _dr["cte_nom"]));
					_customerXml.Add(new XElement("ClienteRFC", _dr["cte_rfc"]));
					_customerXml.Add(new XElement("ClienteDiasCredito", _dr["cte_dia"]));
					_customerXml.Add(new XElement("ClienteLimiteCredito", _dr["cte_lim"]));
					_customerXml.Add(new XElement("ClienteLimiteDocumentosVencidos", _dr["cte_doc"]));
					_customerXml.Add(new XElement("ClienteExcederLimiteCredito", _dr["cte_exc"]));
					_customerXml.Add(new XElement("AgenteVentaCodigo", _dr["vta_cod"]));
					_customerXml.Add(new XElement("AgenteCobroCodigo", _dr["cob_cod"]));
					_customerXml.Add(new XElement("EstatusCte", _dr["cte_sts"]));
					_customerXml.Add(_fiscalXml);
					_customerXml.Add(_xEmails);

					// The hash covers element names, order and values, so adding, removing or
					// reordering any element above makes every customer look changed and be resent
					// once.
					using (MD5 _md5 = MD5.Create())
					{
						string _customerHashFrom = _md5.GetMd5Hash(_customerXml.ToString(SaveOptions.DisableFormatting));

						// Solo enviar clientes diferentes
						if (System.StringComparer.OrdinalIgnoreCase.Compare(_customerHashTo, _customerHashFrom) != 0 || _syncType == Comun.TWeldevoSyncType.OnlyUpload)
						{
							// Each customer is sent as its own Clientes document holding a single
							// Cliente.
							XDocument _customerDoc = new XDocument(new XElement("Clientes", _customerXml));
							try
							{
								string _httpResp = ApiInvoke.Customers(_authKey, _key, _customerDoc);

								XDocument _respDoc = XDocument.Parse(_httpResp);
								// Any other Success value leaves the stored hash as it was, so the
								// customer is tried again on the next run, with nothing logged.
								if (_respDoc.Element("CustomersResponse").Element("Success").Value == "1")
								{
									_newCustomers++;
									if (_showStatus)
										Log.Info("Empresa [{0}] customer [{1}] sincronizado.",
											_comercialPath, _dr["cte_cod"]);
									string _updateSql = CommandTexts.CUSTOMER_UPDATE;
									_updateSql = _updateSql.Replace("{hash_field}", _hashField);
									_updateSql = _updateSql.Replace("{emp_ali}", _lEmpAlias);
									SqlCommand _command = new SqlCommand(_updateSql);
									_command.Parameters.AddWithValue("@HASH_VALUE", _customerHashFrom);
									_command.Parameters.AddWithValue("@CTE_IDE", Convert.ToInt64(_dr["cte_ide"]));
									Ado.ExecuteCommand(_command);
								}
							} catch (UnauthorizedAccessException ex)
							{
								if (!ex.Data.Contains("EmpresaRuta"))
									ex.Data.Add("EmpresaRuta", _comercialPath);

								throw ex;
							} catch (Exception ex)
							{
								if (!ex.Data.Contains("EmpresaRuta"))
									ex.Data.Add("EmpresaRuta", _comercialPath);

								Log.Error(ex);
							}
						}
					}
				} catch (UnauthorizedAccessException)
				{
					throw;
				} catch (Exception ex)
				{
					// Logs the company alias rather than the path, together with the customer code
					// taken at the top of the try.
					Log.Error("Empresa [{0}] cliente [{1}] error [{2}] stacktrace [{3}]", _lEmpAlias, _customerId, ex.Message, ex.StackTrace);
				}
			}
			// The total counts only uploads the API accepted, not customers skipped as unchanged.
			Log.Info("Empresa [{0}], se sincronizaron [{1}] Clientes.", _comercialPath, _newCustomers);
		}
	}
}
