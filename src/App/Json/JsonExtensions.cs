/*
 * Looks up a property by name anywhere in a JSON object tree. Each search checks the object's own
 * properties first, then walks nested objects depth-first in property order and returns the first
 * match. GetStringValue keeps that match only when it is a non-blank string, and GetNestedObject
 * only when it is an object. Arrays are never entered, so properties inside array elements are not
 * found.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Security.Cryptography;
using App.Text;

namespace App.Json
{
    internal static class JsonExtensions
    {
        public static string GetStringValue(this JObject jObject, string propertyName)
        {
            string result = null;

            // Any exception during the search is swallowed, leaving the result null.
            try
            {
                JToken jt = GetPropertyValueRecursive(jObject, propertyName);

                string strValue = null;

                if (jt != null)
                {
                    // A match of another type, such as a number or object, yields null. The search
                    // does not go on to look for a later string property of the same name.
                    if (jt.Type == JTokenType.String)
                    {
                        strValue = jt.ToString();
                    }
                }

                // Empty or whitespace-only strings count as missing, so a value of "  " returns
                // null.
                if (!StringHelper.IsNullOrBlank(strValue))
                {
                    result = strValue;
                }
            }
            catch { }

            


            return result;
        }

        public static JObject GetNestedObject(this JObject jObject, string propertyName)
        {
            return GetPropertyObjectRecursive(jObject, propertyName);
        }

        private static JToken GetPropertyValueRecursive(JObject jObject, string propertyName)
        {
            JToken jt = null;

            //Find match
            jt = jObject.Properties().FirstOrDefault(x => x.Name == propertyName)?.Value;

            //If not found
            if (jt == null)
            {
                //Iterate properties
                foreach (var prop in jObject.Properties())
                {
                    //Search child jojects
                    if (prop.Value is JObject)
                    {
                        // The whole subtree of an earlier child object is searched before any
                        // later child, so the first match in property order wins.
                        jt = GetPropertyValueRecursive((JObject)prop.Value, propertyName);
                        if (jt != null)
                        {
                            break;
                        }
                    }
                }
            }

            return jt;
        }

        private static JObject GetPropertyObjectRecursive(JObject jObject, string propertyName)
        {
            JToken jt = null;

            //Find match
            jt = jObject.Properties().FirstOrDefault(x => x.Name == propertyName)?.Value;

            // A direct match is returned only when it is an object.
            if (jt != null && jt.Type == JTokenType.Object)
            {
                return (JObject)jt;
            }

            //If not found
            if (jt == null)
            {
                //Iterate properties
                foreach (var prop in jObject.Properties())
                {
                    //Search child jojects
                    if (prop.Value is JObject)
                    {
                        // Children are searched only when the name is absent at this level.
                        jt = GetPropertyObjectRecursive((JObject)prop.Value, propertyName);
                        if (jt != null)
                        {
                            break;
                        }
                    }
                }
            }

            // When a direct match exists but is not an object, the child objects are never
            // searched, and the cast turns the match into null.
            return jt as JObject;
        }
    }
}
