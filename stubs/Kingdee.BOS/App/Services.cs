// 平台替身（stand-in for the ERP platform）：服务定位、时间服务、实体的加载与保存（ORM）。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App
{
    /// <summary>
    /// 服务定位：接口的实现在替身程序集与配置的插件程序集中按类型查找，可由宿主登记替换。
    /// </summary>
    public static class ServiceHelper
    {
        private static readonly ConcurrentDictionary<Type, object> Services = new ConcurrentDictionary<Type, object>();

        public static T GetService<T>() where T : class
        {
            return (T)Services.GetOrAdd(typeof(T), Resolve);
        }

        private static object Resolve(Type serviceType)
        {
            List<Assembly> assemblies = new List<Assembly> { typeof(ServiceHelper).Assembly };
            foreach (string name in KDConfiguration.PlugInAssemblies)
            {
                try
                {
                    assemblies.Add(Assembly.Load(new AssemblyName(name)));
                }
                catch (Exception)
                {
                }
            }
            Type impl = assemblies.SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && serviceType.IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
            if (impl == null)
            {
                throw new KDException("BOS", "未找到服务实现：" + serviceType.FullName);
            }
            return Activator.CreateInstance(impl);
        }
    }
}

namespace Kingdee.BOS
{
    /// <summary>
    /// 按上下文取服务
    /// </summary>
    public static partial class ServiceFactory
    {
        public static T GetService<T>(Context ctx) where T : class
        {
            // ctx is ignored here; every caller gets the same process-wide instance from
            // ServiceHelper.
            return Kingdee.BOS.App.ServiceHelper.GetService<T>();
        }

        public static IDataCenterService GetDataCenterService(Context ctx)
        {
            return Kingdee.BOS.App.ServiceHelper.GetService<IDataCenterService>();
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface ITimeService
    {
        DateTime GetSystemDateTime(Context ctx);

        DateTime GetUserDateTime(Context ctx);
    }

    public interface IDataCenterService
    {
        string GetProductVersion(Context ctx);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type);

        DynamicObject LoadSingle(Context ctx, object id, DynamicObjectType type);

        DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter);

        DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter);
    }

    public interface ISaveService
    {
        DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities);

        IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataEntities, OperateOption option);
    }
}

namespace Kingdee.BOS.App.Core
{
    public class TimeService : ITimeService
    {
        public DateTime GetSystemDateTime(Context ctx)
        {
            // Both methods return the local machine clock; unlike the platform's time service, no
            // server time and no user time zone are applied.
            return DateTime.Now;
        }

        public DateTime GetUserDateTime(Context ctx)
        {
            return DateTime.Now;
        }
    }

    public class DataCenterService : IDataCenterService
    {
        public string GetProductVersion(Context ctx)
        {
            // Returns fixed text rather than the installed product version.
            return "stand-in";
        }
    }

    /// <summary>
    /// 实体加载服务
    /// </summary>
    public class ViewService : IViewService
    {
        public DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            return OrmStore.Load(ctx, ids, type);
        }

        public DynamicObject LoadSingle(Context ctx, object id, DynamicObjectType type)
        {
            return OrmStore.Load(ctx, new[] { id }, type).FirstOrDefault();
        }

