/*
 * Sends one company's concept rows to the API as a single batch. The company alias comes from the
 * comercial path and is placed into the query. Every row goes into one Conceptos document with no
 * hash check, so the same rows are resent on each run. The call is skipped only when there are no
 * rows and the sync type isn't OnlyUpload. Exceptions from building, sending or reading the
 * response get the company path attached and are rethrown, and isTest changes only the log text.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using SoldeRex;
using Comun;
using Ado = DalriRen.Ado;
using Log = Comun.Log;
using System.Data;
using System.Data.SqlClient;

namespace DalriRen
{
    /// <summary>
	/// Metodos de sincronizacion de Conceptos
	/// </summary>
	public static class SyncConcepts
	{
		/// <summary>
		/// Publicar Conceptos por Empresa
		/// </summary>
		public static void Ejecuta(object args = null, bool isTest = false)
		{
			// Args must be an object[] of at least nine slots: 0 path, 1 auth key, 2 key, 5 sync
			// type, 8 show-status flag; a non-array or a null in slot 8 throws before any query
			// runs.
			object[] _args = args as object[];
            string _comercialPath = _args[0] as string;
			string _authKey = _args[1] as string;
			string _key = _args[2] as string;
			string _hashField = _args[3] as string;
			Comun.TWeldevoSyncType _syncType = (Comun.TWeldevoSyncType)_args[5];
			string _dbMode = _args[7] as string;
			bool _showStatus = (bool)_args[8];
			int _newConcepts = 0;

			string _lEmpAlias = SyncAdmin.ComercialPathToAlias(_comercialPath);

			string _sql = CommandTexts.CONCEPT_QUERY;
			_sql = _sql.Replace("{emp_ali}", _lEmpAlias);
			// A null table from Ado.ExecuteQuery ends the method before any log line or API call.
			var _dt = Ado.ExecuteQuery(new SqlCommand(_sql));
			if (_dt == null)
				return;

			if (!isTest)
				Log.Info("Empresa [{0}], Sincronizando Conceptos.", _comercialPath);
			else
				Log.Info("Prueba de conexión de servidor API");

			XElement _conceptsXml = new XElement("Conceptos");
			try
			{
				foreach (DataRow _dr in _dt.Rows)
				{
					XElement _xConcept = new XElement("Concepto");
					_xConcept.Add(new XElement("ConceptoId", _dr["cpt_ide"]));
					_xConcept.Add(new XElement("ConceptoCodigo", _dr["cpt_cod"]));
					_xConcept.Add(new XElement("ConceptoDescripcion", _dr["cpt_des"]));
					_xConcept.Add(new XElement("DocumentoTipo", _dr["doc_tip"]));
					_xConcept.Add(new XElement("Version", _dr["cfd_ver"]));
					_xConcept.Add(new XElement("ConceptoEstado", _dr["cfd_sts"]));
					_conceptsXml.Add(_xConcept);
				}

				// With zero rows an empty Conceptos document is still posted when the sync type is
				// OnlyUpload.
				if (_conceptsXml.Elements().Any() || _syncType == Comun.TWeldevoSyncType.OnlyUpload)
				{
					XDocument _conceptsDoc = new XDocument(_conceptsXml);
					string _httpResponse = ApiInvoke.Concepts(_authKey, _key, _conceptsDoc);
					XDocument _httpDoc = XDocument.Parse(_httpResponse);
					if (_httpDoc.Element("ConceptsResponse").Element("Success").Value == "1")
					{
						// The count is simply the number of rows sent, so 12 rows accepted in one
						// response logs 12 concepts.
						foreach (DataRow _dr in _dt.Rows)
						{
							_newConcepts++;
							if (_showStatus)
							{
								if (!isTest)
									Log.Info("Empresa [{0}] Concepto [{1}] - {2} sincronizado",
									   _comercialPath, _dr["cpt_cod"], _dr["cpt_des"]);
							}
						}
					}
					else
						Log.Error("Empresa [{0}] notifica conceptos [{1}]", _comercialPath, _httpDoc.ToString(SaveOptions.DisableFormatting));
				}

				if (!isTest)
					Log.Info("Empresa [{0}], se sincronizaron [{1}] Conceptos.", _comercialPath, _newConcepts);
				else
					Log.Info("Éxitosa");
			} catch (Exception ex)
			{
				// The company path is added only when absent, so a value already set deeper keeps
				// its value.
				if (!ex.Data.Contains("EmpresaRuta"))
					ex.Data.Add("EmpresaRuta", _comercialPath);

				throw ex;
			}
		}
	}
}
