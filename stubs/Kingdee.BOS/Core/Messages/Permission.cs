// 平台替身（stand-in for the ERP platform）：权限服务（角色的用户），读宿主的 T_SEC_ROLEUSER 与 T_SEC_USER。
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core.Permission
{
    /// <summary>
    /// 角色
    /// </summary>
    public class Role
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// 组织
    /// </summary>
    public class Organization
    {
        public long Id { get; set; }
    }

    /// <summary>
    /// 用户
    /// </summary>
    public class User
    {
        public long Id { get; set; }

        public string Name { get; set; }

        /// <summary>用户担任角色所在的组织（不分组织时为空）</summary>
        public Organization CurOrganization { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IPermissionService
    {
        List<User> GetUserInRole(Context ctx, Role role);
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 权限服务
    /// </summary>
    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// 角色的启用用户：T_SEC_ROLEUSER 每行一个（用户, 组织）
        /// </summary>
        public List<User> GetUserInRole(Context ctx, Role role)
        {
            List<User> result = new List<User>();
            if (role == null)
            {
                return result;
            }
            string sql = "SELECT U.FUSERID, U.FNAME, RU.FORGID FROM T_SEC_ROLEUSER RU INNER JOIN T_SEC_USER U ON U.FUSERID = RU.FUSERID "
                + "WHERE RU.FROLEID = @FROLEID AND U.FFORBIDSTATUS = 'A' ORDER BY U.FUSERID, RU.FORGID";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, new SqlParam("@FROLEID", KDDbType.Int64, role.Id));
            foreach (DynamicObject row in rows)
            {
                long orgId = ObjectUtils.Object2Int64(row["FORGID"]);
                result.Add(new User
                {
                    Id = ObjectUtils.Object2Int64(row["FUSERID"]),
                    Name = ObjectUtils.GetString(row["FNAME"]),
                    CurOrganization = orgId == 0 ? null : new Organization { Id = orgId }
                });
            }
            return result;
        }
    }
}
