/*
 * Wraps the remote sync service's REST API for companies identified by an RFC and a license. Token
 * posts the client credentials from the executable's configuration, together with the RFC and
 * license, and caches the returned token type and access token per license in a shared static
 * dictionary. The public endpoint methods build an Authorization header from that cached entry,
 * serialize any XML payload on one line, and pass everything to Invoke. Invoke sends the request,
 * refreshes the token and retries once on 401, and turns 404, 412 and other non-200 statuses into
 * exceptions. The two synchronization calls post their own form request and do not retry, so a
 * token for the license must already be cached, through Token or ValidateCompany, before they or
 * the endpoint methods run.
 */
using Comun;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace SoldeRex
{
    public static class ApiInvoke
    {
        #region Propiedades
        /// <summary>
        /// Cached tokens, keyed by license rather than by RFC, so calls with the same license share
        /// one token even when their RFCs differ. Token adds or replaces entries, and the endpoint
        /// methods and Invoke read them through the indexer, which throws KeyNotFoundException for
        /// a license whose token has not been fetched yet. Because the dictionary is static, its
        /// entries last for the whole process.
        /// </summary>
        private static Dictionary<string, TWeldevoToken> EmpresaToken = new Dictionary<string, TWeldevoToken>();
        private static string WELDEVO_SYNC_STAGE_URL = string.Empty;
        private static string WELDEVO_SYNC_STAGE_CLIENT_ID = string.Empty;
        private static string WELDEVO_SYNC_STAGE_CLIENT_SECRET = string.Empty;

        private static string WELDEVO_SYNC_PRODUCTION_URL = string.Empty;
        private static string WELDEVO_SYNC_PRODUCTION_CLIENT_ID = string.Empty;
        private static string WELDEVO_SYNC_PRODUCTION_CLIENT_SECRET = string.Empty;

        /// <summary>
        /// Full path of an executable in the same folder as this assembly. The configuration
        /// properties below open that executable's configuration file, not this assembly's. The
        /// path is joined with a backslash, so it assumes Windows-style paths.
        /// </summary>
        private static string WELDEVO_LOCATION { get { return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\CobraComSync.exe"; } }

        /// <summary>
        /// Product Activos urls
        /// </summary>
        #region Product Actives urls
        private static string WELDEVO_SYNC_URL { get { return ConfigurationManager.OpenExeConfiguration(WELDEVO_LOCATION).AppSettings.Settings["CobraSync_EnvirontmentUrl"].Value; } }
        /// <summary>
        /// Like the base URL getter just above, this property reopens the executable's
        /// configuration on every read, so edits to the file take effect on the next call. If a key
        /// is absent, the settings indexer yields null and reading Value throws
        /// NullReferenceException. The prefix may be empty, and AddPrefix handles that case.
        /// </summary>
        private static string WELDEVO_PREFIX_URL { get { return ConfigurationManager.OpenExeConfiguration(WELDEVO_LOCATION).AppSettings.Settings["CobraSync_PrefixUrl"].Value; } }
        private static string WELDEVO_SYNC_CLIENT_ID { get { return ConfigurationManager.OpenExeConfiguration(WELDEVO_LOCATION).AppSettings.Settings["CobraSync_EnvirontmentClientId"].Value; } }
        private static string WELDEVO_SYNC_CLIENT_SECRET { get { return ConfigurationManager.OpenExeConfiguration(WELDEVO_LOCATION).AppSettings.Settings["CobraSync_EnvirontmentClientToken"].Value; } }
        #endregion

        /// <summary>
        /// Relative endpoint paths. Each begins with '/' and is passed through AddPrefix before
        /// being appended to the base URL.
        /// </summary>
        private static string WELDEVO_SYNC_ACCESS_TOKEN = "/oauth/token";
        private static string WELDEVO_SYNC_SYNCHRONIZATIONS = "/api/v1/synchronizations";
        private static string WELDEVO_SYNC_CONCEPTS = "/api/v1/concepts";
        private static string WELDEVO_SYNC_CUSTOMERS = "/api/v1/customers";
        private static string WELDEVO_SYNC_ACCOUNTS = "/api/v1/accounts";
        private static string WELDEVO_SYNC_DOCUMENTS = "/api/v1/documents";
        private static string WELDEVO_SYNC_AGENTS = "/api/v1/agents";
        private static string WELDEVO_SYNC_CFDI = "/api/v1/cfdi";

        /// <summary>
        /// The payment endpoints pair a GET path with a PUT path. Where the two strings are equal,
        /// the HTTP method alone tells the server whether the client is fetching pending documents
        /// or reporting processed ones.
        /// </summary>
        private static string WELDEVO_SYNC_GET_PAYMENTS = "/api/v1/payments";
        private static string WELDEVO_SYNC_GET_PAYMENTS_EDIT = "/api/v1/payments/edited";
        private static string WELDEVO_SYNC_PUT_PAYMENTS = "/api/v1/payments";

        private static string WELDEVO_SYNC_GET_PAYMENTS_DELETE = "/api/v1/payments/delete";
        private static string WELDEVO_SYNC_PUT_PAYMENTS_DELETE = "/api/v1/payments/delete";

        private static string WELDEVO_SYNC_GET_PAYMENTS_SIGN = "/api/v1/payments/sign";
        private static string WELDEVO_SYNC_PUT_PAYMENTS_SIGN = "/api/v1/payments/sign";

        private static string WELDEVO_SYNC_GET_PAYMENTS_CANCEL = "/api/v1/payments/cancel";
        private static string WELDEVO_SYNC_PUT_PAYMENTS_CANCEL = "/api/v1/payments/cancel";


        private static string WELDEVO_FORCESYNC_DOCUMENTS_BYDATE = "/api/v1/force/byDateRange";
        private static string WELDEVO_FORCESYNC_DOCUMENTS_BYDOCUMENT = "/api/v1/force/documents";
        private static string WELDEVO_VALIDATE_COMPANY = "/api/v1/validateCompany";
        #endregion

        /// <summary>
        /// Ping para verificar la disponibilidad del servicio.
        /// </summary>
        /// <returns>True/False.</returns>
        public static bool IsPing()
        {
            // Passes the configured base URL to Const.PingHost and returns its result unchanged.
            return Const.PingHost(WELDEVO_SYNC_URL);
        }

        /// <summary>
        /// Agrega el prefijo propocionado enfocado a la integracion del cliente con en el endpoint del servicio
        /// </summary>
        /// <param name="urlApiEndpoint">Endpoint</param>
        /// <returns>Endpoint con prefijo</returns>
        public static string AddPrefix(string urlApiEndpoint)
        {
            string vUrlWithPrefix = string.Empty;

            // The result is appended directly to the base URL, so the slash handling depends on
            // how the base ends. Take the endpoint '/api/v1/concepts'. If the base ends in '/', an
            // empty prefix gives 'api/v1/concepts' and prefix 'abc' gives 'abc/api/v1/concepts'.
            // If it does not, an empty prefix gives '/api/v1/concepts' and prefix 'abc' gives
            // '/abc/api/v1/concepts'. Either way exactly one slash separates base and path, as
            // long as the prefix itself has no leading or trailing slash.
            if (WELDEVO_SYNC_URL.EndsWith("/"))
            {
                vUrlWithPrefix = string.IsNullOrEmpty(WELDEVO_PREFIX_URL) ? urlApiEndpoint.TrimStart('/') : WELDEVO_PREFIX_URL + urlApiEndpoint;
            }
            else
            {
                vUrlWithPrefix = string.IsNullOrEmpty(WELDEVO_PREFIX_URL) ? urlApiEndpoint : "/" + WELDEVO_PREFIX_URL + urlApiEndpoint;
            }

            return vUrlWithPrefix;
        }

        /// <summary>
        /// Obtiene el token para acceder al API de Sync
        /// </summary>
        /// <param name="aEmpresaRFC">RFC emisor</param>
        /// <param name="aEmpresaLicense">Licencia</param>
        public static void Token(string aEmpresaRFC, string aEmpresaLicense)
        {
            // Header for the token request. No Authorization header is sent, because this request
            // is the one that obtains the token.
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam { Name = "content-type", Value = "multipart/form-data" }
            };

            // Fields for a password grant. The client id and secret are read from configuration on
            // every call, and the RFC and license identify the company whose token is requested.
            // Added with AddParameter's default type, they travel as POST parameters rather than
            // as an XML body.
            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "grant_type", Value = "password"},
                new ApiParam { Name = "client_id", Value = WELDEVO_SYNC_CLIENT_ID },
                new ApiParam { Name = "client_secret", Value = WELDEVO_SYNC_CLIENT_SECRET},
                new ApiParam { Name = "rfc", Value = aEmpresaRFC},
                new ApiParam { Name = "license", Value = aEmpresaLicense}
            };

            // Base URL plus the prefixed token path. A new client is created on each call.
            var vClienteHttp = new RestClient(string.Format(@"{0}{1}", WELDEVO_SYNC_URL, AddPrefix(WELDEVO_SYNC_ACCESS_TOKEN)));

            var vRequestHttpBritevex = new RestRequest(Method.POST);

            //Los parametros del encabezado
            if (vApiParamHeader != null && vApiParamHeader.Length > 0)
            {
                foreach (ApiParam vParam in vApiParamHeader)
                    vRequestHttpBritevex.AddHeader(vParam.Name, vParam.Value);
            }

            //Los parametros del cuerpo
            if (vApiParamBody != null && vApiParamBody.Length > 0)
            {
                foreach (ApiParam vApiParam in vApiParamBody)
                    vRequestHttpBritevex.AddParameter(vApiParam.Name, vApiParam.Value);
            }
            // The protocol setting is process-wide, so it also applies to later requests from
            // Invoke and Synchronizations, which do not set it themselves.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var vResponseHttpBritevex = vClienteHttp.Execute(vRequestHttpBritevex);

            // On 401 the body is expected to be XML with an Error root holding a UserMessage
            // element, whose text becomes the exception message. If the body is not XML, or either
            // element is missing, parsing or the Element chain throws a different exception
            // instead of UnauthorizedAccessException.
            if (vResponseHttpBritevex.StatusCode == HttpStatusCode.Unauthorized)
            {
                var vXmlUserMessage = XDocument.Parse(vResponseHttpBritevex.Content);

                throw new UnauthorizedAccessException(vXmlUserMessage.Element("Error").Element("UserMessage").Value);
            }
            else if (vResponseHttpBritevex.StatusCode != HttpStatusCode.OK)
            {
                // Any other status except 200 is a failure, including 201 and 204. A request that
                // never reached the server reports status 0 and also ends here, with RestSharp's
                // transport error in ErrorMessage. Status, content type and raw body go into Data
                // for the caller.
                Exception vEx = new Exception("API BriteVex Cobra exception: " + vResponseHttpBritevex.ErrorMessage);

                vEx.Data.Add("StatusCode", vResponseHttpBritevex.StatusCode);
                vEx.Data.Add("ContentType", vResponseHttpBritevex.ContentType);
                vEx.Data.Add("Content", vResponseHttpBritevex.Content);

                throw vEx;
            }

            // A 200 body must be XML with a TokenResponse root holding TokenType and AccessToken
            // elements. Those elements are read inside the object initializers below, so a missing
            // element throws before the dictionary is changed, and any previous token stays in
            // place.
            XDocument vReceived = XDocument.Parse(vResponseHttpBritevex.Content);

            // Adds or overwrites the entry for this license, so a refresh replaces the old token.
            // The RFC is sent to the server but is not part of the key.
            if (!EmpresaToken.Keys.Contains(aEmpresaLicense))
            {
                EmpresaToken.Add(aEmpresaLicense, new TWeldevoToken
                {
                    TokenType = vReceived.Element("TokenResponse").Element("TokenType").Value,
                    TokenAccess = vReceived.Element("TokenResponse").Element("AccessToken").Value

                });
            }
            else
            {
                EmpresaToken[aEmpresaLicense] = new TWeldevoToken
                {
                    TokenType = vReceived.Element("TokenResponse").Element("TokenType").Value,
                    TokenAccess = vReceived.Element("TokenResponse").Element("AccessToken").Value
                };
            }
        }

        /// <summary>
        /// Inicia la sincronización
        /// </summary>
        /// <param name="aEmpresaRFC">RFC Empresa</param>
        /// <param name="aEmpresaLicense">Licencia</param>
        /// <returns>Respuesta en string</returns>
        public static string SynchronizatioBegin(string aEmpresaRFC, string aEmpresaLicense)
        {
            // Sends start=1 to the synchronizations endpoint. SynchronizatioCommit sends 2 to the
            // same endpoint.
            return Synchronizations(aEmpresaRFC, aEmpresaLicense, start: 1);
        }

        /// <summary>
        /// Confirma la sincronización
        /// </summary>
        /// <param name="aEmpresaRFC">RFC Empresa</param>
        /// <param name="aEmpresaLicense">Licencia</param>
        /// <returns>Respuesta en string</returns>
        public static string SynchronizatioCommit(string aEmpresaRFC, string aEmpresaLicense)
        {
            // Same request as SynchronizatioBegin, but with start=2.
            return Synchronizations(aEmpresaRFC, aEmpresaLicense, start: 2);
        }

        /// <summary>
        /// Notifica el estado de la sincronización
        /// </summary>
        /// <param name="aEmpresaRFC">RFC Empresa</param>
        /// <param name="aEmpresaLicense">Licencia</param>
        /// <returns>Respuesta en string</returns>
        private static string Synchronizations(string aEmpresaRFC, string aEmpresaLicense, int start)
        {
            // Reads the cached token directly, so Token or ValidateCompany must already have run
            // for this license. This path has no fetch on a missing entry, so the dictionary
            // indexer throws KeyNotFoundException.
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "multipart/form-data" }
            };

            // The start flag is sent as a POST field, as in Token, not as an XML body.
            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "start", Value = start.ToString()}
            };

            // Same base-plus-prefixed-path construction as Token.
            var vClientHttp = new RestClient(string.Format(@"{0}{1}", WELDEVO_SYNC_URL, AddPrefix(WELDEVO_SYNC_SYNCHRONIZATIONS)));

            var vRequestHttp = new RestRequest(Method.POST);

            //Los parametros del encabezado
            if (vApiParamHeader != null && vApiParamHeader.Length > 0)
            {
                foreach (ApiParam vParam in vApiParamHeader)
                    vRequestHttp.AddHeader(vParam.Name, vParam.Value);
            }

            //Los parametros del cuerpo
            if (vApiParamBody != null && vApiParamBody.Length > 0)
            {
                foreach (ApiParam vApiParam in vApiParamBody)
                    vRequestHttp.AddParameter(vApiParam.Name, vApiParam.Value);
            }

            // A 401 here is reported at once with a fixed message. This method does not refresh
            // the token or retry as Invoke does.
            var vResponseHttp = vClientHttp.Execute(vRequestHttp);

            if (vResponseHttp.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Credenciales proprocionadas no son validas.");
            else if (vResponseHttp.StatusCode != HttpStatusCode.OK)
            {
                // Any status other than 200 throws, with status, content type and body in Data.
                Exception vEx = new Exception("API BriteVex Cobra exception");

                vEx.Data.Add("StatusCode", vResponseHttp.StatusCode);
                vEx.Data.Add("ContentType", vResponseHttp.ContentType);
                vEx.Data.Add("Content", vResponseHttp.Content);

                throw vEx;
            }

            // Returns the raw response body unparsed, for the caller to interpret.
            return vResponseHttp.Content;
        }

        /// <summary>
        /// Fuerza la sincronización de una o varias fechas, el rango máximo de dias son 7.
        /// </summary>
        /// <param name="aEmpresaRFC">RFC emisor</param>
        /// <returns>El código a 200 si todo fue bien.</returns>
        public static string ForceSyncDocumentsByDate(string aEmpresaRFC, string aEmpresaLicense)
        {

            // The Authorization header must stay first, because Invoke overwrites element 0 when
            // it refreshes the token. The content type is declared even though this GET sends no
            // body.
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };
             
            // An empty array rather than null. Invoke skips body parameters when the length is 0,
            // and records an empty string as the sent payload in error Data.
            ApiParam[] vApiParamBody = new ApiParam[]
            {

            };

            // Calls in this class pass intentos 1, which allows a single token refresh and retry
            // on 401.
            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_FORCESYNC_DOCUMENTS_BYDATE), vApiParamHeader, vApiParamBody, Method.GET, intentos: 1);
        }

        /// <summary>
        /// Obtiene los documentos cuya sincronización se forzó.
        /// </summary>
        /// <param name="aEmpresaRFC">RFC emisor</param>
        /// <returns>El código a 200 si todo fue bien.</returns>
        public static string ForceSyncDocumentsByDocument(string aEmpresaRFC, string aEmpresaLicense)
        {

            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {

            };

            // Same path as ForceSyncDocumentsByDocumentNotify. This GET fetches the forced
            // documents, and the POST there reports them back.
            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_FORCESYNC_DOCUMENTS_BYDOCUMENT), vApiParamHeader, vApiParamBody, Method.GET, intentos: 1);
        }

        /// <summary>
        /// Notifica los documentos cuya sincronización se forzó.
        /// </summary>
        /// <param name="aEmpresaRFC">RFC emisor</param>
        /// <param name="aDocuments">Lista de documentos a notificar si fueron tomados en cuenta.</param>
        /// <returns>El código a 200 si todo fue bien.</returns>
        public static string ForceSyncDocumentsByDocumentNotify(string aEmpresaRFC, string aEmpresaLicense, XDocument aDocuments)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            // RestSharp takes the name of a request-body parameter as its content type, which is
            // why the XML is added under the name 'application/xml'. DisableFormatting sends the
            // document without indentation or line breaks.
            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aDocuments.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_FORCESYNC_DOCUMENTS_BYDOCUMENT), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Enviar conceptos
        /// </summary>
        /// <param name="aEmpresaRFC">RFC emisor</param>
        /// <param name="aConcepts">Lisa de conceptos</param>
        /// <returns> El codigo retornado es el primer documento invalido.</returns>
        public static string Concepts(string aEmpresaRFC, string aEmpresaLicense, XDocument aConcepts)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aConcepts.ToString(SaveOptions.DisableFormatting)}
            };

            // Concepts, Agents, Customers, Accounts, Documents and Cfdi differ only in path. Each
            // posts one XML document and returns the 200 body as text.
            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_CONCEPTS), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Enviar agentes
        /// </summary>
        /// <param name="aEmpresaRFC">RFC emisor</param>
        /// <param name="aAgents">lista de agentes</param>
        /// <returns>El codigo retornado es el primer documento invalido.</returns>
        public static string Agents(string aEmpresaRFC, string aEmpresaLicense, XDocument aAgents)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aAgents.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_AGENTS), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Enviar Clientes
        /// </summary>
        /// <param name="aCustomers">Lista de clientes</param>
        /// <returns>En el content http vendrá el resultado de la operación.</returns>
        public static string Customers(string aEmpresaRFC, string aEmpresaLicense, XDocument aCustomers)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aCustomers.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_CUSTOMERS), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Enviar cuentas bancarias de empresa
        /// </summary>
        /// <param name="aAccounts">Lista de cuentas bancarias</param>
        /// <returns>En el content http vendrá el resultado de la operación.</returns>
        public static string Accounts(string aEmpresaRFC, string aEmpresaLicense, XDocument aAccounts)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aAccounts.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_ACCOUNTS), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Enviar documentos a Weldevo
        /// </summary>
        /// <param name="aDocuments">Documento</param>
        /// <returns>En el content http vendrá el resultado de la operación.</returns>
        public static string Documents(string aEmpresaRFC, string aEmpresaLicense, XDocument aDocuments)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aDocuments.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_DOCUMENTS), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Enviar xml con complemento de pago a Weldevo, Asociando una cuenta por cobrar
        /// </summary>
        /// <param name="aCfdi">XML con complemento de pago</param>
        /// <returns>XML con lo relacionado a los datos del CFDI</returns>
        public static string Cfdi(string aEmpresaRFC, string aEmpresaLicense, XDocument aCfdi)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aCfdi.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_CFDI), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Obtiene los documentos tipo 'P' creados pendientes de sincronizar
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string GetPayments(string aEmpresaRFC, string aEmpresaLicense)
        {
            // Only the Authorization header is sent and the body is null. Invoke therefore adds no
            // body, and records an empty payload in Data if the call fails.
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)}
            };

            // Returns the raw body of the 200 response; callers parse the XML themselves.
            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_GET_PAYMENTS), vApiParamHeader, null, Method.GET, intentos: 1);
        }

        /// <summary>
        /// Obtiene los documentos tipo 'P' editados pendientes de sincronizar
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string GetPaymentsEdited(string aEmpresaRFC, string aEmpresaLicense)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_GET_PAYMENTS_EDIT), vApiParamHeader, null, Method.GET, intentos: 1);
        }

        /// <summary>
        /// Envía los documentos tipo 'P' creados/editados procesados y actualiza su bandera
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string PutPayments(string aEmpresaRFC, string aEmpresaLicense, XDocument aResult)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aResult.ToString(SaveOptions.DisableFormatting)}
            };

            // PUT to the same path that GetPayments reads with GET, carrying the processed results
            // as XML.
            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_PUT_PAYMENTS), vApiParamHeader, vApiParamBody, Method.PUT, intentos: 1);
        }

        /// <summary>
        /// Obtiene los documentos tipo 'P' para delete pendientes de sincronizar
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string GetPaymentsDelete(string aEmpresaRFC, string aEmpresaLicense)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_GET_PAYMENTS_DELETE), vApiParamHeader, null, Method.GET, intentos: 1);
        }

        /// <summary>
        /// Envía los documentos tipo 'P' marcados para delete procesados y actualiza su bandera
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string PutPaymentsDelete(string aEmpresaRFC, string aEmpresaLicense, XDocument aResult)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aResult.ToString(SaveOptions.DisableFormatting)}
            };

            // Shares its path with GetPaymentsDelete; only the HTTP method differs.
            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_PUT_PAYMENTS_DELETE), vApiParamHeader, vApiParamBody, Method.PUT, intentos: 1);
        }

        /// <summary>
        /// Obtiene los documentos tipo 'P' para firmar
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string GetPaymentsSign(string aEmpresaRFC, string aEmpresaLicense)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_GET_PAYMENTS_SIGN), vApiParamHeader, null, Method.GET, intentos: 1);
        }

        /// <summary>
        /// Envía los documentos tipo 'P' firmados y actualiza su bandera
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string PutPaymentsSign(string aEmpresaRFC, string aEmpresaLicense, XDocument aResult)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aResult.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_PUT_PAYMENTS_SIGN), vApiParamHeader, vApiParamBody, Method.PUT, intentos: 1);
        }

        /// <summary>
        /// Obtiene los documentos tipo 'P' para cancelar
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string GetPaymentsCancel(string aEmpresaRFC, string aEmpresaLicense)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_GET_PAYMENTS_CANCEL), vApiParamHeader, null, Method.GET, intentos: 1);
        }

        /// <summary>
        /// Envía los documentos tipo 'P' cancelados y actualiza su bandera
        /// </summary>
        /// <returns>XML con documentos</returns>
        public static string PutPaymentsCancel(string aEmpresaRFC, string aEmpresaLicense, XDocument aResult)
        {
            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aResult.ToString(SaveOptions.DisableFormatting)}
            };

            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_SYNC_PUT_PAYMENTS_CANCEL), vApiParamHeader, vApiParamBody, Method.PUT, intentos: 1);
        }

        /// <summary>
        /// Método que nos permite validar si la empresa existe y si tiene los permisos para sincronizar.
        /// 
        /// Regresa el código 403 si la empresa no tiene los permisos para realizar la acción.
        /// </summary>
        /// <param name="aResult">response de notificación</param>
        /// <returns>200 si existe y tiene los permisos necesarios.</returns>
        public static string ValidateCompany(string aEmpresaRFC, string aEmpresaLicense, XDocument aResult)
        {
            // Fetches a new token first, whether or not one is cached. This lets the method be the
            // first call for a license, and it leaves a fresh entry for later endpoint calls to
            // read. If Token throws, the validation request is never sent.
            Token(aEmpresaRFC, aEmpresaLicense);

            ApiParam[] vApiParamHeader = new ApiParam[]
            {
                new ApiParam{ Name = "Authorization", Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess)},
                new ApiParam { Name = "content-type", Value = "application/xml" }
            };

            ApiParam[] vApiParamBody = new ApiParam[]
            {
                new ApiParam { Name = "application/xml", Value = aResult.ToString(SaveOptions.DisableFormatting)}
            };

            // A 403 is not special-cased here or in Invoke, so it reaches the caller as the
            // generic exception with the status in Data.
            return Invoke(aEmpresaRFC, aEmpresaLicense, AddPrefix(WELDEVO_VALIDATE_COMPANY), vApiParamHeader, vApiParamBody, Method.POST, intentos: 1);
        }

        /// <summary>
        /// Función para consumir un endpoint del API de Weldevo.
        /// </summary>
        /// <param name="aEmpresaRFC">RFC de la empresa donde se realizará la llamada</param>
        /// <param name="aEmpresaLicense">Licencia para complemento armonizadoe donde se realizará la llamada</param>
        /// <param name="aApiCommand">EndPoint</param>
        /// <param name="aHeaderParams">Cabecera</param>
        /// <param name="aBodyParams">Body si es necesario</param>
        /// <returns>Respuesta en STRING, en caso de que el tipo fuera XML en CDATA.</returns>
        private static string Invoke(string aEmpresaRFC, string aEmpresaLicense, string aApiCommand, ApiParam[] aHeaderParams, ApiParam[] aBodyParams, Method aMethod, int intentos)
        {
            // When no token is cached for the license, one is fetched and written into header
            // element 0, so callers must put Authorization first in aHeaderParams. Callers that
            // read the cache while building that header need the entry before they reach this
            // point.
            if (!EmpresaToken.Keys.Contains(aEmpresaLicense))
            {
                Token(aEmpresaRFC, aEmpresaLicense);

                aHeaderParams[0].Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess);
            }

            // aApiCommand is expected to come from AddPrefix, so that joining it to the base URL
            // yields a single slash.
            var vClienteHttp = new RestClient(string.Format(@"{0}{1}", WELDEVO_SYNC_URL, aApiCommand));

            // The caller chooses the HTTP method. GET requests in this class carry no body.
            var vRequestHttpBritevex = new RestRequest(aMethod);

            //Los parametros del encabezado
            if (aHeaderParams != null && aHeaderParams.Length > 0)
            {
                foreach (ApiParam vParam in aHeaderParams)
                    vRequestHttpBritevex.AddHeader(vParam.Name, vParam.Value);
            }

            // Each body parameter becomes the request body, with its name taken as the content
            // type. Every caller in this class passes at most one.
            if (aBodyParams != null && aBodyParams.Length > 0)
            {
                foreach (ApiParam vApiParam in aBodyParams)
                    vRequestHttpBritevex.AddParameter(vApiParam.Name, vApiParam.Value, ParameterType.RequestBody);
            }

            // Execute does not throw on HTTP error statuses, so the checks below decide what the
            // caller sees.
            var vResponseHttpBritevex = vClienteHttp.Execute(vRequestHttpBritevex);

            //Gestionar errores
            if (vResponseHttpBritevex.StatusCode == HttpStatusCode.Unauthorized && intentos > 0)
            {
                // On 401 with retries left, a new token replaces the cached one. It is also
                // written in place into the caller's header array, so the retried request carries
                // it.
                Token(aEmpresaRFC, aEmpresaLicense);

                aHeaderParams[0].Value = string.Format(@"{0} {1}", EmpresaToken[aEmpresaLicense].TokenType, EmpresaToken[aEmpresaLicense].TokenAccess);

                // intentos -= 1 passes the decremented count. With the usual 1, a first 401
                // fetches a token and retries with 0. A second 401 skips this branch and falls
                // through to the generic exception below. If Token itself fails, its exception
                // propagates instead.
                return Invoke(aEmpresaRFC, aEmpresaLicense, aApiCommand, aHeaderParams, aBodyParams, aMethod, intentos -= 1);
            }
            else if (vResponseHttpBritevex.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 gets its own exception type so callers can catch it apart from other
                // failures.
                NotFoundException vEx = new NotFoundException("Not Found");

                vEx.Data.Add("StatusCode", vResponseHttpBritevex.StatusCode);
                vEx.Data.Add("ContentType", vResponseHttpBritevex.ContentType);
                vEx.Data.Add("Content", vResponseHttpBritevex.Content);
                // Attaches the first body parameter, the XML that was sent, so a failure can be
                // matched to its payload. It is an empty string when there was no body.
                vEx.Data.Add("Application/xml", aBodyParams != null && aBodyParams.Length > 0 ? aBodyParams[0].Value : "");

                throw vEx;
            }
            else if (vResponseHttpBritevex.StatusCode == HttpStatusCode.PreconditionFailed)
            {
                // A 412 gets its own type, DisableSyncException, so callers can tell it from other
                // failures; the same Data entries are attached.
                DisableSyncException vEx = new DisableSyncException("Synchronitation is not enabled");

                vEx.Data.Add("StatusCode", vResponseHttpBritevex.StatusCode);
                vEx.Data.Add("ContentType", vResponseHttpBritevex.ContentType);
                vEx.Data.Add("Content", vResponseHttpBritevex.Content);
                vEx.Data.Add("Application/xml", aBodyParams != null && aBodyParams.Length > 0 ? aBodyParams[0].Value : "");

                throw vEx;
            }
            else if (vResponseHttpBritevex.StatusCode != HttpStatusCode.OK)
            {
                // Every remaining non-200 status ends here. That includes a 401 once the retry is
                // used up, and status 0 when no response was received.
                Exception vEx = new Exception("API BriteVex Cobra exception:");

                vEx.Data.Add("StatusCode", vResponseHttpBritevex.StatusCode);
                vEx.Data.Add("ContentType", vResponseHttpBritevex.ContentType);
                vEx.Data.Add("Content", vResponseHttpBritevex.Content);
                vEx.Data.Add("Application/xml", aBodyParams != null && aBodyParams.Length > 0 ? aBodyParams[0].Value : "");

                throw vEx;
            }

            // Only a 200 reaches this point; the body is returned as raw text.
            return vResponseHttpBritevex.Content;
        }


    }
}
