/*
 * Uploads one company's receivable documents together with their linked payments (Abonos). The
 * query is filtered by a minimum balance and an optional start date, and returns one row per
 * document and payment pair. Rows are grouped by car_ide, and each document becomes a DocumentoRow
 * built from its first row, plus an Abonos list built from all its rows. An MD5 of the document
 * part alone decides, depending on sync type, whether to clear the stored hash, skip the document
 * or send it. After an accepted upload the hash is saved, and documents whose fiscal folio is a
 * GUID are marked through FOLIOSFISCALES_UPDATE.
 */
using Ado = DalriRen.Ado;
using Log = Comun.Log;
using Comun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using SoldeRex;
using System.Data;
using System.Data.SqlClient;

namespace DalriRen
{
	/// <summary>
	/// Métodos de sincronización de Documentos
	/// </summary>
	public static class SyncDocumento
	{
		/// <summary>
		/// Enviar Documentos
		/// </summary>
		public static void Ejecuta(object args = null)
		{
            // Besides the slots shared with the other sync classes, slot 4 holds the minimum
            // balance and slot 6 the last-update date text.
            object[] _args = args as object[];
            string _comercialPath = _args[0] as string;
			string _authKey = _args[1] as string;
			string _key = _args[2] as string;
			string _hashField = _args[3] as string;
			double _saldoMinimo = Convert.ToDouble(_args[4]);
			string _lastUpdate = _args[6] as string;
			Comun.TWeldevoSyncType _syncType = (Comun.TWeldevoSyncType)_args[5];
			bool _showStatus = (bool)_args[8];
			int _newDocs = 0;

			Dictionary<string, object> _result = new Dictionary<string, object>();

			string _lEmpAlias = SyncAdmin.ComercialPathToAlias(_comercialPath);

			string _sql = CommandTexts.DOCUMENT_QUERY;
			_sql = _sql.Replace("{emp_ali}", _lEmpAlias);
			_sql = _sql.Replace("{hash_field}", _hashField);

			// An empty last-update string puts a single space in {query_date}, so no date filter
			// applies. Otherwise only rows whose car.CFECHA falls on or after that day are kept;
			// the time of day is ignored because both sides are formatted as yyyy-MM-dd.
			string _dateQuery = " ";
			if (_lastUpdate != "")
			{
				DateTime _lastUpdateDate = Convert.ToDateTime(_lastUpdate);
				_dateQuery = " AND FORMAT (car.CFECHA, 'yyyy-MM-dd') >= '" + _lastUpdateDate.ToString("yyyy-MM-dd") + "'";
			}
			_sql = _sql.Replace("{query_date}", _dateQuery); // Aplicar query de fecha

			var _command = new SqlCommand(_sql);
			// The minimum balance reaches the query as @SAL_MIN and is used again below to decide
			// when a document counts as settled.
			_command.Parameters.AddWithValue("@SAL_MIN", _saldoMinimo);
			DataTable _dt = Ado.ExecuteQuery(_command);
			if (_dt == null)
				return;

			// Obtener Documentos sin relaciones de pagos
			var _documentos = _dt.AsEnumerable()
									.GroupBy(g => new
									{
										c_id = g.Field<int>("car_ide")
									})
									.Select(s => s.First())
									.Select(s => s.Field<int>("car_ide")).ToList();

			Log.Info("Empresa [{0}], Sincronizando Documentos.", _comercialPath);

			// Enviar los documentos uno por uno
			foreach (Int32 lCarIde in _documentos)
			{
				try 
				{
					// All rows for one document; each repeats the document columns and carries at
					// most one payment.
					var _docRows = _dt
							.AsEnumerable()
							.Where(c => c.Field<int>("car_ide") == lCarIde).ToArray();

					// Document-level values are read from the first row only, since they are the
					// same in every row of the group.
					var _row = _docRows[0];

					double _dSaldo = Convert.ToDouble(_row["car_pen"]);
					string _hashToDoc = _row["hash_record"].ToString().TrimEnd();
					string _folioFiscal = _row["cfo_uid"].ToString().TrimEnd();

					// Generar el Xml base
					XElement _xmlDoc = new XElement("DocumentoRow");
					_xmlDoc.Add(new XElement("DocumentoId", _row["car_ide"]));
					_xmlDoc.Add(new XElement("DocumentoTipo", _row["car_tip"]));
					_xmlDoc.Add(new XElement("ConceptoCodigo", _row["ccp_cod"]));
					_xmlDoc.Add(new XElement("DocumentoSerie", _row["car_ser"]));
					_xmlDoc.Add(new XElement("DocumentoFolio", _row["car_fol"]));
					_xmlDoc.Add(new XElement("DocumentoFecha", _row["car_fec"]));
					_xmlDoc.Add(new XElement("DocumentoFechaVencimiento", _row["car_fve"]));
					_xmlDoc.Add(new XElement("ClienteId", _row["cte_ide"]));
					_xmlDoc.Add(new XElement("AgenteId", _row["age_ide"]));
					_xmlDoc.Add(new XElement("DocumentoReferencia", _row["car_ref"]));
					_xmlDoc.Add(new XElement("DocumentoObservaciones", _row["car_obs"]));
					_xmlDoc.Add(new XElement("MonedaClaveSat", _row["cmo_sat"]));
					_xmlDoc.Add(new XElement("DocumentoTipoCambio", _row["car_tca"]));
					_xmlDoc.Add(new XElement("DocumentoTotal", _row["car_tot"]));
					_xmlDoc.Add(new XElement("DocumentoSaldo", _dSaldo));
					_xmlDoc.Add(new XElement("DocumentoFolioFiscal", _row["cfo_uid"]));
					_xmlDoc.Add(new XElement("DocumentoEstatus", _row["car_edo"]));
					_xmlDoc.Add(new XElement("FolioDigitalEstatus", _row["cfo_edo"]));

					string _hashFromDoc = string.Empty;
					// Calcular el MD5 de los datos
					using (MD5 _md5 = MD5.Create())
					{
						// Obtener el hash para registar y comparar
						_hashFromDoc = _md5.GetMd5Hash(_xmlDoc.ToString(SaveOptions.DisableFormatting));

						// OnlyUpload ignores the stored hash. A document at or below the minimum
						// balance has its hash cleared and is not sent; any other document is
						// always sent. For example, with a minimum of 0.01, a balance of 0 is
						// cleared and a balance of 150 is sent.
						if (_syncType == Comun.TWeldevoSyncType.OnlyUpload)
						{
							// Eliminar el hash cuando se cobra totalmente el documento
							if (_dSaldo <= _saldoMinimo)
							{
								string _updateSql = CommandTexts.DOCUMENT_UPDATE;
								_updateSql = _updateSql.Replace("{emp_ali}", _lEmpAlias);
								_updateSql = _updateSql.Replace("{hash_field}", _hashField);
								SqlCommand _cmdDocUpd = new SqlCommand(_updateSql);
								_cmdDocUpd.Parameters.AddWithValue("@HASH_VALUE", string.Empty);
								_cmdDocUpd.Parameters.AddWithValue("@DOC_IDE", lCarIde);
								Ado.ExecuteCommand(_cmdDocUpd);
								continue;
							}
						}
						else if (_syncType == Comun.TWeldevoSyncType.OnlyDownload)
						{
							if (System.StringComparer.OrdinalIgnoreCase.Compare(_hashToDoc, _hashFromDoc) == 0)
							{
								// Limpiar el hash y el folio fiscal para que no
								// se envie el Documento cuando sea totalmente cobrado
								if (_dSaldo <= _saldoMinimo)
								{
									string _updateSql = CommandTexts.DOCUMENT_UPDATE;
									_updateSql = _updateSql.Replace("{emp_ali}", _lEmpAlias);
									_updateSql = _updateSql.Replace("{hash_field}", _hashField);
									SqlCommand _cmdDocUpd = new SqlCommand(_updateSql);
									_cmdDocUpd.Parameters.AddWithValue("@HASH_VALUE", string.Empty);
									_cmdDocUpd.Parameters.AddWithValue("@DOC_IDE", lCarIde);
									Ado.ExecuteCommand(_cmdDocUpd);
								}
								continue;
							}
						}
					}

					XElement _xAbonos = new XElement("Abonos");
					List<int> _uidDocs = new List<int>();
					Guid _uuidCheck;
					// A document whose fiscal folio parses as a GUID is queued for marking after
					// an accepted upload; each payment is queued the same way further down.
					if (Guid.TryParse(_folioFiscal, out _uuidCheck)) _uidDocs.Add(lCarIde);
					
					// Abonos de Documento
					foreach (var row in _docRows)
					{
						// A document with no payments has a single row with a null abo_ide, which
						// is skipped, so Abonos stays empty.
						if(row["abo_ide"] == DBNull.Value) continue;
						int abo_ide = (int)row["abo_ide"];
						string _folioFiscalAbono = row["afo_uid"].ToString().TrimEnd();

						XElement _xmlAbono = new XElement("Abono");
						_xmlAbono.Add(new XElement("DocumentoId", abo_ide));
						_xmlAbono.Add(new XElement("DocumentoTipo", row["abo_tip"]));
						_xmlAbono.Add(new XElement("ConceptoCodigo", row["acp_cod"]));
						_xmlAbono.Add(new XElement("DocumentoSerie", row["abo_ser"]));
						_xmlAbono.Add(new XElement("DocumentoFolio", row["abo_fol"]));
						_xmlAbono.Add(new XElement("DocumentoFecha", row["abo_fec"]));
						_xmlAbono.Add(new XElement("DocumentoHora", row["abo_hor"]));
						_xmlAbono.Add(new XElement("MonedaClaveSat", row["amo_sat"]));
						_xmlAbono.Add(new XElement("DocumentoTipoCambio", row["abo_tca"]));
						_xmlAbono.Add(new XElement("DocumentoTotal", row["abo_tot"]));
						_xmlAbono.Add(new XElement("DocumentoSaldo", row["abo_pen"]));
						_xmlAbono.Add(new XElement("AsociacionImporte", row["rel_imp"]));
						_xmlAbono.Add(new XElement("AsociacionFecha", row["rel_fec"]));
						_xmlAbono.Add(new XElement("DocumentoFolioFiscal", _folioFiscalAbono));
						_xmlAbono.Add(new XElement("DocumentoFormaPagoCodigo", row["abo_met"]));
						_xmlAbono.Add(new XElement("NumeroParcialidad", row["abo_npa"]));
						_xmlAbono.Add(new XElement("CantidadParcialidades", row["abo_cpa"]));
						// These empty elements are sent with no value.
						_xmlAbono.Add(new XElement("DocumentoNumeroOperacion"));
						_xmlAbono.Add(new XElement("CuentaBancoOrdenanteId", row["ord_cta"]));
						_xmlAbono.Add(new XElement("CuentaBancoBeneficiariaId", row["ben_cta"]));
						_xmlAbono.Add(new XElement("DocumentoReferencia", row["abo_ref"]));
						_xmlAbono.Add(new XElement("DocumentoObservaciones", row["abo_obs"]));
						_xmlAbono.Add(new XElement("DocumentoTipoCadenaPago"));
						_xmlAbono.Add(new XElement("DocumentoCertificadoPago"));
						_xmlAbono.Add(new XElement("DocumentoCadenaPago"));
						_xmlAbono.Add(new XElement("DocumentoSelloPago"));
						_xmlAbono.Add(new XElement("FolioDigitalEstatus", row["afo_edo"]));
						_xAbonos.Add(_xmlAbono);
						if (Guid.TryParse(_folioFiscalAbono, out _uuidCheck))
							_uidDocs.Add(abo_ide);
					}

					// Added after hashing, so the hash sent here is exactly the one stored on
					// success.
					_xmlDoc.Add(new XElement("DocumentoVerHash", _hashFromDoc));
					_xmlDoc.Add(_xAbonos);

					XDocument docDoc = new XDocument(new XElement("Documentos", _xmlDoc));
					try
					{
						// Enviar los datos al Web Service
						string _httpResponse = ApiInvoke.Documents(_authKey, _key, docDoc);
						XDocument _httpDoc = XDocument.Parse(_httpResponse);
						if (_httpDoc.Element("DocumentsResponse").Element("Success").Value == "1")
						{
							_newDocs++;
							if (_showStatus)
								Log.Info("Empresa [{0}] documento concepto {1} folio {2}{3} sincronizado con fecha [{4}] id [{5}].",
									_comercialPath, _row["ccp_cod"], _row["car_ser"], _row["car_fol"], _row["abo_fec"], _row["abo_ide"]);

							string _updateSql = CommandTexts.DOCUMENT_UPDATE;
							_updateSql = _updateSql.Replace("{emp_ali}", _lEmpAlias);
							_updateSql = _updateSql.Replace("{hash_field}", _hashField);
							SqlCommand _cmdDocUpd = new SqlCommand(_updateSql);
							_cmdDocUpd.Parameters.AddWithValue("@HASH_VALUE", _hashFromDoc);
							_cmdDocUpd.Parameters.AddWithValue("@DOC_IDE", lCarIde);
							Ado.ExecuteCommand(_cmdDocUpd);

							// Marcar las Facturas para que no se vuelvan a timbrar
							if (_uidDocs.Count() > 0)
							{
								_updateSql = CommandTexts.FOLIOSFISCALES_UPDATE;
								_updateSql = _updateSql.Replace("{emp_ali}", _lEmpAlias);
								_updateSql = _updateSql.Replace("{doc_ids}", string.Join(",", _uidDocs.Select(x => x.ToString()).ToArray()));
								_cmdDocUpd = new SqlCommand(_updateSql);
								_cmdDocUpd.Parameters.AddWithValue("@FOL_VAL", 200);
								Ado.ExecuteCommand(_cmdDocUpd);
							}
						}
						else
						{
							// A Success of "0" leaves the document unsent with its hash unchanged,
							// so it is sent again next run. Any other value throws with the full
							// response text, which the catch below logs.
							string _successStatus = _httpDoc.Element("DocumentsResponse").Element("Success").Value;
							// No cambiar el estatus para que se pueda reenviar
							if (_successStatus != "0")
								throw new Exception(_httpResponse);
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

						Log.Error(ex.Message);
					}					
				}
				catch (Exception ex) 
				{
					if (!ex.Data.Contains("EmpresaRuta"))
						ex.Data.Add("EmpresaRuta", _comercialPath);

					throw ex;
				}
			}
			// The total counts only documents the API accepted with Success "1".
			Log.Info("Empresa [{0}], se sincronizaron [{1}] Documentos.", _comercialPath, _newDocs);
		}
	}
}