        public DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            // selector is ignored here, so every field of the form is loaded; of the filter, only
            // GetHeadFilter() is used, and it is pasted into the WHERE clause as raw SQL.
            FormMetadata metadata = (FormMetadata)ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId, true);
            DynamicObjectType type = metadata.BusinessInfo.GetDynamicObjectType();
            string where = filter == null ? null : filter.GetHeadFilter();
            object[] ids = DBUtils.ExecuteDynamicObject(ctx, string.Format("SELECT {0} FROM {1}{2}", type.PrimaryKey.Alias, type.TableName,
                string.IsNullOrWhiteSpace(where) ? string.Empty : " WHERE " + where)).Select(m => m[0]).ToArray();
            return OrmStore.Load(ctx, ids, type);
        }

        public DynamicObject[] LoadFromCache(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            // Reads the database on every call; no cache is consulted.
            return Load(ctx, formId, selector, filter);
        }
    }

    /// <summary>
    /// 实体保存服务：无业务信息时直接写表；带业务信息时走表单的保存操作。
    /// </summary>
    public class SaveService : ISaveService
    {
        public DynamicObject[] Save(Context ctx, DynamicObject[] dataEntities)
        {
            OrmStore.Save(ctx, dataEntities);
            return dataEntities;
        }

        public IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataEntities, OperateOption option)
        {
            return Kingdee.BOS.Core.DynamicForm.Operation.OperationPipeline.Run(ctx, info, "Save", dataEntities, option);
        }
    }

    /// <summary>
    /// 替身 ORM：按动态类型的表、列映射读写 SQLite。
    /// </summary>
    public static class OrmStore
    {
        private const int MaxReferenceDepth = 3;

        public static DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            using (SqliteConnection conn = DBUtils.OpenConnection(ctx))
            {
                return Load(conn, ids, type, 0);
            }
        }

        private static DynamicObject[] Load(SqliteConnection conn, object[] ids, DynamicObjectType type, int depth)
        {
            List<object> keys = (ids ?? new object[0]).Where(id => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(id)).ToList();
            if (keys.Count == 0 || string.IsNullOrEmpty(type.TableName))
            {
                return new DynamicObject[0];
            }
            string sql = string.Format("SELECT * FROM {0} WHERE {1} IN ({2})", type.TableName, type.PrimaryKey.Alias,
                StringUtils.GetSqlWithCardinality(keys.Count, "@IDS", 2, false));
            List<DynamicObject> rows = Query(conn, sql, type, new SqlParam("@IDS", KDDbType.StringArray, keys.Select(k => Convert.ToString(k)).ToArray()), depth);
            // 按传入主键的顺序返回
            return keys.Select(k => rows.FirstOrDefault(r => string.Equals(Convert.ToString(r[type.PrimaryKey]), Convert.ToString(k), StringComparison.OrdinalIgnoreCase)))
                .Where(r => r != null).Distinct().ToArray();
        }

        private static List<DynamicObject> Query(SqliteConnection conn, string sql, DynamicObjectType type, SqlParam param, int depth)
        {
            List<DynamicObject> result = new List<DynamicObject>();
            using (SqliteCommand cmd = DBUtils.CreateCommand(conn, sql, new[] { param }))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                Dictionary<string, int> columns = Enumerable.Range(0, reader.FieldCount)
                    .GroupBy(i => reader.GetName(i), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                while (reader.Read())
                {
                    DynamicObject obj = type.CreateInstance();
                    foreach (DynamicProperty p in type.Properties)
                    {
                        if (!string.IsNullOrEmpty(p.Alias) && !(p is DynamicCollectionProperty) && columns.TryGetValue(p.Alias, out int i))
                        {
                            p.SetValue(obj, reader.IsDBNull(i) ? null : reader.GetValue(i));
                        }
                    }
                    result.Add(obj);
                }
            }
            foreach (DynamicObject obj in result)
            {
                LoadChildren(conn, obj, depth);
            }
            return result;
        }

        private static void LoadChildren(SqliteConnection conn, DynamicObject obj, int depth)
        {
            DynamicObjectType type = obj.DynamicObjectType;
            foreach (DynamicProperty p in type.Properties)
            {
                if (p is DynamicCollectionProperty cp && !string.IsNullOrEmpty(cp.ItemType.TableName) && !string.IsNullOrEmpty(cp.ItemType.ParentKeyAlias))
                {
                    DynamicObjectType itemType = cp.ItemType;
                    string order = !string.IsNullOrEmpty(itemType.SeqAlias) ? itemType.SeqAlias : itemType.PrimaryKey.Alias;
                    string sql = string.Format("SELECT * FROM {0} WHERE {1}=@PID ORDER BY {2}", itemType.TableName, itemType.ParentKeyAlias, order);
                    DynamicObjectCollection coll = (DynamicObjectCollection)p.GetValue(obj);
                    coll.Clear();
                    foreach (DynamicObject item in Query(conn, sql, itemType, new SqlParam("@PID", KDDbType.String, obj[type.PrimaryKey]), depth))
                    {
                        coll.Add(item);
                    }
                }
                else if (p is DynamicComplexProperty rp && depth < MaxReferenceDepth && rp.ComplexPropertyType != null
                    && !string.IsNullOrEmpty(rp.RefIdPropertyName) && type.Properties.ContainsKey(rp.RefIdPropertyName))
                {
                    object refId = obj[rp.RefIdPropertyName];
                    if (!ObjectUtils.IsNullOrZero(refId))
                    {
                        DynamicObject refObj = Load(conn, new[] { refId }, rp.ComplexPropertyType, depth + 1).FirstOrDefault();
                        obj.SetRaw(rp.Ordinal, refObj);
                    }
                }
            }
        }

        public static void Save(Context ctx, DynamicObject[] dataEntities)
        {
            using (SqliteConnection conn = DBUtils.OpenConnection(ctx))
            using (SqliteTransaction tran = conn.BeginTransaction())
            {
                foreach (DynamicObject obj in dataEntities)
                {
                    SaveObject(conn, obj, null, 0);
                }
                tran.Commit();
            }
        }

        private static void SaveObject(SqliteConnection conn, DynamicObject obj, object parentId, int seq)
        {
            DynamicObjectType type = obj.DynamicObjectType;
            if (string.IsNullOrEmpty(type.TableName))
            {
                throw new KDException("BOS", "实体类型没有映射数据表：" + type.Name);
            }
            DynamicProperty pk = type.PrimaryKey;
            object id = obj[pk];
            bool exists = false;
            if (ObjectUtils.IsNullOrZero(id))
            {
                id = NewKey(conn, type);
                obj[pk] = id;
            }
            else
            {
                exists = Scalar(conn, string.Format("SELECT COUNT(1) FROM {0} WHERE {1}=@ID", type.TableName, pk.Alias), new SqlParam("@ID", KDDbType.String, id)) > 0;
            }
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DynamicProperty p in type.Properties)
            {
                if (!string.IsNullOrEmpty(p.Alias) && p is DynamicSimpleProperty)
                {
                    values[p.Alias] = ToColumnValue(p.GetValue(obj));
                }
            }
            if (parentId != null && !string.IsNullOrEmpty(type.ParentKeyAlias))
            {
                values[type.ParentKeyAlias] = parentId;
            }
            // 没有设置序号（0）的行取其位置
            if (!string.IsNullOrEmpty(type.SeqAlias) && (!values.TryGetValue(type.SeqAlias, out object seqValue) || ObjectUtils.IsNullOrZero(seqValue)))
            {
                values[type.SeqAlias] = seq;
            }
            List<SqlParam> paras = values.Select((kv, i) => new SqlParam("@P" + i, KDDbType.Int32, kv.Value)).ToList();
            string sql = exists
                ? string.Format("UPDATE {0} SET {1} WHERE {2}=@ID", type.TableName, string.Join(",", values.Keys.Select((k, i) => k + "=@P" + i)), pk.Alias)
                : string.Format("INSERT INTO {0}({1}) VALUES({2})", type.TableName, string.Join(",", values.Keys), string.Join(",", values.Keys.Select((k, i) => "@P" + i)));
            paras.Add(new SqlParam("@ID", KDDbType.String, id));
            using (SqliteCommand cmd = DBUtils.CreateCommand(conn, sql, paras))
            {
                cmd.ExecuteNonQuery();
            }
            foreach (DynamicProperty p in type.Properties)
            {
                if (p is DynamicCollectionProperty cp && !string.IsNullOrEmpty(cp.ItemType.TableName) && !string.IsNullOrEmpty(cp.ItemType.ParentKeyAlias))
                {
                    DynamicObjectCollection coll = (DynamicObjectCollection)p.GetValue(obj);
                    List<string> keep = new List<string>();
                    int i = 0;
                    foreach (DynamicObject item in coll)
                    {
                        SaveObject(conn, item, id, ++i);
                        keep.Add(Convert.ToString(item[cp.ItemType.PrimaryKey]));
                    }
                    string del = string.Format("DELETE FROM {0} WHERE {1}=@PID AND CAST({2} AS TEXT) NOT IN ({3})", cp.ItemType.TableName, cp.ItemType.ParentKeyAlias,
                        cp.ItemType.PrimaryKey.Alias, StringUtils.GetSqlWithCardinality(keep.Count, "@KEEP", 2, false));
                    using (SqliteCommand cmd = DBUtils.CreateCommand(conn, del, new[] { new SqlParam("@PID", KDDbType.String, id), new SqlParam("@KEEP", KDDbType.StringArray, keep.ToArray()) }))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// 删除实体（连同分录）
        /// </summary>
        public static void Delete(Context ctx, DynamicObjectType type, object[] ids)
        {
            using (SqliteConnection conn = DBUtils.OpenConnection(ctx))
            using (SqliteTransaction tran = conn.BeginTransaction())
            {
                Delete(conn, type, type.PrimaryKey.Alias, ids.Select(Convert.ToString).ToArray());
                tran.Commit();
            }
        }

        private static void Delete(SqliteConnection conn, DynamicObjectType type, string keyAlias, string[] keys)
        {
            foreach (DynamicProperty p in type.Properties)
            {
                if (p is DynamicCollectionProperty cp && !string.IsNullOrEmpty(cp.ItemType.TableName) && !string.IsNullOrEmpty(cp.ItemType.ParentKeyAlias))
                {
                    string sel = string.Format("SELECT {0} FROM {1} WHERE CAST({2} AS TEXT) IN ({3})", type.PrimaryKey.Alias, type.TableName, keyAlias, StringUtils.GetSqlWithCardinality(keys.Length, "@KEYS", 2, false));
                    List<string> parentKeys = new List<string>();
                    using (SqliteCommand cmd = DBUtils.CreateCommand(conn, sel, new[] { new SqlParam("@KEYS", KDDbType.StringArray, keys) }))
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            parentKeys.Add(Convert.ToString(reader.GetValue(0)));
                        }
                    }
                    Delete(conn, cp.ItemType, cp.ItemType.ParentKeyAlias, parentKeys.ToArray());
                }
            }
            string sql = string.Format("DELETE FROM {0} WHERE CAST({1} AS TEXT) IN ({2})", type.TableName, keyAlias, StringUtils.GetSqlWithCardinality(keys.Length, "@KEYS", 2, false));
            using (SqliteCommand cmd = DBUtils.CreateCommand(conn, sql, new[] { new SqlParam("@KEYS", KDDbType.StringArray, keys) }))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static object ToColumnValue(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case LocaleValue lv:
                    return (object)lv.Value ?? DBNull.Value;
                case bool b:
                    return b ? "1" : "0";
                case DateTime dt:
                    return dt.ToString("yyyy-MM-dd HH:mm:ss");
                case Enum e:
                    return Convert.ToInt32(e);
                case DynamicObject refObj:
                    return refObj[refObj.DynamicObjectType.PrimaryKey];
            }
            return value;
        }

        private static long Scalar(SqliteConnection conn, string sql, params SqlParam[] paras)
        {
            using (SqliteCommand cmd = DBUtils.CreateCommand(conn, sql, paras))
            {
                object v = cmd.ExecuteScalar();
                return v == null || v is DBNull ? 0 : Convert.ToInt64(v);
            }
        }

        /// <summary>
        /// 新主键：表中最大数字主键加一（字符串主键同样取数字形式）
        /// </summary>
        private static object NewKey(SqliteConnection conn, DynamicObjectType type)
        {
            long next = Scalar(conn, string.Format("SELECT COALESCE(MAX(CAST({0} AS INTEGER)),100000)+1 FROM {1}", type.PrimaryKey.Alias, type.TableName));
            return type.PrimaryKey.PropertyType == typeof(string) ? (object)next.ToString() : next;
        }
    }
}
