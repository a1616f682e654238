/*
 * Creates, reads and completes activity instances of a running process. CreateActInst finds the
 * flowchart node for an activity and copies its id, name and action id into a new ActivityInstance
 * in Processing status. It then saves that instance and reloads it through GetActInst by the saved
 * id. SetActInstCompleted later changes only the status column, with a direct SQL update.
 */
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Runtime
{
    /// <summary>
    /// 节点实例服务
    /// </summary>
    public class ActInstService
    {
        // 获取节点动作ID
        private string GetActionId(NodeElement node)
        {
            // Only start, end, service and handler nodes carry an action id; a null node or any
            // other node type yields null.
            if (node == null)
            {
                return null;
            }
            if (node is StartNodeElement)
            {
                return ((StartNodeElement) node).ActionId;
            }
            if (node is EndNodeElement)
            {
                return ((EndNodeElement) node).ActionId;
            }
            if (node is ServiceNodeElement)
            {
                return ((ServiceNodeElement) node).ActionId;
            }
            if (node is HandlerNodeElement)
            {
                return ((HandlerNodeElement) node).ActionId;
            }
            return null;
        }

        internal ActivityInstance CreateActInst(Context ctx, string procInstId, int activityId, string keyValue)
        {
            var process = FlowChartUtils.GetProcessByInstId(ctx, procInstId);
            // The node is matched by NodeId against activityId, so an activity id absent from the
            // instance's flowchart makes the method return null without saving anything.
            var node = process.Nodes.FirstOrDefault(m => m.NodeId == activityId);
            if (node == null)
            {
                // 不能为空
                return null;
            }
            var actionId = GetActionId(node);

            // 当前时间
            var currDate = ServiceHelper.GetService<ITimeService>().GetSystemDateTime(ctx);

            // 创建节点实例
            var actInst = new ActivityInstance()
            {
                KeyValue = keyValue,
                ActivityId = node.NodeId,
                ActivityName = node.DisplayName,
                ActionId = actionId,
                ProcInstId = procInstId,
                Status = ActInstStatus.Processing,
                CreatorId = ctx.UserId,
                CreateDate = currDate,
                ModifierId = ctx.UserId,
                ModifyDate = currDate
            };
            // Creator and modifier fields both take the current user and the same server time, so
            // a new instance starts with equal create and modify dates; an empty save result means
            // nothing was stored and raises an IBPMException.
            var dyn = ServiceHelper.GetService<ISaveService>().Save(ctx, new[] {actInst.DataEntity});
            if (dyn.IsEmpty())
            {
                throw new IBPMException(ResManager.LoadKDString("创建节点实例失败", "00222898030037013", SubSystemType.BOS));
            }
            // The first property of the first saved object is read as the new instance id, and the
            // instance is loaded again so the caller gets the stored state rather than the
            // in-memory object.
            var actInstId = dyn[0][0].Object2String();
            return GetActInst(ctx, actInstId);
        }

        internal ActivityInstance GetActInst(Context ctx, string actInstId)
        {
            var lstView = ServiceHelper.GetService<IViewService>().Load(ctx, new[] {actInstId},
                ActivityInstance.ActivityInstanceType);
            if (!lstView.IsEmpty())
            {
                return new ActivityInstance(lstView[0]);
            }
            return null;
        }

        internal void SetActInstCompleted(Context ctx, string actInstId)
        {
            // Only FSTATUS changes; the row is matched by its instance id, and no row is touched
            // if that id does not exist.
            var sql = @"UPDATE T_IBPM_ACTINST SET FSTATUS=@FSTATUS WHERE FACTINSTID=@FACTINSTID";
            var parameters = new[]
            {
                new SqlParam("@FSTATUS", KDDbType.AnsiString, (int) ActInstStatus.Completed),
                new SqlParam("@FACTINSTID", KDDbType.AnsiString, actInstId)
            };
            DBUtils.Execute(ctx, sql, parameters);
        }
    }
}
