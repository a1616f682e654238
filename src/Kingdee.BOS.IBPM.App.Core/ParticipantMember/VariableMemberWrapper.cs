/*
 * Expands variable participants into concrete users by handing each group of variable members to a
 * wrapper chosen from configuration. VariableMemberWrapper builds a fresh VariableMemberHelper on
 * each GetUserMember call from cached view rows. The helper groups members by referenced form id,
 * or by participant type when there is none. It then maps each group to a wrapper class name, with
 * built-in defaults for Contact, Customer, Supplier and User, and creates that wrapper by
 * reflection. Groups without a wrapper keep only their User-type members. Validation and checking
 * pass every member through.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.IBPM.App.Core.ParticipantMember
{
    /// <summary>
    /// 变量成员处理类
    /// </summary>
    public class VariableMemberWrapper : AbstractMemberWrapper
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

            //加载人员包装类
            var helper = BuildVariableMemberHelper(ctx);
            //分组
            Dictionary<string, List<IVariableMember>> refIdGroup = helper.GroupMemberByType(members);

            List<UserMember> users = new List<UserMember>();
            foreach (var refGroup in refIdGroup)
            {
                var groupMembers = refGroup.Value;
                // The group key is RefBDFormId when it is set, otherwise the participant type, and
                // GetMemberWrapper tries the same form id first, so the first member stands for
                // the group. When a form id has no mapping, the first member's participant type
                // picks the wrapper for the whole group.
                var memberWrapper = helper.GetMemberWrapper(groupMembers[0]); //同一组参与的MemberWapper是相同的
                if (memberWrapper != null)
                {
                    // The whole group goes in one call, so the wrapper can resolve all its ids
                    // together.
                    IEnumerable<UserMember> groupUsers = memberWrapper.GetVariableUsers(ctx, groupMembers);
                    if (groupUsers != null)
                    {
                        users.AddRange(groupUsers);
                    }
                }
                else
                {
                    //当无法处理包装类时，如发起人
                    foreach (var groupMember in groupMembers)
                    {
                        // Without a wrapper, only User-type members survive and other types are
                        // dropped. IdWarpper is copied without splitting, and Name is left unset.
                        if (groupMember.ParticipantType == ParticipantType.User)
                        {
                            users.Add(new UserMember()
                            {
                                Id = groupMember.IdWarpper,
                                ParticipantType = groupMember.MemberTypeId(),
                            });
                        }
                    }
                }
            }
            return users.ToArray();
        }

        /// <summary>
        /// 获取有效的成员
        /// </summary>
        /// <remarks>
        /// 变量的没有这一操作，直接返回
        /// </remarks>
        /// <param name="ctx"></param>
        /// <param name="memberList"></param>
        /// <returns></returns>
        public override List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> memberList)
        {
            // Every member is returned unchanged in a new list.
            return memberList.ToList();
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
            // The returned list is always empty, so no variable member is ever reported as
            // invalid.
            return new List<string>();
        }

        /// <summary>
        /// 构建变量成员Helper
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private VariableMemberHelper BuildVariableMemberHelper(Context ctx)
        {
            //加载人员包装类
            var service = ServiceHelper.GetService<IViewService>();
            // InitVariableInfo reads the first column of each row as the form id, plus
            // FParticipantTypeId and FWrapperClass.
            var varMemberObjs = service.LoadFromCache(ctx, "WFBillConst.VariableMember", null, null);
            VariableMemberHelper helper = new VariableMemberHelper();
            helper.InitVariableInfo(varMemberObjs);
            return helper;
        }
    }

    /// <summary>
    /// 变量成员帮助类
    /// </summary>
    public class VariableMemberHelper
    {
        /// <summary>
        /// 引用的业务对象包装类映射，Key为单据标识
        /// </summary>
        private Dictionary<string, string> _dctWrapperClassByBDFormId;

        /// <summary>
        /// 引用类型映射业务对象包装类映射，Key为参与类型
        /// </summary>
        private Dictionary<string, string> _dctWrapperClassByType;

        /// <summary>
        /// This must run before GetMemberWrapper, which returns null while the dictionaries are
        /// unset. Each call replaces both dictionaries, and both compare keys ignoring case.
        /// </summary>
        public void InitVariableInfo(DynamicObject[] varMemberObjs)
        {
            //加载变量成员包装类
            _dctWrapperClassByType = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            _dctWrapperClassByBDFormId = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var varMemberObj in varMemberObjs)
            {
                var varMemBdFormId = Convert.ToString(varMemberObj[0]);
                var varMemParticipantTypeId = Convert.ToString(varMemberObj["FParticipantTypeId"]);
                var varMemWrapperClass = Convert.ToString(varMemberObj["FWrapperClass"]);
                // A row missing any of the three values is skipped. A later row with the same form
                // id or type overwrites an earlier one.
                if (!string.IsNullOrWhiteSpace(varMemBdFormId)
                        && !string.IsNullOrWhiteSpace(varMemParticipantTypeId)
                        && !string.IsNullOrWhiteSpace(varMemWrapperClass))
                {
                    _dctWrapperClassByBDFormId[varMemBdFormId] = varMemWrapperClass;
                    _dctWrapperClassByType[varMemParticipantTypeId] = varMemWrapperClass;
                }
            }

            //构造默认的人员包装类处理
            if (!_dctWrapperClassByType.ContainsKey(ParticipantType.Contact.ToString()))
            {
                _dctWrapperClassByType[ParticipantType.Contact.ToString()] = "Kingdee.K3.BD.App.Core.WorkflowMemberWrapper.ContactMemberWrapper,Kingdee.K3.BD.App.Core";
            }

            if (!_dctWrapperClassByType.ContainsKey(ParticipantType.Customer.ToString()))
            {
                _dctWrapperClassByType[ParticipantType.Customer.ToString()] = "Kingdee.K3.BD.App.Core.WorkflowMemberWrapper.CustomerMemberWrapper,Kingdee.K3.BD.App.Core";
            }
            if (!_dctWrapperClassByType.ContainsKey(ParticipantType.Supplier.ToString()))
            {
                _dctWrapperClassByType[ParticipantType.Supplier.ToString()] = "Kingdee.K3.BD.App.Core.WorkflowMemberWrapper.SupplierMemberWrapper,Kingdee.K3.BD.App.Core";
            }
            if (!_dctWrapperClassByType.ContainsKey(ParticipantType.User.ToString()))
            {
                _dctWrapperClassByType[ParticipantType.User.ToString()] = "Kingdee.BOS.Workflow.App.Core.Participant.MemberWrapper.UserMemberWrapper,Kingdee.BOS.Workflow.App.Core";
            }
        }

        /// <summary>
        /// 获取成员变量包装类的
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        public IMemberWrapper GetMemberWrapper(IVariableMember member)
        {
            if (_dctWrapperClassByBDFormId == null || _dctWrapperClassByType == null)
            {
                return null;
            }
            string wrapperClassName = string.Empty;
            // The form id is tried first, then the type. For example, an unmapped RefBDFormId "X"
            // with type Customer falls back to the Customer class name. A failed TryGetValue
            // leaves the name null, which the next check catches.
            if (string.IsNullOrWhiteSpace(member.RefBDFormId) || !_dctWrapperClassByBDFormId.TryGetValue(member.RefBDFormId, out wrapperClassName))
            {
                _dctWrapperClassByType.TryGetValue(member.ParticipantType.ToString(), out wrapperClassName);
            }

            //未能获取
            if (string.IsNullOrWhiteSpace(wrapperClassName))
            {
                return null;
            }

            // A class name that does not resolve to a type yields null rather than an exception.
            var wrapperType = TypesContainer.GetOrRegister(wrapperClassName);
            if (wrapperType == null)
            {
                return null;
            }
            // A new instance is made on each call through the parameterless constructor. The as
            // cast yields null if the type does not implement IMemberWrapper.
            return System.Activator.CreateInstance(wrapperType) as IMemberWrapper;
        }

        /// <summary>
        /// Only IVariableMember entries are grouped, and other members are dropped. Keys ignore
        /// case, so form ids "abc" and "ABC" share one group.
        /// </summary>
        public Dictionary<string, List<IVariableMember>> GroupMemberByType(IEnumerable<IMember> members)
        {
            Dictionary<string, List<IVariableMember>> refIdGroup = new Dictionary<string, List<IVariableMember>>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var member in members)
            {
                var vMember = member as IVariableMember;
                if (vMember != null)
                {
                    //变量包装器以业务对象分组，如果无对象则以类型分组
                    var refBdFormId = vMember.ParticipantType.ToString();
                    if (!string.IsNullOrWhiteSpace(vMember.RefBDFormId))
                    {
                        refBdFormId = vMember.RefBDFormId;
                    }

                    if (!refIdGroup.ContainsKey(refBdFormId))
                    {
                        refIdGroup.Add(refBdFormId, new List<IVariableMember>());
                    }
                    refIdGroup[refBdFormId].Add(vMember);
                }
            }

            return refIdGroup;
        }
    }
}
