/*
 * Queries Oracle Cloud Infrastructure REST APIs for one configured resource type and returns the
 * items of every response merged into one JSON array. GetResponse passes a sync configuration's
 * tag values to ProcessRequestsByParentType. That method builds one or more URLs with
 * CreateOCIRequestUrl, fetches every page of each through MakesTheUrlQuery, and merges the bodies
 * in FlattenAndParseResources. Each request is signed: GenerateSignature builds the signing
 * string, and SignData signs it with an RSA key that BouncyCastle reads from PEM. Compartment IDs,
 * availability domains and the object storage namespace are cached on the shared ConfigManager, so
 * LoadOciPrerequisitesIfNeeded has to fill them before compartment loops or namespace URLs run.
 * Most methods log errors and return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http.Headers;
using System.Diagnostics;
using SyncOCI.Model;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SyncOCI.Core
{
    internal class OCIManager
    {
        #region GetResponse Section related

        /// <summary>
        /// Supplies the logger, the domain and API version settings, and the three cached lookups
        /// (COMPARTMENTIDS, AVAILABILITYDOMAINS, NAMESPACE) that this class both reads and writes.
        /// </summary>
        private readonly ConfigManager cm;
        public OCIManager(ConfigManager cm)
        {
            // A null manager is rejected here, because every method logs through it before doing
            // anything else.
            this.cm = cm ?? throw new ArgumentNullException(nameof(cm));
        }

        /// <summary>
        /// Only TagValues is read from the configuration. Any exception is logged and turned into
        /// null, so callers must treat null as a failed sync rather than as an empty result.
        /// </summary>
        public object GetResponse(SyncConfiguration modelSyncConfig, string apiKeyId, string privateKey, string tenancyOcid)
        {
            cm.logger.Log("DEBUG", "start GetResponse");
            try
            {
                return ProcessRequestsByParentType(modelSyncConfig.TagValues, apiKeyId, privateKey, tenancyOcid);
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "GetResponse General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                return null;
            }

        }

        /// <summary>
        /// Produces the keyId value of the Authorization header. For example, tenancy "T", user "U"
        /// and fingerprint "F" give "T/U/F".
        /// </summary>
        public string GetApiKeyId(string tenancyOcid, string userOcid, string fingerprint)
        {
            return tenancyOcid + "/" + userOcid + "/" + fingerprint;
        }

        /// <summary>
        /// Chooses one of three request shapes from the resource and parent-list tags: a single
        /// tenancy-level call, one call per subnet, or one call per cached compartment (and per
        /// availability domain when asked). Failed or empty queries are skipped, so one failing
        /// compartment does not drop the others.
        /// </summary>
        private object ProcessRequestsByParentType(Dictionary<string, string> tagValues, string apiKeyId, string privateKey, string tenancyOcid)
        {
            cm.logger.Log("DEBUG", "start ProcessRequestsByParentType");
            List<List<string>> responseBodyList = new List<List<string>>();
            List<string> responseBody = new List<string>();
            Dictionary<string, string> additionalparameters = null;

            try
            {
                // All seven keys are required. If one is missing, the KeyNotFoundException is
                // caught below and the whole call returns null.
                string ociService = tagValues["OCI Service"];
                string ociRegion = tagValues["OCI Region"];
                string ociDomain = tagValues["OCI Domain"];
                string ociApiVersion = tagValues["OCI Api version"];
                string ociResource = tagValues["OCI Resource"];
                string ociParentList = tagValues["OCI Parent List"];
                string ociRequestStructure = tagValues["OCI Request Structure"];

                //GET MORE POSSIBLES ADDITIONAL REQUEST PARAMETERS
                if (tagValues.Count > 16)
                {
                    // Only a tag set larger than 16 entries is checked for extras.
                    // GetAdditionalParameters removes the known configuration tag names, and
                    // whatever is left becomes query parameters on every URL built below.
                    additionalparameters = GetAdditionalParameters(tagValues);
                }

                //3er TIPO DE SINCRONIZACION : ESTE TIPO AFECTA LOS RECURSOS PADRE QUE ESTAN POR ENCIMA DEL HIJO Y DEBE APLICAR PARA LOS DOMINIO 2 Y 3
                //No se debe iterar para availabilityDomains y compartments cuando ciertos tag están vacios o si ningun parent list no es subnet
                if (ociResource == "availabilityDomains" || (ociResource == "compartments" && string.IsNullOrEmpty(ociParentList) && string.IsNullOrEmpty(ociRequestStructure)))
                {
                    string requestUri = CreateOCIRequestUrl(ociService, ociRegion, ociDomain, ociApiVersion, ociResource, null, null, tenancyOcid, additionalparameters);
                    responseBody = MakesTheUrlQuery(requestUri, apiKeyId, privateKey);
                    if (responseBody != null && responseBody.Count > 0)
                    {
                        responseBodyList.Add(responseBody);
                    }
                }
                else
                {
                    //NUEVA IMPLEMENTACION PARA CATALOGAR LAS SUBNETS
                    if (ociParentList == "subnet")
                    {
                        // Subnets are always listed through the iaas service at this fixed API
                        // version, whatever service the tags configure for the child resource.
                        string tempService = "iaas";
                        string tempApiVersion = "20160918";
                        string tempResource = "subnets";
                        // Lists subnets in every cached compartment, so COMPARTMENTIDS has to be
                        // loaded first.
                        List<List<string>> nestedResponses = GetNestedResponseList(ociParentList, tempService, ociRegion, ociDomain, tempApiVersion, tempResource, null, null, apiKeyId, privateKey);
                        // If the subnet bodies cannot be mapped, this is null. The loop below then
                        // throws, and the catch returns null for the whole call.
                        Dictionary<string, string> nestedFilterDict = GetNestedFilterDict(nestedResponses);

                        // Issues one request per subnet. The dictionary key is the subnet OCID,
                        // which goes into the URL, and the value its display name. With the
                        // "ApiVersion/resource/[nested-resource]" structure the URL ends in
                        // "?" + the parent list, so "subnetId=<ocid>" comes first in the query and
                        // the additional parameters after it.
                        foreach (KeyValuePair<string, string> item in nestedFilterDict)
                        {
                            string tempOciRequestUrl = CreateOCIRequestUrl(ociService, ociRegion, ociDomain, ociApiVersion, ociResource, ociParentList + "Id=" + item.Key, ociRequestStructure, null, additionalparameters);
                            responseBody = MakesTheUrlQuery(tempOciRequestUrl, apiKeyId, privateKey);
                            if (responseBody != null && responseBody.Count > 0)
                            {
                                responseBodyList.Add(responseBody);
                            }
                        }
                    }
                    else
                    {

                        //1er y 2do TIPO DE SINCRONIZACION A EJECUTAR: RECURSOS RAIZ (COmpartamento RAIZ) Y LOS HIJOS O TERCIARIOS EN SUS DIVERSOS COMPARTIMENTOS O DOMINIOS (1,2)
                        foreach (string compartmentId in cm.COMPARTMENTIDS)
                        {
                            // COMPARTMENTIDS must already be filled by
                            // LoadOciPrerequisitesIfNeeded. If it is null, the foreach throws and
                            // the method returns null.
                            string requestUri = CreateOCIRequestUrl(ociService, ociRegion, ociDomain, ociApiVersion, ociResource, ociParentList, ociRequestStructure, compartmentId, additionalparameters);

                            //Si el tag de objet Type es Availability_Domain se debe iterar por cada availabilityDomains
                            if (ociParentList == "availabilityDomain")
                            {
                                // Starts with "&" because the compartment-based URL shapes already
                                // carry a query. The keys appended below are availability domain
                                // names, since GetAvailabilityDomains maps name to id.
                                requestUri = requestUri + "&availabilityDomain=";
                                foreach (KeyValuePair<string, string> item in cm.AVAILABILITYDOMAINS)
                                {
                                    string tempRequestUri = requestUri + item.Key;
                                    // One call per compartment and availability domain pair, so
                                    // three compartments and two domains give six paged queries.
                                    responseBody = MakesTheUrlQuery(tempRequestUri, apiKeyId, privateKey);
                                    if (responseBody != null && responseBody.Count > 0)
                                    {
                                        responseBodyList.Add(responseBody);
                                    }
                                }
                            }
                            else
                            {
                                responseBody = MakesTheUrlQuery(requestUri, apiKeyId, privateKey);
                                if (responseBody != null && responseBody.Count > 0)
                                {
                                    responseBodyList.Add(responseBody);
                                }
                            }
                        }
                    }

                }

                // Runs even when no query returned data, in which case the result is an empty
                // JArray rather than null.
                return FlattenAndParseResources(responseBodyList);
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "ProcessRequestsByParentType General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                return null;
            }
        }

        /// <summary>
        /// Metodo que aplana las listas contenidas tanto de las respuestas como de recursos invocados
        /// </summary>
        private object FlattenAndParseResources(List<List<string>> responseBodyList)
        {
            cm.logger.Log("DEBUG", "start FlattenAndParseResources");
            try
            {
                // allItems collects across all bodies. items is reassigned for each body and only
                // holds the current one.
                JArray allItems = new JArray();
                JArray items = new JArray();

                foreach (List<string> innerList in responseBodyList)
                {
                    foreach (string responseBody in innerList)
                    {
                        if (!string.IsNullOrWhiteSpace(responseBody))
                        {
                            // An object body holds its list under items; an array body is the list.
                            if (responseBody.TrimStart().StartsWith("{"))
                            {
                                // For an object body without an items property, the dynamic access
                                // yields null, and that body adds nothing.
                                dynamic groupResponseParse = JsonConvert.DeserializeObject(responseBody);

                                // Extraemos el token del campo 'items'
                                items = groupResponseParse.items;
                            }
                            else
                            {
                                // A body that is not valid JSON throws here, and the whole merge
                                // returns null instead of a partial array.
                                items = JArray.Parse(responseBody);
                            }

                            if (items != null)
                            {
                                foreach (var item in items)
                                {
                                    allItems.Add(item);
                                }
                            }
                        }
                    }
                }

                // Returned as object, so GetResponse hands callers a JArray on success and null on
                // any failure.
                return allItems;
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "FlattenAndParseResources General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                return null;
            }

        }

        /// <summary>
        /// Fetches only the caches that are still null. A fetch that fails leaves its cache null,
        /// so the next call tries again.
        /// </summary>
        public void LoadOciPrerequisitesIfNeeded(string region, string tenancyOcid, string apiKeyId, string privateKey)
        {
            if (cm.COMPARTMENTIDS == null)
            {
                // The list starts with the tenancy OCID, so tenancy-level resources are also
                // queried in compartment loops.
                cm.COMPARTMENTIDS = GetCompartmentsId(region, tenancyOcid, apiKeyId, privateKey);
            }

            if (cm.AVAILABILITYDOMAINS == null)
            {
                cm.AVAILABILITYDOMAINS = GetAvailabilityDomains(region, tenancyOcid, apiKeyId, privateKey);
            }

            if (cm.NAMESPACE == null)
            {
                cm.NAMESPACE = GetNameSpace(region, tenancyOcid, apiKeyId, privateKey);
            }
        }

        /// <summary>
        /// Maps OCID to display name for every element of every page body, so elements that share
        /// a display name each keep their own entry.
        /// </summary>
        public Dictionary<string, string> GetNestedFilterDict(List<List<string>> nestedResources)
        {
            cm.logger.Log("DEBUG", "start GetNestedFilterDict");
            try
            {
                Dictionary<string, string> nestedFilterDict = new Dictionary<string, string>();
                foreach (List<string> innerList in nestedResources)
                {
                    foreach (string responseBody in innerList)
                    {
                        // Each body is enumerated element by element, so the subnet pages are
                        // expected to be JSON arrays of objects carrying id and displayName.
                        dynamic jsonObject = JsonConvert.DeserializeObject(responseBody);
                        foreach (var item in jsonObject)
                        {
                            string id = (string)item.SelectToken("$.id");
                            string name = (string)item.SelectToken("$.displayName");
                            // Add throws on a repeated OCID, for example when the same page body
                            // appears twice. The catch then returns null for the whole dictionary.
                            nestedFilterDict.Add(id, name);
                        }
                    }
                }
                return nestedFilterDict;
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "GetNestedFilterDict General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                return null;
            }

        }

        /// <summary>
        /// Returns one inner list of page bodies per compartment that produced data. No additional
        /// parameters are applied to these listing calls.
        /// </summary>
        public List<List<string>> GetNestedResponseList(string attributeToList, string ociService, string ociRegion, string ociDomain, string ociApiVersion, string ociResource, string ociParentList, string ociRequestStructure, string apiKeyId, string privateKey)
        {
            cm.logger.Log("DEBUG", "start GetNestedResponseList");
            List<string> responseBody = new List<string>();
            List<List<string>> responseBodyList = new List<List<string>>();
            try
            {

                foreach (string compartmentId in cm.COMPARTMENTIDS)
                {
                    // ociParentList and ociRequestStructure are passed through, so with nulls this
                    // takes the default "?compartmentId=" URL shape.
                    string ociRequestUri = CreateOCIRequestUrl(ociService, ociRegion, ociDomain, ociApiVersion, ociResource, ociParentList, ociRequestStructure, compartmentId, null);

                    responseBody = MakesTheUrlQuery(ociRequestUri, apiKeyId, privateKey);
                    if (responseBody != null && responseBody.Count > 0)
                    {
                        responseBodyList.Add(responseBody);
                    }

                }
                return responseBodyList;
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "GetNestedResponseList General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                return null;
            }

        }

        /// <summary>
        /// The stopwatch is passed by ref so that the caller's instance is the one restarted after
        /// a refresh.
        /// </summary>
        public void ResetOciPrerequisitesResources(ref Stopwatch timeMeasure, string ociRegion, string tenancyOcid, string apiKeyId, string privateKey)
        {
            cm.logger.Log("DEBUG", "Start ResetOciPrerequisitesResources ");
            //Parametro del tiempo minimo que esperaremos para renovar los HardData
            int hoursElapse = 24;

            try
            {
                cm.logger.Log("DEBUG", "timeMeasure.Elapsed.TotalHours: " + timeMeasure.Elapsed.TotalHours.ToString());
                // For example, 25.3 elapsed hours triggers a refresh, while 23.9 hours leaves the
                // caches as they are.
                if (timeMeasure.Elapsed.TotalHours >= hoursElapse)
                {
                    // Only availability domains and the namespace are reloaded; the compartment
                    // list keeps its first value. A failed fetch stores null, which
                    // LoadOciPrerequisitesIfNeeded will fetch again later.
                    cm.AVAILABILITYDOMAINS = GetAvailabilityDomains(ociRegion, tenancyOcid, apiKeyId, privateKey);
                    cm.NAMESPACE = GetNameSpace(ociRegion, tenancyOcid, apiKeyId, privateKey);

                    // A running stopwatch is zeroed and restarted, so the next refresh comes 24
                    // hours after this one. A stopped stopwatch only resumes from its current
                    // elapsed time.
                    if (!timeMeasure.IsRunning)
                    {
                        timeMeasure.Start();
                    }
                    else
                    {
                        timeMeasure.Reset();
                        timeMeasure.Start();
                        cm.logger.Log("DEBUG", "ResetOciPrerequisitesResources: Se volvierón a cargar los recursos de prerequisito");
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed refresh never stops the caller's
                // sync loop.
                cm.logger.Log("ERROR", "ResetOciPrerequisitesResources-Exception: " + ex);
            }
        }

        /// <summary>
        /// Returns every tag whose name is not one of the 20 configuration tag names listed here,
        /// in the dictionary's enumeration order. The result is never null, though it may be empty.
        /// </summary>
        private Dictionary<string, string> GetAdditionalParameters(Dictionary<string, string> tagValues)
        {
            cm.logger.Log("DEBUG", "Start GetAdditionalParameters ");
            string[] excludeAttributes = new string[] { "Synchronize every", "Synchronize units", "Last read at", "Read data only after", "Main package", "Object Type", "Stereotype", "Identity name", "OCI Api version", "OCI Domain", "OCI Parent List", "OCI Region", "OCI Request Structure", "OCI Resource", "OCI Service", "Sync timestamp tag", "JSONata expression 1", "JSONata expression 2", "JSONata expression 3", "Is active" };
            Dictionary<string, string> additionalparameters = new Dictionary<string, string>();
            try
            {
                foreach (KeyValuePair<string, string> kvp in tagValues)
                {
                    // The match is exact and case-sensitive, so a tag written as "oci region"
                    // would be sent as a query parameter.
                    if (!excludeAttributes.Contains(kvp.Key))
                    {
                        // Keys come from a dictionary and are therefore unique, so this Add cannot
                        // hit a duplicate. Values are later put into the URL as given, without
                        // encoding.
                        additionalparameters.Add(kvp.Key, kvp.Value);
                    }
                }

            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "GetAdditionalParameters-Exception: " + ex);
            }

            return additionalparameters;
        }
        /// <summary>
        /// Follows OCI pagination until a response has no opc-next-page header. It returns the
        /// non-empty page bodies, which may be an empty list, or null on any HTTP failure or
        /// exception.
        /// </summary>
        private List<string> MakesTheUrlQuery(string requestUri, string apiKeyId, string privateKey)
        {
            cm.logger.Log("DEBUG", "Start MakesTheUrlQuery");
            List<string> responseBody = new List<string>();
            try
            {
                // The date is taken once and reused for every page. The signed date and the Date
                // header therefore always carry the same value.
                string currentDate = DateTime.UtcNow.ToString("r");
                string nextPage = null;
                do
                {

                    string tempRequestUri = requestUri;
                    if (!string.IsNullOrEmpty(nextPage))
                    {
                        // For example, "...?compartmentId=C" with token "abc" becomes
                        // "...?compartmentId=C&page=abc". The base URL is copied each time, so
                        // tokens never pile up.
                        tempRequestUri = AppendQueryParameter(tempRequestUri, "page", nextPage);
                    }

                    // Re-signed for each page, because the page parameter changes the request
                    // target that is part of the signing string.
                    string fullSignature = GenerateSignature(tempRequestUri, apiKeyId, privateKey, currentDate);

                    // The static client is shared, so its default headers are cleared and
                    // rewritten before every request to send this request's Date and
                    // Authorization.
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("Date", currentDate);
                    client.DefaultRequestHeaders.Add("Authorization", fullSignature);

                    // Blocks on the task. A timeout surfaces as TaskCanceledException and is
                    // handled by the catch below.
                    HttpResponseMessage response = client.GetAsync(tempRequestUri).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        string responseBodyAsText = response.Content.ReadAsStringAsync().Result;
                        nextPage = ExtractNextPageToken(response);

                        // Empty list bodies are not kept, but nextPage was already read, so
                        // pagination still goes on past an empty page.
                        if (responseBodyAsText != "[]" && responseBodyAsText != "{\"items\":[]}" && responseBodyAsText.Count() > 0)
                        {
                            cm.logger.Log("INFO", "Response was obtained for request Uri: " + tempRequestUri);
                            responseBody.Add(responseBodyAsText);
                        }
                        else
                        {
                            cm.logger.Log("INFO", "Response is [] for request Uri: " + tempRequestUri);
                        }
                    }
                    else
                    {
                        cm.logger.Log("ERROR", "MakesTheUrlQuery-Error: Error in request to " + response.ReasonPhrase);
                        cm.logger.Log("ERROR", $"MakesTheUrlQuery-Status Code: {response.StatusCode}");
                        string errorBody = response.Content.ReadAsStringAsync().Result;
                        cm.logger.Log("ERROR", "MakesTheUrlQuery-Response Body: " + errorBody + " ");
                        // Pages collected before the failing one are dropped; the caller only sees
                        // null.
                        return null;
                    }

                } while (!string.IsNullOrEmpty(nextPage));

                return responseBody;

            }
            catch (HttpRequestException e)
            {
                cm.logger.Log("ERROR", "MakesTheUrlQuery-Error: HTTP Request Error in MakesTheUrlQuery: " + e.Message);
            }
            catch (TaskCanceledException e)
            {
                cm.logger.Log("ERROR", "MakesTheUrlQuery-Error: Request was canceled in MakesTheUrlQuery: " + e.Message);
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "MakesTheUrlQuery-Error: An unexpected error occurred in MakesTheUrlQuery: " + e.Message);
            }

            // Reached only through one of the catches, so every exception ends as null.
            return null;
        }
        /// <summary>
        /// Returns the tenancy OCID followed by every compartment in its subtree, from every page
        /// of the response.
        /// </summary>
        private List<string> GetCompartmentsId(string region, string tenancyOcid, string apiKeyId, string privateKey)
        {
            cm.logger.Log("DEBUG", "Start GetCompartmentsId");
            try
            {
                string ociService = "identity";
                string ociResource = "compartments";
                string ociDomain = cm.MAIN_DOMAIN;
                string ociApiVersion = cm.COMPARTMENT_VERSION;
                Dictionary<string, string> additionalparameters = new Dictionary<string, string>();
                additionalparameters.Add("compartmentIdInSubtree", "true");

                string requestUri = CreateOCIRequestUrl(ociService, region, ociDomain, ociApiVersion, ociResource, null, null, tenancyOcid, additionalparameters);

                List<string> responseBody = MakesTheUrlQuery(requestUri, apiKeyId, privateKey);

                // Throws when the query returned null. The exception is caught below and
                // produces null.
                List<string> compartmentIds = new List<string>
            {
            tenancyOcid
            };

                // Each page is expected to be a JSON array of compartment objects, and each page's
                // ids are appended in order.
                foreach (string page in responseBody)
                {
                    dynamic jsonObject = JsonConvert.DeserializeObject(page);
                    foreach (var item in jsonObject)
                    {
                        compartmentIds.Add((string)item.id);
                    }
                }

                return compartmentIds;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "GetCompartmentsId-Exception: " + e);
                return null;
            }

        }

        private Dictionary<string, string> GetAvailabilityDomains(string region, string tenancyOcid, string apiKeyId, string privateKey)
        {
            cm.logger.Log("DEBUG", "Start GetAvailabilityDomains");
            try
            {
                string ociService = "identity";
                string ociResource = "availabilityDomains";
                string ociDomain = cm.MAIN_DOMAIN;
                string ociApiVersion = cm.AVAILABILITYDOMAIN_VERSION;

                string requestUri = CreateOCIRequestUrl(ociService, region, ociDomain, ociApiVersion, ociResource, null, null, tenancyOcid, null);

                // Paging is followed, but only the first page body is read below.
                List<string> responseBody = MakesTheUrlQuery(requestUri, apiKeyId, privateKey);

                // An empty page list makes this index throw, and the method then returns null.
                dynamic jsonObject = JsonConvert.DeserializeObject(responseBody[0]);

                Dictionary<string, string> availabilityDomains = new Dictionary<string, string>();
                foreach (var item in jsonObject)
                {
                    // Keyed by name, which is the value appended as availabilityDomain in the
                    // compartment loop. A repeated name throws and returns null.
                    availabilityDomains.Add((string)item.name, (string)item.id);
                }

                return availabilityDomains;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "GetAvailabilityDomains-Exception: " + e);
                return null;
            }
        }

        private string GetNameSpace(string region, string tenancyOcid, string apiKeyId, string privateKey)
        {
            cm.logger.Log("DEBUG", "Start GetNameSpace");
            try
            {
                string ociService = "objectstorage";
                string ociDomain = cm.MAIN_DOMAIN;
                string ociRequestUridomain = CreateOCIRequestUrl(ociService, region, ociDomain, null, null, null, null, tenancyOcid, null);

                List<string> responseBody = MakesTheUrlQuery(ociRequestUridomain, apiKeyId, privateKey);

                dynamic jsonObject = JsonConvert.DeserializeObject(responseBody[0]);

                // The body is a bare JSON string, so deserializing it and casting yields the
                // namespace text itself.
                return (string)jsonObject;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "GetNameSpace-Exception: " + e);
                return null;
            }
        }

        /// <summary>
        /// Chooses a URL shape from the request-structure tag and then appends any additional
        /// parameters. Null pieces are joined as empty strings, and an exception leads to a null
        /// URL.
        /// </summary>
        private string CreateOCIRequestUrl(string ociService, string region, string domain, string apiVersion, string ociResource, string ociParentList, string ociRequestStructure, string compartmentId, Dictionary<string, string> additionalparameters)
        {
            cm.logger.Log("DEBUG", "start CreateOCIRequestUrl");
            try
            {
                string ociRequestUri;
                //Request for the namespace name
                if (ociService == "objectstorage" && apiVersion == null && ociResource == null && ociRequestStructure == null)
                {
                    // Matches only when apiVersion, resource and structure are all null, as
                    // GetNameSpace passes them.
                    ociRequestUri = "https://" + ociService + "." + region + "." + domain + "/n/";
                }
                //Request for nested resources and additional parameter configured
                else if (ociRequestStructure == "ApiVersion/resource/[nested-resource]")
                {
                    // The parent list itself forms the query, for example "?subnetId=<ocid>", and
                    // compartmentId is not used.
                    ociRequestUri = "https://" + ociService + "." + region + "." + domain + "/" + apiVersion + "/" + ociResource + "?" + ociParentList;
                }
                //Request for specific parent ID from a ListId
                else if (ociRequestStructure == "ApiVersion/namespaces/[namespace]/resource")
                {
                    // The parent list is a path segment and there is no query. The first
                    // additional parameter therefore starts with "?". This shape needs NAMESPACE
                    // to be loaded.
                    ociRequestUri = "https://" + ociService + "." + region + "." + domain + "/" + apiVersion + "/" + ociParentList + "/" + cm.NAMESPACE + "/" + ociResource;
                }
                //CASO ESPECIAL PARA NAMESPACE
                else if (ociRequestStructure == "n/[namespace]/b/compartment")
                {
                    // Ignores apiVersion and resource and lists buckets in the given compartment
                    // under the cached namespace.
                    ociRequestUri = "https://" + ociService + "." + region + "." + domain + "/n/" + cm.NAMESPACE + "/b?compartmentId=" + compartmentId;
                }
                else
                {
                    ociRequestUri = "https://" + ociService + "." + region + "." + domain + "/" + apiVersion + "/" + ociResource + "?compartmentId=" + compartmentId;
                }


                if (additionalparameters != null)
                {
                    foreach (var kvp in additionalparameters)
                    {
                        // Each pair goes through AppendQueryParameter, so the separator is correct
                        // whether or not the base shape already has a query.
                        ociRequestUri = AppendQueryParameter(ociRequestUri, kvp.Key, kvp.Value);
                    }
                }

                return ociRequestUri;
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "CreateOCIRequestUrl General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                return null;
            }
        }
        /// <summary>
        /// Adds name=value to the query: after '?' when the URL has no query yet, else after an ampersand.
        /// </summary>
        private static string AppendQueryParameter(string requestUri, string name, string value)
        {
            return requestUri + (requestUri.Contains("?") ? "&" : "?") + name + "=" + value;
        }
        private string ExtractNextPageToken(HttpResponseMessage response)
        {
            cm.logger.Log("DEBUG", "start ExtractNextPageToken");
            string nextPageToken = null;
            try
            {
                // A missing header yields null, which ends the paging loop in MakesTheUrlQuery.
                if (response.Headers.TryGetValues("opc-next-page", out var values))
                {
                    nextPageToken = values.FirstOrDefault();
                    cm.logger.Log("INFO", "there is another page");
                }
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "ExtractNextPageToken General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]");
                return null;
            }

            return nextPageToken;
        }
        /// <summary>
        /// Builds the OCI Authorization header for a GET request. The date passed in must be the
        /// same string that is sent as the Date header, or the service will reject the signature.
        /// </summary>
        public string GenerateSignature(string url, string apiKeyId, string privateKey, string currentDate)
        {
            cm.logger.Log("DEBUG", "start GenerateSignature");
            try
            {
                // Parse the URL
                Uri uri = new Uri(url);

                // Extract the host and path from the URL
                string host = uri.Host;
                // Uri gives the path in escaped form and the query with its leading "?", so the
                // request target reads like "get /20160918/instances?compartmentId=C".
                string path = uri.AbsolutePath;
                string query = uri.Query;

                // Build the signing string
                string requestTarget = $"(request-target): get {path}{query}";
                // The order here must match the order of lines in the signing string below,
                // because the headers list tells the server how to rebuild that string.
                List<string> headersToSign = new List<string>
            {
                "(request-target)",
                "date",
                "host"
            };

                List<string> signingStringList = new List<string>
            {
                requestTarget,
                $"date: {currentDate}",
                $"host: {host}"
            };

                string headersString = string.Join(" ", headersToSign);
                // Lines are joined with a bare newline and have no trailing newline, for example
                // "(request-target): get /p?q=1\ndate: <date>\nhost: <host>".
                string signingString = string.Join("\n", signingStringList);

                // Create the signature using SignData
                string signature = SignData(signingString, privateKey);

                // Build the Authorization header
                string authorizationHeader = $"Signature version=\"1\",keyId=\"{apiKeyId}\",algorithm=\"rsa-sha256\",headers=\"{headersString}\",signature=\"{signature}\"";


                // Logging comes before the rethrow, so MakesTheUrlQuery's catch still receives the
                // failure and returns null.
                return authorizationHeader;
            }
            catch (Exception ex)
            { cm.logger.Log("ERROR", "GenerateSignature General Error : " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]"); throw; }

        }
        /// <summary>
        /// Signs the UTF-8 bytes with RSA PKCS#1 v1.5 over SHA-256 and returns Base64, matching the
        /// rsa-sha256 algorithm named in the header. A bad key throws out to GenerateSignature.
        /// </summary>
        private string SignData(string data, string privateKeyPem)
        {
            cm.logger.Log("DEBUG", "start SignData");

            // Importar la llave privada en formato PEM
            RSAParameters privateKeyParams = GetRsaParametersFromPem(privateKeyPem);

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The key is parsed again on each signature, so a PEM that cannot be read fails on
                // every request.
                rsa.ImportParameters(privateKeyParams);

                // Convertir el string a bytes antes de firmar
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);

                // Firmar los datos como un arreglo de bytes
                byte[] signedBytes = rsa.SignData(dataBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                return Convert.ToBase64String(signedBytes);
            }
        }
        /// <summary>
        /// Accepts a PEM that yields RSA private CRT parameters, alone (PKCS#8) or as the private
        /// half of a key pair (traditional RSA). Any other object that ReadObject returns causes an
        /// InvalidOperationException.
        /// </summary>
        private RSAParameters GetRsaParametersFromPem(string privateKeyPem)
        {
            cm.logger.Log("DEBUG", "start GetRsaParametersFromPem");
            // Convertir la llave privada en formato PEM a RSA parameters usando BouncyCastle
            using (StringReader reader = new StringReader(privateKeyPem))
            {
                PemReader pemReader = new PemReader(reader);

                // Only the first PEM object in the text is read.
                object pemObject = pemReader.ReadObject();
                if (pemObject is AsymmetricCipherKeyPair keyPair)
                {
                    pemObject = keyPair.Private;
                }
                if (pemObject is RsaPrivateCrtKeyParameters rsaPrivateCrtKeyParams)
                {
                    return DotNetUtilities.ToRSAParameters(rsaPrivateCrtKeyParams);
                }
                else
                {
                    throw new InvalidOperationException("No se pudo leer la clave privada PEM.");
                }
            }
        }

        /// <summary>
        /// One client is shared by every instance of this class. Its default headers are rewritten
        /// for each request in MakesTheUrlQuery.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        #endregion
    }
}
