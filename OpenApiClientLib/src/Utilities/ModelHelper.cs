/*
 * Reads values from dynamic JSON payloads and typed models: the first element's ReferenceId,
 * whether a named property exists, and a case-insensitive pick of chosen properties into a
 * dictionary.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace OpenApiClientLib.Utilities
{
    public class ModelHelper
    {
        public static string GetReferenceId(dynamic data)
        {
            // Only the first element is read, so data must be non-empty and indexable.
            return (string)data[0].ReferenceId;
        }

        public static bool IsPropertyExist(dynamic dynamicObj, string property)
        {
            if(dynamicObj == null)
            {
                return false;
            }

            // An argument that is not a JObject throws InvalidCastException at this cast.
            if(((JObject)dynamicObj).Property(property) == null)
            {
                return false;
            }

            return true;
        }

        public static bool IsPropertyExist(ExpandoObject expandoObject, string property)
        {
            return ((IDictionary<string, object>)expandoObject).ContainsKey(property);
        }


        /// <summary>
        /// Get raw object data as dictionary.
        /// API is case insensitive for properties and this method handles that.
        /// </summary>
        /// <typeparam name="T">Type of model</typeparam>
        /// <param name="obj">Model</param>
        /// <param name="propertyNames">Property names to get from object.</param>
        public static Dictionary<string, dynamic> GetPropertiesAsDictionary<T>(T obj, string[] propertyNames)
        {
            var result = new Dictionary<string, dynamic>();
            var propertyInfo = typeof(T).GetProperties().ToList();

            foreach (var propName in propertyNames)
            {
                // Names match after lower-casing, so "referenceid" finds ReferenceId; First throws
                // InvalidOperationException when nothing matches.
                var prop = propertyInfo.ToList().First(p => p.Name.ToLowerInvariant() == propName.ToLowerInvariant());
                var value = prop.GetValue(obj);
                if (value == null)
                {
                    // Keys use the declared property name, so asking for "Id" and "id" together
                    // makes Add throw ArgumentException; null values become empty strings.
                    result.Add(prop.Name, string.Empty);
                }
                else
                {
                    result.Add(prop.Name, value);
                }
            }

            return result;
        }
    }
}
