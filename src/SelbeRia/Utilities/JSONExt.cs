/*
 * Extension helpers that read typed values from Newtonsoft JObject properties, falling back to
 * defaults instead of throwing when a property is missing or has the wrong token type. Other
 * helpers turn token sequences into JArrays and add a token to an array only when no equal one is
 * present. Equality is judged by comparing compact JSON text.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia
{
    public static class JSONExt
    {
        /// <summary>
        /// Returns null when the property is absent or its value is not an object, e.g. a string or
        /// an array.
        /// </summary>
        public static JObject GetJObject(this JObject jo, string propName)
        {
            JObject result = null;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                JObject j = jp.Value as JObject;
                if (j != null)
                {
                    result = j;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a new array by enumerating list once; the IQueryable overload below does the
        /// same, so its query runs inside the loop.
        /// </summary>
        public static JArray ToJArray(this IEnumerable<JToken> list)
        {
            JArray ja = new JArray();

            foreach (JToken jt in list)
            {
                ja.Add(jt);
            }

            return ja;
        }

        public static JArray ToJArray(this IQueryable<JToken> list)
        {
            JArray ja = new JArray();

            foreach (JToken jt in list)
            {
                ja.Add(jt);
            }

            return ja;
        }

        /// <summary>
        /// Unlike GetJObject, a missing or non-array property yields a new empty JArray that is not
        /// attached to jo, so adding to it leaves jo unchanged.
        /// </summary>
        public static JArray GetJArray(this JObject jo, string propName)
        {
            JArray jar = new JArray();
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                JArray j = jp.Value as JArray;
                if (j != null)
                {
                    jar = j;
                }
            }
            return jar;
        }

        /// <summary>
        /// Each element is converted with its ToString; a missing or non-array property gives an
        /// empty list.
        /// </summary>
        public static List<string> GetStringList(this JObject jo, string propName)
        {
            List<string> r = new List<string>();
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                JArray j = jp.Value as JArray;
                if (j != null)
                {
                    foreach (JToken t in j)
                    {
                        r.Add(t + "");
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Parses the value's text with bool.TryParse, so "true" or "True" give true and anything
        /// else, including a missing property, gives false.
        /// </summary>
        public static bool GetBoolean(this JObject jo, string propName)
        {
            bool r = false;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                bool.TryParse(jp.Value.ToString(), out r);
            }
            return r;
        }

        /// <summary>
        /// Returns null only when the property is absent.
        /// </summary>
        public static string GetString(this JObject jo, string propName)
        {
            string r = null;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                r = (jp.Value + "");
            }
            return r;
        }

        /// <summary>
        /// Uses int.TryParse on the value text, so missing, non-integer (e.g. "3.5") or
        /// out-of-range values all give 0.
        /// </summary>
        public static int GetInt(this JObject jo, string propName)
        {
            int r = 0;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                int.TryParse(jp.Value.ToString(), out r);
            }
            return r;
        }

        public static string GetString(this JToken j)
        {
            string r = null;
            if (j != null && j.Value<string>() != null)
            {
                r = j.Value<string>();
            }
            return r;
        }

        /// <summary>
        /// Compares compact serializations, so objects holding the same properties in a different
        /// order, e.g. {"a":1,"b":2} and {"b":2,"a":1}, count as different. Each check
        /// re-serializes every element, so the cost grows with the array size.
        /// </summary>
        public static bool CanAdd(this JArray ja, JObject jo)
        {
            if (ja.Any(x => x.ToString(Newtonsoft.Json.Formatting.None) == jo.ToString(Newtonsoft.Json.Formatting.None)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds jo at most once per distinct serialized form; duplicates already in the array are
        /// left alone.
        /// </summary>
        public static void AddIfNotContains(this JArray ja, JObject jo)
        {
            if (ja.CanAdd(jo))
            {
                ja.Add(jo);
            }
        }


        /// <summary>
        /// Same text comparison as the JObject overload; C# overload resolution picks that overload
        /// when the argument is typed as JObject.
        /// </summary>
        public static bool CanAdd(this JArray ja, JToken jt)
        {
            if (ja.Any(x => x.ToString(Newtonsoft.Json.Formatting.None) == jt.ToString(Newtonsoft.Json.Formatting.None)))
            {
                return false;
            }

            return true;
        }

        public static void AddIfNotContains(this JArray ja, JToken jt)
        {
            if (ja.CanAdd(jt))
            {
                ja.Add(jt);
            }
        }
    }
}
