/*
 * Starts a process instance for a business bill from a background job. Execute reads the bill data
 * and three service parameters (form, process definition and process version ids), and stops with
 * a failed result at the first one that is missing. It then builds a bill number via GetBillNo,
 * fills a ProcessInstance in Submit status and hands it to ProcInstService.Submit. The server time
 * is read once and used both in the bill number and as the creation date.
 */
using Kingdee.BOS.IBPM.App.Core.Runtime;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.Orm.DataEntity;
using System;

namespace Kingdee.BOS.IBPM.App.Core.ServiceHandler
{
    /// <summary>
    /// 触发IBPM流程服务
    /// </summary>
    public class StartEngineListenerServiceHandler : AbstractServiceJobHandler
    {
        /// <summary>
        /// 获取 业务单据的单据编号（触发流程时）（为什么不用BillNo，因为有的单据没有BillNo字段）
        /// </summary>
        /// <param name="billData">单据数据</param>
        /// <param name="formId">单据标识</param>
        /// <param name="pkValue">主键值</param>
        /// <param name="now">当前服务器时间</param>
        private string GetBillNo(DynamicObject billData, string formId, string pkValue, DateTime now)
        {
            Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo = OperateContextUtil.GetActionBusinessInfo(JobContext);
            Kingdee.BOS.Core.Metadata.FieldElement.Field billNoField = businessInfo.GetBillNoField();
            string billNo = string.Empty;
            // Forms without a number field fall back to form id plus primary key, e.g. form "F1"
            // and key "1001" give "F11001".
            if (null == billNoField || string.IsNullOrWhiteSpace(billNoField.Key))
            {
                // 无编码字段
                billNo = formId + pkValue;
            }
            else
            {
                object value = billNoField.DynamicProperty.GetValue(billData);
                billNo = Kingdee.BOS.Util.ObjectUtils.Object2String(value);
            }

            // A 14-digit yyyyMMddHHmmss stamp is appended, so the example becomes "F11001_" plus
            // the stamp, and starts for the same bill in different seconds get different numbers.
            return string.Format("{0}_{1}", billNo, now.ToString("yyyyMMddHHmmss"));
        }

        /// <summary>
        /// 执行后台任务。
        /// </summary>
        public override ExecuteJobResult Execute()
        {
            string keyValue = string.Empty;
            DynamicObject billData = OperateContextUtil.GetActionBillData(JobContext);
            if (null != billData)
            {
                // The primary key comes from the bill's "Id" property as a string; it is passed to
                // GetBillNo and stored as the instance's KeyValue.
                keyValue = Kingdee.BOS.Util.ObjectUtils.Object2String(billData["Id"]);
            }
            else
            {
                return new ExecuteJobResult { IsSuccess = false, Message = "BillData is Null." };
            }

            // Checks run in a fixed order, so only the first missing key is reported in the
            // failure message.
            if (!ServiceParas.ContainsKey("FormId"))
            {
                return new ExecuteJobResult { IsSuccess = false, Message = "FormId is Null." };
            }

            if (!ServiceParas.ContainsKey("ProcDefId"))
            {
                return new ExecuteJobResult { IsSuccess = false, Message = "ProcDefId is Null." };
            }

            if (!ServiceParas.ContainsKey("ProcVerId"))
            {
                return new ExecuteJobResult { IsSuccess = false, Message = "ProcVerId is Null." };
            }

            string formId = ServiceParas["FormId"];
            string procDefId = ServiceParas["ProcDefId"];     // 流程定义标识
            string procVerId = ServiceParas["ProcVerId"];   // 流程版本标识

            // Server time is used rather than the local clock, and it is taken once so the bill
            // number suffix and CreateDate agree.
            System.DateTime now = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.ITimeService>().GetSystemDateTime(BOSContext);
            string billNo = GetBillNo(billData, formId, keyValue, now);

            ProcessInstance procInst = new ProcessInstance
            {
                ProcDefId = procDefId,        // 流程定义标识
                ProcVerId = procVerId,    // 流程版本标识
                ProcConfigId = "",            // 流程构建标识
                ProcConfigEntryId = "",  // 流程构建明细标识
                FormId = formId,              // 实体标识
                KeyValue = keyValue,     // 实体主键值。
                Status = ProcInstStatus.Submit,        // 状态
                CreatorId = BOSContext.UserId,        // 用户内码
                CreateDate = now,        // 当前服务器时间
                BillNo = billNo               // 编码
            };
            ProcInstService procInstService = new ProcInstService();
            procInstService.Submit(BOSContext, procInst);

            return new ExecuteJobResult { IsSuccess = true };
        }
    }
}
