/*
 * Resolves role participants into concrete users and checks role members against the database.
 * GetUserMember and GetVariableUsers reject a null context or an empty member set. They then turn
 * the members into role ids through the base class and join the users of each role from the
 * permission service. GetValidMember keeps only members whose id has a role name row in the user's
 * locale. CheckMember returns one localized message for each member not found among enabled roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.ParticipantMember;

/// <summary>
/// 角色
/// </summary>
public class RoleMemberWrapper : AbstractMemberWrapper
{
	/// <summary>
	/// 获取具体的参与成员
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="members"></param>
	/// <returns></returns>
	public override UserMember[] GetUserMember(Context ctx, IEnumerable<IMember> members)
	{
		if (ctx == null)
		{
			throw new ArgumentNullException("ctx", ResManager.LoadKDString("参与为空", "002525030016327", SubSystemType.BASE));
		}
		// Count() walks the sequence, and an empty set is reported with ArgumentNullException as
		// well.
		if (members == null || members.Count() == 0)
		{
			throw new ArgumentNullException("members", ResManager.LoadKDString("参与为空，或集合为0", "002525030016330", SubSystemType.BASE));
		}
		var baseMembers = base.GetMemberIds(members);
		List<UserMember> collection = new List<UserMember>();
		foreach (var baseMember in baseMembers)
		{
			// Users are appended role by role without removing duplicates, so a user in two listed
			// roles appears twice.
			collection.AddRange(RoleMemberWrapper.GetUserMembersByRole(ctx, baseMember));
		}
		return collection.ToArray();
	}

	/// <summary>
	/// 获取具体的参与成员
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="members"></param>
	/// <returns></returns>
	public override UserMember[] GetVariableUsers(Context ctx, IEnumerable<IVariableMember> members)
	{
		if (ctx == null)
		{
			throw new ArgumentNullException("ctx", ResManager.LoadKDString( "参与为空", "002525030016327", SubSystemType.BASE));
		}
		if (members == null || members.Count() == 0)
		{
			throw new ArgumentNullException("members", ResManager.LoadKDString("参与为空，或集合为0", "002525030016330", SubSystemType.BASE));;
		}
		// Variable members are turned into ids through GetMemberIdWarppers; everything else
		// matches GetUserMember.
		var baseMembers = base.GetMemberIdWarppers(members);
		List<UserMember> collection = new List<UserMember>();
		foreach (var baseMember in baseMembers)
		{
			collection.AddRange(RoleMemberWrapper.GetUserMembersByRole(ctx, baseMember));
		}
		return collection.ToArray();
	}

	/// <summary>
	/// 获取角色下的用户
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="roleId"></param>
	/// <returns></returns>
	internal static List<UserMember> GetUserMembersByRole(Context ctx, long roleId)
	{
		List<UserMember> result = new List<UserMember>();
		IPermissionService service = Kingdee.BOS.App.ServiceHelper.GetService<IPermissionService>();
		Role role = new Role();
		role.Id = roleId;
		// The Role object carries only the id; the permission service resolves which users hold
		// it.
		List<User> users = service.GetUserInRole(ctx, role);
		foreach (User user in users)
		{
			UserMember userMember = new UserMember();
			userMember.Id = user.Id.ToString();
			userMember.Name = user.Name;
			// Each user's current organization id is kept as the custom variable Organization, or
			// as an empty string when the user has no current organization.
			string orgId = user.CurOrganization != null ? Convert.ToString(user.CurOrganization.Id) : string.Empty;
			userMember.SetCustomerVariable("Organization", orgId);
			result.Add(userMember);
		}
		return result;
	}

	/// <summary>
	/// 获取有效的member
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="memberList"></param>
	/// <returns></returns>
	public override List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> memberList)
	{

		List<IMember> list = new List<IMember>();
		var roles = this.GetRoles(ctx, memberList);
		// Members keep their input order. A member is dropped when its id has no row in
		// T_SEC_ROLE_L for the user's locale, which also drops a role that exists but has no name
		// in that locale.
		foreach (var member in memberList)
		{
			if (roles.Keys.Contains(member.Id))
			{
				list.Add(member);
			}
		}
		return list;
	}

	/// <summary>
	/// 获取角色
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="memberList"></param>
	/// <returns></returns>
	private Dictionary<string, string> GetRoles(Context ctx, IEnumerable<IMember> memberList)
	{
		// Every member id must convert to a long, because Convert.ToInt64 throws on a non-numeric
		// id.
		long[] roleIds = memberList.Select(p => Convert.ToInt64(p.Id)).ToArray();
		Dictionary<string, string> result = new Dictionary<string, string>();
		if (roleIds.Length > 0)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(" SELECT A.FROLEID, A.FNAME FROM T_SEC_ROLE_L A ");
			// The ids go in as one table-valued parameter joined as a derived table, and the
			// distinct id count is passed with the parameter name.
			string orderSql = StringUtils.GetSqlWithCardinality(roleIds.Distinct().Count(), "@FID", 1, true);
			sb.Append(" INNER JOIN " + orderSql + " x on x.FID = A.FROLEID ");
			// The locale id is written into the SQL text, so only names stored for the current
			// user's locale are read.
			sb.AppendFormat(" WHERE A.FLOCALEID = {0} ", ctx.UserLocale.LCID);
			var parames = new List<SqlParam>();
			parames.Add(new SqlParam("@FID", KDDbType.udt_inttable, roleIds.Distinct().ToArray()));
			using (var reader = DBUtils.ExecuteReader(ctx, sb.ToString(), parames))
			{
				while (reader.Read())
				{
					// Keys are role ids turned to strings, and GetValidMember compares them with
					// IMember.Id as text.
					result.Add(Convert.ToString(reader["FROLEID"]), Convert.ToString(reader["FNAME"]));
				}
			}
		}
		
		return result;
	}

	/// <summary>
	/// 参与成员是否存在
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="memberList"></param>
	/// <returns></returns>
	public override List<string> CheckMember(Context ctx, IEnumerable<IMember> memberList)
	{
		string tableName = "T_SEC_ROLE";
		string userName = ResManager.LoadKDString("角色", "002525030022951", SubSystemType.BASE);
		List<string> result = new List<string>();
		StringBuilder sb = new StringBuilder();
		sb.AppendFormat(" SELECT A.FROLEID FROM {0} A ", tableName);
		string orderSql = StringUtils.GetSqlWithCardinality(memberList.Select(t => Convert.ToInt64(t.Id)).Distinct().Count(), "@FID", 1, true);
		sb.Append(" INNER JOIN " + orderSql + " x on x.FID = A.FROLEID ");
		// Only roles with FFORBIDSTATUS 'A' count as present, so a disabled role gets the same
		// message as a missing one.
		sb.Append(" WHERE A.FFORBIDSTATUS = 'A' ");
		var parames = new List<SqlParam>();
		parames.Add(new SqlParam("@FID", KDDbType.udt_inttable, memberList.Select(t => Convert.ToInt64(t.Id)).Distinct().ToArray()));
		// The first column of each row, the role id, is turned into a string so it can be compared
		// with member ids.
		var datas = DBUtils.ExecuteDynamicObject(ctx, sb.ToString(), null, null, System.Data.CommandType.Text, parames.ToArray()).Select(t => t[0].ToString()).ToArray();
		// Example: members with ids 1 and 2 where only role 1 exists and is enabled give one
		// message, naming member 2.
		List<IMember> missingMembers = memberList.Where(t => !datas.Contains(t.Id)).ToList();
		foreach (var member in missingMembers)
		{
			// Each message puts the localized word for role before the member's name.
			result.Add(string.Format(ResManager.LoadKDString("{0}：{1}不存在，或禁用。", "002525030022952", SubSystemType.BASE), userName, member.Name));
		}
		return result;
	}
}
