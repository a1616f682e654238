/*
 * Runs a form operation named in the service parameters against the bill in the job context
 * through the workflow operation invocation service, and reports the result as the job result.
 * Execute checks the bill, form id and operation code, finds the operation in the form's business
 * info and builds the custom variables. InvokeOperation runs the operation with those variables,
 * and GetOperationResultMessage turns its outcome into one message.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.Text;
using Kingdee.BOS.Workflow.Contracts;

namespace Kingdee.BOS.IBPM.App.Core.ServiceHandler
{
    /// <summary>
    /// 调用操作 Servicehandler service handler
    /// </summary>
    public class ExecuteOperationServiceHandler : AbstractServiceJobHandler
    {
        public override ExecuteJobResult Execute()
        {
            var billData = OperateContextUtil.GetActionBillData(JobContext);
            if (billData == null)
            {
                return new ExecuteJobResult
                {
                    Message = ResManager.LoadKDString("获取单据数据包失败，直接跳过...", "00222898030037040", SubSystemType.IBPM)
                };
            }

            // The operation's FormId and the OperationCode parameter are both required; if either
            // is blank, the step returns an unsuccessful result without running anything.
            var actionData = OperateContextUtil.GetActionOperationData(JobContext);
            string operationCode = (ServiceParas != null && ServiceParas.ContainsKey("OperationCode")) ? ServiceParas["OperationCode"] : string.Empty;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(actionData.FormId) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(operationCode))
            {
                return new ExecuteJobResult
                {
                    Message = ResManager.LoadKDString("未配置待调用的服务，直接跳过...", "002534030016966", SubSystemType.BOS)
                };
            }
            var bizInfo = OperateContextUtil.GetActionBusinessInfo(JobContext);
            if (bizInfo == null)
            {
                var doc = ServiceHelper.GetService<IMetaDataService>().Load(BOSContext, actionData.FormId) as FormMetadata;
                bizInfo = doc.BusinessInfo;
            }
            // The code is matched against the form's operations ignoring case, so "save" finds
            // "Save"; the first match is used.
            var opDefine = bizInfo.GetForm().FormOperations.FirstOrDefault(item => StringUtils.EqualsIgnoreCase(item.Operation, operationCode));

            if (opDefine == null)
            {
                return new ExecuteJobResult
                {
                    Message = string.Format(ResManager.LoadKDString("在单据上，未找到操作代码为{0}的操作", "002534030016969", SubSystemType.BOS), operationCode)
                };
            }
            string customParams = string.Empty;
            if (ServiceParas != null && ServiceParas.ContainsKey("CustomParams"))
            {
                customParams = ObjectUtils.Object2String(ServiceParas["CustomParams"]);
            }
            Dictionary<string, object> paras;
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(customParams))
            {
                // CustomParams must be a JSON object; each key becomes an operation option
                // variable name with its value.
                paras = JSONObject.Parse(customParams);
            }
            else
            {
                paras = null;
            }

            // An absent, blank or null-parsing CustomParams ends up as an empty dictionary, so
            // InvokeOperation always receives a non-null one.
            if (paras == null)
            {
                paras = new Dictionary<string, object>();
            }

            return InvokeOperation(this.BOSContext, bizInfo, billData, operationCode, paras);
        }

        private ExecuteJobResult InvokeOperation(Context ctx, BusinessInfo bizInfo,
            DynamicObject billData, string operationCode,
            Dictionary<string, object> custParams)
        {
            var service = ServiceFactory.GetService<IWFInvokeOperationService>(ctx);
            var operOption = OperateOption.Create();
            foreach (var item in custParams.Keys)
            {
                operOption.SetVariableValue(item, custParams[item]);
            }
            // This is set after the custom variables, so a custom parameter with the same name is
            // overwritten with true.
            operOption.SetVariableValue("IgnoreExecuteIBPM", true);
            var result = service.InvokeService(ctx, operationCode, bizInfo, new DynamicObject[] { billData }, operOption);

            // Success needs a non-null result with either at least one successful entity or the
            // IsSuccess flag set, so partial success counts as success.
            bool isSuccess = result != null && (!ListUtils.IsEmpty(result.SuccessDataEnity) || result.IsSuccess);
            return new ExecuteJobResult
            {
                IsSuccess = isSuccess,
                Message = this.GetOperationResultMessage(result, isSuccess)
            };
        }

        /// <summary>
        /// Priority is collected error text first, then a generic failure text when not successful,
        /// then collected success text, then a generic success text. For example, a successful
        /// result that carries a validation error returns the error text.
        /// </summary>
        private string GetOperationResultMessage(IOperationResult result, bool isSuccess)
        {
            var strError = new StringBuilder();
            var strSuccess = new StringBuilder();
            if (result != null)
            {
                foreach (var item in result.OperateResult)
                {
                    if (item.SuccessStatus)
                    {
                        strSuccess.AppendLine(item.Message);
                    }
                    else
                    {
                        strError.AppendLine(item.Message);
                    }
                }
                foreach (var item in result.ValidationErrors)
                {
                    strError.AppendLine(item.Message);
                }
                // An interaction result also adds its simple message to the error text, so a
                // prompt that stopped the operation is reported.
                if (result is AbstractInteractionResult
                    && ((IInteractionResult)result).InteractionContext != null
                    && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(((IInteractionResult)result).InteractionContext.SimpleMessage))
                {
                    strError.AppendLine(((IInteractionResult)result).InteractionContext.SimpleMessage);
                }
            }
            var errorMsg = strError.ToString();
            var successMsg = strSuccess.ToString();

            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                return errorMsg;
            }
            else if (!isSuccess)
            {
                return ResManager.LoadKDString("自动执行操作失败", "002534030016988", SubSystemType.BOS);
            }
            else if (!string.IsNullOrWhiteSpace(successMsg))
            {
                return successMsg;
            }
            else
            {
                return ResManager.LoadKDString("自动执行操作成功", "002534030016987", SubSystemType.BOS);
            }
        }
    }
}
