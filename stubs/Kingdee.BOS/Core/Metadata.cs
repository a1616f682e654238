// 平台替身（stand-in for the ERP platform）：表单元数据（业务信息、实体、字段、布局、操作），由每个表单一个 JSON 文件描述。
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public abstract class AbstractMetadata
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// 表单元数据
    /// </summary>
    public class FormMetadata : AbstractMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }

        public List<LayoutInfo> LayoutInfos { get; } = new List<LayoutInfo>();

        public LayoutInfo GetLayoutInfo()
        {
            return LayoutInfos.FirstOrDefault();
        }
    }

    /// <summary>
    /// 业务信息：实体、字段、表单与操作
    /// </summary>
    public partial class BusinessInfo
    {
        // 所有表单共用一把锁：建类型时会递归取被引用表单的类型
        private static readonly object TypeLock = new object();

        private DynamicObjectType _dynamicObjectType;

        private DynamicObjectType _building;

        public List<Entity> Entrys { get; } = new List<Entity>();

        public Form Form { get; set; }

        public string BillNoFieldKey { get; set; }

        public string BillStatusFieldKey { get; set; }

        public string MainOrgFieldKey { get; set; }

        public Form GetForm()
        {
            return Form;
        }

        public Entity GetEntity(int index)
        {
            return Entrys[index];
        }

        public Entity GetEntity(string key)
        {
            return Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public List<Field> GetFieldList()
        {
            return Entrys.SelectMany(e => e.Fields).ToList();
        }

        public Field GetField(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            return GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public Field GetBillNoField()
        {
            return GetField(BillNoFieldKey);
        }

        public BillStatusField GetBillStatusField()
        {
            return (GetField(BillStatusFieldKey) as BillStatusField) ?? GetFieldList().OfType<BillStatusField>().FirstOrDefault();
        }

        public BillTypeField GetBillTypeField()
        {
            return GetFieldList().OfType<BillTypeField>().FirstOrDefault();
        }

        public OrgField MainOrgField
        {
            get { return GetField(MainOrgFieldKey) as OrgField; }
        }

        /// <summary>
        /// 单据的动态类型：表头属性 Id 为主键，基础资料字段为“属性_Id”（列）与“属性”（引用实体），分录为集合属性。
        /// </summary>
        public DynamicObjectType GetDynamicObjectType()
        {
            if (_dynamicObjectType != null)
            {
                return _dynamicObjectType;
            }
            lock (TypeLock)
            {
                if (_dynamicObjectType != null || _building != null)
                {
                    // 已建好，或同一线程在建（引用自身的基础资料字段取到的是同一类型）
                    return _dynamicObjectType ?? _building;
                }
                Entity head = Entrys[0];
                DynamicObjectType type = head.CreateDynamicObjectType(Form.Id);
                _building = type;
                foreach (Entity entry in Entrys.Skip(1))
                {
                    entry.CreateDynamicObjectType(entry.Key);
                }
                foreach (Entity entry in Entrys)
                {
                    entry.RegisterFields();
                }
                foreach (Entity entry in Entrys.Skip(1))
                {
                    SubEntryEntity sub = entry as SubEntryEntity;
                    entry.ParentEntity = sub == null ? head : GetEntity(sub.ParentEntityKey);
                    entry.ParentEntity.DynamicObjectType.RegisterCollectionProperty(entry.PropertyName, entry.DynamicObjectType);
                }
                _dynamicObjectType = type;
                _building = null;
                return type;
            }
        }
    }

    /// <summary>
    /// 数据行
    /// </summary>
    public interface IDataRow
    {
        bool ColumnContains(string fieldName);

        object this[string fieldName] { get; }
    }

    /// <summary>
    /// 布局信息：每个字段一个外观
    /// </summary>
    public class LayoutInfo
    {
        public List<Appearance> Appearances { get; } = new List<Appearance>();

        public Appearance GetAppearance(string key)
        {
            return Appearances.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public FieldAppearance GetFieldAppearance(string key)
        {
            return GetAppearance(key) as FieldAppearance;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    /// <summary>
    /// 表单
    /// </summary>
    public class Form
    {
        public string Id { get; set; }

        public LocaleValue Name { get; set; }

        public List<FormOperation> FormOperations { get; } = new List<FormOperation>();
    }

    /// <summary>
    /// 表单操作及其服务插件
    /// </summary>
    public class FormOperation
    {
        public string Operation { get; set; }

        public LocaleValue OperationName { get; set; }

        public long OperationId { get; set; }

        /// <summary>操作类别：Save、Delete、Submit、Audit、Enable、Disable、Draft 或其他（只执行插件与校验）</summary>
        public string OperationType { get; set; }

        public List<string> PlugIns { get; } = new List<string>();

        /// <summary>操作写入的字段值（属性名 → 值），如启用、禁用改状态</summary>
        public Dictionary<string, object> SetValues { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public enum EntityType
    {
        Bill,
        BillEntry,
        SubEntry
    }

    /// <summary>
    /// 实体
    /// </summary>
    public class Entity
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public LocaleValue Name { get; set; }

        public string TableName { get; set; }

        public string EntryPkFieldName { get; set; }

        public Type PkFieldType { get; set; } = typeof(long);

        /// <summary>分录集合属性名</summary>
        public string PropertyName { get; set; }

        /// <summary>分录表指向父实体主键的列</summary>
        public string ParentKeyFieldName { get; set; }

        public string SeqFieldName { get; set; }

        public virtual EntityType EntityType
        {
            get { return EntityType.Bill; }
        }

        public List<Field> Fields { get; } = new List<Field>();

        public Entity ParentEntity { get; set; }

        public DynamicObjectType DynamicObjectType { get; private set; }

        internal DynamicObjectType CreateDynamicObjectType(string name)
        {
            DynamicObjectType type = new DynamicObjectType(name) { TableName = TableName, ParentKeyAlias = ParentKeyFieldName, SeqAlias = SeqFieldName };
            DynamicObjectType = type;
            type.RegisterSimpleProperty("Id", PkFieldType, null, EntryPkFieldName);
            if (!string.IsNullOrEmpty(SeqFieldName))
            {
                type.RegisterSimpleProperty("Seq", typeof(int), null, SeqFieldName);
            }
            return type;
        }

        internal void RegisterFields()
        {
            foreach (Field field in Fields)
            {
                field.RegisterProperty(DynamicObjectType);
            }
        }
    }

    public class HeadEntity : Entity
    {
    }

    public class EntryEntity : Entity
    {
        public override EntityType EntityType
        {
            get { return EntityType.BillEntry; }
        }
    }

    public class SubEntryEntity : EntryEntity
    {
        public string ParentEntityKey { get; set; }

        public override EntityType EntityType
        {
            get { return EntityType.SubEntry; }
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public enum EnumDisplayNameSpecies
    {
        Bill,
        List
    }

    /// <summary>
    /// 字段
    /// </summary>
    public class Field
    {
        public string Key { get; set; }

        public LocaleValue Name { get; set; }

        public string PropertyName { get; set; }

        /// <summary>数据表列名</summary>
        public string FieldName { get; set; }

        public Entity Entity { get; set; }

        /// <summary>字段类型编码（过滤比较用）</summary>
        public int FieldType { get; set; }

        public int ConditionType { get; set; }

        public object DefaultValue { get; set; }

        /// <summary>保存时必录</summary>
        public bool MustInput { get; set; }

        public DynamicProperty DynamicProperty { get; protected set; }

        public virtual Type PropertyType
        {
            get { return typeof(string); }
        }

        internal virtual void RegisterProperty(DynamicObjectType type)
        {
            DynamicProperty = type.RegisterSimpleProperty(PropertyName, PropertyType, DefaultValue, FieldName);
        }

        /// <summary>
        /// 取字段值：实体为分录时取第一行
        /// </summary>
        public object GetFieldValue(DynamicObject obj)
        {
            if (obj == null)
            {
                return null;
            }
            if (obj.DynamicObjectType.Properties.ContainsKey(PropertyName))
            {
                return obj[PropertyName];
            }
            if (Entity != null && Entity.EntityType != EntityType.Bill && obj.DynamicObjectType.Properties.ContainsKey(Entity.PropertyName))
            {
                DynamicObjectCollection rows = obj[Entity.PropertyName] as DynamicObjectCollection;
                return rows == null || rows.Count == 0 ? null : rows[0][PropertyName];
            }
            return null;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    public class TextField : Field
    {
    }

    public class MultiLangTextField : Field
    {
        public override Type PropertyType
        {
            get { return typeof(LocaleValue); }
        }
    }

    public class IntegerField : Field
    {
        public override Type PropertyType
        {
            get { return typeof(long); }
        }
    }

    public class DecimalField : Field
    {
        public override Type PropertyType
        {
            get { return typeof(decimal); }
        }

        /// <summary>控制精度的字段</summary>
        public Field ControlField { get; set; }
    }

    public class AmountField : DecimalField
    {
    }

    public class PriceField : DecimalField
    {
    }

    public class QtyField : DecimalField
    {
    }

    public class DateTimeField : Field
    {
        public override Type PropertyType
        {
            get { return typeof(DateTime?); }
        }
    }

    public class CheckBoxField : Field
    {
        public override Type PropertyType
        {
            get { return typeof(bool); }
        }
    }

    public class ComboField : Field
    {
        /// <summary>枚举值 → 显示名</summary>
        public Dictionary<string, string> Items { get; } = new Dictionary<string, string>();
    }

    public class BillStatusField : ComboField
    {
    }

    /// <summary>
    /// 基础资料字段：属性“X_Id”保存主键（列），属性“X”为引用的实体
    /// </summary>
    public class BaseDataField : Field
    {
        /// <summary>引用的表单</summary>
        public string LookUpObjectFormId { get; set; }

        /// <summary>显示字段（被引用表单的字段标识）</summary>
        public string SrcDisplayFieldName { get; set; } = "FName";

        public Type RefIdType { get; set; } = typeof(long);

        public DynamicProperty RefIdDynamicProperty { get; private set; }

        internal override void RegisterProperty(DynamicObjectType type)
        {
            RefIdDynamicProperty = type.RegisterSimpleProperty(PropertyName + "_Id", RefIdType, null, FieldName);
            DynamicObjectType refType = null;
            FormMetadata metadata = Kingdee.BOS.App.Core.MetaDataService.GetMetadata(LookUpObjectFormId);
            if (metadata != null)
            {
                refType = metadata.BusinessInfo.GetDynamicObjectType();
            }
            DynamicProperty = type.RegisterComplexProperty(PropertyName, refType, PropertyName + "_Id");
        }
    }

    public class UserField : BaseDataField
    {
    }

    public class OrgField : BaseDataField
    {
        /// <summary>组织职能</summary>
        public string OrgFuncs { get; set; }
    }

    public class AssistantField : BaseDataField
    {
    }

    /// <summary>
    /// 单据类型字段
    /// </summary>
    public class BillTypeField : BaseDataField
    {
        /// <summary>可选的单据类型（Id、Number、Name、IsDefault）</summary>
        public List<DynamicObject> BillTypeInfo { get; } = new List<DynamicObject>();

        public bool BillTypeIsNormal(DynamicObject billType)
        {
            return billType != null;
        }
    }

    public class MulBaseDataField : BaseDataField
    {
    }

    public class MulAssistantField : BaseDataField
    {
    }

    public class ProxyField : Field
    {
    }

    /// <summary>
    /// 关联辅助属性字段（替身：显示名即值的名称）
    /// </summary>
    public class RelatedFlexGroupField : BaseDataField
    {
        public string RelatedBaseDataFlexGroupField { get; set; }

        public string GetDisplayName(Context ctx, DynamicObject flexValue, BaseDataField baseDataField, DynamicObject baseDataValue, EnumDisplayNameSpecies species)
        {
            return flexValue == null ? string.Empty : System.Convert.ToString(flexValue.DynamicObjectType.Properties.ContainsKey("Name") ? flexValue["Name"] : flexValue[0]);
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    /// <summary>
    /// 外观
    /// </summary>
    public class Appearance
    {
        public string Key { get; set; }

        public LocaleValue Caption { get; set; }
    }

    /// <summary>
    /// 字段外观
    /// </summary>
    public class FieldAppearance : Appearance
    {
        public Field Field { get; set; }

        public bool IsFilterVisible()
        {
            return true;
        }

        /// <summary>
        /// 列表单元格的显示值
        /// </summary>
        public virtual string FormatListCellValue(object value, object format, IDataRow row)
        {
            return System.Convert.ToString(value);
        }
    }

    public class DateTimeFieldAppearance : FieldAppearance
    {
        public override string FormatListCellValue(object value, object format, IDataRow row)
        {
            if (value == null || (value is string s && string.IsNullOrWhiteSpace(s)))
            {
                return string.Empty;
            }
            return System.Convert.ToDateTime(value).ToString("yyyy-MM-dd");
        }
    }

    public class TimeFieldAppearance : FieldAppearance
    {
    }

    public class DecimalFieldAppearance : FieldAppearance
    {
        public override string FormatListCellValue(object value, object format, IDataRow row)
        {
            return value == null ? string.Empty : System.Convert.ToDecimal(value).ToString("0.##########");
        }
    }

    public class ComboFieldAppearance : FieldAppearance
    {
        public override string FormatListCellValue(object value, object format, IDataRow row)
        {
            string key = System.Convert.ToString(value);
            ComboField combo = Field as ComboField;
            return combo != null && key != null && combo.Items.TryGetValue(key, out string caption) ? caption : key;
        }
    }

    public class BillStatusFieldAppearance : ComboFieldAppearance
    {
    }

    public class CheckBoxFieldAppearance : FieldAppearance
    {
        public override string FormatListCellValue(object value, object format, IDataRow row)
        {
            return Kingdee.BOS.Util.ObjectUtils.Object2Bool(value) ? "是" : "否";
        }
    }

    public class RadioFieldAppearance : ComboFieldAppearance
    {
    }

    public class RadioGroupFieldAppearance : ComboFieldAppearance
    {
    }

    public class RelatedFlexGroupFieldAppearance : FieldAppearance
    {
        public new RelatedFlexGroupField Field
        {
            get { return (RelatedFlexGroupField)base.Field; }
        }
    }
}
