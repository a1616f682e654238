/*
 * Creates an isolated test data center on each call: a new database file in the temp folder under
 * a random id, registered in shared configuration together with an optional test metadata folder,
 * then initialized. The other helpers run SQL against that context.
 */
using System;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 每个测试一个新的数据中心文件，元数据目录与示例宿主相同（另加测试表单）
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// Serializes edits to the static KDConfiguration collections across concurrent calls.
        /// </summary>
        private static readonly object Sync = new object();

        public static Context NewDataCenter()
        {
            // "N" gives 32 hex digits without hyphens, and the "t" prefix makes the id start with
            // a letter.
            string dbId = "t" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(Path.GetTempPath(), "ibpm-tests", dbId + ".db");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Context ctx;
            lock (Sync)
            {
                ctx = Example.Program.CreateContext(file);
                KDConfiguration.DataCenters[dbId] = file;
                string forms = Path.Combine(AppContext.BaseDirectory, "TestMetadata");
                // The Contains check stops repeated calls from adding the same folder twice.
                if (Directory.Exists(forms) && !KDConfiguration.MetadataFolders.Contains(forms))
                {
                    KDConfiguration.MetadataFolders.Add(forms);
                }
            }
            ctx.DBId = dbId;
            HostDatabase.Initialize(ctx);
            return ctx;
        }

        public static int Exec(Context ctx, string sql, params SqlParam[] paras)
        {
            return DBUtils.Execute(ctx, sql, paras);
        }

        public static T Scalar<T>(Context ctx, string sql, params SqlParam[] paras)
        {
            // default(T) is passed as the fallback value for the scalar result.
            return DBUtils.ExecuteScalar(ctx, sql, default(T), paras);
        }

        /// <summary>
        /// 查询，参数依次为 @A、@B、@C…
        /// </summary>
        public static Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection Query(Context ctx, string sql, params object[] values)
        {
            SqlParam[] paras = new SqlParam[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Each value is bound as String whatever its type; the third value becomes @C, and
                // a 27th would be named @[.
                paras[i] = new SqlParam("@" + (char)('A' + i), KDDbType.String, values[i]);
            }
            return DBUtils.ExecuteDynamicObject(ctx, sql, paras);
        }
    }
}
