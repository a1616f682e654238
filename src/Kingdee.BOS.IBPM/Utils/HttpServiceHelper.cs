/*
 * Sends HTTP requests built from service parameters or token endpoints and pulls values out of
 * JSON replies. Each sending method turns its input into trimmed-key pairs through ReadPairs and
 * builds a request message. It then hands the message to Send, which picks one of two shared
 * clients by the certificate flag and returns status, text and reason. Errors inside the sending
 * methods' try blocks, including malformed parameter JSON and timeouts, are logged and returned as
 * an HttpResult marked IsException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.IBPM.Utils
{
    /// <summary>
    /// HTTP服务调用工具
    /// </summary>
    public static class HttpServiceHelper
    {
        /// <summary>
        /// Used both as HttpClient.Timeout and in the timeout message, so changing it changes both.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Lazy creates each client once, on first use, and reuses it for every later request in
        /// that mode; the default Lazy mode lets only one thread run the factory.
        /// </summary>
        private static readonly Lazy<HttpClient> SafeClient = new Lazy<HttpClient>(() => CreateClient(false));

        private static readonly Lazy<HttpClient> IgnoreCertClient = new Lazy<HttpClient>(() => CreateClient(true));

        /// <summary>
        /// 按服务参数发送HTTP请求。参数值均为文本：URL；UrlParams（[{UrlKey,UrlValue}]，拼为查询串）；
        /// HeadParams（[{HeadKey,HeadValue}]，作请求头）；BodyParams（[{BodyKey,BodyValue}]，作JSON对象请求体）。
        /// 有请求体时用POST，否则用GET；超时30秒；非2xx状态不算异常，由StatusCode返回。
        /// </summary>
        /// <param name="paras">服务参数</param>
        /// <param name="ignoreCertificateErrors">是否忽略服务器证书错误（自签名证书的测试环境用，正常传false）</param>
        /// <returns>请求结果</returns>
        public static HttpResult SendData(JSONObject paras, bool ignoreCertificateErrors)
        {
            string url = string.Empty;
            try
            {
                object urlValue;
                // A missing, null or whitespace-only URL leaves url empty, which returns an error
                // result before any request is built. url is declared outside the try so the catch
                // can log it.
                if (paras != null && paras.TryGetValue("URL", out urlValue) && urlValue != null)
                {
                    url = Convert.ToString(urlValue, CultureInfo.InvariantCulture).Trim();
                }
                if (url.Length == 0)
                {
                    return ExceptionResult(ResManager.LoadKDString("URL为空！", "00225941000021041", SubSystemType.IBPM));
                }
                // Each parameter may be absent, JSON text or an already parsed value; malformed
                // text makes ReadPairs throw, which lands in the catch below.
                List<KeyValuePair<string, string>> urlParams = ReadPairs(GetPara(paras, "UrlParams"), "UrlKey", "UrlValue");
                List<KeyValuePair<string, string>> headParams = ReadPairs(GetPara(paras, "HeadParams"), "HeadKey", "HeadValue");
                List<KeyValuePair<string, string>> bodyParams = ReadPairs(GetPara(paras, "BodyParams"), "BodyKey", "BodyValue");

                // The method depends only on whether any body pair survived ReadPairs, so body
                // text whose keys are all empty still sends GET.
                HttpMethod method = bodyParams.Count > 0 ? HttpMethod.Post : HttpMethod.Get;
                using (HttpRequestMessage request = new HttpRequestMessage(method, AppendQuery(url, urlParams)))
                {
                    if (bodyParams.Count > 0)
                    {
                        JObject body = new JObject();
                        foreach (KeyValuePair<string, string> pair in bodyParams)
                        {
                            // Every value is written as a JSON string, so a value 5 is sent as
                            // "5"; a repeated key keeps its last value.
                            body[pair.Key] = pair.Value;
                        }
                        request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    }
                    // Must run after the content is attached; run earlier, SetHeaders would find
                    // no content and drop any content header such as Content-Type.
                    SetHeaders(request, headParams);
                    return Send(request, ignoreCertificateErrors);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("IBPM", "HttpServiceHelper.SendData error, url: " + url, ex);
                return ExceptionResult(GetMessage(ex));
            }
        }

        /// <summary>
        /// OAuth2.0（客户端凭证）获取令牌：向令牌URL POST表单 grant_type=client_credentials、client_id、client_secret，
        /// 再加上附加参数（[{Key,Value}]，同名时覆盖前者）。
        /// </summary>
        /// <param name="tokenUrl">令牌URL</param>
        /// <param name="paras">附加参数，元素为 {"Key":..,"Value":..}，可为null</param>
        /// <param name="clientId">客户端标识</param>
        /// <param name="clientSecret">客户端密钥</param>
        /// <param name="ignoreCertificateErrors">是否忽略服务器证书错误（正常传false）</param>
        /// <returns>请求结果</returns>
        public static HttpResult SendHttpForOAuth2(string tokenUrl, JSONArray paras, string clientId, string clientSecret, bool ignoreCertificateErrors)
        {
            try
            {
                // Example: paras [{"Key":"scope","Value":"x"}] gives the fields grant_type,
                // client_id, client_secret and scope; an extra pair keyed client_id would replace
                // the clientId argument. A null clientId or clientSecret is sent as an empty
                // field.
                Dictionary<string, string> form = new Dictionary<string, string>();
                form["grant_type"] = "client_credentials";
                form["client_id"] = clientId ?? string.Empty;
                form["client_secret"] = clientSecret ?? string.Empty;
                foreach (KeyValuePair<string, string> pair in ReadPairs(paras, "Key", "Value"))
                {
                    form[pair.Key] = pair.Value;
                }
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, (tokenUrl ?? string.Empty).Trim()))
                {
                    request.Content = new FormUrlEncodedContent(form);
                    return Send(request, ignoreCertificateErrors);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("IBPM", "HttpServiceHelper.SendHttpForOAuth2 error, url: " + tokenUrl, ex);
                return ExceptionResult(GetMessage(ex));
            }
        }

        /// <summary>
        /// 自定义认证获取令牌：向令牌URL POST参数（[{Key,Value}]）组成的JSON对象。
        /// </summary>
        /// <param name="tokenUrl">令牌URL</param>
        /// <param name="paras">参数，元素为 {"Key":..,"Value":..}，可为null</param>
        /// <param name="ignoreCertificateErrors">是否忽略服务器证书错误（正常传false）</param>
        /// <returns>请求结果</returns>
        public static HttpResult SendHttpForCustomAuth(string tokenUrl, JSONArray paras, bool ignoreCertificateErrors)
        {
            try
            {
                // With null or empty paras the body is the empty object {}.
                JObject body = new JObject();
                foreach (KeyValuePair<string, string> pair in ReadPairs(paras, "Key", "Value"))
                {
                    body[pair.Key] = pair.Value;
                }
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, (tokenUrl ?? string.Empty).Trim()))
                {
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    return Send(request, ignoreCertificateErrors);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("IBPM", "HttpServiceHelper.SendHttpForCustomAuth error, url: " + tokenUrl, ex);
                return ExceptionResult(GetMessage(ex));
            }
        }

        /// <summary>
        /// 按点分路径（如 data.token，数组用下标如 data.0.code，属性名不区分大小写）取JSON文本中的值；
        /// 路径不存在或文本不是JSON时返回空串，对象和数组返回其JSON文本。
        /// </summary>
        /// <param name="json">JSON文本</param>
        /// <param name="key">点分路径</param>
        /// <returns>值文本</returns>
        public static string GetJsonTagByKey(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            JToken token;
            try
            {
                // Only JsonException is caught, so text that is not JSON gives the empty string,
                // the same result as a missing path.
                token = ParseJson(json);
            }
            catch (JsonException)
            {
                return string.Empty;
            }
            // Example: for {"data":[{"code":5}]} and key data.0.code, "data" gives the array, "0"
            // gives its first object, and "code" gives 5, returned as "5". A segment that names no
            // property, one that is not plain digits (NumberStyles.None rejects signs), an index
            // past the end, or a path continuing past a scalar each give null and so an empty
            // result.
            foreach (string part in key.Split('.'))
            {
                string name = part.Trim();
                JObject obj = token as JObject;
                JArray array = token as JArray;
                int index;
                if (obj != null)
                {
                    token = obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
                }
                else if (array != null && int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index < array.Count)
                {
                    token = array[index];
                }
                else
                {
                    token = null;
                }
                if (token == null)
                {
                    return string.Empty;
                }
            }
            return TokenToString(token);
        }

        private static HttpClient CreateClient(bool ignoreCertificateErrors)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (ignoreCertificateErrors)
            {
                // The client built with this flag accepts any server certificate; that is the only
                // difference between the two clients.
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            HttpClient client = new HttpClient(handler);
            client.Timeout = RequestTimeout;
            return client;
        }

        private static HttpResult Send(HttpRequestMessage request, bool ignoreCertificateErrors)
        {
            // client.Send is synchronous and the body is read by blocking on ReadAsStringAsync, so
            // the caller's thread waits for the reply or the timeout. A status of any kind, 2xx or
            // not, comes back as a normal result without IsException being set.
            HttpClient client = ignoreCertificateErrors ? IgnoreCertClient.Value : SafeClient.Value;
            using (HttpResponseMessage response = client.Send(request))
            {
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return new HttpResult
                {
                    StatusCode = response.StatusCode,
                    ResultString = text,
                    StatusDescription = response.ReasonPhrase
                };
            }
        }

        private static HttpResult ExceptionResult(string message)
        {
            // StatusCode is not set here, so callers check IsException before relying on it; the
            // message is put in StatusDescription.
            return new HttpResult
            {
                IsException = true,
                ResultString = string.Empty,
                StatusDescription = message
            };
        }

        private static string GetMessage(Exception ex)
        {
            // HttpClient reports its own timeout as a TaskCanceledException wrapping a
            // TimeoutException, and that case becomes a message with the timeout seconds, 30.
            // Other errors get the inner message appended when it differs, for example a
            // connection failure whose inner error names the cause.
            if (ex is TaskCanceledException && ex.InnerException is TimeoutException)
            {
                return string.Format(ResManager.LoadKDString("请求超时（{0}秒）", "00225941000021042", SubSystemType.IBPM), (int)RequestTimeout.TotalSeconds);
            }
            if (ex.InnerException != null && ex.InnerException.Message != ex.Message)
            {
                return ex.Message + " " + ex.InnerException.Message;
            }
            return ex.Message;
        }

        private static object GetPara(JSONObject paras, string name)
        {
            object value;
            if (paras != null && paras.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// 读取键值对数组（JSON文本或已解析的数组），跳过键为空的元素，其余属性（如测试值）忽略
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadPairs(object source, string keyName, string valueName)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            if (source == null)
            {
                return pairs;
            }
            // Whitespace-only text counts as no pairs. Non-string values go through
            // JToken.FromObject, and anything that is not a JSON array, such as an object, also
            // gives no pairs.
            string text = source as string;
            if (text != null && string.IsNullOrWhiteSpace(text))
            {
                return pairs;
            }
            JArray array = (text != null ? ParseJson(text) : JToken.FromObject(source)) as JArray;
            if (array == null)
            {
                return pairs;
            }
            foreach (JToken item in array)
            {
                JObject obj = item as JObject;
                if (obj == null)
                {
                    continue;
                }
                // Key and value names are matched ignoring case, and the key is trimmed while the
                // value is not. Example: [{"urlkey":" a ","UrlValue":" 1 "},{"UrlKey":""}] gives
                // the single pair ("a", " 1 ").
                JToken keyToken = obj.GetValue(keyName, StringComparison.OrdinalIgnoreCase);
                string key = keyToken == null ? string.Empty : TokenToString(keyToken).Trim();
                if (key.Length == 0)
                {
                    continue;
                }
                JToken valueToken = obj.GetValue(valueName, StringComparison.OrdinalIgnoreCase);
                pairs.Add(new KeyValuePair<string, string>(key, valueToken == null ? string.Empty : TokenToString(valueToken)));
            }
            return pairs;
        }

        private static JToken ParseJson(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                // Date-like text stays as its original text instead of becoming a DateTime and
                // being reformatted, and fractional numbers are read as decimal rather than
                // double, so a value such as 0.1 is held exactly.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                return JToken.Load(reader);
            }
        }

        private static string TokenToString(JToken token)
        {
            // Objects and arrays give compact JSON, and null gives the empty string. Booleans give
            // lower-case true or false, where Convert.ToString would give True or False. The Date
            // case arises only for values that arrived as DateTime through JToken.FromObject in
            // ReadPairs, since ParseJson keeps dates as text.
            JValue value = token as JValue;
            if (value == null)
            {
                return token.ToString(Formatting.None);
            }
            switch (value.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return string.Empty;
                case JTokenType.Boolean:
                    return (bool)value.Value ? "true" : "false";
                case JTokenType.Date:
                    return JsonConvert.SerializeObject(value.Value).Trim('"');
                default:
                    return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
        }

        private static string AppendQuery(string url, List<KeyValuePair<string, string>> urlParams)
        {
            // Example: url U without '?' and the pairs (a,1) and (b,"x y") give U?a=1&b=x%20y. If
            // U already contains '?', the first pair joins with '&', and if U ends in '?' or '&',
            // no separator is added before it. Keys and values are escaped with
            // Uri.EscapeDataString.
            if (urlParams.Count == 0)
            {
                return url;
            }
            StringBuilder builder = new StringBuilder(url);
            char separator = url.Contains("?") ? '&' : '?';
            if (url.EndsWith("?") || url.EndsWith("&"))
            {
                separator = '\0';
            }
            foreach (KeyValuePair<string, string> pair in urlParams)
            {
                if (separator != '\0')
                {
                    builder.Append(separator);
                }
                builder.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value));
                separator = '&';
            }
            return builder.ToString();
        }

        /// <summary>
        /// 设置请求头（同名时后者覆盖前者）；Content-Type 等内容头放到请求体上，无请求体时忽略
        /// </summary>
        private static void SetHeaders(HttpRequestMessage request, List<KeyValuePair<string, string>> headParams)
        {
            // Compares names ignoring case, so Accept and accept count as one header.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in headParams)
            {
                headers[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, string> pair in headers)
            {
                // Request headers refuse content headers such as Content-Type. Those go to the
                // content instead, after removing any value StringContent already set, so the
                // supplied value replaces the existing one rather than adding to it.
                if (!request.Headers.TryAddWithoutValidation(pair.Key, pair.Value) && request.Content != null)
                {
                    if (request.Content.Headers.Contains(pair.Key))
                    {
                        request.Content.Headers.Remove(pair.Key);
                    }
                    request.Content.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                }
            }
        }
    }
}
