/*
 * Makes JSON calls to the management API and plain downloads through one shared HttpClient with a
 * 60 second timeout. Call posts the body as compact UTF-8 JSON, blocks on the response, and fills
 * an ApiResult. Raw gets the response text, Result gets the result member as text, and Success is
 * true only for a 2xx status together with a boolean success of true. None of the methods throws:
 * errors show up as Success false, a null Result or a null download.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// Outcome of a call to the management API.
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Result { get; set; }
        /// <summary>
        /// Raw holds the whole response text or, when no text was read, the base exception message.
        /// </summary>
        public string Raw { get; set; }
    }

    /// <summary>
    /// Calls the management API: POSTs a JSON body and reads {"success": bool, "result": any}.
    /// </summary>
    public class APIClient
    {
        /// <summary>
        /// The client is static, so every APIClient instance reuses it, and the timeout applies to
        /// every request.
        /// </summary>
        private static readonly HttpClient http = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string url;

        public APIClient(string url)
        {
            this.url = url;
        }

        public ApiResult Call(JObject body)
        {
            ApiResult res = new ApiResult();
            try
            {
                using (StringContent content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = http.PostAsync(url, content).Result)
                {
                    // Raw is set before parsing, so a non-JSON reply keeps its text here while
                    // Parse throws and Success stays false.
                    res.Raw = response.Content.ReadAsStringAsync().Result;
                    JObject answer = JObject.Parse(res.Raw);
                    JToken result = answer["result"];
                    // For example, "result":"abc" gives abc without quotes, "result":[1,2] gives
                    // [1,2], and a missing or null result gives null. Callers can therefore parse
                    // a non-string result again with JArray.Parse or JObject.Parse.
                    res.Result = result == null || result.Type == JTokenType.Null ? null : result.Type == JTokenType.String ? result.ToString() : result.ToString(Formatting.None);
                    // For example, HTTP 200 with "success":"true" still gives false, because the
                    // value is a string, not a boolean.
                    res.Success = response.IsSuccessStatusCode && answer["success"]?.Type == JTokenType.Boolean && (bool)answer["success"];
                }
            }
            catch (Exception ex)
            {
                // If the text was already read, Raw keeps it. Otherwise GetBaseException unwraps
                // the AggregateException that .Result throws, so Raw gets the inner message.
                res.Raw = res.Raw ?? (ex.GetBaseException().Message);
            }
            return res;
        }

        public static string DownloadString(string url)
        {
            try
            {
                using (HttpResponseMessage response = http.GetAsync(url).Result)
                {
                    // A non-success status and an exception both give null, so callers cannot tell
                    // them apart.
                    return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().Result : null;
                }
            }
            catch
            {
                return null;
            }
        }

        public static byte[] DownloadBytes(string url)
        {
            try
            {
                using (HttpResponseMessage response = http.GetAsync(url).Result)
                {
                    return response.IsSuccessStatusCode ? response.Content.ReadAsByteArrayAsync().Result : null;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
