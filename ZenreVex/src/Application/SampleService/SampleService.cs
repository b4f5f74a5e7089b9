/*
 * Builds and serves an in-memory catalogue of API service groups, services and endpoints. It reads
 * each group's documentation JSON, either downloaded or taken from a temp-file copy less than a
 * day old. The constructor runs LoadCache at once, which fetches all groups in parallel and parses
 * each document under a lock into a shared ConcurrentBag. It then prunes empty services and
 * groups, sets the loaded flag and raises OnCacheLoaded; a two-minute timer runs LoadCache again
 * while the flag is unset. Parsing turns each GET or subscription endpoint into an EndPoint
 * carrying its input parameters, flattened column paths, field groups and, for subscriptions, a
 * unique key property. Callers read the result through GetServiceGroup, CacheLoaded and the
 * URL-based GetUniqueIdForEndPoint.
 */
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Contract;
using ZenreVex.Application.CTP.ServiceModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using MessageBox = System.Windows.Forms.MessageBox;
using Parameter = ZenreVex.Application.CTP.MVP.DynamicControl.Parameter;
using ST = System.Timers;
using System.Collections.Concurrent;
using ZenreVex.Application.CTP.MVP.DynamicControl;
using System.IO;
using LogLevel = OpenApiClientLib.Application.LogLevel;
using System.Threading.Tasks;

namespace ZenreVex.Application.SampleService
{
    public class SampleService
    {
        /// <summary>
        /// Fires every 120 * 1000 ms, i.e. two minutes, and keeps firing because AutoReset is true
        /// until the handler stops it. Elapsed is raised on a thread-pool thread, so a retried
        /// LoadCache runs off the thread that built the service.
        /// </summary>
        private readonly ST.Timer _cacheTimer = new ST.Timer(120 * 1000) { AutoReset = true };
        public enum FormulaType
        {
            Subscription,
            Get
        };

        /// <summary>
        /// Set by the constructor to the instance just built, so a later construction replaces it.
        /// </summary>
        public static SampleService Instance { get; private set; }
        public event EventHandler OnCacheLoaded;
        /// <summary>
        /// Set at the end of every LoadCache run that gets past the early return.
        /// ParseServiceDocumentaionObject clears it on a parse error, and the timer handler stops
        /// retrying once it reads true.
        /// </summary>
        private bool _cacheLoaded;
        private readonly IDocumentationService _docService;
        /// <summary>
        /// Shared result of all parsing. Load tasks fill it concurrently, then
        /// FilterEmptyServiceGroupsAndServices replaces it with a new bag, so readers take a
        /// snapshot, as GetServiceGroup does, rather than holding the reference.
        /// </summary>
        private ConcurrentBag<ServicesGroup> _serviceGroups;
        /// <summary>
        /// Serialises ParseServiceDocumentaionObject across load tasks. Its find-or-create of
        /// groups in the bag and of services in each group's Services collection is not atomic.
        /// Without the lock, two documents naming the same group could add it twice, or one
        /// Services collection could be changed from two threads.
        /// </summary>
        private readonly object _parseSync = new object();
        /// <summary>
        /// Entries must match the documented type name exactly after trimming, including the space
        /// before "[]". Primitive arrays whose names are not listed produce no column in GetColumnPaths.
        /// </summary>
        private readonly IList<string> _primitiveTypesArrayList = new List<string> {"Decimal []",
      "Boolean []",
      "SByte []",
      "Char []",
      "Decimal []",
      "Double []",
      "Int32 []",
      "UInt32 []",
      "Int64 []",
      "UInt64 []",
      "Int16 []",
      "UInt16 []",
      "String []"};
        private ILogger _logger;
        /// <summary>
        /// Where the service groups' documentation is served, e.g. "http://host/openapi".
        /// </summary>
        private static string DocumentationUrl => System.Configuration.ConfigurationManager.AppSettings["DocumentationUrl"];

        /// <summary>
        /// Maps each service-group key to its documentation address under DocumentationUrl.
        /// LoadCache starts one download per entry, and the key also names the temp cache file and
        /// appears in error logs. The configured URL is read when the instance is created.
        /// </summary>
        private readonly IDictionary<string, string> _serviveGroupsDestination = new Dictionary<string, string> { { "Portfolio", DocumentationUrl + "/port/documentation" },
                                                                                                                    { "ReferenceData", DocumentationUrl + "/ref/documentation" },
                                                                                                                    { "Root", DocumentationUrl + "/root/documentation" },
                                                                                                                    { "Trading", DocumentationUrl + "/trade/documentation" },
                                                                                                                    { "ValueAdd", DocumentationUrl + "/vas/documentation" },
                                                                                                                    { "ClientServices", DocumentationUrl + "/cs/documentation" },
                                                                                                                    { "Charts", DocumentationUrl + "/chart/documentation" } };


