/*
 * Works out version numbers for a process definition from its rows in T_IBPM_PROCVERSION.
 * GetVersion reads every saved version and returns the lowest unused four-digit, zero-padded
 * number, starting at 0001. IsExistVersion checks a single version with a parameterized count
 * query.
 */
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using System.Data;

namespace Kingdee.BOS.IBPM.App.Core.Designer
{
    public class ProcVersionService : IProcVersionService
    {
        /// <summary>
        /// 获取最新版本号
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="procDefId"></param>
        /// <returns></returns>
        public string GetVersion(Context ctx, string procDefId)
        {
            string _latestVersion = "0001";
            var _versions = GetExistVersions(ctx, procDefId);
            // With no saved versions the loop is skipped and 0001 is returned directly.
            if (ListUtils.IsEmpty(_versions))
            {
                return _latestVersion;
            }
            // Finds the first gap: saved versions {0001, 0002, 0004} give 0003. If 0001 through
            // 0999 are all taken, the loop ends and returns 0999, the last value it tried.
            for (int i = 1; i < 1000; i++)
            {
                _latestVersion = i.ToString().PadLeft(4, '0');
                if (!_versions.Contains(_latestVersion))
                {
                    break;
                }
            }

            return _latestVersion;
        }

        /// <summary>
        /// 获取已保存的版本号
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="procDefId"></param>
        /// <returns></returns>
        private List<string> GetExistVersions(Context ctx, string procDefId)
        {
            string sql = "SELECT FVERSION FROM T_IBPM_PROCVERSION WHERE FPROCDEFID=@FPROCDEFID";
            DynamicObjectCollection coll = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("FPROCDEFID", KDDbType.AnsiString, procDefId));
            // Each FVERSION value becomes a string through Object2String, so Contains above
            // compares exact, case-sensitive text against the padded numbers.
            return coll.Select(m => ObjectUtils.Object2String(m[0])).ToList<string>();
        }

        /// <summary>
        /// 判断是否存在此版本
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="procDefId"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public bool IsExistVersion(Context ctx, string procDefId, string version)
        {
            string sql = "SELECT COUNT(1) FROM T_IBPM_PROCVERSION WHERE FPROCDEFID=@FPROCDEFID AND FVERSION=@FVERSION";
            int count = DBUtils.ExecuteScalar<int>(ctx, sql, 0, new SqlParam("FPROCDEFID", KDDbType.AnsiString, procDefId), new SqlParam("FVERSION", KDDbType.AnsiString, version));
            return count > 0;
        }
    }
}
