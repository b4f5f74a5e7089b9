/*
 * Turns a JSON response into a rectangular table of strings, one column per requested property
 * path. ConvertJsonHierarchyTo2DArray picks a strategy for the URL and may filter a cloned copy,
 * then ReadJsonData walks every leaf once, recording for each requested column the concrete paths
 * it occurs at, the scalar siblings of each such leaf, and each stored value by its full path.
 * Lone array indexers are written as [] to form column names, so Data[3].Bid belongs to column
 * Data[].Bid. The strategy turns these collections into one column-to-path map per row, and
 * PrintJsonDataInTableFormat looks each cell up by path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Contract;
using System.Text.RegularExpressions;

namespace OpenApiClientLib.JsonService
{
    public class JsonConverterService : IJsonConverterService
    {
        private const string PropertySeperator = ".";
        private const string JsonArraySimbol = "[]";
        private const char JsonArrayPostFixSimbol = ']';
        private const string ArrayFirstIndexSimbol = "[0]";
        /// <summary>
        /// Matches an indexer such as [3] only when no other indexer sits right before or after it;
        /// Data[3].Bid becomes Data[].Bid, while the pair in A[0][1] is left as is.
        /// </summary>
        private const string RegexExpresionToFindArray = @"(?<!\[\d+\])(\[\d+\])(?!\[\d+\])";

        private IStrategyProvider _strategyProvider;
        private static Regex _regex;

        static JsonConverterService()
        {
            // Built once in the static constructor and shared by every instance of the service.
            _regex = new Regex(RegexExpresionToFindArray);
        }

        public JsonConverterService(IStrategyProvider strategyProvider)
        {
            _strategyProvider = strategyProvider;
        }

        /// <summary>
        /// Function to decode json to two dimensional array and return
        /// </summary>
        /// <param name="jtoken"></param>
        /// <param name="requestedColumns"></param>
        /// <returns></returns>
        public async Task<object[,]> ConvertJsonHierarchyTo2DArray(
            JToken jtoken,
            List<string> requestedColumns,
            string url,
            string uniqueKey = "",
            string uniqueValue = "")
        {
            // The strategy decides both whether the token is cloned and filtered and how rows are
            // later formed from the collected paths.
            ArrayDataStrategy arrayDatastrategy = _strategyProvider.GetArrayDataStrategy(url);
            JToken jObj = GetTokenForStrategy(arrayDatastrategy, jtoken, uniqueKey, uniqueValue);

            // When the response wraps its rows in a Data property and no requested column already
            // names Data[], every column is prefixed, so "Bid" becomes "Data[].Bid"; the table is
            // then built over these prefixed names.
            if (jObj["Data"] != null && requestedColumns.Count(obj => obj.Contains("Data[]")) == 0)
            {
                List<string> fixedRequestedProperties = new List<string>();
                foreach (string property in requestedColumns)
                {
                    fixedRequestedProperties.Add("Data[]." + property);
                }

                requestedColumns = fixedRequestedProperties;
            }

            // Distinct comes first because ToDictionary throws on a duplicate key; the table still
            // gets one column per entry in requestedColumns, duplicates included. Matching against
            // these names is case-sensitive.
            Dictionary<string, string> requestedProperties = Enumerable.Distinct<string>(requestedColumns).ToDictionary(obj => obj, obj => obj);
            // allColumns holds one single-entry dictionary per column name, mapping it to its
            // concrete paths; allSiblingColumns maps an elder leaf path to its scalar siblings;
            // jsonData maps each stored path to its value text.
            List<Dictionary<string, List<string>>> allColumns = new List<Dictionary<string, List<string>>>();
            Dictionary<string, List<string>> allSiblingColumns = new Dictionary<string, List<string>>();
            List<Dictionary<string, string>> allRowsQuery = new List<Dictionary<string, string>>();
            Dictionary<string, string> jsonData = new Dictionary<string, string>();

            await ReadJsonData(jObj, requestedProperties, allColumns, allSiblingColumns, jsonData);
            // One path list per column, in the order the columns were first met.
            List<List<string>> allColumnsCollection = allColumns.SelectMany(obj => obj.Select(dict => dict.Value)).ToList();

            ///If there is no column present in the data (case of empty data), we don't want to prepare query and return one empty row
            if (allColumns.Count > 0)
            {
                arrayDatastrategy.PrepareJsonQuery(
                    allColumnsCollection, allSiblingColumns, allRowsQuery, string.Empty, 0, new List<string>());
                return PrintJsonDataInTableFormat(requestedColumns, allRowsQuery, jObj, jsonData);
            }
            else
            {
                // The cells of this single row are null, not the empty strings that
                // PrintJsonDataInTableFormat writes.
                return new object[1, requestedColumns.Count]; //Return 2D array with empty values
            }
        }

        /// <summary>
        /// Only a cloning strategy may filter: the copy under Data keeps just the children whose
        /// uniqueKey value, with the name matched regardless of case, equals uniqueValue as text,
        /// and the caller's token stays untouched. A child lacking the key is removed too, since
        /// its lookup gives null. A non-cloning strategy gets the original token and uniqueValue is
        /// ignored.
        /// </summary>
        private JToken GetTokenForStrategy(ArrayDataStrategy dataStrategy, JToken jToken, string uniqueKey, string uniqueValue)
        {
            if (dataStrategy.ShouldDataTokenBeCloned)
            {
                JToken resultToken = jToken.DeepClone();
                if (!string.IsNullOrEmpty(uniqueValue)) {
                    JToken dataChild = resultToken["Data"];
                    if (dataChild == null) { return resultToken; }
                    // ToList collects the matches before any removal, since removing while
                    // enumerating Children() would change the collection being read.
                    List<JToken> foundChildren = dataChild.Children().Where(p => ((JObject)p).GetValue(uniqueKey, StringComparison.InvariantCultureIgnoreCase)?.ToString() != uniqueValue).ToList();
                    foundChildren.ForEach(token => { token.Remove(); });
                }
                return resultToken;
            }
            return jToken;
        }
        /// <summary>
        /// Method to crete result table out of json object and query strings
        /// </summary>
        /// <param name="requestedPrperties"></param>
        /// <param name="allRowsQueries"></param>
        /// <param name="jsonObject"></param>
        /// <returns></returns>
        private object[,] PrintJsonDataInTableFormat(
            List<string> requestedPrperties,
            List<Dictionary<string, string>> allRowsQueries,
            JToken jsonObject,
            Dictionary<string, string> jsonData)
        {
            // One row per row query and one column per requested name, in request order.
            int rows = allRowsQueries.Count;
            int columns = requestedPrperties.Count;

            object[,] resultTable = new object[rows, columns];

            int rowCount = resultTable.GetLength(0);
            int columnCount = requestedPrperties.Count;

            for (int row = 0; row < rowCount; row++)
            {
                Dictionary<string, string> dataQuery = allRowsQueries[row];
                for (int col = 0; col < columnCount; col++)
                {
                    string accessor = string.Empty;
                    string data = string.Empty;
                    // A cell keeps this empty string when the row has no path for the column or
                    // the path has no stored value; a stored null value yields a null cell.
                    resultTable[row, col] = string.Empty;

                    dataQuery.TryGetValue(requestedPrperties[col], out accessor);
                    if (!string.IsNullOrEmpty(accessor))
                    {
                        if (jsonData.TryGetValue(accessor, out data))
                        {
                            resultTable[row, col] = data;
                        }
                    }
                }
            }
            return resultTable;
        }

        /// <summary>
        /// Read all the data of all the property of json object and store it in json data with proper path.
        /// </summary>
        /// <param name="jTokenObject"></param>
        /// <param name="requestedProperties"></param>
        /// <param name="allColumns"></param>
        /// <param name="allSiblingColumns"></param>
        /// <param name="jsonData"></param>
        private async Task ReadJsonData(
            JToken jTokenObject,
            Dictionary<string, string> requestedProperties,
            List<Dictionary<string, List<string>>> allColumns,
            Dictionary<string, List<string>> allSiblingColumns,
            Dictionary<string, string> jsonData)
        {
            // jTokenObject must be a JObject, since the as-cast gives null for anything else.
            JObject jObj = jTokenObject as JObject;
            Dictionary<string, string> allSiblings = new Dictionary<string, string>();
            Dictionary<string, string> siblingsWithoutIndexer = new Dictionary<string, string>();
            // Leaves are tokens with no children: scalar values and empty arrays or objects.
            // Aggregate serves only as an ordered loop; its seed dictionary is returned unchanged
            // and all results go into the outer collections.
            jObj.Descendants().Where(p => p.Count() == 0).Aggregate(new Dictionary<string, string>(), (properties, jToken) =>
            {
                // A leaf already claimed as an elder's sibling has had its value stored, so it is
                // skipped; otherwise FillDataInDictionary would add its path a second time.
                if (!allSiblings.ContainsKey(jToken.Path))
                {
                    var columnName = _regex.Replace(jToken.Path, JsonArraySimbol);
                    // The comparison is case-insensitive through upper-casing. A name first met as
                    // a sibling never becomes its own column; its values are reached through the
                    // sibling list of the elder leaf in the same object.
                    if (!siblingsWithoutIndexer.ContainsKey(columnName.ToUpperInvariant()))
                    {
                        List<string> paths = null;
                        // Each entry in allColumns holds a single column and names are never added
                        // twice, so the first match is the only one.
                        var dict = (from column in allColumns
                                    where column.ContainsKey(columnName)
                                    select column).FirstOrDefault();

                        if (dict != null)
                        {
                            dict.TryGetValue(columnName, out paths);
                        }

                        // A column seen before takes this path without rechecking the request
                        // list, since only requested names are ever added as columns.
                        if (paths != null)
                        {
                            paths.Add(jToken.Path);
                            FindAndAddSiblings(jToken, allSiblingColumns, jToken.Path, jsonData, allSiblings, siblingsWithoutIndexer);
                            FillDataInDictionary(jsonData, jToken.Path, jToken);
                        }
                        else
                        {
                            string path = jToken.Path.Trim();
                            // Only a requested scalar leaf opens a new column, and it becomes the
                            // elder of the other scalars in its object.
                            if (jToken.GetType() == typeof(JValue))
                            {
                                if (requestedProperties.ContainsKey(columnName))
                                {
                                    Dictionary<string, List<string>> newDict = new Dictionary<string, List<string>>()
                                    {
                                        { columnName, new List<string>() { path } }
                                    };
                                    allColumns.Add(newDict);
                                    FindAndAddSiblings(jToken, allSiblingColumns, path, jsonData, allSiblings, siblingsWithoutIndexer);
                                    FillDataInDictionary(jsonData, path, jToken);
                                }
                            }
                            else if (jToken.GetType() == typeof(JArray))
                            {
                                // An empty array leaf such as Data[2].Tags gets [0] appended,
                                // giving column Data[].Tags[]; no value or siblings are stored for
                                // it, so that path has no entry in jsonData. A path already ending
                                // in ] is an empty array held directly in another array and is
                                // skipped.
                                if (path[path.Length - 1] != JsonArrayPostFixSimbol)
                                {
                                    path += ArrayFirstIndexSimbol;
                                    var pathWithoutIndexer = _regex.Replace(path, JsonArraySimbol);
                                    if (requestedProperties.ContainsKey(_regex.Replace(path, JsonArraySimbol)))
                                    {
                                        dict = (from column in allColumns
                                                where column.ContainsKey(pathWithoutIndexer)
                                                select column).FirstOrDefault();

                                        if (dict != null)
                                        {
                                            dict.TryGetValue(pathWithoutIndexer, out paths);
                                        }

                                        if (paths != null)
                                        {
                                            paths.Add(path);
                                        }
                                        else
                                        {
                                            Dictionary<string, List<string>> newDict = new Dictionary<string, List<string>>()
                                            {
                                                { pathWithoutIndexer, new List<string>() { path } }
                                            };
                                            allColumns.Add(newDict);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return properties;
            });
        }

        /// <summary>
        /// Get all siblings and save it in allSiblingColumns dictionary
        /// </summary>
        /// <param name="jValue"></param>
        /// <param name="allSiblingColumns"></param>
        /// <param name="elderProperty"></param>
        /// <param name="jsonData"></param>
        /// <param name="allSiblings"></param>
        /// <param name="allSiblingWithoutIndexer"></param>
        /// <returns></returns>
        private Dictionary<string, List<string>> FindAndAddSiblings(
            JToken jValue,
            Dictionary<string, List<string>> allSiblingColumns,
            string elderProperty,
            Dictionary<string, string> jsonData,
            Dictionary<string, string> allSiblings,
            Dictionary<string, string> allSiblingWithoutIndexer)
        {
            // Gets or creates the elder's sibling list; repeated calls for the same elder append
            // to it.
            List<string> siblingList;
            if (!allSiblingColumns.TryGetValue(elderProperty, out siblingList))
            {
                siblingList = new List<string>();
                allSiblingColumns[elderProperty] = siblingList;
            }

            // A scalar inside an array has no named siblings, so its list stays empty; otherwise
            // the parent is the leaf's JProperty and its parent the enclosing object.
            if (jValue.Parent.GetType() != typeof(JArray))
            {
                var jProperty = (JProperty)jValue.Parent;
                // Scalars before the elder count too: a later element may hold its properties in
                // another order, e.g. when a missing one was added at its end.
                foreach (JProperty next in jProperty.Parent.Children())
                {
                    // Only scalar neighbours count; nested arrays and objects are reached as
                    // leaves of their own.
                    if (next != jProperty && next.Value.GetType() != typeof(JArray)
                        && next.Value.GetType() != typeof(JObject))
                    {
                        siblingList.Add(next.Path);
                        // The first elder to reach a path keeps it. Because that elder claims
                        // every other scalar in the object, those leaves are skipped as elders
                        // themselves.
                        if (!allSiblings.ContainsKey(next.Path))
                        {
                            allSiblings[next.Path] = elderProperty;
                        }

                        // Upper-cased and indexer-free, so ReadJsonData skips a later leaf of this
                        // name at any index and in any casing; the first path recorded is kept.
                        string columnName = _regex.Replace(next.Path, JsonArraySimbol).ToUpperInvariant();
                        if (!allSiblingWithoutIndexer.ContainsKey(columnName))
                        {
                            allSiblingWithoutIndexer.Add(columnName, next.Path);
                        }
                        FillDataInDictionary(jsonData, next.Path, next);
                    }
                }
            }
            return allSiblingColumns;
        }

        /// <summary>
        /// Fill data of json property in a dictionary of json property and its data with proper path
        /// </summary>
        /// <param name="jsonData"></param>
        /// <param name="key"></param>
        /// <param name="data"></param>
        private void FillDataInDictionary(Dictionary<string, string> jsonData, string key, JToken data)
        {
            // If the token is neither a JProperty nor a JValue the cast throws, the catch swallows
            // it, and the path is still stored with an empty string.
            string item = string.Empty;
            try
            {
                if (data is JProperty)
                {
                    item = ((JProperty)data).Value?.ToString();
                }
                else
                {
                    item = ((JValue)data).Value?.ToString();
                }
            }
            catch
            { }

            // Dictionary.Add throws on a repeated path, so each path must reach here only once. A
            // JSON null read through the JValue branch is stored as null.
            jsonData.Add(key, item);
        }
    }

}
