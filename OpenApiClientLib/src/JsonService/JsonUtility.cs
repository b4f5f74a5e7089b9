/*
 * Adds properties that a JSON snapshot lacks, giving each new leaf an empty-string value. A path
 * is read as a plain name, a dotted object path or a path whose segments carry []; the public
 * entry picks the kind, and the private overload dispatches to AddMissingObject or
 * AddMissingArray, which call back into it for the remaining segments. New objects and array
 * elements start as a {"Template":""} placeholder, which is removed once a real property has been
 * added beside it. The snapshot is changed in place and the same instance is returned.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenApiClientLib.JsonService
{
    /// <summary>
    /// Utility class for all json class
    /// </summary>
    public static class JsonUtility
    {

        /// <summary>
        /// static property to identify template property name
        /// </summary>
        private const string TemplatePropertyName = "Template";

        /// <summary>
        /// Template json string for array to identify if it is empty
        /// </summary>
        private const string TemplateJsonString = "{\"Template\":\"\"}";

        /// <summary>
        /// Enum holding data for different types of property, which will be used in process of adding new missing property
        /// </summary>
        internal enum TokenType
        {
            Property,
            Object,
            ObjectArray
        }

        /// <summary>
        /// Any [ makes an array path, otherwise any dot makes an object path: Data[].Bid is
        /// ObjectArray, Quote.Bid is Object, Bid is Property.
        /// </summary>
        public static JToken AddMissingProperty(JToken snapshot, string property)
        {
            TokenType propertyType = TokenType.Property;
            if (property.Contains("["))
            {
                propertyType = TokenType.ObjectArray;
            }
            else if (property.Contains("."))
            {
                propertyType = TokenType.Object;
            }

            return AddMissingProperty(snapshot, property, propertyType);
        }

        private static JToken AddMissingProperty(JToken snapshot, string property, TokenType propertyType)
        {
            try
            {
                property = property.Trim();
                // Rechecked because recursive calls pass a type explicitly, and a rest path such
                // as Items[].X sent as Object must still take the array branch.
                if (property.Contains("[]"))
                {
                    propertyType = TokenType.ObjectArray;
                }

                if (propertyType == TokenType.Property)
                {
                    // Appended after the last child, so the existing order is kept and the new
                    // name comes last; an empty object has no Last and takes Add instead. A
                    // placeholder, if present, is dropped once the real property sits beside it.
                    if (snapshot[property] == null)
                    {
                        if (snapshot.Last == null)
                        {
                            ((JObject)snapshot).Add(new JProperty(property, string.Empty));
                        }
                        else
                        {
                            snapshot.Last.AddAfterSelf(new JProperty(property, string.Empty));
                        }

                        JsonUtility.RemoveTemplateObject(snapshot, JsonUtility.TemplatePropertyName);
                    }
                }

                else if (propertyType == TokenType.Object)
                {
                    //check property is present
                    var prop = snapshot.SelectToken(property);
                    if (prop == null)
                    {
                        AddMissingObject(snapshot, property, propertyType);
                    }
                }

                else if (propertyType == TokenType.ObjectArray)
                {
                    // A path made only of dots yields no segments and is left alone.
                    string[] kids = property.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    if (kids.Count() > 0)
                    {
                        AddMissingArray(snapshot, property, propertyType);
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Every exception is rethrown unchanged, so callers see the original failure, and
                // the snapshot may already be partly extended.
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }

            return snapshot;
        }

        /// <summary>
        /// Creates the first segment as a placeholder object if it is absent, then fills the rest.
        /// Example "A.B": A becomes {"Template":""}, then B="" is added and Template is removed.
        /// For "A.B.C", the recursive call builds B with C, so the later Property call for B finds
        /// it already present, and A's placeholder is removed after it.
        /// </summary>
        private static JToken AddMissingObject(JToken snapshot, string property, TokenType propertyType)
        {
            JToken snapShotToUse = snapshot;
            property = property.Trim();
            string[] childProperties = property.Split(
                new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            var token = snapshot as JObject;

            if (childProperties.Count() > 0)
            {
                childProperties[0] = childProperties[0].Trim();
                if (token.SelectToken(childProperties[0]) == null)
                {
                    token.Add(childProperties[0], JObject.Parse(TemplateJsonString));
                }

                JToken snapshotBranch = snapShotToUse.SelectToken(childProperties[0]);
                if (childProperties.Count() > 1)
                {
                    snapShotToUse = token;
                    if (childProperties.Count() > 2)
                    {
                        //recusive part
                        AddMissingProperty(
                            snapshotBranch,
                            string.Join(
                                ".",
                                childProperties.Skip(1)),
                            TokenType.Object);
                        JsonUtility.RemoveTemplateObject(snapshotBranch, JsonUtility.TemplatePropertyName);
                    }

                    AddMissingProperty(
                        snapshotBranch,
                        childProperties[1].Trim(),
                        TokenType.Property);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Handles a path whose first segment is an array by giving every element the rest of the
        /// path; a plain first segment is created as an object and the rest is recursed into it.
        /// Example: "Data[].Bid" on {"Data":[]} adds a placeholder element, appends Bid, then drops
        /// the placeholder, giving {"Data":[{"Bid":""}]}.
        /// </summary>
        private static JToken AddMissingArray(JToken snapshot, string property, TokenType propertyType)
        {
            JToken snapShotToUse = snapshot, token = snapshot;
            string[] childProperties = property.Split(
                                            new[] { "." },
                                            StringSplitOptions.RemoveEmptyEntries);

            if (childProperties.Count() > 0)
            {
                childProperties[0] = childProperties[0].Trim();
                if (childProperties[0].Contains("[]"))
                {
                    string arrayProperty = childProperties[0].Replace("[]", string.Empty);

                    token = snapShotToUse.SelectToken(arrayProperty);

                    if (token == null)
                    {
                        // A new array gets a placeholder element only when a child path follows,
                        // so a bare "Tags[]" creates an empty array.
                        var jArray = new JArray();
                        if (childProperties.Count() > 1)
                        {
                            jArray.Add(JObject.Parse(TemplateJsonString));
                        }
                        snapShotToUse[arrayProperty] = jArray;
                    }

                    token = snapShotToUse[arrayProperty];

                    // An array that already existed but is empty also gets a placeholder, so the
                    // loop below has an element to fill.
                    if (token.Count() == 0)
                    {
                        if (childProperties.Count() > 1)
                        {
                            (token as JArray).Add(JObject.Parse(TemplateJsonString));
                        }
                    }
                    // Each element receives the missing child at its end; elements that already
                    // have it are unchanged.
                    foreach (var item in token)
                    {
                        if (childProperties.Count() > 2)
                        {
                            //recusive part
                            AddMissingProperty(
                                item,
                                string.Join(
                                    ".",
                                    childProperties.Skip(1)),
                                TokenType.Object);
                        }
                        else if (childProperties.Count() > 1)
                        {
                            AddMissingProperty(item, childProperties[1].Trim(), TokenType.Property);
                        }
                        // In the deeper case the recursion adds into the element without touching
                        // its placeholder, so the placeholder is removed here.
                        JsonUtility.RemoveTemplateObject(item, JsonUtility.TemplatePropertyName);
                    }
                }
                else
                {
                    // Plain first segment, e.g. "A.B[].C": A is created as a placeholder object if
                    // absent, "B[].C" is added inside it as an array path, and A's placeholder is
                    // dropped, giving {"A":{"B":[{"C":""}]}}.
                    token = AddMissingProperty(token, childProperties[0], TokenType.Object);
                    token = token.SelectToken(childProperties[0]);
                    AddMissingProperty(
                        token,
                        string.Join(
                            ".",
                            childProperties.Skip(1)),
                        TokenType.ObjectArray);
                    JsonUtility.RemoveTemplateObject(token, JsonUtility.TemplatePropertyName);
                }
            }

            return snapshot;
        }


        /// <summary>
        /// Remove template object from json
        /// </summary>
        /// <param name="token"></param>
        /// <param name="templatePropertyName"></param>
        private static void RemoveTemplateObject(JToken token, string templatePropertyName)
        {
            // SelectToken finds the placeholder's value, and its Parent is the JProperty, so
            // removing that drops name and value together; only a direct child named Template is
            // affected.
            if (token.SelectToken(templatePropertyName) != null)
            {
                token.SelectToken(templatePropertyName).Parent.Remove();
            }
        }

    }
}
