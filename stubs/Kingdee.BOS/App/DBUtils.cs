// 平台替身（stand-in for the ERP platform）：数据访问。每个数据中心一个 SQLite 文件，按原样执行代码里的 SQL。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Kingdee.BOS.App.Data
{
    public enum KDDbType
    {
        AnsiString,
        String,
        Int16,
        Int32,
        Int64,
        Decimal,
        Double,
        Boolean,
        DateTime,
        Date,
        Int64Array,
        StringArray,
        udt_inttable,
        udt_varchartable
    }

    /// <summary>
    /// SQL 参数
    /// </summary>
    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            KDDbType = dbType;
            Value = value;
        }

        public string Name { get; set; }

        public KDDbType KDDbType { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// 数据库访问工具
    /// </summary>
    public static class DBUtils
    {
        private static readonly Regex TopRegex = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex ParamRegex = new Regex(@"'(?:[^']|'')*'|@(\w+)");

        /// <summary>
        /// Opens a new SQLite connection on the data center's file for every call, with pooling off
        /// and a 5-second busy timeout; no ambient transaction is joined, so separate calls never
        /// share one transaction.
        /// </summary>
        public static SqliteConnection OpenConnection(Context ctx)
        {
            SqliteConnection conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = KDConfiguration.GetDatabaseFile(ctx.DBId),
                Pooling = false
            }.ToString());
            conn.Open();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=5000;";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// 把代码中的 T-SQL 转为 SQLite 可执行的形式，并绑定参数（参数名不区分大小写，可带或不带 @）
        /// </summary>
        public static SqliteCommand CreateCommand(SqliteConnection conn, string sql, IEnumerable<SqlParam> paras)
        {
            sql = sql.Trim().TrimEnd(';');
            Match top = TopRegex.Match(sql);
            if (top.Success)
            {
                // Only a leading SELECT TOP n is rewritten, into a trailing LIMIT n; any other
                // T-SQL syntax reaches SQLite unchanged.
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }
            sql = ParamRegex.Replace(sql, m => m.Groups[1].Success ? "@" + m.Groups[1].Value.ToUpperInvariant() : m.Value);
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            if (paras != null)
            {
                foreach (SqlParam p in paras.Where(p => p != null))
                {
                    string name = "@" + p.Name.TrimStart('@').ToUpperInvariant();
                    if (!cmd.Parameters.Contains(name))
                    {
                        cmd.Parameters.AddWithValue(name, ToDbValue(p));
                    }
                }
            }
            return cmd;
        }

        private static object ToDbValue(SqlParam p)
        {
            object value = p.Value;
            if (value == null)
            {
                return DBNull.Value;
            }
            switch (p.KDDbType)
            {
                case KDDbType.Int64Array:
                case KDDbType.StringArray:
                case KDDbType.udt_inttable:
                case KDDbType.udt_varchartable:
                    // Array and table-type values are sent here as one JSON array text, whereas
                    // the platform passes udt_inttable and udt_varchartable as SQL Server
                    // table-valued parameters.
                    return JsonConvert.SerializeObject(((IEnumerable)value).Cast<object>().ToArray());
                case KDDbType.AnsiString:
                case KDDbType.String:
                    return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                case KDDbType.Boolean:
                    return Convert.ToBoolean(value) ? 1 : 0;
                case KDDbType.DateTime:
                case KDDbType.Date:
                    return Convert.ToDateTime(value).ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (value is LocaleValue lv)
            {
                return lv.Value;
            }
            if (value.GetType().IsEnum)
            {
                return Convert.ToInt32(value);
            }
            return value;
        }

        public static int Execute(Context ctx, string sql, params SqlParam[] paras)
        {
            return Execute(ctx, sql, (IEnumerable<SqlParam>)paras);
        }

        public static int Execute(Context ctx, string sql, IEnumerable<SqlParam> paras)
        {
            using (SqliteConnection conn = OpenConnection(ctx))
            using (SqliteCommand cmd = CreateCommand(conn, sql, paras))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行脚本（多条语句）
        /// </summary>
        public static void ExecuteBatch(Context ctx, string script)
        {
            using (SqliteConnection conn = OpenConnection(ctx))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
            }
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paras)
        {
            using (SqliteConnection conn = OpenConnection(ctx))
            using (SqliteCommand cmd = CreateCommand(conn, sql, paras))
            {
                object value = cmd.ExecuteScalar();
                if (value == null || value is DBNull)
                {
                    return defaultValue;
                }
                return (T)ValueConverter.ChangeType(value, typeof(T));
            }
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paras)
        {
            return ExecuteReader(ctx, sql, (IEnumerable<SqlParam>)paras);
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, IEnumerable<SqlParam> paras)
        {
            SqliteConnection conn = OpenConnection(ctx);
            SqliteCommand cmd = CreateCommand(conn, sql, paras);
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql, params SqlParam[] paras)
        {
            DataSet ds = new DataSet();
            using (IDataReader reader = ExecuteReader(ctx, sql, paras))
            {
                DataTable table = new DataTable();
                table.Load(reader);
                ds.Tables.Add(table);
            }
            return ds;
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, params SqlParam[] paras)
        {
            return ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, paras);
        }

        /// <summary>
        /// 查询结果转为动态实体集合，列名即属性名
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object transaction, object callback, CommandType commandType, params SqlParam[] paras)
        {
            // transaction, callback and commandType are ignored here: the SQL always runs as plain
            // text on a new connection.
            using (IDataReader reader = ExecuteReader(ctx, sql, paras))
            {
                DynamicObjectType dt = new DynamicObjectType("QueryResult");
                int[] map = new int[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    map[i] = dt.Properties.ContainsKey(name) ? -1 : dt.RegisterSimpleProperty(name, typeof(object)).Ordinal;
                }
                DynamicObjectCollection coll = new DynamicObjectCollection(dt);
                while (reader.Read())
                {
                    DynamicObject obj = new DynamicObject(dt);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (map[i] >= 0)
                        {
                            obj[map[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                    }
                    coll.Add(obj);
                }
                return coll;
            }
        }
    }
}
