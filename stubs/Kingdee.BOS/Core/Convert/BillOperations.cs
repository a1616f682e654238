// 平台替身（stand-in for the ERP platform）：暂存、审核、WebAPI 提交、工作流调用操作与工作流实例查询、组织职能服务（都经操作管道）。
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Contracts;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Contracts
{
    /// <summary>
    /// 暂存服务
    /// </summary>
    public interface IDraftService
    {
        IOperationResult Draft(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option);
    }

    /// <summary>
    /// 审核服务
    /// </summary>
    public interface IAuditService
    {
        IOperationResult Audit(Context ctx, BusinessInfo businessInfo, object[] ids, OperateOption option);
    }

    /// <summary>
    /// 组织服务
    /// </summary>
    public interface IOrganizationService
    {
        /// <summary>
        /// 具有任一职能的组织（职能编码逗号分隔）
        /// </summary>
        long[] GetOrgIdsByFuncId(Context ctx, string funcIds);
    }
}

namespace Kingdee.BOS.Orm
{
    /// <summary>
    /// 操作选项的常用设置
    /// </summary>
    public static class OperateOptionUtils
    {
        public static void SetIgnoreWarning(OperateOption option, bool value)
        {
            option.SetVariableValue("IgnoreWarning", value);
        }
    }
}

namespace Kingdee.BOS.Workflow.Contracts
{
    /// <summary>
    /// 工作流的服务工厂
    /// </summary>
    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx) where T : class
        {
            return Kingdee.BOS.App.ServiceHelper.GetService<T>();
        }
    }

    /// <summary>
    /// 工作流实例服务
    /// </summary>
    public interface IProcInstService
    {
        /// <summary>
        /// 单据中有未完成工作流实例的内码
        /// </summary>
        object[] GetUnCompletePrcInstIds(Context ctx, string formId, object[] ids);
    }

    /// <summary>
    /// 工作流调用单据操作的服务
    /// </summary>
    public interface IWFInvokeOperationService
    {
        IOperationResult InvokeService(Context ctx, string operationCode, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option);
    }
}

namespace Kingdee.BOS.Workflow.App.Core
{
    /// <summary>
    /// 工作流实例服务：实例在 T_WF_PROCINST（FSTATUS '1' 为运行中）
    /// </summary>
    public class ProcInstService : IProcInstService
    {
        public object[] GetUnCompletePrcInstIds(Context ctx, string formId, object[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return new object[0];
            }
            string[] keys = ids.Select(ObjectUtils.Object2String).ToArray();
            HashSet<string> open = new HashSet<string>(DBUtils.ExecuteDynamicObject(ctx,
                string.Format("SELECT DISTINCT FKEYVALUE FROM T_WF_PROCINST WHERE FOBJECTTYPEID = @FORMID AND FSTATUS = '1' AND FKEYVALUE IN ({0})",
                    StringUtils.GetSqlWithCardinality(keys.Length, "@IDS", 2, false)),
                new SqlParam("@FORMID", KDDbType.String, formId),
                new SqlParam("@IDS", KDDbType.StringArray, keys))
                .Select(r => ObjectUtils.Object2String(r["FKEYVALUE"])));
            return ids.Where(id => open.Contains(ObjectUtils.Object2String(id))).ToArray();
        }
    }

    /// <summary>
    /// 工作流调用单据操作：经操作管道执行
    /// </summary>
    public class WFInvokeOperationService : IWFInvokeOperationService
    {
        public IOperationResult InvokeService(Context ctx, string operationCode, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option)
        {
            return OperationPipeline.Run(ctx, businessInfo, operationCode, dataEntities, option);
        }
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 暂存服务：经操作管道执行“Draft”
    /// </summary>
    public class DraftService : IDraftService
    {
        public IOperationResult Draft(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, OperateOption option)
        {
            return OperationPipeline.Run(ctx, businessInfo, "Draft", dataEntities, option);
        }
    }

    /// <summary>
    /// 审核服务：经操作管道执行“Audit”
    /// </summary>
    public class AuditService : IAuditService
    {
        public IOperationResult Audit(Context ctx, BusinessInfo businessInfo, object[] ids, OperateOption option)
        {
            return OperationPipeline.Run(ctx, businessInfo, "Audit", ids, option);
        }
    }

