/*
 * A step action whose condition is a condition group. It differs from the base only in handing its
 * operate context and action to a ConditionGroupExecutor, which combines several row conditions
 * with brackets and logic.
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
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.IBPM.App.Core.Runtime;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.WebApi.FormService;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.App.Core.ScheduleService;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    public class ConditionGroupStepAction : StepActionBase
    {
        public ConditionGroupStepAction(OperateOption context, ActionEntryModel action) : base(context, action)
        {
        }

        /// <summary>
        /// A new executor is created on each call, sharing this action's operate context and model.
        /// </summary>
        public override IConditionExecutor CreateConditionExecutor()
        {
            return new ConditionGroupExecutor(this.OperateContext, this.Action);
        }
    }
}
