// 平台替身（stand-in for the ERP platform）：通用工具、类型容器、缓存。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(Convert.ToString(value));
        }

        /// <summary>
        /// 空值或 0：未设置的内码、序号
        /// </summary>
        internal static bool IsNullOrZero(object value)
        {
            return IsNullOrEmptyOrWhiteSpace(value) || Convert.ToString(value) == "0";
        }

        public static string Object2String(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            return Convert.ToString(Kingdee.BOS.Orm.Metadata.DataEntity.ValueConverter.ChangeType(value, typeof(string)));
        }

        public static string GetString(object value)
        {
            return Object2String(value) ?? string.Empty;
        }

        public static int Object2Int(object value, int defaultValue = 0)
        {
            return (int)Object2Int64(value, defaultValue);
        }

        public static long Object2Int64(object value, long defaultValue = 0)
        {
            if (IsNullOrEmptyOrWhiteSpace(value))
            {
                return defaultValue;
            }
            if (value is DynamicObject obj)
            {
                value = obj[obj.DynamicObjectType.PrimaryKey];
            }
            if (value is bool b)
            {
                return b ? 1 : 0;
            }
            if (value.GetType().IsEnum)
            {
                return Convert.ToInt64(value);
            }
            return decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? (long)d : defaultValue;
        }

        public static bool Object2Bool(object value, bool defaultValue = false)
        {
            if (IsNullOrEmptyOrWhiteSpace(value))
            {
                return defaultValue;
            }
            string s = Convert.ToString(value).Trim();
            if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return defaultValue;
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty<T>(IEnumerable<T> list)
        {
            return list == null || !list.Any();
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string SubStr(string s, int start, int length)
        {
            if (s == null || start >= s.Length)
            {
                return string.Empty;
            }
            return s.Substring(start, Math.Min(length, s.Length - start));
        }

        /// <summary>
        /// 取按分隔符拆分后的第 index 段（从 1 开始）
        /// </summary>
        public static string GetString(string s, int index, string separator)
        {
            if (s == null)
            {
                return null;
            }
            string[] parts = s.Split(new[] { separator }, StringSplitOptions.None);
            return index >= 1 && index <= parts.Length ? parts[index - 1] : s;
        }

        /// <summary>
        /// 数组参数展开为表：列 FID。withParens 为真时返回可 JOIN 的子查询，否则返回可放入 IN (...) 的查询。
        /// 数组参数由 DBUtils 以 JSON 传入（SQLite 的 json_each）。
        /// </summary>
        public static string GetSqlWithCardinality(int count, string paramName, int type, bool withParens)
        {
            string query = string.Format("SELECT FID FROM (SELECT value AS FID FROM json_each({0}))", paramName);
            return withParens ? "(" + query + ")" : query;
        }
    }

    public static class ExtensionMethods
    {
        public static bool IsEmpty<T>(this IEnumerable<T> list)
        {
            return ListUtils.IsEmpty(list);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this StringBuilder sb)
        {
            return sb == null || string.IsNullOrWhiteSpace(sb.ToString());
        }

        public static string Object2String(this object value)
        {
            return ObjectUtils.Object2String(value);
        }

        public static string GetString(this object value)
        {
            return ObjectUtils.GetString(value);
        }

        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return StringUtils.EqualsIgnoreCase(a, b);
        }
    }

    public static class PathUtils
    {
        public static string GetPhysicalPath(string path)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, path ?? string.Empty);
        }
    }

    /// <summary>
    /// 热更新标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HotUpdateAttribute : Attribute
    {
    }

    /// <summary>
    /// 分区缓存（进程内）
    /// </summary>
    public static class CacheUtil
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Tuple<object, DateTime>>> Regions =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, Tuple<object, DateTime>>>(StringComparer.OrdinalIgnoreCase);

        private static ConcurrentDictionary<string, Tuple<object, DateTime>> Region(string area, string region)
        {
            return Regions.GetOrAdd(area + "|" + region, k => new ConcurrentDictionary<string, Tuple<object, DateTime>>(StringComparer.OrdinalIgnoreCase));
        }

        public static object GetCache(string area, string region, string key)
        {
            if (Region(area, region).TryGetValue(key, out Tuple<object, DateTime> item))
            {
                if (item.Item2 > DateTime.Now)
                {
                    return item.Item1;
                }
                Region(area, region).TryRemove(key, out item);
            }
            return null;
        }

        public static void SetCache(string area, string region, string key, object value)
        {
            SetCache(area, region, key, value, TimeSpan.FromDays(365));
        }

        public static void SetCache(string area, string region, string key, object value, TimeSpan expire)
        {
            Region(area, region)[key] = Tuple.Create(value, DateTime.Now.Add(expire));
        }

        public static void ClearCache(string area, string region)
        {
            Region(area, region).Clear();
        }
    }
}

namespace Kingdee.BOS.Cache
{
    public interface IKCacheManager
    {
        T Get<T>(string key) where T : class;

        void Set(string key, object value, TimeSpan? expire);
    }

    public class KCacheManagerFactory
    {
        public static KCacheManagerFactory Instance { get; } = new KCacheManagerFactory();

        public IKCacheManager GetCacheManager(string region, string area)
        {
            return new RegionCacheManager(area, region);
        }

        private class RegionCacheManager : IKCacheManager
        {
            private readonly string _area;
            private readonly string _region;

            public RegionCacheManager(string area, string region)
            {
                _area = area;
                _region = region;
            }

            public T Get<T>(string key) where T : class
            {
                return Kingdee.BOS.Util.CacheUtil.GetCache(_area, _region, key) as T;
            }

            public void Set(string key, object value, TimeSpan? expire)
            {
                Kingdee.BOS.Util.CacheUtil.SetCache(_area, _region, key, value, expire ?? TimeSpan.FromDays(365));
            }
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public static class DynamicObjectUtils
    {
        public static bool Contains(DynamicObject obj, string propertyName)
        {
            return obj != null && obj.DynamicObjectType.Properties.ContainsKey(propertyName);
        }
    }
}

namespace Kingdee.BOS
{
    /// <summary>
    /// 按“类全名,程序集”取类型（插件类）
    /// </summary>
    public static class TypesContainer
    {
        private static readonly ConcurrentDictionary<string, Type> Types = new ConcurrentDictionary<string, Type>();

        public static Type GetOrRegister(string className)
        {
            if (string.IsNullOrWhiteSpace(className))
            {
                return null;
            }
            return Types.GetOrAdd(className.Trim(), Resolve);
        }

        private static Type Resolve(string className)
        {
            Type type = Type.GetType(className, false);
            if (type != null)
            {
                return type;
            }
            string[] parts = className.Split(',');
            string typeName = parts[0].Trim();
            if (parts.Length > 1)
            {
                try
                {
                    Assembly asm = Assembly.Load(new AssemblyName(parts[1].Trim()));
                    type = asm.GetType(typeName, false);
                }
                catch (Exception)
                {
                    type = null;
                }
            }
            return type ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
        }

        public static T CreateInstance<T>(string className) where T : class
        {
            Type type = GetOrRegister(className);
            return type == null ? null : Activator.CreateInstance(type) as T;
        }
    }
}
