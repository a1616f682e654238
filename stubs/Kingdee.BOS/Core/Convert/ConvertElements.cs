// 平台替身（stand-in for the ERP platform）：单据转换（下推）的规则元素、下推参数、列表选中行、转换结果与转换服务契约。
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Convert;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.Contracts
{
    /// <summary>
    /// 单据转换服务
    /// </summary>
    public interface IConvertService
    {
        /// <summary>
        /// 两张单据间的全部转换规则（默认规则在前）
        /// </summary>
        List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId);

        /// <summary>
        /// 下推：按规则由源单生成目标单（未保存）
        /// </summary>
        ConvertOperationResult Push(Context ctx, PushArgs args, OperateOption option);

        /// <summary>
        /// 规则是否没有映射目标单主业务组织
        /// </summary>
        bool IsOrgMapValueEmpty(Context ctx, ConvertRuleElement rule, ListSelectedRowCollection rows);
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>
    /// 枚举项
    /// </summary>
    public class EnumItem
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    /// <summary>
    /// 转换规则
    /// </summary>
    public class ConvertRuleElement
    {
        public string Id { get; set; }

        /// <summary>规则编码</summary>
        public string Key { get; set; }

        public string Name { get; set; }

        public string SourceFormId { get; set; }

        public string TargetFormId { get; set; }

        public bool IsDefault { get; set; }

        /// <summary>策略：默认策略（分录）、字段映射、单据类型映射</summary>
        public List<ConvertPolicyElement> Policies { get; } = new List<ConvertPolicyElement>();
    }

    /// <summary>
    /// 转换策略
    /// </summary>
    public abstract class ConvertPolicyElement
    {
    }

    /// <summary>
    /// 默认转换策略：按源单哪个分录逐行生成目标分录
    /// </summary>
    public class DefaultConvertPolicyElement : ConvertPolicyElement
    {
        /// <summary>源单分录标识（空：整单转换）</summary>
        public string SourceEntryKey { get; set; }

        /// <summary>目标单分录标识（空：取目标单第一个分录）</summary>
        public string TargetEntryKey { get; set; }
    }

    /// <summary>
    /// 字段映射策略
    /// </summary>
    public class FieldMapPolicyElement : ConvertPolicyElement
    {
        public List<FieldMapElement> FieldMaps { get; } = new List<FieldMapElement>();
    }

    /// <summary>
    /// 字段映射：目标字段 ← 源字段或常量
    /// </summary>
    public class FieldMapElement
    {
        public string TargetFieldKey { get; set; }

        public string SourceFieldKey { get; set; }

        public string ConstValue { get; set; }
    }

    /// <summary>
    /// 单据类型映射策略
    /// </summary>
    public class BillTypeMapPolicyElement : ConvertPolicyElement
    {
        public List<BillTypeMapElement> BillTypeMaps { get; } = new List<BillTypeMapElement>();

        /// <summary>
        /// 源单单据类型可下推的目标单据类型映射（源单据类型为空的映射对任意源单据类型有效）
        /// </summary>
        public List<BillTypeMapElement> GetCanPushBillTypeMap(string srcBillTypeId, out bool needOutputAllBillType, out bool targetIsMobileForm, out List<string> cannotSelectList)
        {
            needOutputAllBillType = false;
            targetIsMobileForm = false;
            cannotSelectList = new List<string>();
            return BillTypeMaps.Where(m => string.IsNullOrWhiteSpace(m.SourceBillTypeId)
                || string.Equals(m.SourceBillTypeId, srcBillTypeId, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    /// <summary>
    /// 单据类型映射
    /// </summary>
    public class BillTypeMapElement
    {
        public string SourceBillTypeId { get; set; }

        public string TargetBillTypeId { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs
{
    /// <summary>
    /// 下推参数
    /// </summary>
    public class PushArgs
    {
        public PushArgs(ConvertRuleElement rule, ListSelectedRow[] selectedRows)
        {
            ConvertRule = rule;
            SelectedRows = selectedRows ?? new ListSelectedRow[0];
        }

        public ConvertRuleElement ConvertRule { get; }

        public ListSelectedRow[] SelectedRows { get; }

        /// <summary>目标单主业务组织（0：不指定）</summary>
        public long TargetOrgId { get; set; }

        /// <summary>目标单单据类型（空：不指定）</summary>
        public string TargetBillTypeId { get; set; }

        public Dictionary<string, object> CustomParams { get; set; } = new Dictionary<string, object>();
    }
}

namespace Kingdee.BOS.Core.List
{
    /// <summary>
    /// 列表选中行：单据内码，及分录内码（空：整单）
    /// </summary>
    public class ListSelectedRow
    {
        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowIndex, string formId)
        {
            PrimaryKeyValue = primaryKeyValue;
            EntryPrimaryKeyValue = entryPrimaryKeyValue;
            RowIndex = rowIndex;
            FormId = formId;
        }

        public string PrimaryKeyValue { get; }

        public string EntryPrimaryKeyValue { get; }

        public int RowIndex { get; }

        public string FormId { get; }

        public string EntryEntityKey { get; set; }
    }

    /// <summary>
    /// 列表选中行集合
    /// </summary>
    public class ListSelectedRowCollection : List<ListSelectedRow>
    {
    }
}

namespace Kingdee.BOS.Core.Convert
{
    /// <summary>
    /// 下推结果：生成的目标单（未保存）
    /// </summary>
    public class ConvertOperationResult : Kingdee.BOS.Core.DynamicForm.OperationResult
    {
        public IEnumerable<ExtendedDataEntity> TargetDataEntities { get; set; } = new List<ExtendedDataEntity>();
    }

    /// <summary>
    /// 下推时随单转换的附件（替身不转换附件）
    /// </summary>
    public class ConvertAttachmentResultInfo
    {
    }
}