    /// <summary>
    /// 组织服务：组织在 T_ORG_ORGANIZATIONS，职能为 FORGFUNCTIONS（逗号分隔）
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        public long[] GetOrgIdsByFuncId(Context ctx, string funcIds)
        {
            string[] funcs = (funcIds ?? string.Empty).Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray();
            if (funcs.Length == 0)
            {
                return new long[0];
            }
            return DBUtils.ExecuteDynamicObject(ctx,
                string.Format("SELECT FORGID FROM T_ORG_ORGANIZATIONS O WHERE EXISTS ({0} F WHERE (',' || REPLACE(COALESCE(O.FORGFUNCTIONS, ''), ' ', '') || ',') LIKE ('%,' || F.FID || ',%')) ORDER BY FORGID",
                    StringUtils.GetSqlWithCardinality(funcs.Length, "@FUNCS", 2, false)),
                new SqlParam("@FUNCS", KDDbType.StringArray, funcs))
                .Select(r => ObjectUtils.Object2Int64(r["FORGID"])).ToArray();
        }
    }
}

namespace Kingdee.BOS.WebApi.FormService
{
    /// <summary>
    /// WebAPI 表单服务
    /// </summary>
    public static class WebApiServiceCall
    {
        /// <summary>
        /// 提交：data 为 {"Ids":"1,2"}，经操作管道执行“Submit”。
        /// 返回 {"Result":{"ResponseStatus":{"IsSuccess","Errors":[{"Message"}],"SuccessEntitys":[{"Id","Number"}]}}}
        /// </summary>
        public static object Submit(Context ctx, string formId, string data)
        {
            ResponseStatus status = new ResponseStatus();
            try
            {
                FormMetadata metadata = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId, true) as FormMetadata;
                if (metadata == null)
                {
                    throw new KDException("BOS", string.Format("表单“{0}”不存在。", formId));
                }
                BusinessInfo info = metadata.BusinessInfo;
                JObject json = string.IsNullOrWhiteSpace(data) ? new JObject() : JObject.Parse(data);
                // Only the Ids key is read, matched case-insensitively and split on commas. The
                // platform's submit also accepts a Numbers list, which this stub ignores, so data
                // carrying only Numbers ends in the no-Ids error.
                List<object> ids = Split(Value(json, "Ids")).Cast<object>().ToList();
                Kingdee.BOS.Core.Metadata.FieldElement.Field billNoField = info.GetBillNoField();
                if (ids.Count == 0)
                {
                    throw new KDException("BOS", "没有要提交的单据（Ids）。");
                }
                IOperationResult result = OperationPipeline.Run(ctx, info, "Submit", ids.ToArray(), OperateOption.Create());
                status.IsSuccess = result.IsSuccess;
                foreach (DynamicObject obj in result.SuccessDataEnity ?? new DynamicObject[0])
                {
                    status.SuccessEntitys.Add(new SuccessEntity
                    {
                        Id = obj["Id"],
                        Number = billNoField == null ? null : ObjectUtils.Object2String(billNoField.DynamicProperty.GetValue(obj))
                    });
                }
                foreach (OperateResult item in result.OperateResult.Where(r => !r.SuccessStatus))
                {
                    status.Errors.Add(new ErrorInfo { Message = item.Message });
                }
                foreach (ValidationErrorInfo error in result.ValidationErrors ?? new List<ValidationErrorInfo>())
                {
                    if (!status.Errors.Any(e => e.Message == error.Message))
                    {
                        status.Errors.Add(new ErrorInfo { Message = error.Message });
                    }
                }
            }
            catch (Exception ex)
            {
                status.IsSuccess = false;
                status.Errors.Add(new ErrorInfo { Message = ex.Message });
            }
            return new Response { Result = new ResponseResult { ResponseStatus = status } };
        }

        private static string Value(JObject json, string name)
        {
            JToken token = json.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        private static List<string> Split(string value)
        {
            return (value ?? string.Empty).Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        private class Response
        {
            public ResponseResult Result { get; set; }
        }

        private class ResponseResult
        {
            public ResponseStatus ResponseStatus { get; set; }
        }

        private class ResponseStatus
        {
            public bool IsSuccess { get; set; }

            public List<ErrorInfo> Errors { get; } = new List<ErrorInfo>();

            public List<SuccessEntity> SuccessEntitys { get; } = new List<SuccessEntity>();
        }

        private class ErrorInfo
        {
            public string Message { get; set; }
        }

        private class SuccessEntity
        {
            public object Id { get; set; }

            public string Number { get; set; }
        }
    }
}
