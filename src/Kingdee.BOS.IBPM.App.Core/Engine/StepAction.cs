/*
 * The ordinary step action. It decides with a ConditionExecutor that checks the single condition
 * referenced by the action's ConditionId against the triggering bill.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.IBPM.App.Core.Common;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Util;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.IBPM.App.Core.Runtime;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.WebApi.FormService;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    /// <summary>
    /// 普通的步骤动作
    /// </summary>
    public class StepAction : StepActionBase
    {
        public StepAction(OperateOption context, ActionEntryModel action) : base(context, action)
        {
        }

        /// <summary>
        /// A new executor is created on each call, using the same operate context and action model.
        /// </summary>
        public override IConditionExecutor CreateConditionExecutor()
        {
            return new ConditionExecutor(this.OperateContext, this.Action);
        }
    }
}
