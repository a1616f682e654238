/*
 * Decides whether a plain step action's condition holds. It reads the BOS context, business info
 * and bill data from the operate context, and wraps the bill as an expression row. It then
 * evaluates the single condition referenced by the action's ConditionId against that row.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.Util;
using Kingdee.BOS.WebApi.FormService;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Log;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Condition;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.IBPM.App.Core.Common;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    public class ConditionExecutor : AbstractConditionExecutor
    {
        public ConditionExecutor(OperateOption context, ActionEntryModel action)
            :
            base(context, action)
        {
        }

        public override bool ParseCondition()
        {
            var ctx = OperateContextUtil.GetBOSContext(this.OperateContext);
            var info = OperateContextUtil.GetActionBusinessInfo(this.OperateContext);
            var srcObj = OperateContextUtil.GetActionBillData(this.OperateContext);
            // The function library from VariableService is attached so the condition can call IBPM
            // variable functions as well as read fields of the triggering bill.
            var cx = new IBPMExpressionContext(ctx, info, ExpressionUtils.GetBOSDynamicRow(info, srcObj));
            cx.SetFunctionManage(VariableService.GetFunctionLib(ctx));
            return ExpressionUtils.GetConditionResult(cx, this.Action.ConditionId);
        }
    }
}
