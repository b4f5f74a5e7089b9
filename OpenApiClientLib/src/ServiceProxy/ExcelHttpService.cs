/*
 * Wraps authenticated HTTP calls to a REST service and turns JSON responses into rectangular
 * object arrays for spreadsheet cells. Each verb method resolves an endpoint path against the
 * context's base URI, passes the access token and cookie container to ServiceBase, logs the
 * outcome and returns the raw response. RemoveSubscription instead rewrites the path into a
 * subscription URI and returns a success flag. The static GetObjectResponse overloads map
 * requested comma-separated column paths to cells, handing paths that contain "[]" to the JSON
 * converter service, while ConvertTo2DArray expands such array paths into one row per array
 * element. The static methods use the logger and converter stored by the most recent constructor
 * call, so an instance must exist before they run.
 */
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.JsonService;
using OpenApiClientLib.Models;
using OpenApiClientLib.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OpenApiClientLib.ServiceProxy
{
    public class ExcelHttpService
    {
        /// <summary>
        /// Static, so every new instance overwrites the logger used by all instances and by the
        /// static conversion methods.
        /// </summary>
        private static ILogger _logger;
        /// <summary>
        /// Read afresh on every request for base URI, access token and cookie container, so values
        /// changed on the context after construction are used by later calls.
        /// </summary>
        private readonly ClientContext _clientContext;
        /// <summary>
        /// Created per instance from the supplied helper; every HTTP verb here goes through it, and
        /// OnHttpError forwards to its event.
        /// </summary>
        private readonly ServiceBase serviceBase;
        /// <summary>
        /// Static like the logger and set by each constructor; only the "[]" branch of
        /// GetObjectResponse uses it, and it is stored as passed, without a null check.
        /// </summary>
        private static IJsonConverterService _jsonConverterService;
        /// <summary>
        /// Logger and context are required; the converter and helper are passed on as given.
        /// </summary>
        public ExcelHttpService(ILogger logger, ClientContext clientContext, IJsonConverterService jsonConverterService, IHttpHelper httpHelper)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (clientContext == null)
            {
                throw new ArgumentNullException("clientContext");
            }

            _logger = logger;
            _clientContext = clientContext;
            serviceBase = new ServiceBase(httpHelper);
            _jsonConverterService = jsonConverterService;
        }

        /// <summary>
        /// Raised when a call fails, as ServiceBase raises it.
        /// </summary>
        public event HttpErrorHandler OnHttpError
        {
            // Handlers are attached to the ServiceBase instance rather than stored here, so
            // removal must go through the same service object.
            add { serviceBase.OnHttpError += value; }
            remove { serviceBase.OnHttpError -= value; }
        }

        public async Task<HttpResponseMessage> Get(string endpointUri)
        {
            // Blank or whitespace-only paths are rejected before any URI is built.
            if (string.IsNullOrWhiteSpace(endpointUri))
            {
                throw new ArgumentNullException("endpointUri", "Invalid Uri");
            }
            // A leading slash is removed because relative Uri resolution would start from the host
            // root and discard any path in BaseUri; every "openapi/" occurrence is also removed,
            // so "/openapi/port/v1/clients" becomes "port/v1/clients".
            if (endpointUri.StartsWith("/"))
            {
                endpointUri = endpointUri.Substring(1, endpointUri.Length - 1).Replace("openapi/", "");
            }

            var baseUri = this._clientContext.BaseUri;
            var accessToken = this._clientContext.AccessToken;
            // Standard relative resolution: if BaseUri lacks a trailing slash, its last segment is
            // replaced by the relative path.
            var uri = new Uri(baseUri, endpointUri);
            try
            {
                _logger.Log(LogLevel.Debug, string.Format("Getting data for uri {0}", uri));
                HttpResponseMessage response = await this.serviceBase.GetAsync(uri, accessToken, _clientContext.CookieContainer).ConfigureAwait(false);
                // A non-success status is only logged; the response is still returned for the
                // caller to inspect.
                _logger.Log(response.IsSuccessStatusCode ? LogLevel.Debug : LogLevel.Error,
                    response.IsSuccessStatusCode
                        ? string.Format("Data received successfully for uri {0}", uri)
                        : string.Format("Data could not be  received successfully for uri {0} as the status code is {1} and response is {2}",
                                        uri, response.StatusCode, response));
                return response;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while getting data for uri {0},exception:{1} ", uri, e.Message), e);
                // The exception is logged and rethrown unchanged, so callers see the original
                // failure.
                throw;
            }
        }
        /// <summary>
        /// Returns object though both paths yield a two-dimensional array; the body is read by
        /// blocking on the task.
        /// </summary>
        public static object GetObjectResponse(HttpResponseMessage response, string parametersList, string url, bool includeEmptyRow = false)
        {
            var jsonResult = response.Content.ReadAsStringAsync().Result;
            // An empty or null body gives a 0 by 0 array without parsing.
            if (string.IsNullOrEmpty(jsonResult))
            {
                _logger.Log(LogLevel.Trace, $"Null json received for {response.RequestMessage.RequestUri}");
                return new object[0, 0];
            }

            // Delegates with no uniqueId filter, so every row of the response is kept.
            return GetObjectResponse(JToken.Parse(jsonResult), parametersList, "", "", url, includeEmptyRow);
        }

        /// <summary>
        /// Maps each requested path to a column and each response object to a row. Paths containing
        /// "[]" go to the converter service; otherwise a Data-wrapped array, a root array or a
        /// single object is read cell by cell with SelectToken, optionally narrowed to the first
        /// item whose uniqueId property equals uniqueValue.
        /// </summary>
        public static object[,] GetObjectResponse(JToken jtoken, string parametersList, string uniqueId = "", string uniqueValue = "",
            string url = "", bool includeEmptyRow = false)
        {
            // Columns follow the order of the comma-separated list; empty entries are dropped, so
            // "A,,B" gives two columns.
            var parameters = parametersList.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            // This method is used when we are dealing with many/all child property of single root element. In such cases we are unable to identify only those child properties which are called by user in case they are null in response
            if (parameters.Any(p => p.Contains("[]")))
            {
                // A root array is wrapped as "Data", because the converter reads the rows of an
                // object; the caller's token is left as it is.
                if (jtoken is JArray)
                {
                    jtoken = new JObject { { "Data", jtoken.DeepClone() } };
                }

                var actualResponse = jtoken;
                // An object with __count or __next, or with exactly one property, is treated as a
                // wrapper whose Data holds the rows; a wrapped root array always takes this path
                // because its wrapper has one property. Count() on a JObject counts its
                // properties.
                if (jtoken?["__count"] != null || jtoken?["__next"] != null || (jtoken != null && jtoken.Count() == 1))
                {
                    actualResponse = jtoken["Data"];
                }

                // This check follows the null-conditional reads above, so a null token reaches
                // here without throwing and yields a single empty cell.
                if (jtoken == null)
                {
                    return new[,] { { "" } };
                }

                // Each array element is cast to JObject by the foreach, so a non-object element
                // throws InvalidCastException; missing requested properties are added to every row
                // so the converter sees the same columns for each.
                if (actualResponse != null && actualResponse.GetType() == typeof(JArray))
                {
                    if (actualResponse.GetType() == typeof(JArray))
                        foreach (JObject ob in actualResponse)
                        {
                            foreach (var token in parameters)
                            {
                                JsonUtility.AddMissingProperty(ob, token);
                            }
                        }
                }
                else
                {
                    // Otherwise the root itself receives the missing properties, including when
                    // its Data is absent or not an array.
                    foreach (var token in parameters)
                    {
                        JsonUtility.AddMissingProperty(jtoken, token);
                    }
                }


                // The converter gets the whole root, not actualResponse, and its task is waited on
                // through Result.
                return _jsonConverterService.ConvertJsonHierarchyTo2DArray(jtoken, parameters.ToList(), url, uniqueId, uniqueValue).Result;
            }

            // Defaults describe a single object: one row, one column per path.
            var isArrayResponse = false;
            JObject jdata = jtoken as JObject;
            int totalObjects = 1;
            var totalProperties = parameters.Length;

            //In case of some endpoints the response is not in "Data" property.For eg. for endpoint port/ v1/ clients
            if (jdata != null && jdata["Data"] != null)
            {
                totalObjects = (jdata["Data"] as JArray).Count;
                isArrayResponse = true;
            }
            else if (jtoken is JArray)
            {
                totalObjects = (jtoken as JArray).Count;
                isArrayResponse = true;
            }

            // With both filter values set, only the first matching item is kept: the property name
            // is matched ignoring case, while the value is compared by exact string equality. For
            // example uniqueId "id" with uniqueValue "42" matches an item with "Id": 42, as the
            // number reads as the string "42".
            if (isArrayResponse && !string.IsNullOrEmpty(uniqueId) && !string.IsNullOrEmpty(uniqueValue))
            {
                // No need to check/iterate for other elements once filter criteria is met
                var filteredItem = ((jtoken is JArray) ? (JArray)jtoken : (JArray)jdata["Data"]).FirstOrDefault(
                            item => ((JObject)item).GetValue(uniqueId, StringComparison.InvariantCultureIgnoreCase)?.Value<string>() == uniqueValue);
                // No match returns one empty cell rather than an empty array.
                if (filteredItem == null)
                {
                    return new[,] { { "" } };
                }
                else
                {
                    // The matched item becomes the sole object, and isArrayResponse is cleared so
                    // paths are read directly from it rather than through Data[i].
                    jdata = filteredItem as JObject;
                    isArrayResponse = false;
                    totalObjects = 1;
                }
            }

            // The row count is fixed before the loop; an empty Data or root array gives zero rows.
            var result = new object[totalObjects, totalProperties];
            JArray jarray = jtoken as JArray;
            for (int i = 0; i < totalObjects; i++)
            {
                // For a root array each row reads its own element, except under a filter, where
                // jdata already holds the matched item.
                if (jarray != null)
                {
                    if (string.IsNullOrEmpty(uniqueId) || string.IsNullOrEmpty(uniqueValue))
                    {
                        jdata = jarray[i] as JObject;
                    }
                }

                for (int j = 0; j < totalProperties; j++)
                {

                    var token = parameters[j];
                    // For a Data wrapper the path is indexed from the root: row 2 with path
                    // "Amount" reads "Data[2].Amount"; root arrays and single objects use the path
                    // as given.
                    var key = (isArrayResponse && !(jtoken is JArray)) ? $"Data[{i}].{token}" : token;



                    // jdata is null when a root array element is not an object, and then every
                    // cell of that row becomes a space.
                    var val = jdata?.SelectToken(key);

                    if (val == null)
                    {
                        // Missing paths give a single space, not an empty string or null.
                        result[i, j] = " ";
                    }
                    else
                    {
                        // Handling arrays.
                        if (val.GetType() == typeof(JArray))
                        {
                            var arrayVal = val.ToObject<JArray>();
                            // Only the first element of an array value is shown in the cell; an
                            // empty array shows as a missing path does.
                            result[i, j] = arrayVal.Any() ? arrayVal.First().Value<JValue>().Value : " ";
                        }

                        // A plain scalar gives its raw CLR value; an object value matches neither
                        // check and leaves the cell null.
                        if (val.GetType() == typeof(JValue))
                        {
                            JValue value = val.ToObject<JValue>();
                            result[i, j] = value.Value;
                        }
                    }
                }

            }

            //This case will only be triggered when we are trying to get properties from where it is not present in response. for eg. Call port/v1/orders/outrights/295442/350755271 only subscribe properties like OutrightType, OutrightName,ProductKey,State 
            if (totalObjects == 1 & includeEmptyRow)
            {
                int totalPropertyToTake = totalProperties == 1 ? totalProperties + 1 : totalProperties; // For single column/property, excel was producing error so extra space added for scenario like port/v1/timezones?IncludeExtendedProperties=true&columns=BroadcastRate

                object[,] updatedArray = new object[2, totalPropertyToTake];

                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < totalPropertyToTake; j++)
                    {
                        // Cells outside the original result, the whole second row and any added
                        // column, are filled with empty strings; with one path "BroadcastRate" the
                        // result is 2 by 2 holding its value and then three empty strings.
                        if (i < totalObjects && j < totalProperties)
                        {
                            updatedArray[i, j] = result[i, j];
                        }
                        else
                        {
                            updatedArray[i, j] = string.Empty;
                        }
                    }
                }

                return updatedArray;
            }

            return result;
        }

        /// <summary>
        /// Builds rows for a list or single object, turning each "[]" path into one row per array
        /// element. Scalar paths take the first value of an array or the raw scalar; array paths
        /// are first stored as their own text and later replaced, which is how the expansion finds
        /// the cells to fill.
        /// </summary>
        public static object[,] ConvertTo2DArray(JToken jtoken, string[] parameters)
        {
            var arrayResponse = jtoken as JArray;

            if (arrayResponse == null)
            {
                // A single object or scalar is treated as a one-element list so the same loop
                // handles it.
                arrayResponse = new JArray { jtoken };
            }

            var totalProperties = parameters.Length;
            List<object[]> listOfObjects = new List<object[]>();

            foreach (var data in arrayResponse)
            {
                if (data != null)
                {
                    object[] row = new object[totalProperties];
                    var i = 0;
                    foreach (var token in parameters)
                    {
                        // The path text is kept as a placeholder; the expansion below compares
                        // cell text against the paths to know which cells to fill.
                        if (token.Contains("[]"))
                        {
                            row[i] = token;
                            i++;
                        }
                        else
                        {
                            var val = data.SelectToken(token);
                            //Handling arrays.
                            if (val != null)
                            {
                                if (val.GetType() == typeof(JArray))
                                {
                                    var arrayVal = val.ToObject<JArray>();
                                    // An empty array falls through to the empty-string case below,
                                    // whereas GetObjectResponse shows a space for it.
                                    if (arrayVal.Any())
                                    {
                                        row[i] = arrayVal.First().Value<JValue>().Value;
                                        i++;
                                        continue;
                                    }
                                }

                                if (val.GetType() == typeof(JValue))
                                {
                                    JValue value = val.ToObject<JValue>();
                                    row[i] = value.Value;
                                    i++;
                                    continue;
                                }
                            }

                            // Reached for a missing path, an empty array or an object value; the
                            // cell becomes an empty string.
                            _logger.Log(LogLevel.Trace, $"Toke is null for {token} with JToken {jtoken}");
                            row[i] = "";
                            i++;
                        }
                    }

                    // Without array paths the row is final.
                    if (!parameters.Any(p => p.Contains("[]")))
                    {
                        listOfObjects.Add(row);
                    }
                    else
                    {
                        var arrayTokens = parameters.Where(p => p.Contains("[]"));
                        List<string> arrayProperty = new List<string>();
                        foreach (var at in arrayTokens)
                        {
                            // The greedy pattern takes the non-space run up to its last "[]", then
                            // the brackets are cut: "Legs[].Amount" gives "Legs" and "Tags[]"
                            // gives "Tags".
                            MatchCollection matches = Regex.Matches(at, @"\S+\[\]");
                            foreach (Match match in matches)
                            {
                                var val = match.Value.Substring(0, match.Value.Length - 2);
                                arrayProperty.Add(val);
                            }
                        }

                        // Paths sharing an array, such as "Legs[].Amount" and "Legs[].Price",
                        // expand it only once.
                        arrayProperty = arrayProperty.Distinct().ToList();

                        // Expansion starts from a copy of the base row, so the placeholders in row
                        // stay intact for the fallback below.
                        List<object[]> newList = new List<object[]> { row.Clone() as object[] };
                        bool toAddMainElement = false;
                        // Each array property multiplies the rows built so far by its element
                        // count: arrays of 2 and 3 elements yield 6 rows. If a property is missing
                        // or empty, newList ends empty and every later property has nothing to
                        // expand, so that data element yields no expansion rows.
                        foreach (var arrayproperty in arrayProperty)
                        {
                            List<object[]> tempList = new List<object[]>(newList);
                            newList = new List<object[]>();
                            // Matching is by substring, so any path containing the property name
                            // joins this list.
                            var reqList = parameters.Where(p => p.Contains(arrayproperty)).ToList();

                            var arrayVal = data.SelectToken(arrayproperty) ?? data.SelectToken(arrayproperty + "s");   //added alternative to handle singular & plural proeprty in arrays for eg. port/v1/fxpricingsources?IncludeExtendedProperties=true&columns=PrimaryCurrencies[Symbol]

                            if (arrayVal != null)
                            {
                                foreach (var valToSet in tempList)
                                {
                                    foreach (var element in arrayVal.ToObject<JArray>())
                                    {
                                        var elementRow = valToSet.Clone() as object[];
                                        for (var j = 0; j < elementRow.Length; j++)
                                        {
                                            // A cell is filled only while it still holds a
                                            // placeholder equal to a path in reqList; cells filled
                                            // for an earlier property no longer match.
                                            var arrayToken = reqList.FirstOrDefault(p => p == Convert.ToString(elementRow[j]));

                                            if (arrayToken != null)
                                            {
                                                // A path ending in "[]" takes the element itself as
                                                // a scalar; otherwise the "prop[]." prefix is
                                                // removed and the remainder names a property of the
                                                // element, so "Legs[].Amount" reads
                                                // element["Amount"], giving null when it is absent.
                                                if (arrayToken.EndsWith("[]"))
                                                {
                                                    elementRow[j] = element?.ToObject<JValue>().Value;
                                                    // Any filled cell marks this data element as
                                                    // expanded, which suppresses the fallback row.
                                                    toAddMainElement = true;
                                                }
                                                else
                                                {
                                                    var toReplace = $"{arrayproperty}[].";
                                                    var token = arrayToken.Replace(toReplace, "");
                                                    elementRow[j] = element?[token]?.ToObject<JValue>().Value;
                                                    toAddMainElement = true;
                                                }
                                            }
                                        }

                                        newList.Add(elementRow);
                                    }

                                }
                            }
                        }


                        if (newList.Any())
                        {
                            listOfObjects.AddRange(newList);
                        }

                        // With no filled cell, one fallback row is built from the base row with
                        // placeholders blanked and added only if some scalar cell is non-empty:
                        // ["7", "Legs[].Amount"] with no Legs gives ["7", ""], while an all-empty
                        // row is dropped.
                        if (!toAddMainElement)
                        {
                            var newCopy = row.Clone() as object[];
                            bool toAddEmptyElement = false;
                            for (int k = 0; k < newCopy.Length; k++)
                            {
                                if (Convert.ToString(newCopy[k]).Contains("[]"))
                                {
                                    newCopy[k] = string.Empty;
                                }

                                if (!toAddEmptyElement && !String.IsNullOrEmpty(Convert.ToString(newCopy[k])))
                                {
                                    toAddEmptyElement = true;
                                }
                            }

                            if (toAddEmptyElement)
                            {
                                listOfObjects.Add(newCopy);
                            }
                        }
                    }
                }
            }

            // Every collected row has totalProperties cells, so copying into the rectangular
            // result reads each one fully.
            object[,] result = new object[listOfObjects.Count, totalProperties];
            for (int x = 0; x < result.GetLength(0); x++)
            {
                for (int y = 0; y < result.GetLength(1); y++)
                {
                    result[x, y] = listOfObjects[x][y];
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a subscription URI from the endpoint and deletes it; failures are logged and
        /// reported as false rather than rethrown.
        /// </summary>
        public async Task<bool> RemoveSubscription(string endpointUri, string referenceId, string contextId)
        {
            if (string.IsNullOrWhiteSpace(endpointUri))
            {
                throw new ArgumentNullException("endpointUri", "Invalid Uri");
            }

            // Everything after the last slash is replaced: "a/v1/prices/list" with context "c1"
            // and reference "r1" becomes "a/v1/prices/subscriptions/c1/r1". The second LastIndexOf
            // finds the slash just appended, so it only adds the ids; a path without any slash
            // starts from "subscriptions/".
            var index = endpointUri.LastIndexOf("/", StringComparison.InvariantCulture);
            endpointUri = endpointUri.Substring(0, index + 1) + "subscriptions/";
            index = endpointUri.LastIndexOf("/", StringComparison.InvariantCulture);
            endpointUri = endpointUri.Substring(0, index + 1) + (contextId + "/" + referenceId);
            var baseUri = this._clientContext.BaseUri;
            var accessToken = this._clientContext.AccessToken;
            // No leading slash or "openapi/" is stripped here, so the rewritten path is resolved
            // as it stands.
            var uri = new Uri(baseUri, endpointUri);
            try
            {
                _logger.Log(LogLevel.Trace, string.Format("Deleting Subscription for uri {0}", uri));
                var response = await this.serviceBase.DeleteAsync(uri, accessToken, _clientContext.CookieContainer).ConfigureAwait(false);
                _logger.Log(response.IsSuccessStatusCode ? LogLevel.Info : LogLevel.Error,
                    response.IsSuccessStatusCode
                        ? string.Format("Subscription deleted successfully for uri {0}", uri)
                        : string.Format("Subscription Deletion failed for uri {0} and response is {1}", uri,
                                        response));
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while removing Subscription {0},exception:{1} ", uri, e.Message), e);
                return false;
            }

        }


        public async Task<HttpResponseMessage> Post(string endpointUri, string body)
        {

            if (string.IsNullOrWhiteSpace(endpointUri))
            {
                throw new ArgumentNullException("endpointUri", "Invalid Uri");
            }

            var accessToken = this._clientContext.AccessToken;
            // Like Get, strips a leading slash and every "openapi/".
            if (endpointUri.StartsWith("/"))
            {
                endpointUri = endpointUri.Substring(1, endpointUri.Length - 1).Replace("openapi/", "");
            }
            var uri = new Uri(_clientContext.BaseUri, endpointUri);
            // The body is parsed before the try block, so malformed JSON throws without being
            // logged here; the parsed object, not the text, is handed to PostAsync.
            object requestBody = Newtonsoft.Json.JsonConvert.DeserializeObject(body);
            try
            {
                _logger.Log(LogLevel.Debug, string.Format("Post call for uri {0}", uri));
                // The full body is logged only at Trace level.
                _logger.Log(LogLevel.Trace, string.Format("Body Data for uri {0} is {1}", uri, body));
                var response = await this.serviceBase.PostAsync(uri, accessToken, requestBody, _clientContext.CookieContainer).ConfigureAwait(false);
                _logger.Log(response.IsSuccessStatusCode ? LogLevel.Info : LogLevel.Error,
                    response.IsSuccessStatusCode
                        ? string.Format("Data successfully posted for uri {0}", uri)
                        : string.Format("Subscription Deletion failed for uri {0} as the status code is {1} and response is {2}",
                                        uri, response.StatusCode, response));


                return response;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while posting data for uri {0},exception:{1} ", uri, e.Message), e);
                throw;
            }
        }

        public async Task<HttpResponseMessage> Put(string endpointUri, string body)
        {
            if (string.IsNullOrWhiteSpace(endpointUri))
            {
                throw new ArgumentNullException("endpointUri", "Invalid Uri");
            }

            var baseUri = this._clientContext.BaseUri;
            var accessToken = this._clientContext.AccessToken;
            // Only the leading slash is removed; unlike Get, Post and Delete, an "openapi/"
            // segment stays in the path.
            if (endpointUri.StartsWith("/"))
            {
                endpointUri = endpointUri.Substring(1, endpointUri.Length - 1);
            }
            var uri = new Uri(baseUri, endpointUri);
            try
            {
                _logger.Log(LogLevel.Trace, string.Format("Updating data for uri {0}", uri));
                // Here the body is parsed inside the try, so malformed JSON is logged and
                // rethrown.
                var response = await this.serviceBase.PutAsync(uri, accessToken, Newtonsoft.Json.JsonConvert.DeserializeObject(body), _clientContext.CookieContainer).ConfigureAwait(false);
                // On failure the response body is read synchronously to include it in the log
                // message.
                _logger.Log(response.IsSuccessStatusCode ? LogLevel.Info : LogLevel.Error,
                    response.IsSuccessStatusCode
                        ? string.Format("Data successfully updated for uri {0}", uri)
                        : string.Format("Data could not be posted successfully for uri {0},{1} as the status code is {2} and response is {3}",
                                        uri, response.Content.ReadAsStringAsync().Result, response.StatusCode, response));
                return response;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while updating data for uri {0},exception:{1} ", uri, e.Message), e);
                throw;
            }
        }

        public async Task<HttpResponseMessage> Patch(string endpointUri, string body)
        {
            if (string.IsNullOrWhiteSpace(endpointUri))
            {
                throw new ArgumentNullException("endpointUri", "Invalid Uri");
            }

            var baseUri = this._clientContext.BaseUri;
            var accessToken = this._clientContext.AccessToken;
            // As in Put, only the leading slash is removed.
            if (endpointUri.StartsWith("/"))
            {
                endpointUri = endpointUri.Substring(1, endpointUri.Length - 1);
            }
            var uri = new Uri(baseUri, endpointUri);
            try
            {
                _logger.Log(LogLevel.Trace, string.Format("Patching data for uri {0}", uri));
                var response = await this.serviceBase.PatchAsync(uri, accessToken, Newtonsoft.Json.JsonConvert.DeserializeObject(body), _clientContext.CookieContainer).ConfigureAwait(false);
                // Success is logged at Debug rather than Info, unlike Put.
                _logger.Log(response.IsSuccessStatusCode ? LogLevel.Debug : LogLevel.Error,
                    response.IsSuccessStatusCode
                        ? string.Format("Data successfully patched for uri {0}", uri)
                        : string.Format("Data could not be patched successfully for uri {0},{1} as the status code is {2} and response is {3}",
                                        uri, response.Content.ReadAsStringAsync().Result, response.StatusCode, response));
                return response;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while patching data for uri {0},exception:{1} ", uri, e.Message), e);
                throw;
            }
        }

        public async Task<HttpResponseMessage> Delete(string endpointUri)
        {
            if (string.IsNullOrWhiteSpace(endpointUri))
            {
                throw new ArgumentNullException("endpointUri", "Invalid Uri");
            }
            var baseUri = this._clientContext.BaseUri;
            var accessToken = this._clientContext.AccessToken;

            // Same path normalization as Get.
            if (endpointUri.StartsWith("/"))
            {
                endpointUri = endpointUri.Substring(1, endpointUri.Length - 1).Replace("openapi/", "");
            }
            var uri = new Uri(baseUri, endpointUri);
            try
            {
                _logger.Log(LogLevel.Debug, string.Format("Deleting data for uri {0}", uri));
                // No body is sent; the response is returned whatever its status, and exceptions
                // are logged and rethrown.
                var response = await this.serviceBase.DeleteAsync(uri, accessToken, _clientContext.CookieContainer).ConfigureAwait(false);
                _logger.Log(response.IsSuccessStatusCode ? LogLevel.Info : LogLevel.Error,
                    response.IsSuccessStatusCode
                        ? string.Format("Data successfully deleted for uri {0} with status code {1}", uri, response.StatusCode)
                        : string.Format("Data could not be deleted successfully for uri {0},{1} as the status code is {2} and response is {3}",
                                        uri, response.Content.ReadAsStringAsync().Result, response.StatusCode, response));
                return response;
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, string.Format("Exception while deleting data for uri {0},exception:{1} ", uri, e.Message), e);
                throw;
            }
        }
    }
}
