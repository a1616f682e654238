/*
 * Moves process instances forward by creating activity instances and reacting to wakeup messages.
 * Start finds the start node of the instance's process version and creates an activity instance
 * for it. CreateActInst stores that instance, makes a wakeup message store call and sends a wakeup
 * carrying the new activity instance id. Wakeup later rebuilds the full context for that activity
 * instance, including its process chart, form metadata and bill row. It then hands the context to
 * a handler chosen by the process instance status.
 */
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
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

public class FlowEngine
{
	public void Start(Context ctx, ProcessInstance args)
	{
		string procVerId = args.ProcVerId;
		// The chart is looked up by the version id carried on the instance.
		FlowElement process = FlowChartUtils.GetProcess(ctx, procVerId);
		NodeElement startNode = FlowChartUtils.GetStartNode(process);
		// The start node's instance uses the bill key value from the process instance, so every
		// later activity works on that same bill.
		CreateActInst(ctx, args.ProcInstId, startNode.NodeId, args.KeyValue);
	}

	public void Wakeup(Context ctx, WakeupEngineArgs args)
	{
		ActInstContext actInstCtx = CreateActInstContext(ctx, args.ActInstId);
		ProcessInstance procInst = actInstCtx.ProcInstContext.ProcInst;
		AbstractDataHandler dataHandler;
		// Each listed status gets its own handler, and any other status falls to OtherDataHandler.
		// ReadyDataHandler is the one that runs node actions and creates successor activities.
		switch (procInst.Status)
		{
			case ProcInstStatus.Ready:
				dataHandler = new ReadyDataHandler();
				break;
			case ProcInstStatus.Socket:
				dataHandler = new IdledDataHandler();
				break;
			case ProcInstStatus.Suspend:
				dataHandler = new SuspendDataHandler();
				break;
			case ProcInstStatus.Completed:
				dataHandler = new CompletedDataHandler();
				break;
			case ProcInstStatus.Terminate:
				dataHandler = new TerminateDataHandler();
				break;
			default:
				dataHandler = new OtherDataHandler();
				break;
		}
		dataHandler.Run(ctx, actInstCtx);
	}

	public void Jump()
	{
	}

	public void Pause()
	{
	}

	public void Recover()
	{
	}

	internal void CreateActInst(Context ctx, string procInstId, int activityId, string keyValue)
	{
		ActivityInstance actInst = new ActInstService().CreateActInst(ctx, procInstId, activityId, keyValue);
		// This call comes before SendWakeup and gets the new instance's id, creation date and
		// owning process instance.
		MQUtils.GetWakeupMqStore(ctx, actInst.ActInstId, actInst.CreateDate, actInst.ProcInst);
		MQUtils.SendWakeup(ctx, new WakeupEngineArgs
		{
			ActInstId = actInst.ActInstId,
			ProcVerId = actInst.ProcInst.ProcVerId
		});
	}

	internal ActInstContext CreateActInstContext(Context ctx, string actInstId)
	{
		ActivityInstance actInst = new ActInstService().GetActInst(ctx, actInstId);
		ProcInstContext procInstContext = CreateProcInstContext(ctx, actInst.ProcInst);
		return new ActInstContext
		{
			ActInst = actInst,
			ProcInstContext = procInstContext
		};
	}

	internal ProcInstContext CreateProcInstContext(Context ctx, ProcessInstance procInst)
	{
		// Here the chart is found by process instance id, while Start finds it by version id.
		FlowElement process = FlowChartUtils.GetProcessByInstId(ctx, procInst.ProcInstId);
		BusinessInfo businessInfo = (Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, procInst.FormId, true) as FormMetadata).BusinessInfo;
		IViewService service = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
		// The key of the form's first entity is used as the row key of the bill row handed to the
		// context.
		string key = businessInfo.Entrys[0].Key;
		DynamicObject[] objs = service.Load(ctx, new string[] { procInst.KeyValue }, businessInfo.GetDynamicObjectType());
		// If no bill is loaded for the key value, FirstOrDefault gives null and the row is built
		// around null.
		return new ProcInstContext(ctx, businessInfo, process, procInst, new BOSDynamicRow(objs.FirstOrDefault(), key, businessInfo));
	}
}
