/*
 * Resolves participant members into user members by handing each member to a wrapper class chosen
 * by its member type id. The constructor builds a case-insensitive map from participant type id to
 * wrapper class name out of the cached participant type records, and every later lookup uses that
 * map as it was at construction. The list-based methods group members by type id, create one
 * wrapper per group, and merge the results of all groups into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.IBPM.App.Core.Runtime
{
	internal class MemberWrapperUtils
	{
		/// <summary>
		/// Keys are participant type ids, compared case-insensitively; values are wrapper class
		/// names that GetWrapper resolves to types.
		/// </summary>
		private Dictionary<string, string> _dctWrapperClass;

		public MemberWrapperUtils(Context ctx)
		{
			RegMemberWrapper(ctx);
		}

		public IMemberWrapper GetMemberWrapper(IMember member)
		{
			if (null == member)
			{
				throw new ArgumentNullException("member", ResManager.LoadKDString("参与人组合维度值为空。", "002525030022953", SubSystemType.WF));
			}
			string key = member.MemberTypeId();
			// A type id missing from the map, including one whose record had a blank wrapper
			// class, ends in IBPMException. Each successful call creates a new wrapper instance.
			if (_dctWrapperClass.TryGetValue(key, out string wrapperClass))
			{
				return GetWrapper(wrapperClass);
			}
			throw new IBPMException(string.Format(ResManager.LoadKDString("类“{0}”没有对应的参与人成员解析类。", "002525030016339", SubSystemType.WF), member.GetType().Name));
		}

		internal List<UserMember> Wrapper(Context ctx, IEnumerable<IMember> memberList)
		{
			// Grouping lets each wrapper handle all members of its type in one call; an empty list
			// yields an empty result without consulting the map.
			Dictionary<string, IGrouping<string, IMember>> memberTypeGroups = (from p in memberList
								group p by p.MemberTypeId()).ToDictionary(p => p.Key);
			List<UserMember> userList = new List<UserMember>();
			foreach (KeyValuePair<string, IGrouping<string, IMember>> item in memberTypeGroups)
			{
				IMember[] memberArray = item.Value.ToArray();
				List<UserMember> users = new List<UserMember>();
				IMemberWrapper wrapper = GetMemberWrapper(memberArray[0]);
				users.AddRange(wrapper.GetUserMember(ctx, memberArray));
				foreach (UserMember user in users)
				{
					user.ParticipantType = item.Key;
					bool hasExist = false;
					// Duplicates are checked against users from all earlier groups as well. A user
					// with PostId 0 counts as present if any entry with the same Id and type
					// exists, whatever its post: after Id 7 with PostId 5 is added, Id 7 with
					// PostId 0 is dropped, while Id 7 with PostId 6 is kept.
					if (user.PostId == 0)
					{
						hasExist = userList.Any(added => added.Id == user.Id && added.ParticipantType == user.ParticipantType);
					}
					else
					{
						hasExist = userList.Any(added => added.Id == user.Id && added.ParticipantType == user.ParticipantType && added.PostId == user.PostId);
					}
					if (!hasExist)
					{
						userList.Add(user);
					}
				}
			}
			return userList;
		}

		internal List<UserMember> Wrapper(Context ctx, IMember member)
		{
			List<UserMember> userList = new List<UserMember>();
			IMemberWrapper wrapper = GetMemberWrapper(member);
			UserMember[] userArray = wrapper.GetUserMember(ctx, new List<IMember>() { member });
			foreach (UserMember user in userArray)
			{
				user.ParticipantType = member.MemberTypeId();
				bool hasExist = false;
				// All users here share one type, so only Id and, for a nonzero post, PostId decide
				// duplicates.
				if (user.PostId == 0)
				{
					hasExist = userList.Any(item => item.Id == user.Id);
				}
				else
				{
					hasExist = userList.Any(item => item.Id == user.Id && item.PostId == user.PostId);
				}
				if (!hasExist)
				{
					userList.Add(user);
				}
			}
			return userList;
		}

		internal List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> memberList)
		{
			Dictionary<string, IGrouping<string, IMember>> memberTypeGroups = (from p in memberList
								group p by p.MemberTypeId()).ToDictionary(p => p.Key);
			List<IMember> memberValidList = new List<IMember>();
			foreach (KeyValuePair<string, IGrouping<string, IMember>> item in memberTypeGroups)
			{
				IMember[] memberArray = item.Value.ToArray();
				IMemberWrapper wrapper = GetMemberWrapper(memberArray[0]);
				memberValidList.AddRange(wrapper.GetValidMember(ctx, memberArray));
			}
			return memberValidList;
		}

		internal List<string> CheckMember(Context ctx, IEnumerable<IMember> memberList)
		{
			return CheckMemberValidation(ctx, memberList, null);
		}

		internal List<string> CheckMemberValidation(Context ctx, IEnumerable<IMember> memberList, string objectTypeId)
		{
			Dictionary<string, IGrouping<string, IMember>> memberTypeGroups = (from p in memberList
								group p by p.MemberTypeId()).ToDictionary(p => p.Key);
			List<string> checkInfoList = new List<string>();
			foreach (KeyValuePair<string, IGrouping<string, IMember>> item in memberTypeGroups)
			{
				IMember[] memberArray = item.Value.ToArray();
				IMemberWrapper wrapper = GetMemberWrapper(memberArray[0]);
				// Both checks run for each group, and their messages are appended in group order;
				// CheckMember reaches here with objectTypeId null.
				checkInfoList.AddRange(wrapper.CheckMember(ctx, memberArray));
				checkInfoList.AddRange(wrapper.CheckMemberValidation(ctx, memberArray, objectTypeId));
			}
			return checkInfoList;
		}

		internal static IMemberWrapper GetWrapper(string wrapperClassName)
		{
			Type wrapperType = TypesContainer.GetOrRegister(wrapperClassName);
			if (null == wrapperType)
			{
				throw new IBPMException(string.Format(ResManager.LoadKDString("类“{0}”不存在。", "002525030016336", SubSystemType.WF), wrapperClassName));
			}
			// The type needs a parameterless constructor; a type that does not implement
			// IMemberWrapper gives null rather than an exception.
			return Activator.CreateInstance(wrapperType) as IMemberWrapper;
		}

		internal static Dictionary<string, string> GetParticipantType(Context ctx)
		{
			Dictionary<string, string> participantTypeDic = new Dictionary<string, string>();
			ViewService service = new ViewService();
			// Unlike RegMemberWrapper, this goes through ViewService.Load rather than the cache,
			// and Dictionary.Add throws if two records share an Id.
			DynamicObject[] participantTypeObjArray = service.Load(ctx, "IBPM_D_ParticipantType", null, null);
			foreach (DynamicObject obj in participantTypeObjArray)
			{
				participantTypeDic.Add(Convert.ToString(obj["Id"]), Convert.ToString(obj["Name"]));
			}
			return participantTypeDic;
		}

		private void RegMemberWrapper(Context ctx)
		{
			_dctWrapperClass = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			IViewService viewService = ServiceHelper.GetService<IViewService>();
			DynamicObject[] participantTypeObjArray = viewService.LoadFromCache(ctx, "IBPM_D_ParticipantType", null, null);
			foreach (DynamicObject objParticipantType in participantTypeObjArray)
			{
				// The id is read by field position 0, while the wrapper class is read by name; a
				// later record with the same id overwrites an earlier one.
				string pid = Convert.ToString(objParticipantType[0]);
				string wrapperClass = Convert.ToString(objParticipantType["FWrapperClass"]);
				if (!string.IsNullOrWhiteSpace(pid) && !string.IsNullOrWhiteSpace(wrapperClass))
				{
					_dctWrapperClass[pid] = wrapperClass;
				}
			}
		}
	}
}
