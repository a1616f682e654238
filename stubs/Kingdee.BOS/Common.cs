// 平台替身（stand-in for the ERP platform）：多语言资源、日志、JSON、序列化。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        BOS,
        BASE,
        IBPM,
        WF,
        WORKFLOW,
        SL,
        SCM
    }

    /// <summary>
    /// 多语言资源：替身直接返回中文文本
    /// </summary>
    public static class ResManager
    {
        /// <summary>
        /// This stub returns text unchanged and ignores resourceId, subSystem and args, so no text
        /// is ever localized; the platform's method instead looks the string up by its resource ID
        /// in the user's language.
        /// </summary>
        public static string LoadKDString(string text, string resourceId, SubSystemType subSystem, params object[] args)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Log
{
    public enum LogType
    {
        Error,
        Info,
        Debug,
        UserBehaviorLog
    }

    /// <summary>
    /// 文本日志：写到标准错误（KD_LOG=1 时）与内存中最近的记录
    /// </summary>
    public static class Logger
    {
        public static List<string> Recent { get; } = new List<string>();

        private static void Write(string level, string subSystem, string message, Exception ex)
        {
            string line = string.Format("{0} [{1}] {2}: {3}{4}", DateTime.Now.ToString("HH:mm:ss"), level, subSystem, message, ex == null ? string.Empty : " " + ex);
            lock (Recent)
            {
                Recent.Add(line);
                if (Recent.Count > 500)
                {
                    Recent.RemoveAt(0);
                }
            }
            if (Environment.GetEnvironmentVariable("KD_LOG") == "1")
            {
                Console.Error.WriteLine(line);
            }
        }

        public static void Error(string subSystem, string message, Exception ex = null)
        {
            Write("ERROR", subSystem, message, ex);
        }

        public static void Info(string subSystem, string message)
        {
            Write("INFO", subSystem, message, null);
        }

        public static void Debug(string subSystem, string message)
        {
            Write("DEBUG", subSystem, message, null);
        }
    }

    public static class LoggerWithContext
    {
        public static void Info(Context ctx, string subSystem, string message)
        {
            Logger.Info(subSystem, message);
        }

        public static void Error(Context ctx, string subSystem, string message, Exception ex = null)
        {
            Logger.Error(subSystem, message, ex);
        }
    }
}

namespace Kingdee.BOS.JSON
{
    /// <summary>
    /// JSON 对象（键不区分大小写）
    /// </summary>
    public class JSONObject : Dictionary<string, object>
    {
        public JSONObject() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public static JSONObject Parse(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? null : (JSONObject)KDObjectConverter.FromToken(JToken.Parse(json));
        }

        public void Put(string key, object value)
        {
            this[key] = value;
        }

        public bool TryGetValue<T>(string key, T defaultValue, out T value)
        {
            if (TryGetValue(key, out object obj) && obj != null)
            {
                try
                {
                    value = (T)Kingdee.BOS.Orm.Metadata.DataEntity.ValueConverter.ChangeType(obj, typeof(T));
                    return true;
                }
                catch (Exception)
                {
                }
            }
            value = defaultValue;
            return false;
        }

        public string ToJSONString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public override string ToString()
        {
            return ToJSONString();
        }
    }

    /// <summary>
    /// JSON 数组
    /// </summary>
    public class JSONArray : List<object>
    {
        public static JSONArray Parse(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? null : (JSONArray)KDObjectConverter.FromToken(JToken.Parse(json));
        }

        public string ToJSONString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public override string ToString()
        {
            return ToJSONString();
        }
    }

    public static class KDObjectConverter
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static string SerializeObject(object obj)
        {
            return JsonConvert.SerializeObject(obj, Settings);
        }

        public static T DeserializeObject<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }
            if (typeof(T) == typeof(JSONObject) || typeof(T) == typeof(JSONArray))
            {
                return (T)FromToken(JToken.Parse(json));
            }
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        internal static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    JSONObject obj = new JSONObject();
                    foreach (JProperty p in ((JObject)token).Properties())
                    {
                        obj[p.Name] = FromToken(p.Value);
                    }
                    return obj;
                case JTokenType.Array:
                    JSONArray arr = new JSONArray();
                    arr.AddRange(token.Select(FromToken));
                    return arr;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class JsonUtil
    {
        public static string Serialize(object obj, bool ignoreNull = false)
        {
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
            {
                NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });
        }
    }
}

namespace Kingdee.BOS
{
    /// <summary>
    /// 消息体序列化（类型名随数据保存）
    /// </summary>
    public static class SerializatonUtil
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });
        }
    }
}
