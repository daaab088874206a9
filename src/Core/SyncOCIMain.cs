using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SyncOCI.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SyncOCI.Core
{
    /// <summary>
    /// Holds the four injected collaborators and wires message handling to them; the handler
    /// registered in ReaderSyncConfiguration captures this instance, so the instance stays in use
    /// for as long as that consumer delivers messages.
    /// </summary>
    class SyncOCIMain
    {
        /// <summary>
        /// Configuration source: logger, license flag, queue and routing key names, timestamp
        /// format and the CONNECTIONS table of credentials keyed by identity name.
        /// </summary>
        private ConfigManager cm;
        /// <summary>
        /// Supplies the consumer and read channel for the sync queue and the publish channels for
        /// the integration and sync proxy routes.
        /// </summary>
        private RabbitManager rbMQ;
        /// <summary>
        /// Wraps the OCI calls: API key id, prerequisite loading and reset, and fetching the
        /// resource list for a configuration.
        /// </summary>
        private OCIManager ocim;
        /// <summary>
        /// Receives the type 2 messages unchanged after deserialization.
        /// </summary>
        private LogPuller lp;
        /// <summary>
        /// Started once in the constructor and never restarted in this class;
        /// ReaderSyncConfiguration passes it by reference to ResetOciPrerequisitesResources on each
        /// configuration message, so OCIManager may read or replace it across runs.
        /// </summary>
        Stopwatch timeMeasure = new Stopwatch();
        public SyncOCIMain(ConfigManager cm, RabbitManager rbMQ, OCIManager ocim, LogPuller lp)
        {
            this.cm = cm;
            this.rbMQ = rbMQ;
            this.ocim = ocim;
            this.lp = lp;
            // A newly created Stopwatch is not running, so this branch always starts it at
            // construction.
            if (!timeMeasure.IsRunning)
            {
                timeMeasure.Start();
            }
        }

        /// <summary>
        /// Sends one GET_PARAMETERS request asking for elements whose "Is active" tag equals "True"
        /// and whose stereotype is "OCI Resource"; without a license nothing is sent and only an
        /// error is logged.
        /// </summary>
        public void GetElementsToSync()
        {
            cm.logger.Log("DEBUG", "start GetElementsToSync");
            if (cm.LICENSED)
            {
                var syncParameter = MakeSyncParameterModel("Is active", "True", "OCI Resource");

                SendToRabbitSyncParameter(syncParameter);
                cm.logger.Log("INFO", "sqlParameter with stereotype: " + syncParameter.Stereotype + " was sent to Rabbit");
            }
            else
            {
                cm.logger.Log("ERROR", "This computer is not licensed Please get a valid license at https://licencias.example");
            }
        }

        /// <summary>
        /// The request carries this service's sync queue name and routing key, the same queue
        /// ReaderSyncConfiguration consumes, plus two port rules that map "JSON value" sources onto
        /// "Attribute" and "Tag Value" targets.
        /// </summary>
        private SyncParameters MakeSyncParameterModel(string tagName, string tagValue, string stereotype)
        {
            cm.logger.Log("DEBUG", "start MakeSyncParameterModel");

            var attributeRule = new SyncParameters.PortRule() { StereotypeSource = "JSON value", StereotypeTarget = "Attribute" };
            var tagValueRule = new SyncParameters.PortRule() { StereotypeSource = "JSON value", StereotypeTarget = "Tag Value" };

            return new SyncParameters()
            {
                TagName = tagName,
                TagValue = tagValue,
                Stereotype = stereotype,
                PortRules = new List<SyncParameters.PortRule> { attributeRule, tagValueRule },
                RoutingKey = cm.MQ_SYNCOCI_ROUTING_KEY,
                MessageType = Message.Mode.GET_PARAMETERS,
                QueueName = cm.MQ_SYNCOCI_QUEUE_NAME,
                ProductName = cm.PRODUCT_NAME
            };
        }

        /// <summary>
        /// Registers the message handler first and starts consuming afterwards, so no delivery can
        /// reach the consumer before the handler exists. Consumption uses autoAck true, so the
        /// broker treats each message as acknowledged on delivery; a message whose handling throws
        /// is logged but not redelivered.
        /// </summary>
        public void ReaderSyncConfiguration()
        {
            rbMQ.consumerSyncOCI.Received += (model, msj) =>
            {
                cm.logger.Log("INFO", "ReaderSyncConfiguration - Rabbit Received");
                byte[] body = msj.Body.ToArray();
                string strmsj = Encoding.UTF8.GetString(body);
                // The read time is truncated to the start of the hour: 14:37:12 becomes 14:00:00.
                // This value goes back as "Last read at", and TimeValidator adds the frequency to
                // it and compares the result against the current hour truncated the same way.
                System.DateTime now = System.DateTime.Now;
                now = new System.DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                string dateTimeNowFormatted = now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
                // Starts at 1 and is passed by reference, so the log numbers the published
                // elements 1, 2, 3 within this one message.
                int counterElementsSend = 1;

                try
                {
                    // The message type is found by a substring test on the raw JSON before any
                    // deserializing, so it relies on the serializer writing the property with no
                    // space after the colon.
                    if (strmsj.Contains("\"MessageType\":1"))
                    {
                        // A payload that does not fit SyncConfiguration fails here and is handled
                        // by the JsonSerializationException catch below.
                        var modelSyncConfig = JsonConvert.DeserializeObject<SyncConfiguration>(strmsj);

                        cm.logger.Log("INFO", "ReaderSyncConfiguration - Stereotype: " + modelSyncConfig.Stereotype + " and guid: " + modelSyncConfig.Guid);

                        // && evaluates left to right and stops at the first false, so
                        // TimeValidator only parses "Read data only after" once
                        // TagsParentValidator has rejected empty or blank-mask values for it.
                        if (TagsParentValidator(modelSyncConfig) && TimeValidator(modelSyncConfig) && HierarchyValidator(modelSyncConfig.AttributeConnections, modelSyncConfig.TagValueConnections))
                        {
                            var tags = modelSyncConfig.TagValues;
                            // The indexer throws if the tag is absent altogether, because
                            // TagsParentValidator only checks tags that are present; that
                            // exception lands in the generic catch below.
                            var identificadorOCI = tags["Identity name"];
                            // Verificar si el identityName existe en cm.CONNECTIONS
                            if (cm.CONNECTIONS.ContainsKey(identificadorOCI))
                            {
                                // Null when any of the four fields is blank; then nothing is
                                // fetched and "Last read at" is not updated, so the element is
                                // still due on a later message.
                                var credenciales = GetConnectionData(identificadorOCI);

                                if (credenciales != null && credenciales.Count > 0)
                                {	
                                    // The region comes from the element's own tags, while the
                                    // credentials come from the local connection config.
                                    var region = tags["OCI Region"];
                                    var tenant = credenciales["TENANCY_OCID"];
                                    var privateKey = credenciales["PRIVATE_KEY"];
                                    var userId = credenciales["USER_OCID"];
                                    var fingerPrint = credenciales["FINGERPRINT"];

                                    // The API key id is derived from tenancy, user and fingerprint
                                    // and is used together with the private key for every OCI call
                                    // below.
                                    var apiKey = ocim.GetApiKeyId(tenant, userId, fingerPrint);

                                    //Load the OCI libraries if they are down (This step should be before the next one)
                                    ocim.LoadOciPrerequisitesIfNeeded(region, tenant, apiKey, privateKey);

                                    ocim.ResetOciPrerequisitesResources(ref timeMeasure, region, tenant, apiKey, privateKey); //This function should be called once per synchronization run.

                                    // The result is dynamic, so the Count check below and the
                                    // foreach in ProcessAndSendElements are bound at run time.
                                    dynamic ociResponseJSON = ocim.GetResponse(modelSyncConfig, apiKey, privateKey, tenant);

                                    //Process response from the server

                                    if (ociResponseJSON != null && ociResponseJSON.Count > 0)
                                    {
                                        // "Last read at" is sent only for a non-empty response, so
                                        // an empty or null response leaves the old time in place
                                        // and the configuration stays due. It is still sent when
                                        // some elements failed, because ProcessAndSendElements
                                        // logs its failures rather than throwing.
                                        ProcessAndSendElements(ociResponseJSON, modelSyncConfig, ref counterElementsSend);
                                        SendLastReadToRabbit(modelSyncConfig, dateTimeNowFormatted);
                                    }
                                }

                            } else {
                                cm.logger.Log("ERROR", "El Identity name '" + identificadorOCI + "' del elemento de configuración con guid '" + modelSyncConfig.Guid + "' no se encontró en cm.CONNECTIONS.");
                            }
                        }
                    }
                    else if (strmsj.Contains("\"MessageType\":2"))
                    {
                        // Type 2 messages carry sync parameters and are handled entirely by
                        // LogPuller; none of the validators above run for them.
                        var modelSyncParameters = JsonConvert.DeserializeObject<SyncParameters>(strmsj);

                        lp.LogPullerModuleMain(modelSyncParameters);
                    }
                }
                catch (JsonSerializationException je)
                {
                    cm.logger.Log("ERROR", "ReaderSyncConfiguration: Incorrect Object Type: " + je);
                }
                catch (Exception ex)
                {
                    cm.logger.Log("ERROR", "ReaderSyncConfiguration-Exception: " + ex);
                }
                return;

            };
            // The queue name comes from the same setting MakeSyncParameterModel puts into its
            // request.
            rbMQ.readChannelSyncOCI.BasicConsume(queue: cm.MQ_SYNCOCI_QUEUE_NAME, autoAck: true, consumer: rbMQ.consumerSyncOCI);
        }

        /// <summary>
        /// Looks up the identity's four fields by lowercase keys and returns them under uppercase
        /// keys. Fields are checked in the order tenancy, user, fingerprint, private key, and the
        /// first blank one is logged before the method returns null; a config missing both user and
        /// fingerprint therefore only reports USER_OCID. Callers check CONNECTIONS.ContainsKey
        /// first, as ReaderSyncConfiguration does.
        /// </summary>
        public Dictionary<string, string> GetConnectionData(string idName)
        {
            // {0} is the missing field's uppercase name and {1} is the identity name.
            string MessageValidator = "Please fill: '{0}' in ociconnection.config for '{1}' to sync.";

            void MeessageValidate(string missingField)
            {
                cm.logger.Log("ERROR", String.Format(MessageValidator, missingField, idName));
            }

            string privateKey = cm.CONNECTIONS[idName]["private_key"];
            string tenancyOcid = cm.CONNECTIONS[idName]["tenancy_ocid"];
            string userOcid = cm.CONNECTIONS[idName]["user_ocid"];
            string fingerprint = cm.CONNECTIONS[idName]["fingerprint"];

            Dictionary<string, string> connection = new Dictionary<string, string>();

            // Validación de campos
            if (string.IsNullOrEmpty(tenancyOcid))
            {
                MeessageValidate("TENANCY_OCID");
                return null;
            }
            connection.Add("TENANCY_OCID", tenancyOcid);

            if (string.IsNullOrEmpty(userOcid))
            {
                MeessageValidate("USER_OCID");
                return null;
            }
            connection.Add("USER_OCID", userOcid);

            if (string.IsNullOrEmpty(fingerprint))
            {
                MeessageValidate("FINGERPRINT");
                return null;
            }
            connection.Add("FINGERPRINT", fingerprint);

            if (string.IsNullOrEmpty(privateKey))
            {
                MeessageValidate("PRIVATE_KEY");
                return null;
            }
            connection.Add("PRIVATE_KEY", privateKey);
            return connection;
        }

        /// <summary>
        /// Returns false on the first required tag that is present with an empty value. A required
        /// tag missing from TagValues entirely is not caught here and only fails later when it is
        /// indexed. Any exception while iterating is logged and treated as invalid.
        /// </summary>
        private bool TagsParentValidator(SyncConfiguration modelSyncConfig)
        {
            // Check that the element has a value for every required tag ("Synchronize every", "Synchronize units",
            // "Read data only after", "Main package", "Object Type", "Identity name", "OCI Domain", "OCI Region", "OCI Service").
            // "Read data only after" is also not valid when it holds the blank mask "  :  ".
            cm.logger.Log("DEBUG", "Start TagsParentValidator");
            string[] requiredTags = { "Synchronize every", "Synchronize units", "Read data only after", "Main package", "Object Type", "Identity name", "OCI Domain", "OCI Region", "OCI Service" };
            try
            {
                foreach (var element in modelSyncConfig.TagValues)
                {
                    // If the element is in the requiredTags and its value is empty, then it is not valid
                    if (requiredTags.Contains(element.Key) && string.IsNullOrEmpty(element.Value))
                    {
                        cm.logger.Log("ERROR", "Please fill: '" + element.Key + "' values in Hierarchy Rule element with guid: " + modelSyncConfig.Guid + " to sync.");
                        return false;
                    }
                    else if (element.Key == "Read data only after")
                    {
                        if (string.IsNullOrEmpty(element.Value) || element.Value.Equals("  :  "))
                        {
                            cm.logger.Log("ERROR", "Please fill: '" + element.Key + "' values in Hierarchy Rule element with guid: " + modelSyncConfig.Guid + " to sync.");
                            return false;
                        }
                    }
                }
                cm.logger.Log("DEBUG", "TagsParentValidator = " + true);
                return true;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "TagsParentValidator - Exception: " + e.Message + " | " + e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Requires every nonzero "Defines hierarchical folder at level" value to be unique across
        /// attribute and tag-value connections. Example: attribute levels 1 and 2 plus tag level 3
        /// build ["1","2","3"] and pass, while attribute level 1 and tag level 1 make
        /// MakeHerarchyList return null and fail. Levels are compared as strings, so "1" and "01"
        /// count as different.
        /// </summary>
        private bool HierarchyValidator(List<SyncConfiguration.Connection> attributesConfig, List<SyncConfiguration.Connection> tagValuesConfig)
        {
            cm.logger.Log("DEBUG", "start HierarchyValidator");
            bool retorno = true;
            // Shared by both passes: the tag-value pass appends to the list the attribute pass
            // built, and that is how repeats across the two kinds of connection are found.
            List<string> tempHierarchy = null;

            bool repetirValores = false;
            bool hierarchyAttributes = HaveHearchyValues(attributesConfig);
            bool hierarchyTagValues = HaveHearchyValues(tagValuesConfig);
            if (hierarchyAttributes)
            {
                // tempHierarchy is still null at this point, so the callee builds its own list and
                // the caller's variable stays null; the result reports repeats among the attribute
                // connections only.
                repetirValores = HaveHearchyValuesRepeat(attributesConfig, tempHierarchy);
                if (!repetirValores)
                {
                    tempHierarchy = MakeHerarchyList(attributesConfig, tempHierarchy);
                }
            }
            if (hierarchyTagValues)
            {
                // When attribute levels repeat, neither list is built and tempHierarchy stays
                // null, which fails the check below.
                if (!repetirValores)
                {
                    tempHierarchy = MakeHerarchyList(tagValuesConfig, tempHierarchy);
                }
            }

            //IN CASE THERE IS NO HIERARCHY, THE ORDER IS NOT CHECKED AND THE VALIDATOR IS TRUE
            if (!hierarchyAttributes && !hierarchyTagValues)
            {
                retorno = true;
            }
            else if (tempHierarchy == null)
            {
                retorno = false;
            }
            cm.logger.Log("DEBUG", "HierarchyValidator = " + retorno);
            return retorno;
        }
        /// <summary>
        /// True when at least one connection's target gives a level other than "0" or empty. The
        /// level tag must exist on every target; a missing key throws, is not caught anywhere in
        /// these validators, and ends in the handler's generic catch.
        /// </summary>
        private bool HaveHearchyValues(List<SyncConfiguration.Connection> ports)
        {
            bool answer = false;

            foreach (var port in ports)
            {
                string attNumLevelX = port.Target.TagValues["Defines hierarchical folder at level"];
                if (attNumLevelX != "0" && !string.IsNullOrEmpty(attNumLevelX))
                {
                    answer = true;
                }
            }
            cm.logger.Log("DEBUG", "HaveHearchyValues for attributes = " + answer);
            return answer;
        }
        /// <summary>
        /// Same walk as MakeHerarchyList, but it only reports whether a level repeats and stops at
        /// the first repeat. Example: levels "1", "2", "1" return true on the third connection,
        /// while "0" and empty levels are skipped.
        /// </summary>
        private bool HaveHearchyValuesRepeat(List<SyncConfiguration.Connection> ports, List<string> tempHierarchy)
        {
            bool answer = false;
            foreach (var port in ports)
            {
                string attNumLevelX = port.Target.TagValues["Defines hierarchical folder at level"];
                if (attNumLevelX != "0" && !string.IsNullOrEmpty(attNumLevelX))
                {
                    if (tempHierarchy == null)
                    {
                        tempHierarchy = new List<string> { attNumLevelX };
                    }
                    else if (!tempHierarchy.Contains(attNumLevelX))
                    {
                        tempHierarchy.Add(attNumLevelX);
                    }
                    else
                    {
                        Console.WriteLine("MakeHerarchyList: hierarchical folder at level can't have repeated values: " + attNumLevelX);
                        answer = true;
                        break;
                    }
                }
            }
            cm.logger.Log("DEBUG", "HaveHearchyValuesRepeat for attributes = " + answer);
            return answer;
        }
        /// <summary>
        /// Appends each nonzero level to tempHierarchy, creating the list when it is null, and
        /// returns the list; on the first repeat it logs and returns null instead. Example:
        /// starting from ["1"], levels "2" and "3" give ["1","2","3"], while a further "2" gives
        /// null.
        /// </summary>
        private List<string> MakeHerarchyList(List<SyncConfiguration.Connection> ports, List<string> tempHierarchy)
        {
            cm.logger.Log("DEBUG", "start MakeHerarchyList");
            foreach (var port in ports)
            {
                string attNumLevelX = port.Target.TagValues["Defines hierarchical folder at level"];
                if (attNumLevelX != "0" && !string.IsNullOrEmpty(attNumLevelX))
                {
                    if (tempHierarchy == null)
                    {
                        tempHierarchy = new List<string> { attNumLevelX };
                        cm.logger.Log("INFO", "MakeHerarchyList: New hierarchical folder at level value: " + attNumLevelX);
                    }
                    else if (!tempHierarchy.Contains(attNumLevelX))
                    {
                        tempHierarchy.Add(attNumLevelX);
                        cm.logger.Log("INFO", "MakeHerarchyList: New hierarchical folder at level value: " + attNumLevelX);
                    }
                    else
                    {
                        cm.logger.Log("ERROR", "MakeHerarchyList: hierarchical folder at level can't have repeated values: " + attNumLevelX);
                        tempHierarchy = null;
                        break;
                    }
                }
            }
            return tempHierarchy;
        }

        /// <summary>
        /// Allows a run only during the clock hour of "Read data only after". Once "Last read at"
        /// is set, it also requires that time plus the frequency to be no later than the current
        /// hour. All four tags must be present; a missing key or a malformed time throws out of
        /// this method into the handler's catch.
        /// </summary>
        private bool TimeValidator(SyncConfiguration elementConfig)
        {
            cm.logger.Log("DEBUG", "start TimeValidator");
            string lastSynchTime = elementConfig.TagValues["Last read at"];
            string ReadOnlyAfter = elementConfig.TagValues["Read data only after"];
            string ElementFrecuency = elementConfig.TagValues["Synchronize every"];
            string ElementFrecuencyUnit = elementConfig.TagValues["Synchronize units"];

            DateTime datetimeNowHour = System.DateTime.Now;
            datetimeNowHour = new System.DateTime(datetimeNowHour.Year, datetimeNowHour.Month, datetimeNowHour.Day, datetimeNowHour.Hour, 0, 0);

            DateTime datetimeReadDataOnlyAfter = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day);
            // Expects "HH:mm": characters 0-1 are the hours and 3-4 the minutes, so "08:30" gives
            // today at 08:30. A value shorter than five characters makes Substring throw.
            datetimeReadDataOnlyAfter = datetimeReadDataOnlyAfter.AddHours(double.Parse(ReadOnlyAfter.Substring(0, 2)));
            datetimeReadDataOnlyAfter = datetimeReadDataOnlyAfter.AddMinutes(double.Parse(ReadOnlyAfter.Substring(3, 2)));

            bool answer = false;
            // DateTime.MinValue; when there is no last read time, the first branch below decides
            // and this value is only logged.
            DateTime tempDatetimeForValidation = default(DateTime);
            if (!string.IsNullOrEmpty(lastSynchTime))
            {
                DateTime lastSyncDateTime = DateTime.ParseExact(lastSynchTime, cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                // If the last read hour differs from the configured hour, today's configured time
                // replaces it. Example: with read after "08:30", every 1 Days and a last read
                // yesterday at 08:00, the 08:00 is kept, one day gives today 08:00, and the run
                // passes from 08:00 to 08:59. A last read at 14:00 becomes today 08:30 plus a day,
                // which is tomorrow, so today's run fails.
                lastSyncDateTime = (lastSyncDateTime.Hour != datetimeReadDataOnlyAfter.Hour) ? datetimeReadDataOnlyAfter : lastSyncDateTime;
                tempDatetimeForValidation = lastSyncDateTime;

                // An unrecognised unit adds nothing, so only the hour match below decides.
                if (ElementFrecuencyUnit == "Hours")
                {
                    tempDatetimeForValidation = tempDatetimeForValidation.AddHours(Convert.ToDouble(ElementFrecuency));
                }
                else if (ElementFrecuencyUnit == "Days")
                {
                    tempDatetimeForValidation = tempDatetimeForValidation.AddDays(Convert.ToDouble(ElementFrecuency));
                }
                else if (ElementFrecuencyUnit == "Weeks")
                {
                    tempDatetimeForValidation = tempDatetimeForValidation.AddDays((Convert.ToDouble(ElementFrecuency) * 7));
                }
                else if (ElementFrecuencyUnit == "Months")
                {
                    tempDatetimeForValidation = tempDatetimeForValidation.AddMonths(Convert.ToInt32(ElementFrecuency));
                }
            }
            // Minutes are ignored in both tests, so a configured "08:30" opens the whole
            // 08:00-08:59 hour. A first run, with no last read time, needs only the hour match.
            if (string.IsNullOrEmpty(lastSynchTime) && datetimeReadDataOnlyAfter.Hour == datetimeNowHour.Hour)
            {
                answer = true;
            }
            else if ((tempDatetimeForValidation <= datetimeNowHour && datetimeReadDataOnlyAfter.Hour == datetimeNowHour.Hour))
            {
                answer = true;
            }
            else
            {
                cm.logger.Log("ERROR", "TimeValidator: there are not elements with read data only or valid syncronize values for "
                    + string.Format("element with Guid: {0}. Waiting for valid items. read data only: {1} / Time now: ", elementConfig.Guid, datetimeReadDataOnlyAfter)
                    + string.Format("{0} / Temp time: {1}", datetimeNowHour, tempDatetimeForValidation));
            }
            cm.logger.Log("DEBUG", "TimeValidator = " + answer);
            return answer;
        }

        /// <summary>
        /// Publishes each resource that MakeElement turns into an Element, serialized as JSON, to
        /// the integration routing key; the counter only grows for elements that were published. A
        /// single try wraps the whole loop, so an exception from one resource ends processing of
        /// the rest and is only logged.
        /// </summary>
        private void ProcessAndSendElements(dynamic ociResponseJson, SyncConfiguration modelSyncConfig, ref int counterElementsSend)
        {
            cm.logger.Log("DEBUG", "start ProcessAndSendElement");
            try
            {
                foreach (var resource in ociResponseJson)
                {
                    Element elemento = MakeElement(resource, modelSyncConfig);
                    if (elemento != null)
                    {
                        string tosend = JsonConvert.SerializeObject(elemento);

                        rbMQ.Publish(tosend, cm.MQ_INTEGRATION_ROUTING_KEY, rbMQ.publishChannelIntegration);

                        cm.logger.Log("INFO", "ProcessAndSendElement: " + counterElementsSend + ".item send to RabbitMQ : " + tosend);
                        counterElementsSend++;
                    }
                    else
                    {
                        cm.logger.Log("ERROR", "ProcessAndSendElement: Invalid element, it was not sent to Queue");
                    }
                }
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "ProcessAndSendElement-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType() + "]");
            }
        }

        /// <summary>
        /// Fills the element's fixed fields from the configuration tags, then runs CreateAttributes
        /// and CreateTags, which share tempUrl, a map from hierarchy level to value. Returns null
        /// when any step fails, and a null from CreateAttributes stays null through CreateTags.
        /// </summary>
        private Element MakeElement(dynamic resource, SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "Start MakeElement ");
            Element elemento = new Element();
            Dictionary<string, string> tempUrl = new Dictionary<string, string>();

            try
            {
                // These tags must all exist on the configuration; a missing one throws into the
                // catch below and the element is dropped.
                string tagSync = modelSyncConfig.TagValues["Sync timestamp tag"];
                elemento.Type = modelSyncConfig.TagValues["Object Type"];
                elemento.Stereotype = modelSyncConfig.TagValues["Stereotype"];
                elemento.PackageGUID = modelSyncConfig.TagValues["Main package"];
                elemento.TagValuesKey = new List<string>();
                elemento.TagValuesKeyOperator = new List<string>();

                elemento.AttributesToSync = new List<string>();

                var attributesResult = CreateAttributes(elemento, resource, modelSyncConfig, tempUrl);
                elemento = attributesResult.Item1;
                tempUrl = attributesResult.Item2;
                var tagsResult = CreateTags(elemento, resource, modelSyncConfig, tempUrl);
                elemento = tagsResult.Item1;
                tempUrl = tagsResult.Item2;

                if (elemento != null)
                {
                    // An empty "Sync timestamp tag" skips the timestamp. TagValues is still null
                    // when CreateTags added no tag, so the list starts empty then.
                    if (tagSync != "")
                    {
                        var elementTags = elemento.TagValues ?? new List<TagValue>();
                        elementTags.Add(new TagValue()
                        {
                            Tag = tagSync,
                            Value = System.DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT)
                        });

                        elemento.TagValues = elementTags;
                    }

                    // Example: tempUrl {"2":"prod","1":"eu"} gives PackageURL ["eu","prod"]. With
                    // no hierarchy levels, PackageURL is left unset.
                    if (tempUrl.Count > 0)
                    {
                        // Sorting is by the level's number, so "2" comes before "10".
                        IEnumerable<KeyValuePair<string, string>> sortedDict = from entry in tempUrl orderby int.Parse(entry.Key) ascending select entry;
                        List<string> listOfDictionaryValues = new List<string>();
                        foreach (KeyValuePair<string, string> level in sortedDict)
                        {
                            listOfDictionaryValues.Add(level.Value); //Leave a list with the jerarchical
                        }

                        elemento.PackageURL = listOfDictionaryValues;
                    }
                }
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "MakeElement-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType() + "]");
                elemento = null;
            }

            return elemento;
        }

        /// <summary>
        /// Walks the attribute connections. Each source names a JSON path into the resource, and
        /// each target names the Element field that receives the value, its prefix and suffix,
        /// whether it is a primary key, and its hierarchy level. Returns the element and tempUrl as
        /// a pair; on any exception the element comes back null, so MakeElement drops it.
        /// </summary>
        private (Element, Dictionary<string, string>) CreateAttributes(Element elemento, dynamic resource, SyncConfiguration modelSyncConfig, Dictionary<string, string> tempUrl)
        {
            cm.logger.Log("DEBUG", "Start CreateAttributes ");
            try
            {
                List<SyncConfiguration.Connection> attributeConnections = modelSyncConfig.AttributeConnections;
                string stereotype = modelSyncConfig.Stereotype;

               for (int i = 0; i < attributeConnections.Count; i++)
                {
                    string answerTagged = null;

                    // Every listed tag key must exist on both source and target; a missing one
                    // throws into the catch below.
                    string jsonValueNameInAttribute        = attributeConnections[i].Source.Name;
                    string currencySymbolValueInAttribute  = attributeConnections[i].Source.TagValues["Currency symbol"];
                    string dataTypeValueInAttribute        = attributeConnections[i].Source.TagValues["Data type"];
                    string dateFormatValueInAttribute      = attributeConnections[i].Source.TagValues["Date format"];
                    string decimalSeparatorValueInAttribute = attributeConnections[i].Source.TagValues["Decimal separator"];
                    string jsonPathValueInAttribute        = attributeConnections[i].Source.TagValues["JSON Path"];
                    string listSeparatorValueInAttribute   = attributeConnections[i].Source.TagValues["List separator"];

                    string defineLevelValueInAttribute    = attributeConnections[i].Target.TagValues["Defines hierarchical folder at level"];
                    string prefixValueInAttribute         = attributeConnections[i].Target.TagValues["Prefix"];
                    string suffixValueInAttribute         = attributeConnections[i].Target.TagValues["Suffix"];
                    string keyOperatorValueInAttribute    = attributeConnections[i].Target.TagValues["Compare primary key with"];
                    string primeryKeyValueInAttribute     = attributeConnections[i].Target.TagValues["Is primary key"];
                    string elementAttributeValueInAttribute = attributeConnections[i].Target.TagValues["Element attribute"];

                    // Blank settings get defaults: level "0" means no folder, the key operator
                    // becomes "=", primary key becomes "False", and the data type becomes
                    // "string".
                    jsonValueNameInAttribute                = (string.IsNullOrEmpty(jsonValueNameInAttribute))        ? ""      : jsonValueNameInAttribute;
                    currencySymbolValueInAttribute          = (string.IsNullOrEmpty(currencySymbolValueInAttribute))  ? ""      : currencySymbolValueInAttribute;
                    dataTypeValueInAttribute                = (string.IsNullOrEmpty(dataTypeValueInAttribute))        ? "string": dataTypeValueInAttribute;
                    dateFormatValueInAttribute              = (string.IsNullOrEmpty(dateFormatValueInAttribute))      ? ""      : dateFormatValueInAttribute;
                    decimalSeparatorValueInAttribute        = (string.IsNullOrEmpty(decimalSeparatorValueInAttribute))? ""      : decimalSeparatorValueInAttribute;
                    jsonPathValueInAttribute                = (string.IsNullOrEmpty(jsonPathValueInAttribute))        ? ""      : jsonPathValueInAttribute;
                    listSeparatorValueInAttribute           = (string.IsNullOrEmpty(listSeparatorValueInAttribute))   ? ""      : listSeparatorValueInAttribute;
                    defineLevelValueInAttribute             = (string.IsNullOrEmpty(defineLevelValueInAttribute))     ? "0"     : defineLevelValueInAttribute;
                    prefixValueInAttribute                  = (string.IsNullOrEmpty(prefixValueInAttribute))          ? ""      : prefixValueInAttribute;
                    suffixValueInAttribute                  = (string.IsNullOrEmpty(suffixValueInAttribute))          ? ""      : suffixValueInAttribute;
                    keyOperatorValueInAttribute             = (string.IsNullOrEmpty(keyOperatorValueInAttribute))     ? "="     : keyOperatorValueInAttribute;
                    primeryKeyValueInAttribute              = (string.IsNullOrEmpty(primeryKeyValueInAttribute))      ? "False" : primeryKeyValueInAttribute;
                    elementAttributeValueInAttribute        = (string.IsNullOrEmpty(elementAttributeValueInAttribute))? ""      : elementAttributeValueInAttribute;

                    // It has Json Path value, tagged attribute and element attribute in EA
                    if (!string.IsNullOrEmpty(jsonPathValueInAttribute))
                    {
                        answerTagged = ValueOfJSONString(resource, jsonPathValueInAttribute, listSeparatorValueInAttribute, stereotype, jsonValueNameInAttribute);
                    }

                    // A missing path, or a lookup that returns null or empty, skips this
                    // connection with an error log; the element is still built from the other
                    // connections.
                    if (!string.IsNullOrEmpty(answerTagged))
                    {
                        // Example: prefix "vm-", value "web01" and an empty suffix give
                        // "vm-web01"; this decorated value is also what goes into tempUrl.
                        answerTagged = prefixValueInAttribute + answerTagged + suffixValueInAttribute;
                        // Only these eight names set a field; any other "Element attribute" value
                        // sets nothing but still contributes its hierarchy level below.
                        switch (elementAttributeValueInAttribute)
                        {
                            case "Name":
                                elemento.Name = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                // Only Name and Alias can be marked as keys. The operator is
                                // "LIKE" only for that exact text; every other value becomes "=".
                                if (primeryKeyValueInAttribute == "True")
                                {
                                    elemento.NameIsKey = true;
                                }
                                elemento.NameKeyOperator = (keyOperatorValueInAttribute.Equals("LIKE")) ? "LIKE" : "=";
                                break;

                            case "Alias":
                                elemento.Alias = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                if (primeryKeyValueInAttribute == "True")
                                {
                                    elemento.AliasIsKey = true;
                                }
                                elemento.AliasKeyOperator = (keyOperatorValueInAttribute.Equals("LIKE")) ? "LIKE" : "=";
                                break;

                            case "Author":
                                elemento.Author = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                break;

                            case "Notes":
                                elemento.Notes = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                break;

                            case "Version":
                                elemento.Version = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                break;

                            case "Status":
                                elemento.Status = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                break;

                            case "Phase":
                                elemento.Phase = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                break;
                            case "Keywords":
                                elemento.Keywords = answerTagged;
                                elemento.AttributesToSync.Add(elementAttributeValueInAttribute);
                                break;
                        }

                        // A non-numeric level makes int.Parse throw, which drops the element.
                        // Dictionary.Add throws on a level already present, and HierarchyValidator
                        // rejects repeated levels before this point.
                        if (int.Parse(defineLevelValueInAttribute) > 0)
                        {
                            tempUrl.Add(defineLevelValueInAttribute, answerTagged); //Make a temporary dictionary with elements of hierarchical folder
                        }
                        cm.logger.Log("DEBUG", "CreateAttributes: The Attribute" + jsonPathValueInAttribute + " has been created successfully");
                    }
                    else
                    {
                        cm.logger.Log("ERROR", "CreateAttributes: The JSON Path attribute is not found for element with stereotype: " + stereotype + " and JSON Value: " + jsonValueNameInAttribute);
                    }
                }
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "CreateAttributes-Exception creating the attribute: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType() + "]");
                elemento = null;
            }
            return (elemento, tempUrl);
        }

        /// <summary>
        /// Builds one TagValue per tag-value connection whose JSON path yields a value, choosing
        /// the formatting by the source's data type, decimal separator and date format. The typed
        /// branches compare against "String", "Date", "Datetime" and "Unix timestamp", so the
        /// lowercase "string" default takes the plain branch. A RuntimeBinderException leaves the
        /// element as built so far, while any other exception returns it as null.
        /// </summary>
        private (Element, Dictionary<string, string>) CreateTags(Element elemento, dynamic resource, SyncConfiguration modelSyncConfig, Dictionary<string, string> tempUrl)
        {
            cm.logger.Log("DEBUG", "Start CreateTags");
            // One list serves the whole element and is reassigned to elemento.TagValues after each
            // successful connection, so tags gathered before a later failure stay on the list.
            List<TagValue> tagValuesList = new List<TagValue>();
            try
            {
                List<SyncConfiguration.Connection> tagValueConnections = modelSyncConfig.TagValueConnections;
                string stereotype = modelSyncConfig.Stereotype;
                string guid = modelSyncConfig.Guid;

                for (int i = 0; i < tagValueConnections.Count; i++)
                {
                    string answerTagged = null;
                    TagValue tagValue = new TagValue();

                    string jsonValueNameInTagValue        = tagValueConnections[i].Source.Name;
                    string currencySymbolValueInTagValue  = tagValueConnections[i].Source.TagValues["Currency symbol"];
                    string dataTypeValueInTagValue        = tagValueConnections[i].Source.TagValues["Data type"];
                    string dateFormatValueInTagValue      = tagValueConnections[i].Source.TagValues["Date format"];
                    string decimalSeparatorValueInTagValue = tagValueConnections[i].Source.TagValues["Decimal separator"];
                    string listSeparatorValueInTagValue   = tagValueConnections[i].Source.TagValues["List separator"];
                    string jsonPathValueInTagValue        = tagValueConnections[i].Source.TagValues["JSON Path"];

                    // The target's name is the tag name written to the element and recorded in
                    // TagValuesKey.
                    string tagValueInTagValue             = tagValueConnections[i].Target.Name;
                    string prefixValueInTagValue          = tagValueConnections[i].Target.TagValues["Prefix"];
                    string suffixValueInTagValue          = tagValueConnections[i].Target.TagValues["Suffix"];
                    // The target-side date format and decimal separator shape the output; the
                    // source-side ones above decide which branch runs and what to look for in the
                    // value.
                    string dateFormatTaggedValueInTagValue = tagValueConnections[i].Target.TagValues["Date format"];
                    string decimalSeparatorTaggedValueInTagValue = tagValueConnections[i].Target.TagValues["Decimal separator"];
                    string defineLevelValueInTagValue     = tagValueConnections[i].Target.TagValues["Defines hierarchical folder at level"];
                    string keyOperatorValueInTagValue     = tagValueConnections[i].Target.TagValues["Compare primary key with"];
                    string primeryKeyValueInTagValue      = tagValueConnections[i].Target.TagValues["Is primary key"];
                    string storeInNotesValueInTagValue    = tagValueConnections[i].Target.TagValues["Store in notes"];

                    currencySymbolValueInTagValue          = (string.IsNullOrEmpty(currencySymbolValueInTagValue))           ? ""      : currencySymbolValueInTagValue;
                    dataTypeValueInTagValue                = (string.IsNullOrEmpty(dataTypeValueInTagValue))                 ? "string": dataTypeValueInTagValue;
                    dateFormatValueInTagValue              = (string.IsNullOrEmpty(dateFormatValueInTagValue))               ? ""      : dateFormatValueInTagValue;
                    decimalSeparatorValueInTagValue        = (string.IsNullOrEmpty(decimalSeparatorValueInTagValue))         ? ""      : decimalSeparatorValueInTagValue;
                    listSeparatorValueInTagValue           = (string.IsNullOrEmpty(listSeparatorValueInTagValue))            ? ""      : listSeparatorValueInTagValue;
                    jsonValueNameInTagValue                = (string.IsNullOrEmpty(jsonValueNameInTagValue))                 ? ""      : jsonValueNameInTagValue;
                    jsonPathValueInTagValue                = (string.IsNullOrEmpty(jsonPathValueInTagValue))                 ? ""      : jsonPathValueInTagValue;
                    tagValueInTagValue                     = (string.IsNullOrEmpty(tagValueInTagValue))                      ? ""      : tagValueInTagValue;
                    prefixValueInTagValue                  = (string.IsNullOrEmpty(prefixValueInTagValue))                   ? ""      : prefixValueInTagValue;
                    suffixValueInTagValue                  = (string.IsNullOrEmpty(suffixValueInTagValue))                   ? ""      : suffixValueInTagValue;
                    dateFormatTaggedValueInTagValue        = (string.IsNullOrEmpty(dateFormatTaggedValueInTagValue))         ? ""      : dateFormatTaggedValueInTagValue;
                    decimalSeparatorTaggedValueInTagValue  = (string.IsNullOrEmpty(decimalSeparatorTaggedValueInTagValue))   ? ""      : decimalSeparatorTaggedValueInTagValue;
                    defineLevelValueInTagValue             = (string.IsNullOrEmpty(defineLevelValueInTagValue))              ? "0"     : defineLevelValueInTagValue;
                    keyOperatorValueInTagValue             = (string.IsNullOrEmpty(keyOperatorValueInTagValue))              ? "="     : keyOperatorValueInTagValue;
                    primeryKeyValueInTagValue              = (string.IsNullOrEmpty(primeryKeyValueInTagValue))               ? "False" : primeryKeyValueInTagValue;
                    storeInNotesValueInTagValue            = (string.IsNullOrEmpty(storeInNotesValueInTagValue))             ? "False" : storeInNotesValueInTagValue;

                    if(!string.IsNullOrEmpty(jsonPathValueInTagValue))
                    {
                        answerTagged = ValueOfJSONString(resource, jsonPathValueInTagValue, listSeparatorValueInTagValue, stereotype, jsonValueNameInTagValue);
                    }

                    if (!string.IsNullOrEmpty(answerTagged))
                    {
                        if (!string.IsNullOrEmpty(currencySymbolValueInTagValue))
                        {
                            // Removes every occurrence of the symbol: "$12.50" with "$" gives
                            // "12.50".
                            answerTagged = answerTagged.Replace(currencySymbolValueInTagValue, "");
                        }

                        // A String with both a decimal separator and a date format is treated as a
                        // decimal number. Example: source separator ",", target ".", and value
                        // "12,50" give "12.50".
                        if (dataTypeValueInTagValue == "String" && !string.IsNullOrEmpty(decimalSeparatorValueInTagValue) && !string.IsNullOrEmpty(dateFormatValueInTagValue))
                        {
                            cm.logger.Log("DEBUG", "CreateTags:Inside  decimalSeparInTagged: " + decimalSeparatorValueInTagValue + "/ dateFormatInTagged: " + dateFormatValueInTagValue);

                            if (answerTagged.Contains(decimalSeparatorValueInTagValue))
                            {
                                // When "Store in notes" is "True", the formatted value goes to
                                // Notes instead of Value; the same switch repeats in each branch
                                // below.
                                if (storeInNotesValueInTagValue == "True")
                                {
                                    tagValue.Notes = prefixValueInTagValue + answerTagged.Replace(decimalSeparatorValueInTagValue, decimalSeparatorTaggedValueInTagValue) + suffixValueInTagValue;
                                }
                                else
                                {
                                    tagValue.Value = prefixValueInTagValue + answerTagged.Replace(decimalSeparatorValueInTagValue, decimalSeparatorTaggedValueInTagValue) + suffixValueInTagValue;
                                }

                                if (primeryKeyValueInTagValue == "True")
                                {
                                    elemento.TagValuesKey.Add(tagValueInTagValue);
                                    elemento.TagValuesKeyOperator.Add((keyOperatorValueInTagValue.Equals("LIKE")) ? "LIKE" : "=");
                                }
                                    
                                cm.logger.Log("DEBUG", "TEST6-answer is: " + answerTagged);
                            }
                            else
                            {
                                cm.logger.Log("ERROR", "CreateTags:: decimal separator in attribute element, does not match with response attribute for \r\n  JSON value: " + jsonValueNameInTagValue + " in element with guid: " + guid + " for item number: ");
                                // The value lacks the expected separator. With elemento null, the
                                // TagValues assignment below throws, and the outer catch returns a
                                // null element, so no later connection is processed.
                                elemento = null;
                            }

                        }
                        else if (dataTypeValueInTagValue == "String" && string.IsNullOrEmpty(decimalSeparatorValueInTagValue) && !string.IsNullOrEmpty(dateFormatValueInTagValue))
                        {
                            cm.logger.Log("DEBUG", "CreateTags:Inside  dateFormatInTagged: " + dateFormatValueInTagValue);
                            try
                            {
                                var dateOnRow = System.DateTime.Parse(answerTagged);
                                
                                if (storeInNotesValueInTagValue == "True")
                                {
                                    tagValue.Notes = prefixValueInTagValue + dateOnRow.ToString(dateFormatTaggedValueInTagValue) + suffixValueInTagValue;
                                }
                                else
                                {
                                    tagValue.Value = prefixValueInTagValue + dateOnRow.ToString(dateFormatTaggedValueInTagValue) + suffixValueInTagValue;
                                }

                                if (primeryKeyValueInTagValue == "True")
                                {
                                    elemento.TagValuesKey.Add(tagValueInTagValue);
                                    elemento.TagValuesKeyOperator.Add((keyOperatorValueInTagValue.Equals("LIKE")) ? "LIKE" : "=");
                                }
                                cm.logger.Log("DEBUG", "TEST8-answer is: " + answerTagged);
                            }
                            catch
                            {
                                cm.logger.Log("ERROR", "CreateTags: date: " + answerTagged + ".Type string, does not have a correct format");
                                // Same effect as in the decimal case: the null element makes the
                                // assignment below fail and the element is dropped.
                                elemento = null;
                            }
                        }
                        else if (dataTypeValueInTagValue == "Date" || dataTypeValueInTagValue == "Datetime" || dataTypeValueInTagValue == "Unix timestamp")
                        {
                            cm.logger.Log("DEBUG", "CreateTags:Inside  dataTypeTagged : Date o dataTypeTagged : Datetime o dataTypeTagged :Unix timestamp");
                            try
                            {
                                if (answerTagged != null)
                                {
                                    cm.logger.Log("DEBUG", "TEST10-answer is: " + answerTagged);
                                    // A Unix timestamp given as a number counts seconds since 1970 UTC.
                                    var dateOnRow = (dataTypeValueInTagValue == "Unix timestamp" && long.TryParse(answerTagged, out long unixSeconds))
                                        ? System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime
                                        : System.DateTime.Parse(answerTagged);
                                    if (storeInNotesValueInTagValue == "True")
                                    {
                                        tagValue.Notes = prefixValueInTagValue + dateOnRow.ToString(dateFormatTaggedValueInTagValue) + suffixValueInTagValue;
                                    }
                                    else
                                    {
                                        tagValue.Value = prefixValueInTagValue + dateOnRow.ToString(dateFormatTaggedValueInTagValue) + suffixValueInTagValue;
                                    }

                                    if (primeryKeyValueInTagValue == "True")
                                    {
                                        elemento.TagValuesKey.Add(tagValueInTagValue);
                                        elemento.TagValuesKeyOperator.Add((keyOperatorValueInTagValue.Equals("LIKE")) ? "LIKE" : "=");
                                    }
                                    cm.logger.Log("DEBUG", "TEST11-answer is: " + answerTagged);
                                }
                            }
                            catch (Exception e)
                            {
                                cm.logger.Log("ERROR", "CreateTags: Exception2  creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType() + "]");
                                elemento = null;
                            }
                        }
                        else
                        {
                            // No special handling: the prefix and suffix are added to the raw
                            // value.
                            cm.logger.Log("DEBUG", "CreateTags:relation without additional parameters");
                            if (storeInNotesValueInTagValue == "True")
                            {
                                tagValue.Notes = prefixValueInTagValue + answerTagged + suffixValueInTagValue;
                            }
                            else if (answerTagged != null)
                            {
                                tagValue.Value = prefixValueInTagValue + answerTagged + suffixValueInTagValue;
                            }

                            if (primeryKeyValueInTagValue == "True")
                            {
                                elemento.TagValuesKey.Add(tagValueInTagValue);
                                elemento.TagValuesKeyOperator.Add((keyOperatorValueInTagValue.Equals("LIKE")) ? "LIKE" : "=");
                            }
                        }

                        // The tag name is set whichever branch ran, so a TagValue may carry only
                        // Notes or only Value.
                        tagValue.Tag = tagValueInTagValue;
                        tagValuesList.Add(tagValue);
                        elemento.TagValues = tagValuesList;

                        // Same hierarchy handling as in CreateAttributes, except that the stored
                        // value has had its currency symbol removed but has no prefix, suffix or
                        // formatting applied.
                        if (int.Parse(defineLevelValueInTagValue) > 0)
                        {
                            tempUrl.Add(defineLevelValueInTagValue, answerTagged); //Make a temporary dictionary with elements of hierarchical folder
                        }

                        cm.logger.Log("DEBUG", "CreateTags: The Column " + jsonValueNameInTagValue + " and tagvalue: " + tagValueInTagValue + " has been created successfully");
                    }
                    else
                    {
                        cm.logger.Log("ERROR", "CreateTags: The Column " + answerTagged + " and TagValue " + tagValueInTagValue + " has NOT been created the answer is null");
                        cm.logger.Log("ERROR", "CreateTags: The JSON Path attribute is not found for element with stereotype: " + stereotype + " and JSON Value: " + jsonValueNameInTagValue);
                    }
                }
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException e)
            {
                cm.logger.Log("ERROR", "CreateTags-Exception:The value found responds a Array, please correct the path. /" + e);
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "CreateTags-Exception3 creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType() + "]");
                elemento = null;
            }

            return (elemento, tempUrl);
        }

        /// <summary>
        /// Parses a brace-wrapped list of key=value pairs split on commas, trims each key and
        /// value, and returns the value for tag. A missing tag returns "" with its own log; a pair
        /// without "=" or a repeated key throws and also returns "".
        /// </summary>
        private string ValueOfTagsStringList(string chainOfTags, string tag)
        {
            cm.logger.Log("DEBUG", "Start ValueOfTagsStringList");
            try
            {
                // Example of chain of tags: {ESquemaNetwork=Local_LAN_Schema, Origen=MANUAL, LocalLastUpdate=2022-05-10 18:15:25}
                string[] listOfTags = chainOfTags.Trim(new char[] { '{', '}' }).Split(',');
                Dictionary<string, string> dictionaryOfTags = new Dictionary<string, string>();
                foreach (var teg in listOfTags)
                {
                    string[] tagSeparator = teg.Split('=');
                    dictionaryOfTags.Add(tagSeparator[0].Trim(), tagSeparator[1].Trim());
                }
                return dictionaryOfTags[tag];
            }
            catch (KeyNotFoundException)
            {
                cm.logger.Log("ERROR", "ValueOfTagsStringList-Exception creating the element: The given key \"" + tag + "\" was not present in the tags list");
                return "";
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "ValueOfTagsStringList-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType() + "]");
                return "";
            }
        }

        /// <summary>
        /// A path containing "[n]" is expanded over an array by ListNestedValues; any other path
        /// reads a single token with SelectToken("$." + path), so "a.b" reads $.a.b. Errors from
        /// the path, or from turning the token into a string, are logged and leave the result null.
        /// </summary>
        private string ValueOfJSONString(dynamic resource, string jsonPath, string listSeparator, string stereotype, string JsonValueName)
        {
            cm.logger.Log("DEBUG", "Start ValueOfJSONString ");

            string result = null;

            if (jsonPath != null)
            {
                try
                {
                    if (jsonPath.Contains("[n]"))
                    {
                        result = ListNestedValues(resource, jsonPath, listSeparator);
                    }
                    else
                    {
                        // A path that matches nothing leaves result null, which callers treat the
                        // same as a missing value.
                        result = resource.SelectToken("$." + jsonPath);
                    }
                }
                catch (JsonException)
                {
                    cm.logger.Log("ERROR", "ValueOfJSONString: The JSON Path attribute is empty for element with stereotype: " + stereotype + ", please check and fill all the JSON Path attribute to sync the element");
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    cm.logger.Log("ERROR", "ValueOfJSONString: The JSON Path attribute needs to specify an array position, for element with stereotype: " + stereotype + ", please check and fill the JSON Path attribute " + JsonValueName + "to sync the element");
                }
            }
            else
            {
                cm.logger.Log("ERROR", "ValueOfJSONString: The JSON Path attribute: \"" + JsonValueName + "\" is empty for element with stereotype: " + stereotype + ", please check and fill the JSON Path attribute to sync the attribute");
            }
            return result;
        }

        /// <summary>
        /// Replaces "[n]" with each index of the array before it, and "[m]" with each index of an
        /// inner array, joining all values with listSeparator. Example: "items[n].name" over three
        /// items reads items[0].name to items[2].name and, with ";" as the separator, gives
        /// "a;b;c". Returns null when the outer array is empty or missing, and null on any
        /// exception.
        /// </summary>
        private string ListNestedValues(dynamic resource, string path, string listSeparator)
        {
            cm.logger.Log("DEBUG", "Start ListNestedValues ");
            try
            {
                string answer = null;
                int positionN = path.IndexOf("[n]");
                // The part before "[n]", for example "items", is counted by EvaluateProperty,
                // which gives 0 when that part does not resolve.
                int countOfCurrentFatherlevel = EvaluateProperty(resource, path.Substring(0, positionN));
                string currentResult = "";

                for (int position = 0; position < countOfCurrentFatherlevel; position++)
                {
                    string tempPath = path.Replace("[n]", "[" + position.ToString() + "]");
                    if (tempPath.Contains("[m]")) // If m > 1 menas that the JSON has unknown more nested tables
                    {
                        int positionM = tempPath.IndexOf("[m]");
                        // The inner count is taken separately for each outer index, so inner
                        // arrays of different lengths are each walked fully.
                        int countOfCurrentInnerElevel = EvaluateProperty(resource, tempPath.Substring(0, positionM));
                        for (int positionInner = 0; positionInner < countOfCurrentInnerElevel; positionInner++)
                        {
                            string tempPathInner = tempPath.Replace("[m]", "[" + positionInner.ToString() + "]");
                            // The separator is added only once currentResult is non-empty, so it
                            // never leads the joined result.
                            if (!currentResult.Equals(""))
                            {
                                currentResult += listSeparator;
                            }
                            currentResult += resource.SelectToken("$." + tempPathInner);
                        }
                    }
                    else
                    {
                        if (!currentResult.Equals(""))
                        {
                            currentResult += listSeparator;
                        }
                        currentResult += resource.SelectToken("$." + tempPath);
                    }

                }
                if ((countOfCurrentFatherlevel > 0))
                {
                    answer = currentResult;
                }
                return answer;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "ListNestedValues-Exception: " + e);
                return null;
            }
        }

        /// <summary>
        /// Returns the Count of the token at "$." + path, or 0 when the path is missing or the
        /// token has no Count, and logs the exception at debug level.
        /// </summary>
        private int EvaluateProperty(dynamic currentObject, string propertyString)
        {
            try
            {
                return currentObject.SelectToken("$." + propertyString).Count;
            }
            catch (Exception e)
            {
                cm.logger.Log("DEBUG", "EvaluateProperty-exception: " + e);
            }
            return 0;
        }

        /// <summary>
        /// Counts the token at "$" plus the path's first nPosition characters, without the dot that
        /// EvaluateProperty adds, so that prefix must start with "." or "[". With nPosition 0 it
        /// deserializes resource as JSON text and counts the top level. Any failure gives 0.
        /// </summary>
        private int NumberOfElementsInNestedList(dynamic resource, string path, int positionInTable, int nPosition)
        {
            try
            {
                int answer = 0;
                string tempPath = null;

                if (nPosition > 0)
                {
                    tempPath = path.Substring(0, nPosition);
                    answer = resource.SelectToken("$" + tempPath).Count;
                }
                else
                {
                    tempPath = path.Substring(4);
                    answer = JsonConvert.DeserializeObject(resource).Count;
                }

                return answer;
            }
            catch (Exception e)
            {
                cm.logger.Log("DEBUG", "EvaluateProperty-exception: " + e);
            }
            return 0;
        }

        /// <summary>
        /// Sends the hour-truncated read time back through the sync proxy, so that the
        /// configuration's "Last read at" tag is updated for TimeValidator.
        /// </summary>
        private void SendLastReadToRabbit(SyncConfiguration modelSyncConfig, string newDateFormat)
        {
            var syncParameter = SetLastReadAt(modelSyncConfig, newDateFormat);
            SendToRabbitSyncParameter(syncParameter);
            cm.logger.Log("INFO", "ReaderSyncConfiguration. resource element with Stereotype: "
                        + modelSyncConfig.Stereotype + " and guid: " + modelSyncConfig.Guid
                        + "was synced at " + syncParameter);
        }
        /// <summary>
        /// Only ObjectID, tag name, value and message type are set; unlike the GET_PARAMETERS
        /// request, there is no routing key, queue name or product name.
        /// </summary>
        private SyncParameters SetLastReadAt(SyncConfiguration modelSyncConfig, string newDateFormat)
        {
            return new SyncParameters()
            {
                ObjectID = modelSyncConfig.ObjectID,
                TagName = "Last read at",
                TagValue = newDateFormat,
                MessageType = Message.Mode.SET_EXECUTION_TIME
            };
        }
        /// <summary>
        /// Both outgoing message kinds pass through here: each is serialized to JSON and published
        /// with the sync proxy routing key on the sync proxy channel.
        /// </summary>
        private void SendToRabbitSyncParameter(SyncParameters syncParameter)
        {
            string tosend = JsonConvert.SerializeObject(syncParameter);
            rbMQ.Publish(tosend, cm.MQ_SYNCPROXY_ROUTING_KEY, rbMQ.publishChannelSyncProxy);
        }
    }
}
