/*
 * String helpers that reshape loosely written key/value text into quoted or JSON form.
 * ConvertCsvToQuotedStrings wraps items, or their keys and values, in single quotes.
 * KeyValueToJson walks the text one character at a time, copying brackets and separators and
 * wrapping every other run of characters in double quotes. It then checks the result with Json.NET
 * and, if the result does not parse, returns Json.NET's rendering of the original input.
 * ToKeyValueDictionary splits text on commas and colons, and ToKeyValueJsonString builds a JSON
 * member list from that dictionary.
 */
using System;
using System.Text;
using OpenApiClientLib.Enum;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace ZenreVex.Utilities
{
    static class StringExtensions
    {
        /// <summary>
        /// Example with separators ',' and ':': input ab:12, cd gives 'ab':'12',' cd'. The second
        /// item has no colon, so it is quoted whole without trimming.
        /// </summary>
        internal static string ConvertCsvToQuotedStrings(this string input, char seperator, char keyvalueSeperator)
        {
            StringBuilder quotedString = new StringBuilder(string.Empty);
            var singleQuote = '\'';
            var arArguments = input.Split(new[] { seperator });

            for (int index = 0; index < arArguments.Length; index++)
            {
                var item = arArguments[index];
                var keyvaluePair = item.Split(new[] { keyvalueSeperator });

                //Add quotes only for the non-numeric strings
                if (keyvaluePair.Count() == 2)
                {
                    for (int i = 0; i < keyvaluePair.Length; i++)
                    {
                        keyvaluePair[i] = keyvaluePair[i].Trim();

                        // A trimmed part is quoted only when it is at least two characters long
                        // and neither starts nor ends with a single quote. Numbers are quoted too,
                        // and a one-character part such as 1 stays bare. An empty part throws
                        // here.
                        if (keyvaluePair[i][0] != singleQuote
                            && keyvaluePair[i].Length - 1 > 0
                            && keyvaluePair[i][keyvaluePair[i].Length - 1] != singleQuote)
                        {
                            keyvaluePair[i] = string.Format("{0}{1}{0}", singleQuote, keyvaluePair[i].Trim());
                        }
                    }

                    quotedString.Append(string.Join(keyvalueSeperator.ToString(), keyvaluePair));
                }
                else
                {
                    // Items that don't split into exactly two parts are quoted whole and
                    // untrimmed, even when they already carry quotes.
                    quotedString.Append(string.Format("{0}{1}{0}", singleQuote, item));
                }

                //Dont add seperator char at the end
                if (index != arArguments.Length - 1)
                {
                    quotedString.Append(seperator);
                }
            }

            return quotedString.ToString();
        }

        internal static string KeyValueToJson(this string input)
        {
            // Keeps the unmodified input for the fallback parse in TryParseJSON.
            var data = input.Clone().ToString();

            StringBuilder jsonResult = new StringBuilder(string.Empty);

            try
            {
                //Remove space,comma & non-visible characters
                input = input.Replace('\'', ' ').Replace('"', ' ');
                // Both quote kinds were turned into spaces above, so spaces are copied through
                // along with these characters, and any other character starts a token.
                List<char> listOfSpecialChars = new List<char>() { '{', '}', '[', ']', ',', ':', ' ' };

                for (int i = 0; i < input.Length; i++)
                {
                    //To remove &nbsp and trim the input
                    while (input[i] == 160)
                    {
                        i++;
                        if (i > 1000)
                        {
                            break;
                        }
                    }

                    if (listOfSpecialChars.Exists(p => p == input[i]))
                    {
                        jsonResult.Append(input[i]);
                    }
                    else
                    {
                        //Get the next X index locations and find the min index of (,or:or])
                        var listOfNextIndexLocations = new List<int>() { input.IndexOf(",", i, StringComparison.Ordinal),
                            input.IndexOf(":", i, StringComparison.Ordinal), input.IndexOf("}", i, StringComparison.Ordinal) };

                        // Drops the -1 results, which mean the character was not found after i.
                        var nextIndexLocForSpecialChars = listOfNextIndexLocations.FindAll(p => p > 0);

                        //In the case of dictionaries - last key luckily there is no need/seperator for looping
                        if (nextIndexLocForSpecialChars.Count == 0)
                        {
                            jsonResult.Append("\"");
                            jsonResult.Append(input.Substring(i, input.Length - i));
                            jsonResult.Append("\"");
                            break;
                        }

                        var nextSeperatorChar = nextIndexLocForSpecialChars.Min();

                        jsonResult.Append("\"");

                        // Copies the token up to the nearest separator, dropping spaces. Example:
                        // {a:b} becomes {"a":"b"}.
                        for (int j = i; j < nextSeperatorChar; j++)
                        {
                            if (input[j] != ' ')
                            {
                                jsonResult.Append(input[j]);
                            }
                        }

                        //For the cases of comma with no special chars nextt, skip the loop to the next comma to avoid duplicates
                        //Eg: {"Counter":1,"Comment":"Sep05TradeWithComma:NB LPO:EH_7", "LP":"MORGSTANLMGMTLPO",...}
                        if (input[nextSeperatorChar] == ',')
                        {
                            var nextInput = input.Substring(nextSeperatorChar + 1, input.Length - nextSeperatorChar - 1);
                            var nextSpecialCharIndex = nextInput.IndexOf(':');
                            var nextIndexCommaLocation = nextInput.IndexOf(',');

                            if (nextSpecialCharIndex > nextIndexCommaLocation && nextIndexCommaLocation > 0)
                            {
                                var wordTillSpecialChar = input.Substring(nextSeperatorChar + 1, nextSpecialCharIndex);
                                var lastIndex = wordTillSpecialChar.LastIndexOf(',');

                                jsonResult.Append(',');
                                jsonResult.Append(wordTillSpecialChar.Substring(0, lastIndex));
                                nextSeperatorChar += lastIndex + 1;
                            }
                        }

                        jsonResult.Append("\"");

                        // Setting i to one before the separator lets the loop's increment land on
                        // it, so it is copied as a special character.
                        if (nextSeperatorChar > 0)
                        {
                            //Continue the loop from the commaIndexLocation
                            //Should be the last operation as it updates the index var to skip some portion of the input string for the next iteration
                            i = nextSeperatorChar - 1;
                        }
                    }
                }
            }
            catch { }
            finally
            {
                object parsedJson;
                // Runs even after a caught error. If the built text does not parse, it is replaced
                // by Json.NET's rendering of the original input. If the original does not parse
                // either, that exception leaves the method.
                if (!TryParseJSON(jsonResult.ToString(), data, out parsedJson))
                {
                    jsonResult = new StringBuilder(parsedJson.ToString());
                }
            }

            return jsonResult.ToString();
        }

        /// <summary>
        /// Check if the new input is valid
        /// </summary>
        /// <param name="parsedJSON"></param>
        /// <param name="originalJSON"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool TryParseJSON(string parsedJSON, string originalJSON, out object result)
        {
            // On success the result is the parsed built text; otherwise it is the parsed original,
            // and a failure to parse that throws.
            try
            {
                result = JsonConvert.DeserializeObject<object>(parsedJSON);
                return true;
            }
            catch
            {
                result = JsonConvert.DeserializeObject<object>(originalJSON);
                return false;
            }
        }

        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // Lets callers pick the comparison, such as StringComparison.OrdinalIgnoreCase.
            return source.IndexOf(toCheck, comp) >= 0;
        }

        public static JObject ToJsonObject(this string source)
        {
            // Throws when the text is not a JSON object.
            return JObject.Parse(source);
        }

        /// <summary>
        /// Example: a:1,b:[1,2] gives "a":"1","b":[1,2]. Values containing [ are written raw, and
        /// no surrounding braces are added.
        /// </summary>
        public static string ToKeyValueJsonString(this string argument)
        {
            string defaultKeyValueFormat = "\"{0}\":\"{1}\",", listKeyValueFormat = "\"{0}\":{1},";
            var keyValuePair = argument.ToKeyValueDictionary();
            StringBuilder jsonString = new StringBuilder();
            foreach (var pair in keyValuePair)
            {
                if (pair.Value.Contains("["))
                {
                    jsonString.Append(string.Format(CultureInfo.CurrentCulture, listKeyValueFormat, pair.Key.Trim(), pair.Value.Trim()));
                    continue;
                }

                jsonString.Append(string.Format(CultureInfo.CurrentCulture, defaultKeyValueFormat, pair.Key.Trim(), pair.Value.Trim()));
            }

            if (jsonString.Length > 0)
            {
                // Drops the trailing comma left by the last member.
                return jsonString.ToString(0, jsonString.Length - 1);
            }

            return jsonString.ToString();
        }

        public static Dictionary<string, string> ToKeyValueDictionary(this string argument)
        {
            Dictionary<string, string> jsonKeyValues = new Dictionary<string, string>();

            // Holds the last key seen, so that comma pieces without a colon join its value. Pieces
            // that come before any key are dropped.
            string key = string.Empty;

            // Empty pieces are removed, and keys are not trimmed here; ToKeyValueJsonString trims
            // them.
            foreach (string item in argument.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (item.Contains(":"))
                {
                    var keyValueArray = item.Split(new[] { ":" }, StringSplitOptions.None);
                    key = keyValueArray[0];

                    if (keyValueArray.Count() > 1)
                    {
                        if (!jsonKeyValues.ContainsKey(key))
                        {
                            jsonKeyValues.Add(key, string.Empty);
                        }

                        for (int i = 1; i < keyValueArray.Length; i++)
                        {
                            // Rejoins the pieces after the first colon, so t:10:30 gives the key t
                            // with the value 10:30. A repeated key appends to its value with a
                            // colon in between.
                            jsonKeyValues[key] += jsonKeyValues[key].Length > 0 ? ":" + keyValueArray[i] : keyValueArray[i];
                        }
                    }
                    else
                    {
                        jsonKeyValues.Add(key, string.Empty);
                    }
                }
                else if (jsonKeyValues.ContainsKey(key))
                {
                    // Restores the comma that the split removed. For example, b:[1 followed by 2]
                    // gives b the value [1,2].
                    jsonKeyValues[key] += jsonKeyValues[key].Length > 0 ? "," + item : item;
                }
            }

            return jsonKeyValues;
        }
    }
}
