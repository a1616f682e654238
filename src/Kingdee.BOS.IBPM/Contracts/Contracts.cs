/*
 * Declares the IBPM service contracts: action configuration and execution, log writing, flow chart
 * loading and saving, process version lookup, variable sets, dynamic text, and process submission.
 * Callers exchange the model types, such as FlowModel, IBPMLog and DynamicTextVar, through these
 * contracts. The submit arguments are grouped into one object, so that call needs only the context
 * and the arguments.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.IBPM.Contracts
{
    /// <summary>
    /// 动作配置服务
    /// </summary>
    public interface IActionService
    {
        ActionModel GetActionModel(Context ctx, string actionId);

        void CreateFromTemplate(Context ctx, string[] templateIds);

        void ExecuteAction(Context ctx, ActionOperationData data);
    }

    /// <summary>
    /// 智能业务日志服务
    /// </summary>
    public interface ILogService
    {
        void WriteLog(Context ctx, IBPMLog log);
    }

    /// <summary>
    /// 流程图服务
    /// </summary>
    public interface IFlowChartService
    {
        FlowModel GetModelById(Context ctx, string procDefId);

        string SaveModelBase64(Context ctx, FlowModel model);
    }

    /// <summary>
    /// 流程版本服务
    /// </summary>
    public interface IProcVersionService
    {
        string GetVersion(Context ctx, string procDefId);

        bool IsExistVersion(Context ctx, string procDefId, string version);
    }

    /// <summary>
    /// 变量服务
    /// </summary>
    public interface IVariableService
    {
        Dictionary<string, Variable> GetVariableForLine(Context ctx);

        Dictionary<string, Variable> GetVariableForLaunch(Context ctx);
    }

    /// <summary>
    /// 动态文本服务
    /// </summary>
    public interface IDynamicTextService
    {
        /// <summary>
        /// Gets the variables for a bill's business info. These are the kind of values
        /// DynamicTextParam carries in DynamicTextVars when it is passed to GetContent.
        /// </summary>
        DynamicTextVar[] GetDynamicTextVars(Context ctx, BusinessInfo billBiz);

        /// <summary>
        /// The text comes back inside ResultInfo, so callers read Successful and Message rather
        /// than expecting an exception.
        /// </summary>
        ResultInfo<string> GetContent(Context ctx, DynamicTextParam objParam);
    }

    /// <summary>
    /// 流程实例服务
    /// </summary>
    public interface IProcInstService
    {
        void Submit(Context ctx, SubmitArgs args);
    }

    /// <summary>
    /// 提交流程参数
    /// </summary>
    public class SubmitArgs
    {
        /// <summary>
        /// Holds the form's business info, the key values and the operate option that Submit
        /// receives as one argument.
        /// </summary>
        public BusinessInfo BusinessInfo { get; set; }

        public string[] KeyValues { get; set; }

        public OperateOption OperateOption { get; set; }
    }
}
