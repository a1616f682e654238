/*
 * Resolves user participants against T_SEC_USER. Ids come from the base class as longs, and one
 * batched query in LoadUserMember turns them into an id-to-name dictionary holding only rows that
 * pass the FFORBIDSTATUS filter. GetUserMember and GetVariableUsers then turn the matches into
 * UserMember objects in input order. GetValidMember matches by name instead of id, CheckMember
 * reports members with no matching row, and GetVariablePosts follows each user's linked contact
 * object to staff posts. No state is shared between calls, so each call queries the database
 * again.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.IBPM.App.Core.ParticipantMember
{
    /// <summary>
    /// 用户
    /// </summary>
    public class UserMemberWrapper : AbstractMemberWrapper
    {
        public override UserMember[] GetUserMember(Context ctx, IEnumerable<IMember> members)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException("ctx", ResManager.LoadKDString("参与为空", "002525030016327", SubSystemType.BOS));
            }
            if (members == null || members.Count() == 0)
            {
                throw new ArgumentNullException("members", ResManager.LoadKDString("参与为空，或集合为0", "002525030016330", SubSystemType.BOS));
            }
            // The ids must be longs because LoadUserMember binds them as an Int64 scalar or array
            // parameter.
            var memberIds = GetMemberIds(members);

            //加载所有用户
            var dict = LoadUserMember(ctx, memberIds);

            List<UserMember> userMembers = new List<UserMember>();
            foreach (var member in members)
            {
                string keyStr = member.Id;
                string valStr = null;
                // The key is member.Id as a string, and it matches only text equal to
                // Convert.ToString of FUSERID, such as "1001". A member whose id is missing or
                // filtered out is skipped silently, so the result can be shorter than the input.
                if (dict.TryGetValue(keyStr, out valStr))
                {
                    userMembers.Add(new UserMember
                    {
                        Id = Convert.ToString(keyStr),
                        Name = Convert.ToString(valStr),
                        ParticipantType = member.MemberTypeId()
                    });
                    // Removing the entry makes a repeated id yield one UserMember. For members
                    // A(1001) and B(1001), only A produces an entry, and it carries A's
                    // ParticipantType.
                    dict.Remove(keyStr);
                }
            }
            return userMembers.ToArray();
        }

        public override UserMember[] GetVariableUsers(Context ctx, IEnumerable<IVariableMember> members)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException("ctx", ResManager.LoadKDString("参与为空", "002525030016327", SubSystemType.BOS));
            }
            if (members == null || members.Count() == 0)
            {
                throw new ArgumentNullException("members", ResManager.LoadKDString("参与为空，或集合为0", "002525030016330", SubSystemType.BOS));
            }
            var memberIds = GetMemberIdWarppers(members);
            //加载所有用户
            var dict = LoadUserMember(ctx, memberIds);

            List<UserMember> userMembers = new List<UserMember>();
            foreach (var member in members)
            {
                // IdWarpper may hold several ids joined by commas. For example, "1001,1002,,1003"
                // gives three lookups, because the empty piece fails the blank check.
                foreach (string keyStr in member.IdWarpper.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(keyStr))
                    {
                        string valStr = null;
                        if (dict.TryGetValue(keyStr, out valStr))
                        {
                            userMembers.Add(new UserMember
                            {
                                Id = Convert.ToString(keyStr),
                                Name = Convert.ToString(valStr),
                                ParticipantType = member.MemberTypeId()
                            });
                            // Removal works across all members, so an id listed under two variable
                            // members is returned only once, under the first.
                            dict.Remove(keyStr);
                        }
                    }
                }
            }
            return userMembers.ToArray();
        }

        public override IEnumerable<long> GetVariablePosts(Context ctx, IEnumerable<IVariableMember> members)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException("ctx", ResManager.LoadKDString("参与为空", "002525030016327", SubSystemType.BOS));
            }
            if (members == null || members.Count() == 0)
            {
                throw new ArgumentNullException("members", ResManager.LoadKDString("参与为空，或集合为0", "002525030016330", SubSystemType.BOS));
            }
            var memberIds = GetMemberIdWarppers(members);
            // The result is the distinct post ids of all listed users. A user with no matching
            // staff row contributes nothing.
            return GetPostsByUserId(ctx, memberIds);
        }

        /// <summary>
        /// 获取有效的成员
        /// </summary>
        /// <remarks>
        /// 有效的包含：启用、业务状态为已审核；
        /// </remarks>
        /// <param name="ctx"></param>
        /// <param name="memberList"></param>
        /// <returns></returns>
        public override List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> memberList)
        {
            List<IMember> resultList = new List<IMember>();
            // The lookup dictionary maps names to user ids, ignoring case, and covers only users
            // that pass the forbid-status filter.
            var matchUsers = GetNameMatchUsers(ctx, memberList);
            foreach (var member in memberList)
            {
                // Contains uses the same OrdinalIgnoreCase comparer as the dictionary, so the
                // indexer below finds the same entry, for example input "admin" against stored
                // "Admin". The result carries the database id but the caller's spelling of the
                // name and no ParticipantType. A name repeated in memberList gives repeated
                // results.
                if (matchUsers.Keys.Contains(member.Name, StringComparer.OrdinalIgnoreCase))
                {
                    resultList.Add(new UserMember
                    {
                        Id = matchUsers[member.Name],
                        Name = member.Name
                    });
                }
            }

            return resultList;
        }

        private Dictionary<string, string> GetNameMatchUsers(Context ctx, IEnumerable<IMember> memberList)
        {
            Dictionary<string, string> users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An empty list skips the query and returns an empty dictionary.
            if (memberList.Count() > 0)
            {
                StringBuilder strSql = new StringBuilder();
                strSql.Append(" SELECT A.FUSERID,A.FNAME FROM T_SEC_USER A ");
                // Names are deduplicated both here and when bound, so the count given for the
                // table expression matches the length of the @FID array.
                var tmpTableName = StringUtils.GetSqlWithCardinality(memberList.Select(p => p.Name).Distinct().Count(), "@FID", 2, true);
                strSql.Append(" INNER JOIN " + tmpTableName + " x on x.FID = A.FNAME ");
                strSql.Append(" WHERE A.FFORBIDSTATUS = 'A' ");

                List<SqlParam> parameters = new List<SqlParam>();
                parameters.Add(new SqlParam("@FID", KDDbType.StringArray, memberList.Select(p => p.Name).Distinct().ToArray()));
                using (var reader = DBUtils.ExecuteReader(ctx, strSql.ToString(), parameters))
                {
                    while (reader.Read())
                    {
                        // Add throws if two returned rows have names equal when case is ignored,
                        // so this lookup needs enabled users' names to be distinct.
                        users.Add(Convert.ToString(reader["FNAME"]), Convert.ToString(reader["FUSERID"]));
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// 提交校验时，检查参与是否合法
        /// </summary>
        /// <remarks>
        /// 这一方法是API入口调用，
        /// 非API调用的入口，走GetUserMember，内部自已处理；
        /// </remarks>
        /// <param name="ctx"></param>
        /// <param name="memberList"></param>
        /// <returns></returns>
        public override List<string> CheckMember(Context ctx, IEnumerable<IMember> memberList)
        {
            List<string> message = new List<string>();

            string memberTableName = "T_SEC_USER";
            String memberTableShowName = ResManager.LoadKDString("用户", "002525030022954", SubSystemType.BOS);
            //选择公式类型时，参与可以为多选
            StringBuilder strSql = new StringBuilder();
            strSql.AppendFormat(" SELECT A.FUSERID FROM {0} A ", memberTableName);
            // Convert.ToInt64 throws on any non-numeric Id, so every member id must be a numeric
            // string before the query is built.
            var tmpTableName = StringUtils.GetSqlWithCardinality(memberList.Select(t => Convert.ToInt64(t.Id)).Distinct().Count(), "@FID", 1, true);
            strSql.Append(" INNER JOIN " + tmpTableName + " x on x.FID = A.FUSERID ");

            strSql.Append(" where A.FFORBIDSTATUS = 'A' ");
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FID", KDDbType.Int64Array, memberList.Select(t => Convert.ToInt64(t.Id)).Distinct().ToArray()));
            DynamicObject[] objArray = DBUtils.ExecuteDynamicObject(ctx, strSql.ToString(), null, null, CommandType.Text, parameters.ToArray());

            // The first column is FUSERID as text. The membership test below is plain string
            // equality against t.Id.
            string[] datas = objArray.Select(t => t[0].ToString()).ToArray();

            // The filter runs over the original list, so a missing member listed twice produces
            // two messages. Each message uses the member's Name, not its id.
            List<IMember> notExists = memberList.Where(t => !datas.Contains(t.Id)).ToList();
            foreach (var notExist in notExists)
            {
                message.Add(string.Format(ResManager.LoadKDString("{0}：{1}不存在，或禁用。", "002525030022952", SubSystemType.BOS), memberTableShowName, notExist.Name));
            }
            return message;
        }

        /// <summary>
        /// 根据用户 ID 批量加载用户
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        private Dictionary<string, string> LoadUserMember(Context ctx, IEnumerable<long> userIds)
        {
            Dictionary<string, string> resultList = new Dictionary<string, string>();
            // An empty id list returns an empty dictionary without touching the database.
            if (userIds.Count() == 0) { return resultList; }

            List<SqlParam> parameters = new List<SqlParam>();
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine(" SELECT A.FUSERID, A.FName FROM T_SEC_USER A ");
            strSql.AppendLine("  WHERE A.FFORBIDSTATUS = 'A' ");
            // A single id binds as a scalar and uses equality. Otherwise the distinct ids bind as
            // an Int64 array inside IN over the generated expression.
            if (userIds.Count() == 1)
            {
                strSql.AppendLine("    AND A.FUSERID = @FUSERID ");
                parameters.Add(new SqlParam("@FUSERID", KDDbType.Int64, userIds.ElementAt(0)));
            }
            else
            {
                var tmpSql = StringUtils.GetSqlWithCardinality(userIds.Distinct().Count(), "@FUSERID", 1, false);
                strSql.AppendLine("    AND A.FUSERID IN ( " + tmpSql + ")");
                parameters.Add(new SqlParam("@FUSERID", KDDbType.Int64Array, userIds.Distinct().ToArray()));
            }

            using (var reader = DBUtils.ExecuteReader(ctx, strSql.ToString(), parameters))
            {
                while (reader.Read())
                {
                    var id = Convert.ToString(reader[0]);
                    var name = Convert.ToString(reader[1]);
                    // The indexer is used instead of Add, so a repeated row overwrites its entry
                    // rather than throwing.
                    resultList[id] = name;
                }
                reader.Close();
            }
            return resultList;
        }

        /// <summary>
        /// 根据用户 ID 批量加载职位
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        /// <remarks>
        /// 根据用户 ID 批量加载职位
        /// 因为业务上要求，一个人职员中，只有一个职位是启用状态
        /// 得到职位没有可能性为多行
        /// </remarks>
        private IEnumerable<long> GetPostsByUserId(Context ctx, IEnumerable<long> userIds)
        {
            HashSet<long> resultList = new HashSet<long>();
            // An empty id list returns an empty set without a query.
            if (userIds.Count() == 0) { return resultList; }

            List<SqlParam> parameters = new List<SqlParam>();
            StringBuilder strSql = new StringBuilder();
            // A user reaches posts through its FLINKOBJECT contact and then through staff rows
            // whose FPERSONID is that contact. Both the staff and the contact rows must pass the
            // document-status and forbid-status filters.
            strSql.AppendLine(" SELECT STAFF.FPOSTID ");
            strSql.AppendLine("   FROM T_SEC_USER U ");
            strSql.AppendLine("  INNER JOIN V_BD_CONTACTOBJECT CONTACT ON U.FLINKOBJECT = CONTACT.FID ");
            strSql.AppendLine("  INNER JOIN T_BD_STAFF STAFF ON STAFF.FPERSONID = CONTACT.FID ");
            strSql.AppendLine("  WHERE STAFF.FDOCUMENTSTATUS = 'C' AND STAFF.FFORBIDSTATUS = 'A' ");
            strSql.AppendLine("    AND CONTACT.FDOCUMENTSTATUS = 'C' AND CONTACT.FFORBIDSTATUS = 'A' ");
            // The parameter binding matches LoadUserMember: a scalar for one id, a distinct Int64
            // array otherwise.
            if (userIds.Count() == 1)
            {
                strSql.AppendLine("    AND U.FUSERID = @FUSERID ");
                parameters.Add(new SqlParam("@FUSERID", KDDbType.Int64, userIds.ElementAt(0)));
            }
            else
            {
                var tmpSql = StringUtils.GetSqlWithCardinality(userIds.Distinct().Count(), "@FUSERID", 1, false);
                strSql.AppendLine("    AND U.FUSERID IN ( " + tmpSql + " )");
                parameters.Add(new SqlParam("@FUSERID", KDDbType.Int64Array, userIds.Distinct().ToArray()));
            }

            using (var reader = DBUtils.ExecuteReader(ctx, strSql.ToString(), parameters))
            {
                while (reader.Read())
                {
                    var postId = Convert.ToInt64(reader.GetValue(0));
                    // The HashSet keeps each post once, even when several users share a post or
                    // one user matches several staff rows.
                    if (!resultList.Contains(postId))
                    {
                        resultList.Add(postId);
                    }
                }
                reader.Close();
            }
            return resultList;
        }
    }
}
