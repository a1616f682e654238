/*
 * Handles a wakeup for an activity whose process instance is in Ready status. It first runs the
 * business action bound to the activity's node, but only when that node is a service node. It then
 * evaluates the condition on every outgoing line and, through FlowEngine, creates a new activity
 * instance for each line that holds. Afterwards it marks the process instance completed if
 * ProcInstService reports it complete. Last of all it marks the current activity instance
 * completed.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.App.Core.Common;
using Kingdee.BOS.IBPM.App.Core.Designer;
using Kingdee.BOS.IBPM.App.Core.Runtime;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Engine;

internal class ReadyDataHandler : AbstractDataHandler
{
	public override void Run(Context ctx, ActInstContext actInstCtx)
	{
		ActivityInstance actInst = actInstCtx.ActInst;
		// The action runs before the outgoing lines are checked, and the row the conditions read
		// is fetched later in CreateNextActInst. Successors and their wakeups are created before
		// this instance is marked completed.
		ExecuteAction(ctx, actInstCtx);
		ProcInstService procInstService = new ProcInstService();
		CreateNextActInst(ctx, actInstCtx);
		// The completion check is given both the process instance id and this activity instance
		// id.
		if (procInstService.ProcInstIsCompleted(ctx, actInst.ProcInstId, actInst.ActInstId))
		{
			procInstService.SetProcInstCompleted(ctx, actInst.ProcInstId);
		}
		new ActInstService().SetActInstCompleted(ctx, actInst.ActInstId);
	}

	private void ExecuteAction(Context ctx, ActInstContext actInstCtx)
	{
		ActivityInstance actInst = actInstCtx.ActInst;
		FlowElement process = actInstCtx.ProcInstContext.Process;
		// Only a service node carries an action; for any other node type the cast yields null and
		// nothing runs.
		ServiceNodeElement serviceNodeElement = process.Nodes.FirstOrDefault(m => m.NodeId == actInst.ActivityId) as ServiceNodeElement;
		if (serviceNodeElement != null)
		{
			string actInstId = actInst.ActInstId;
			string actionId = serviceNodeElement.ActionId;
			string keyValue = actInst.KeyValue;
			ActionModel actionModel = new ActionService().GetActionModel(ctx, actionId);
			// The action is skipped when it has no model, has no entries, or its form id does not
			// load as FormMetadata.
			if (actionModel != null && actionModel.ActionEntry.Count != 0 && Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, actionModel.FormId, true) is FormMetadata formMetadata)
			{
				// The bill is loaded by key value against the action's own form id, which is read
				// separately from the process instance's form id.
				DynamicObject[] objs = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>().Load(ctx, new object[] { keyValue }, formMetadata.BusinessInfo.GetDynamicObjectType());
				// An empty load gives a null source object instead of an exception.
				DynamicObject srcData = (ListUtils.IsEmpty(objs) ? null : objs[0]);
				ActionOperationData data = new ActionOperationData
				{
					FormId = actionModel.FormId,
					KeyValues = keyValue
				};
				// The operate option ties together the action's business info, the loaded bill,
				// the operation data and this activity instance id for the rule engine.
				Kingdee.BOS.Orm.OperateOption operateContext = CommonUtils.CreateOperateContext(ctx, formMetadata.BusinessInfo, srcData, data, actInstId);
				BusinessRulePolicy[] actions = new BusinessRulePolicy[]
				{
					new BusinessRulePolicy(operateContext, actionModel)
				};
				new BusinessRulePolicyEngine(actions).Do();
			}
		}
	}

	internal void CreateNextActInst(Context ctx, ActInstContext actInstCtx)
	{
		ActivityInstance actInst = actInstCtx.ActInst;
		FlowElement process = actInstCtx.ProcInstContext.Process;
		BusinessInfo businessInfo = actInstCtx.ProcInstContext.BusinessInfo;
		NodeElement nodeElement = process.Nodes.FirstOrDefault(m => m.NodeId == actInst.ActivityId);
		// An activity whose node is not in the chart creates no successor.
		if (nodeElement == null)
		{
			return;
		}
		List<LineElement> lines = process.Lines.Where(m => m.SourceNodeId == actInst.ActivityId).ToList();
		// Lines are matched by source node, so a node with no outgoing lines ends its branch here.
		if (ListUtils.IsEmpty(lines))
		{
			return;
		}
		BOSDynamicRow bosDynamicRow = ExpressionUtils.GetBOSDynamicRow(ctx, businessInfo, actInstCtx.ProcInstContext.ProcInst.KeyValue);
		IBPMExpressionContext expressionContext = new IBPMExpressionContext(ctx, businessInfo, bosDynamicRow, actInstCtx);
		expressionContext.SetFunctionManage(VariableService.GetFunctionLib(ctx));
		FlowEngine flowEngine = new FlowEngine();
		bool conditionResult;
		foreach (LineElement item in lines)
		{
			// Each line is evaluated on its own, so several true conditions fork into several
			// activity instances, and none true creates nothing. Example: lines to nodes 5 and 7
			// with conditions true and false create only node 5's instance.
			conditionResult = ExpressionUtils.GetConditionResult(expressionContext, ObjectUtils.Object2Int(item.ConditionId));
			if (conditionResult)
			{
				// Successors take this activity's key value, so they work on the same bill.
				flowEngine.CreateActInst(ctx, actInst.ProcInstId, item.TargetNodeId, actInstCtx.ActInst.KeyValue);
			}
		}
	}
}
