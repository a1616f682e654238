/*
 * Stores and reads the values an IBPM action needs on an OperateOption, each under its own fixed
 * key. Code that later receives the same option can then get the BOS context, business info, bill
 * data, operation data, activity instance id, service parameters and action entry that were set
 * earlier. Each value has a get and a set method that share one key and one type.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.IBPM
{
    /// <summary>
    /// 执行上下文工具：值保存在操作选项中
    /// </summary>
    public static class OperateContextUtil
    {
        /// <summary>
        /// The keys are private, so outside code reaches these values only through the methods
        /// here. Each key is distinct, so no two values overwrite each other on one option.
        /// </summary>
        private const string BOSContextKey = "IBPM_BOSContext";
        private const string BusinessInfoKey = "IBPM_ActionBusinessInfo";
        private const string BillDataKey = "IBPM_ActionBillData";
        private const string OperationDataKey = "IBPM_ActionOperationData";
        private const string ActInstIdKey = "IBPM_ActInstId";
        private const string ServiceParamsKey = "IBPM_ServiceParams";
        private const string ActionEntryKey = "IBPM_ActionEntryModel";

        /// <summary>
        /// Each getter reads with the same type argument its setter stored under that key. Changing
        /// one side's type without the other breaks the pairing.
        /// </summary>
        public static Context GetBOSContext(OperateOption option)
        {
            return option.GetVariableValue<Context>(BOSContextKey);
        }

        public static void SetBOSContext(OperateOption option, Context ctx)
        {
            option.SetVariableValue(BOSContextKey, ctx);
        }

        public static BusinessInfo GetActionBusinessInfo(OperateOption option)
        {
            return option.GetVariableValue<BusinessInfo>(BusinessInfoKey);
        }

        public static void SetActionBusinessInfo(OperateOption option, BusinessInfo info)
        {
            option.SetVariableValue(BusinessInfoKey, info);
        }

        public static DynamicObject GetActionBillData(OperateOption option)
        {
            return option.GetVariableValue<DynamicObject>(BillDataKey);
        }

        public static void SetActionBillData(OperateOption option, DynamicObject billData)
        {
            option.SetVariableValue(BillDataKey, billData);
        }

        public static ActionOperationData GetActionOperationData(OperateOption option)
        {
            return option.GetVariableValue<ActionOperationData>(OperationDataKey);
        }

        public static void SetActionOperationData(OperateOption option, ActionOperationData data)
        {
            option.SetVariableValue(OperationDataKey, data);
        }

        public static string GetActInstId(OperateOption option)
        {
            return option.GetVariableValue<string>(ActInstIdKey);
        }

        /// <summary>
        /// The id is kept as text, matching the string ActInstId of ActivityInstance.
        /// </summary>
        public static void SetActInstId(OperateOption option, string actInstId)
        {
            option.SetVariableValue(ActInstIdKey, actInstId);
        }

        /// <summary>
        /// 当前服务条目的执行参数
        /// </summary>
        public static Dictionary<string, string> GetServiceParams(OperateOption option)
        {
            // Typed as Dictionary<string, string>, so every service parameter value is passed as
            // text.
            return option.GetVariableValue<Dictionary<string, string>>(ServiceParamsKey);
        }

        public static void SetServiceParams(OperateOption option, Dictionary<string, string> paras)
        {
            option.SetVariableValue(ServiceParamsKey, paras);
        }

        public static ActionEntryModel GetActionEntryModel(OperateOption option)
        {
            return option.GetVariableValue<ActionEntryModel>(ActionEntryKey);
        }

        public static void SetActionEntryModel(OperateOption option, ActionEntryModel entry)
        {
            option.SetVariableValue(ActionEntryKey, entry);
        }
    }
}