        /// <summary>
        /// The first LoadCache runs synchronously here. The constructor therefore returns only
        /// after every group download and parse has finished or failed, and only then publishes the
        /// object as Instance.
        /// </summary>
        public SampleService(IDocumentationService docService, ILogger logger)
        {
            _docService = docService;
            _logger = logger;
            _serviceGroups = new ConcurrentBag<ServicesGroup>();
            StartLoadCacheTimer();
            Instance = this;
        }
        private void StartLoadCacheTimer()
        {
            LoadCache();
            // The handler is attached after the first load, so the earliest retry happens two
            // minutes after construction.
            _cacheTimer.Elapsed += _cacheTimer_Elapsed; ;
            _cacheTimer.Start();
        }

        /// <summary>
        /// Works as a retry loop: once a load has set _cacheLoaded, the next tick just stops the
        /// timer. Otherwise LoadCache runs again, and it returns at once if any group is already
        /// cached.
        /// </summary>
        private void _cacheTimer_Elapsed(object sender, ST.ElapsedEventArgs e)
        {
            if (_cacheLoaded)
            {
                _cacheTimer.Stop();
                return;
            }

            LoadCache();
        }

        /// <summary>
        /// Turns an endpoint's documented request parameters into Parameter view-models for input
        /// controls. Plain values become text boxes and enum-typed ones drop-downs listing the enum
        /// member names; a subscription's Arguments object is flattened into its own required
        /// members. documentationContracts is the document's DataTypeContracts, matched by
        /// PropertyType.LinkId. Any exception is logged and the parameters gathered up to that
        /// point are returned, so one bad entry truncates the list without failing the endpoint.
        /// </summary>
        private List<Parameter> GetRequiredParameters(JObject jsonEndpoint, HttpVerb endpointType, string endpointUrl, List<DocumentationContracts> documentationContracts)
        {
            var parameters = new List<Parameter>();
            try
            {
                var endpointParameters = jsonEndpoint["Request"]["Parameters"];
                var parametersTokens = endpointParameters.ToList();
                foreach (var token in parametersTokens)
                {
                    var paramVm = token.ToObject<Parameter>();
                    // Subscriptions drop ReferenceId and ContextId, compared case-insensitively,
                    // so these never become inputs.
                    if (endpointType == HttpVerb.Subscription && (paramVm.Name.ToLowerInvariant() == "referenceid" || paramVm.Name.ToLowerInvariant() == "contextid"))
                        continue;

                    // A parameter is kept when it is required, when it is complex, or on a GET
                    // when its name occurs in the URL. For example, an optional AccountKey on a
                    // URL containing {AccountKey} is kept. The URL test is a case-sensitive
                    // substring match.
                    if (paramVm.Required || paramVm.IsComplex || (endpointUrl.Contains(paramVm.Name) && endpointType == HttpVerb.Get))
                    {
                        if (paramVm.IsComplex)
                        {
                            // This lookup runs before the FieldGroups check. If no contract has
                            // this LinkId, complexType is null, reading IsEnum below throws, and
                            // the catch ends the whole loop.
                            var complexType = documentationContracts.Find(p => p.PropertyType.LinkId == paramVm.PropertyType.LinkId);
                            // FieldGroups never becomes a control; its values are collected by
                            // GetFieldGroups and GetFieldGroupsForSubscriptionEndpoint.
                            if (paramVm.Name == "FieldGroups")
                                continue;
                            // A non-enum complex parameter yields controls only when it is a
                            // subscription's Arguments; any other object-typed parameter is
                            // dropped.
                            if (!complexType.IsEnum)
                            {
                                if (endpointType == HttpVerb.Subscription && paramVm.Name == "Arguments")
                                {
                                    var argumentsProperies = documentationContracts.Find(p => p.PropertyType.LinkId == paramVm.PropertyType.LinkId).Members;
                                    foreach (var argMember in argumentsProperies)
                                    {
                                        Parameter parameterVm = new Parameter();
                                        // Only required argument members are flattened, each
                                        // labelled with its member name. A member linked to a
                                        // non-enum contract produces nothing, and one whose LinkId
                                        // matches no contract throws into the catch.
                                        if (argMember.Required)
                                        {
                                            if (argMember.PropertyType.LinkId == null)
                                            {
                                                parameterVm.ControlType = Parameter.ControlTypes.TextBox;
                                                parameterVm.Required = argMember.Required;
                                                parameterVm.Label = argMember.Name;
                                                parameterVm.PropertyType = argMember.PropertyType;
                                                parameters.Add(parameterVm);
                                            }
                                            else
                                            {
                                                var argComplexType = documentationContracts.Find(p => p.PropertyType.LinkId == argMember.PropertyType.LinkId);
                                                if (argComplexType.IsEnum)
                                                {
                                                    parameterVm.ControlType = Parameter.ControlTypes.DropDown;
                                                    parameterVm.Label = argMember.Name;
                                                    parameterVm.Required = argMember.Required;
                                                    List<string> dropDownItems = argComplexType.Members.Select(member => member.Name).ToList();
                                                    parameterVm.DataSource = dropDownItems;
                                                    parameterVm.PropertyType = argMember.PropertyType;
                                                    parameters.Add(parameterVm);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                paramVm.ControlType = Parameter.ControlTypes.DropDown;
                                paramVm.Label = paramVm.Name;
                                List<string> dropDownItems = complexType.Members.Select(member => member.Name).ToList();
                                paramVm.DataSource = dropDownItems;
                                // An optional enum gets a leading "Select" entry that is not an
                                // enum value; a required one lists only the enum member names.
                                if (!paramVm.Required)
                                {
                                    dropDownItems.Insert(0, "Select");
                                }
                                parameters.Add(paramVm);
                            }
                        }
                        else
                        {
                            // Non-complex parameters keep every field deserialized from the JSON
                            // and only gain a text-box control and a label.
                            paramVm.ControlType = Parameter.ControlTypes.TextBox;
                            paramVm.Label = paramVm.Name;
                            parameters.Add(paramVm);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"Error occured while fetching required parameters {e} for endpoint {endpointUrl}");
            }
            return parameters;
        }

        /// <summary>
        /// Returns a sorted copy, so callers can enumerate it while the bag is added to or
        /// replaced. Sorting uses ServicesGroup's default comparer.
        /// </summary>
        public List<ServicesGroup> GetServiceGroup()
        {
            var serviveGroups = _serviceGroups.ToList();
            serviveGroups.Sort();
            return serviveGroups;

        }

        /// <summary>
        /// Does nothing once any group is cached: a non-empty bag returns at once, without setting
        /// the flag or raising OnCacheLoaded again. Otherwise it blocks the calling thread until
        /// every group task ends and shows a message box if any group failed. It then prunes
        /// empties, sets the flag and raises the event with null EventArgs on that same thread.
        /// </summary>
        public void LoadCache()
        {

            if (_serviceGroups.Count > 0)
            {
                return;
            }
            var errorOccuredWhileLoading = false;
            var tasks = new List<Task>();
            // Each lambda captures its own serviceGroupUrl, because a foreach variable is fresh on
            // every iteration.
            foreach (var serviceGroupUrl in _serviveGroupsDestination)
            {
                // One task per group downloads in parallel, and each parses into the shared bag in
                // turn. The error flag is only ever set to true, so concurrent writes cannot
                // lose a failure.
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var getDocumentationObject = await LoadServiceCache(serviceGroupUrl);
                        // A null or value-less JObject counts as a failure for this group, e.g. a
                        // download that returned an empty object.
                        if (getDocumentationObject != null && getDocumentationObject.HasValues)
                        {
                            lock (_parseSync) ParseServiceDocumentaionObject(getDocumentationObject);
                        }
                        else
                        {
                            errorOccuredWhileLoading = true;
                            _logger.Log(LogLevel.Error, $"Documentation cache cant be loaded for service group {serviceGroupUrl.Key}");
                        }
                    }
                    catch (Exception e)
                    {
                        errorOccuredWhileLoading = true;
                        _logger.Log(LogLevel.Error, $"Documentation cache cant be loaded {e} for service group {serviceGroupUrl.Key}");
                    }
                }));
            }
            // Every task catches its own exceptions, so WaitAll here only waits. After it returns,
            // the bag holds every group that parsed.
            Task.WaitAll(tasks.ToArray());
            // The message box appears on the thread running LoadCache, which for timer retries is
            // a thread-pool thread. Loading still completes and the flag is still set.
            if (errorOccuredWhileLoading)
                MessageBox.Show("Formula Builder Cache is not loaded correctly, Please check logs for more details");
            // Pruning runs once, after all tasks finish. Services and groups left with no
            // qualifying endpoint, e.g. only V0 ones, are removed before the event fires.
            FilterEmptyServiceGroupsAndServices();
            _cacheLoaded = true;
            OnCacheLoaded?.Invoke(this, null);
        }

        /// <summary>
        /// Rebuilds each group's Services without endpoint-less services, then builds a new bag
        /// without groups left with no services. Each list is copied first because Services is
        /// cleared and refilled from that copy. Enumerable.Except also collapses entries that
        /// compare equal into one.
        /// </summary>
        private void FilterEmptyServiceGroupsAndServices()
        {
            _serviceGroups.ToList().ForEach(sgp =>
            {
                var items = new List<Service>(sgp.Services);
                var emptyServices = items.Where(srvc => !srvc.EndPoints.Any<EndPoint>());
                sgp.Services.Clear();
                sgp.Services.AddRange(items.Except(emptyServices));
            });
            var items_serviceGroups = new List<ServicesGroup>(_serviceGroups);
            var emptyServiceGroups = items_serviceGroups.Where(sgp => !sgp.Services.Any());
            // ConcurrentBag has no way to remove a chosen item, so a new bag is assigned. Code
            // still holding the old bag keeps seeing the pruned groups.
            _serviceGroups = new ConcurrentBag<ServicesGroup>(items_serviceGroups.Except(emptyServiceGroups));


        }

        /// <summary>
        /// Returns a group's documentation. It prefers a temp-file copy written within the last
        /// day; otherwise it downloads the document and rewrites that file. The file name comes
        /// from the group key, e.g. the key Trading gives "Tradingexcelcache_v2.txt" in the temp
        /// folder.
        /// </summary>
        private async Task<JObject> LoadServiceCache(KeyValuePair<string, string> serviceGroupUrl)
        {
            var excelFile = Path.GetTempPath() + $"{serviceGroupUrl.Key}" + "excelcache_v2.txt";
            var documentationObject = new JObject();
            // A missing file is treated as eight days old, which the one-day test below counts as
            // stale, forcing a download.
            var lastWriteTime = DateTime.UtcNow.AddDays(-8);
            var isExcelFileAvailable = File.Exists(excelFile);
            if (isExcelFileAvailable)
                lastWriteTime = File.GetLastWriteTimeUtc(excelFile);
            // The copy is stale when more than one day has passed since its last write. A file
            // written 30 hours ago gives 1.25 days and is downloaded again; one written 20 hours
            // ago is read from disk.
            var cacheOutOfDate = (DateTime.UtcNow - lastWriteTime).TotalDays > 1;
            if (cacheOutOfDate)
            {
                documentationObject = await _docService.GetDocumentation(serviceGroupUrl.Value);
                // Only a non-empty document is written, so an empty response never replaces the
                // file. That response is returned as is, and LoadCache counts it as a failed
                // group.
                if (documentationObject.HasValues)
                    File.WriteAllText(excelFile, documentationObject.ToString());

            }
            else
            {
                // Lines are joined with no separator. The JSON stays valid because line breaks in
                // serialized JSON fall between tokens, never inside escaped string values.
                string jsonText = string.Concat(File.ReadAllLines(excelFile));
                documentationObject = JObject.Parse(jsonText);
            }
            return documentationObject;
        }

        /// <summary>
        /// Merges one documentation object into the shared bag and must run under _parseSync, as
        /// LoadCache ensures. Each ApiContracts entry, from last to first, contributes groups whose
        /// key parses as a ServiceGroup, along with their services and qualifying endpoints. Groups
        /// and services are found by name or created, so several entries or documents add to the
        /// same objects. An exception inside one entry is logged, clears _cacheLoaded and moves on
        /// to the next entry, keeping whatever that entry had already added.
        /// </summary>
        private void ParseServiceDocumentaionObject(JObject getDocumentationObject)
        {
            for (int i = getDocumentationObject["ApiContracts"].Count() - 1; i >= 0; i--)
            {
                try
                {
                    var serviceGroups = getDocumentationObject["ApiContracts"][i]["ServiceGroups"];

                    foreach (var serviceGroup in serviceGroups)
                    {
                        // A key that does not parse as a ServiceGroup is skipped, together with
                        // all its services.
                        if (System.Enum.TryParse(serviceGroup["Key"].ToString(), out ServiceGroup serviceGroupType))
                        {

                            _logger.Log(LogLevel.Debug, $"Getting the {serviceGroupType} service group documentation");
                            var serviceGrps = _serviceGroups.FirstOrDefault(serviceGrp => serviceGrp.ServiceGroupType == serviceGroupType);
                            if (serviceGrps == null)
                            {
                                serviceGrps = new ServicesGroup(serviceGroupType);
                                _serviceGroups.Add(serviceGrps);
                            }

                            var services = serviceGroup["Services"];
                            foreach (var service in services)
                            {
                                _logger.Log(LogLevel.Debug, $"Getting the {service["Key"].ToString()} service documentation of service group {serviceGroupType}");
                                // Two Trading services, Prices and Options Chain, are excluded by
                                // name and never enter the cache.
                                if (serviceGrps.ServiceGroupType == ServiceGroup.Trading && (service["Key"].ToString() == "Prices" || service["Key"].ToString() == "Options Chain")) continue;
                                // Service names are matched case-sensitively against services
                                // already in the group.
                                var serv = serviceGrps.Services.FirstOrDefault(srvc => string.Compare(srvc.Name, Convert.ToString(service["Key"])) == 0);
                                if (serv == null)
                                {
                                    serv = new Service(serviceGrps, Convert.ToString(service["Key"]));
                                    serviceGrps.Services.Add(serv);
                                }

                                var enpoints = service["Endpoints"];
                                foreach (var endpointItem in enpoints)
                                {
                                    _logger.Log(LogLevel.Debug, $"Getting the endpoint documentation of {endpointItem.SelectToken("Url.Complete")} of {service["Key"].ToString()} service of service group {serviceGroupType}");
                                    HttpVerb endpointType = HttpVerb.Get;
                                    bool isEndpointRequired = false;

                                    var url = endpointItem.SelectToken("Url.Complete");
                                    var httpMethod = endpointItem.SelectToken("Url.HttpMethod");
                                    // A POST whose URL contains "subscriptions" but not
                                    // "subscriptions/active" is a subscription. For example, POST
                                    // .../prices/subscriptions qualifies and POST
                                    // .../subscriptions/active does not.
                                    if (url != null && httpMethod != null
                                         && url.Value<string>().ToLowerInvariant().Contains("subscriptions")
                                         && !url.Value<string>().ToLowerInvariant().Contains("subscriptions/active")
                                         && httpMethod.Value<string>().ToLowerInvariant().Contains("post"))
                                    {
                                        isEndpointRequired = true;
                                        endpointType = HttpVerb.Subscription;
                                    }
                                    // Any method containing "get" makes a GET endpoint. Endpoints
                                    // matching neither test, such as PUT or DELETE ones, stay
                                    // unrequired and are skipped.
                                    if (url != null && httpMethod != null && httpMethod.Value<string>().ToLowerInvariant().Contains("get"))
                                    {
                                        isEndpointRequired = true;
                                        endpointType = HttpVerb.Get;
                                    }

                                    // V0 endpoints are excluded, compared case-insensitively. A
                                    // missing EndpointVersion converts to an empty string and
                                    // passes.
                                    if (isEndpointRequired && string.Compare(Convert.ToString(endpointItem["EndpointVersion"]), "V0", true) != 0)
                                    {
                                        var endpointKey = Convert.ToString(endpointItem["HashKey"]);
                                        var endpointUrl = Convert.ToString(endpointItem.SelectToken("Url.Complete"));
                                        // DataTypeContracts is deserialized again for each
                                        // qualifying endpoint and shared by the parameter and
                                        // column builders.
                                        var contracts = getDocumentationObject["DataTypeContracts"].ToObject<List<DocumentationContracts>>();
                                        var requiredParameters = GetRequiredParameters(endpointItem.ToObject<JObject>(), endpointType, endpointUrl, contracts);
                                        var columns = GetColumnsForEndPoint(endpointItem.ToObject<JObject>(), endpointType, contracts);
                                        var endpointTitle = endpointItem["Title"]?.ToString();
                                        var endpointVersion = Convert.ToString(endpointItem["EndpointVersion"]);
                                        var endpointName = Convert.ToString(endpointItem["Key"]);
                                        string endpointUniqueId = string.Empty;
                                        List<string> fieldGroups = null;
                                        // Subscriptions get a unique key property and field groups
                                        // reached through Arguments. GETs take field groups from a
                                        // direct FieldGroups parameter and keep an empty unique
                                        // id.
                                        if (endpointType == HttpVerb.Subscription)
                                        {
                                            endpointUniqueId = GetUniqueIdForEndPoint(getDocumentationObject, endpointItem);
                                            fieldGroups = GetFieldGroupsForSubscriptionEndpoint(getDocumentationObject, endpointItem);
                                        }
                                        else if (endpointType == HttpVerb.Get)
                                        {
                                            fieldGroups = GetFieldGroups(getDocumentationObject, endpointItem);
                                        }
                                        var endPoint = new EndPoint(serv, endpointKey, endpointType, endpointUrl, endpointTitle, requiredParameters, columns,
                                                                    endpointVersion, endpointUniqueId, fieldGroups, endpointName);
                                        serv.EndPoints.Add(endPoint);
                                    }
                                }
                            }

                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure ends only this ApiContracts entry and the loop continues with
                    // lower indexes. The logged message includes the whole document.
                    _logger.Log(LogLevel.Error, $"Documentation cache Parsing error version - {i} {e.Message} {getDocumentationObject}");
                    _cacheLoaded = false;
                }
            }
        }
        /// <summary>
        /// Resolves a GET endpoint's FieldGroups parameter to its contract by LinkId and returns
        /// that contract's member names. The list is empty when the parameter, its LinkId or the
        /// contract is missing, and on any exception, which is logged.
        /// </summary>
        private List<string> GetFieldGroups(JObject getDocumentationObject, JToken endPoint)
        {
            var fieldGroups = new List<string>();
            try
            {
                var endPointParameters = endPoint.SelectToken("Request.Parameters");
                var fieldGroupsProperty = endPointParameters.FirstOrDefault(param => Convert.ToString(param.SelectToken("Name")) == "FieldGroups");
                if (fieldGroupsProperty != null)
                {
                    var fieldGroupParameterLinId = Convert.ToString(fieldGroupsProperty.SelectToken("PropertyType.LinkId"));
                    if (!String.IsNullOrEmpty(fieldGroupParameterLinId))
                    {
                        var dataTypeContracts = getDocumentationObject["DataTypeContracts"].ToList();
                        var requiredContract = dataTypeContracts.FirstOrDefault(contract => string.Compare(Convert.ToString(contract["PropertyType"]["LinkId"]), fieldGroupParameterLinId) == 0);
                        if (requiredContract != null)
                        {
                            var members = requiredContract.SelectToken("Members").ToList();
                            members.ForEach(member =>
                            {
                                fieldGroups.Add(Convert.ToString(member.SelectToken("Name")));
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"Could not get field group for {endPoint.SelectToken("Url.Complete")}", e);
            }
            return fieldGroups;
        }

        /// <summary>
        /// Same lookup as GetFieldGroups with one more hop. The Arguments parameter's contract is
        /// found first, and the FieldGroups member inside it supplies the LinkId of the contract
        /// whose member names are returned. The list is empty when any link is missing, or on a
        /// logged exception.
        /// </summary>
        private List<string> GetFieldGroupsForSubscriptionEndpoint(JObject getDocumentationObject, JToken endPoint)
        {
            var fieldGroups = new List<string>();
            try
            {
                var endPointParameters = endPoint.SelectToken("Request.Parameters");
                var arguments = endPointParameters.FirstOrDefault(param => Convert.ToString(param.SelectToken("Name")) == "Arguments");
                if (arguments != null)
                {
                    var argumentParameterLinkId = Convert.ToString(arguments.SelectToken("PropertyType.LinkId"));
                    if (!String.IsNullOrEmpty(argumentParameterLinkId))
                    {
                        var dataTypeContracts = getDocumentationObject["DataTypeContracts"].ToList();
                        var argumentsContract = dataTypeContracts.FirstOrDefault(contract => string.Compare(Convert.ToString(contract["PropertyType"]["LinkId"]), argumentParameterLinkId) == 0);
                        if (argumentsContract != null)
                        {
                            var fildgroupsProperty = argumentsContract.SelectToken("Members").FirstOrDefault(param => Convert.ToString(param.SelectToken("Name")) == "FieldGroups");
                            if (fildgroupsProperty != null)
                            {
                                var fieldGroupParameterLinId = Convert.ToString(fildgroupsProperty.SelectToken("PropertyType.LinkId"));
                                if (!String.IsNullOrEmpty(fieldGroupParameterLinId))
                                {
                                    var requiredContract = dataTypeContracts.FirstOrDefault(contract => string.Compare(Convert.ToString(contract["PropertyType"]["LinkId"]), fieldGroupParameterLinId) == 0);
                                    if (requiredContract != null)
                                    {
                                        var members = requiredContract.SelectToken("Members").ToList();
                                        members.ForEach(member =>
                                        {
                                            fieldGroups.Add(Convert.ToString(member.SelectToken("Name")));
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"Could not get field group for {endPoint.SelectToken("Url.Complete")}", e);
            }
            return fieldGroups;
        }

        /// <summary>
        /// Finds the key property of a subscription's data. It follows the Snapshot response
        /// property to its contract and, if that contract has a Data member, on to Data's contract,
        /// then returns the name of the first member flagged Key. Members without a Key field
        /// convert to false. Any failure is swallowed and yields an empty string; for example, with
        /// no Snapshot property the first indexing throws.
        /// </summary>
        private string GetUniqueIdForEndPoint(JObject getDocumentationObject, JToken endPoint)
        {
            string defaultUniqueKey = string.Empty;
            try
            {
                var snapShotContractLinkId = Convert.ToString(endPoint["EndpointResponse"]["ResponseProperties"].FirstOrDefault(item => Convert.ToString(item["Name"]) == "Snapshot")["PropertyType"]["LinkId"]);
                if (!string.IsNullOrEmpty(snapShotContractLinkId))
                {
                    var dataTypeContracts = getDocumentationObject["DataTypeContracts"].ToList();
                    var requiredSnapshotContract = dataTypeContracts.FirstOrDefault(contract => string.Compare(Convert.ToString(contract["PropertyType"]["LinkId"]), snapShotContractLinkId) == 0);
                    var dataMember = requiredSnapshotContract["Members"].FirstOrDefault(member => member["Name"].ToString() == "Data");
                    if (dataMember != null)
                    {
                        var dataDTOLinkId = Convert.ToString(dataMember["PropertyType"]["LinkId"]);
                        var member = dataTypeContracts.FirstOrDefault(contract => String.Compare(Convert.ToString(contract["PropertyType"]["LinkId"]), dataDTOLinkId) == 0)["Members"].ToList();
                        var key = member.FirstOrDefault(property => Convert.ToBoolean(property["Key"]));
                        if (key != null)
                            defaultUniqueKey = Convert.ToString(key["Name"]);
                    }
                    else
                    {
                        var key = requiredSnapshotContract["Members"].FirstOrDefault(property => Convert.ToBoolean(property["Key"]));
                        if (key != null)
                            defaultUniqueKey = Convert.ToString(key["Name"]);
                    }
                }
            }
            catch (Exception)
            {
            }
            return defaultUniqueKey;
        }

        /// <summary>
        /// Maps a request URL back to a cached subscription endpoint and returns its unique key
        /// property, or an empty string. Each subscription endpoint URL has its first
        /// "?$top={$top}" removed and matches when it is a substring of url. For example,
        /// "a/subscriptions?$top={$top}" becomes "a/subscriptions" and matches any url containing
        /// that text.
        /// </summary>
        public string GetUniqueIdForEndPoint(string url)
        {
            string stringToRemove = "?$top={$top}";
            EndPoint requiredEndPoint = null;
            _serviceGroups.SelectMany(sg => sg.Services).SelectMany(srvc => srvc.EndPoints).Where(item => item.EndPointType == HttpVerb.Subscription).ToList()
                .ForEach(endpoint =>
                {
                    var endPointUrl = endpoint.EndPointUrl;
                    if (endPointUrl.Contains(stringToRemove))
                    {
                        int k = endPointUrl.IndexOf(stringToRemove);
                        endPointUrl = endPointUrl.Remove(k, stringToRemove.Length);
                    }
                    // Later matches overwrite earlier ones, so when several endpoints match, the
                    // last one enumerated wins, and bag order is unspecified.
                    if (url.Contains(endPointUrl))
                    {
                        requiredEndPoint = endpoint;
                    }
                });
            if (requiredEndPoint != null && !string.IsNullOrEmpty(requiredEndPoint.UniquePropertyID))
            {
                return requiredEndPoint.UniquePropertyID;
            }
            return string.Empty;
        }

        /// <summary>
        /// Lists the dotted column paths that a response can fill. It first maps each non-array
        /// contract's LinkId to its members. A duplicate LinkId keeps the first members seen,
        /// because the update callback returns the existing value, and a contract whose add throws,
        /// such as one with a null LinkId, is skipped. GET endpoints expand the response contract
        /// itself; subscriptions go through its Snapshot member and, when present, the snapshot
        /// contract's Data member.
        /// </summary>
        private List<string> GetColumnsForEndPoint(JObject jsonEndPoint, HttpVerb endpointType, List<DocumentationContracts> dataTypeContracts)
        {
            // Null-conditional access leaves responseTypeLinkId null when any level is missing.
            var responseTypeLinkId = jsonEndPoint["EndpointResponse"]?["ResponseTypeLinkContract"]?["LinkId"]?.ToString();
            ConcurrentDictionary<string, List<Member>> linkIDToMemeberMapping = new ConcurrentDictionary<string, List<Member>>();
            foreach (var item in dataTypeContracts)
            {
                try
                {
                    if (!item.IsArray)
                    {
                        linkIDToMemeberMapping.AddOrUpdate(item.PropertyType.LinkId, item.Members, (key, value) => { return value; });
                    }
                }
                catch (Exception) { }
            }
            var columns = new List<string>();
            switch (endpointType)
            {
                case HttpVerb.Get:
                    {
                        // When several non-array contracts share the response LinkId,
                        // LastOrDefault takes the last one.
                        var getContractColumns = dataTypeContracts.LastOrDefault(contract => !contract.IsArray && contract.PropertyType.LinkId == responseTypeLinkId);
                        if (getContractColumns != null)
                        {
                            var membersOfContracts = getContractColumns.Members.ToList();
                            columns = GetColumnPaths(membersOfContracts, linkIDToMemeberMapping);
                        }
                    }
                    break;
                case HttpVerb.Subscription:
                    {
                        var snapshotContract = dataTypeContracts.LastOrDefault(contract => !contract.IsArray && contract.PropertyType.LinkId == responseTypeLinkId);
                        if (snapshotContract != null)
                        {
                            // Every member named Snapshot is processed, but each pass overwrites
                            // columns, so the last one decides the result.
                            var snapshots = snapshotContract.Members.FindAll(p => p.Name == "Snapshot");
                            foreach (var snapshot in snapshots)
                            {
                                var snapshotLinkId = snapshot.PropertyType.LinkId;
                                // If the snapshot contract has a Data member, the lookup below
                                // moves to Data's contract. Otherwise it finds the snapshot
                                // contract again and its own members become the columns.
                                snapshotContract = dataTypeContracts.FirstOrDefault(contract => contract.PropertyType.LinkId == snapshotLinkId);
                                if (snapshotLinkId != null && snapshotContract != null)
                                {
                                    foreach (var item in snapshotContract.Members)
                                    {
                                        if (item.Name == "Data")
                                        {
                                            snapshotLinkId = item.PropertyType.LinkId;
                                        }
                                    }
                                }
                                snapshotContract = dataTypeContracts.FirstOrDefault(contract => contract.PropertyType.LinkId == snapshotLinkId);
                                if (snapshotLinkId != null && snapshotContract != null)
                                {
                                    // Array-typed members are left out at this level, so a
                                    // subscription's columns come only from scalar and object
                                    // members.
                                    var members = snapshotContract.Members.Where(item => !item.PropertyType.Name.Contains("[]")).ToList();
                                    columns = GetColumnPaths(members, linkIDToMemeberMapping);
                                }
                            }
                        }
                    }
                    break;
            }
            return columns;
        }

        /// <summary>
        /// Reports the flag set by LoadCache. It is set just before OnCacheLoaded is raised, so it
        /// can read true while handlers are still running.
        /// </summary>
        internal bool CacheLoaded()
        {
            return _cacheLoaded;
        }

        /// <summary>
        /// Expands a contract's members into column paths. Object-typed members are expanded
        /// through the LinkId map, with the member name as prefix plus "[]" for arrays. A
        /// KeyValuePair array gives two paths, other arrays one "Name[]" path, and plain members
        /// their name. For example, members Id (Int32) and Quote, linked to a contract with Bid and
        /// Ask, give "Id", "Quote.Bid" and "Quote.Ask".
        /// </summary>
        private List<string> GetColumnPaths(List<Member> tokenList, ConcurrentDictionary<string, List<Member>> mappedLinkIds)
        {
            var properties = new List<string>();
            foreach (var token in tokenList)
            {
                PropertyType propertyType = token.PropertyType;
                if (!String.IsNullOrEmpty(propertyType.LinkId))
                {
                    properties.AddRange(GetColumnPaths(propertyType.LinkId, mappedLinkIds, token.PropertyType.Name.Contains("[]") ? token.Name + "[]" : token.Name));
                }
                else if (propertyType.Name == "KeyValuePair []")
                {
                    // For example, a member Tags of type "KeyValuePair []" gives "Tags[].Key" and
                    // "Tags[].Value".
                    properties.Add((token.Name + "[].Key"));
                    properties.Add((token.Name + "[].Value"));
                }
                else if (propertyType.Name.EndsWith("[]"))
                {
                    // At this level any unlinked array counts, whether or not its type is in
                    // _primitiveTypesArrayList.
                    properties.Add(token.Name + "[]");
                }
                else
                {
                    properties.Add(token.Name);
                }
            }
            return properties;
        }



        /// <summary>
        /// Expands the contract behind linkId under the prefix name, recursing into linked members.
        /// A LinkId not in the map, such as an array contract's, adds nothing. Exceptions are
        /// logged, and the paths gathered so far are returned.
        /// </summary>
        private List<string> GetColumnPaths(string linkId, ConcurrentDictionary<string, List<Member>> mappedLinkIds, string name = "")
        {

            List<Member> data;
            List<string> properties = new List<string>();
            try
            {
                if (mappedLinkIds.TryGetValue(linkId, out data))
                {
                    foreach (var token in data)
                    {
                        PropertyType propertyType = token.PropertyType;
                        // The array check comes first. An array member is added only when it is
                        // linked, which recurses as "name.Member[]", or when its trimmed type is
                        // in the primitive list; e.g. Tags of "String []" under prefix "Info"
                        // gives "Info.Tags[]".
                        if (propertyType.Name.Contains("[]"))
                        {
                            if (!String.IsNullOrEmpty(propertyType.LinkId))
                            {
                                properties.AddRange(GetColumnPaths(propertyType.LinkId, mappedLinkIds, name + "." + token.Name + "[]"));
                            }
                            else if (_primitiveTypesArrayList.Any(primitiveTypeArrayName => (propertyType.Name.Trim().Equals(primitiveTypeArrayName))))
                            {
                                properties.Add(name + "." + token.Name + "[]");
                            }
                        }
                        else if (((propertyType.LinkId != null) && (propertyType.LinkId == linkId)))
                        {
                            // A member linking back to linkId itself adds just the prefix as a
                            // column, and the break skips this contract's later members, so
                            // recursion into the same LinkId never starts.
                            properties.Add(name);
                            break;
                        }
                        else if (propertyType.LinkId != null)
                        {
                            // Object member: recurses with the path extended, e.g. prefix "Quote"
                            // and a linked member Last recurse with prefix "Quote.Last".
                            properties.AddRange(GetColumnPaths(propertyType.LinkId, mappedLinkIds, name + "." + token.Name));
                        }
                        else
                        {
                            // Plain member: e.g. prefix "Quote" and member Bid give "Quote.Bid".
                            properties.Add(name + "." + token.Name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"Documentation parsing error for link id {linkId}: {e}");
            }
            return properties;
        }
    }
}
