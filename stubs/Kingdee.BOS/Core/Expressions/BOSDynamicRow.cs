// 平台替身（stand-in for the ERP platform）：表达式中的单据行（DLR 动态对象，按字段标识与属性名取值）。
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using DataObject = Kingdee.BOS.Orm.DataEntity.DynamicObject;
using DataObjectCollection = Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection;

namespace Kingdee.BOS.Core.DependencyRules
{
    /// <summary>
    /// 单据行：表达式里的名称按字段标识（不区分大小写）、“字段标识_Id”、属性名、列名取当前行的值；
    /// 基础资料的值是被引用的实体，同样包装为单据行。
    /// </summary>
    public class BOSDynamicRow : System.Dynamic.DynamicObject
    {
        private BOSDynamicRowModel _model;

        public BOSDynamicRow(DataObject activeObject, string entityKey, BusinessInfo info)
        {
            ActiveObject = activeObject;
            EntityKey = entityKey;
            BusinessInfo = info;
        }

        /// <summary>当前行的实体数据</summary>
        public DataObject ActiveObject { get; }

        /// <summary>当前行所属实体的标识</summary>
        public string EntityKey { get; }

        /// <summary>当前行所属表单的业务信息（引用的实体没有元数据时为空）</summary>
        public BusinessInfo BusinessInfo { get; }

        /// <summary>单据模型：按字段标识与行号取值</summary>
        public BOSDynamicRowModel Model
        {
            get { return _model ?? (_model = new BOSDynamicRowModel(this)); }
        }

        /// <summary>
        /// 取成员值（基础资料为包装后的单据行）：名称无效或值为空时返回 false。
        /// </summary>
        public bool TryGetMember(string name, out object value)
        {
            return TryResolveMember(name, out value) && value != null;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return TryResolveMember(binder.Name, out result);
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            List<string> names = new List<string>();
            if (BusinessInfo != null)
            {
                names.AddRange(BusinessInfo.GetFieldList().Select(f => f.Key));
            }
            if (ActiveObject != null)
            {
                names.AddRange(ActiveObject.DynamicObjectType.Properties.Select(p => p.Name));
            }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public override string ToString()
        {
            return ActiveObject == null ? string.Empty : ActiveObject.ToString();
        }

        /// <summary>
        /// 按名称解析成员：找到名称即返回 true（值可为空）。
        /// </summary>
        internal bool TryResolveMember(string name, out object value)
        {
            value = null;
            if (ActiveObject == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            DynamicObjectType type = ActiveObject.DynamicObjectType;
            if (BusinessInfo != null)
            {
                Field field = BusinessInfo.GetField(name);
                if (field != null)
                {
                    value = GetFieldScriptValue(field);
                    return true;
                }
                if (name.EndsWith("_Id", StringComparison.OrdinalIgnoreCase))
                {
                    BaseDataField baseData = BusinessInfo.GetField(name.Substring(0, name.Length - 3)) as BaseDataField;
                    if (baseData != null)
                    {
                        DataObject owner = FindOwner(baseData.Entity);
                        value = owner == null ? null : GetProperty(owner, baseData.PropertyName + "_Id");
                        return true;
                    }
                }
            }
            if (type.Properties.TryGetValue(name, out DynamicProperty property))
            {
                value = ToScriptValue(ActiveObject[property], null);
                return true;
            }
            // 列名（如主键 FID、FUSERID）
            DynamicProperty byColumn = type.Properties.FirstOrDefault(p => !(p is DynamicCollectionProperty) && string.Equals(p.Alias, name, StringComparison.OrdinalIgnoreCase));
            if (byColumn != null)
            {
                value = ToScriptValue(ActiveObject[byColumn], null);
                return true;
            }
            return false;
        }

        private object GetFieldScriptValue(Field field)
        {
            DataObject owner = FindOwner(field.Entity);
            if (owner == null)
            {
                return null;
            }
            BaseDataField baseData = field as BaseDataField;
            if (baseData == null)
            {
                return ToScriptValue(GetProperty(owner, field.PropertyName), null);
            }
            object refValue = GetProperty(owner, baseData.PropertyName);
            if (refValue is DataObject || refValue is DataObjectCollection)
            {
                return ToScriptValue(refValue, baseData.LookUpObjectFormId);
            }
            // 被引用的实体未加载（表单没有元数据）：单据类型取字段的可选项，其余只有主键
            object id = GetProperty(owner, baseData.PropertyName + "_Id");
            if (ObjectUtils.IsNullOrZero(id))
            {
                return null;
            }
            BillTypeField billType = baseData as BillTypeField;
            DataObject billTypeObj = billType == null ? null
                : billType.BillTypeInfo.FirstOrDefault(t => string.Equals(System.Convert.ToString(t["Id"]), System.Convert.ToString(id), StringComparison.OrdinalIgnoreCase));
            if (billTypeObj != null)
            {
                return new BOSDynamicRow(billTypeObj, null, null);
            }
            DynamicObjectType idType = new DynamicObjectType(baseData.LookUpObjectFormId ?? baseData.Key);
            idType.RegisterSimpleProperty("Id", baseData.RefIdType);
            DataObject idObj = new DataObject(idType);
            idObj["Id"] = id;
            return new BOSDynamicRow(idObj, null, null);
        }

        private static object GetProperty(DataObject obj, string propertyName)
        {
            if (obj == null || string.IsNullOrEmpty(propertyName) || !obj.DynamicObjectType.Properties.ContainsKey(propertyName))
            {
                return null;
            }
            return obj[propertyName];
        }

        /// <summary>
        /// 字段所在实体的数据：当前行或其上级；下级分录取第一行。
        /// </summary>
        internal DataObject FindOwner(Entity entity)
        {
            if (entity == null)
            {
                return ActiveObject;
            }
            for (DataObject obj = ActiveObject; obj != null; obj = obj.Parent)
            {
                if (IsOfEntity(obj, entity))
                {
                    return obj;
                }
            }
            return FindFirstChild(ActiveObject, entity, 0);
        }

        private static bool IsOfEntity(DataObject obj, Entity entity)
        {
            DynamicObjectType type = obj.DynamicObjectType;
            if (entity.DynamicObjectType != null)
            {
                return ReferenceEquals(type, entity.DynamicObjectType);
            }
            return string.Equals(type.TableName, entity.TableName, StringComparison.OrdinalIgnoreCase);
        }

        private static DataObject FindFirstChild(DataObject obj, Entity entity, int depth)
        {
            if (obj == null || depth > 3)
            {
                return null;
            }
            foreach (DynamicCollectionProperty p in obj.DynamicObjectType.Properties.OfType<DynamicCollectionProperty>())
            {
                DataObjectCollection rows = obj[p] as DataObjectCollection;
                if (rows == null || rows.Count == 0)
                {
                    continue;
                }
                if (IsOfEntity(rows[0], entity))
                {
                    return rows[0];
                }
                DataObject found = FindFirstChild(rows[0], entity, depth + 1);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// 转为表达式中使用的值：实体包装为单据行，集合为行的列表，多语言文本取文本。
        /// </summary>
        public static object ToScriptValue(object value, string formId)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is LocaleValue locale)
            {
                return locale.Value;
            }
            if (value is DataObject obj)
            {
                return Wrap(obj, formId);
            }
            if (value is DataObjectCollection rows)
            {
                return rows.Select(r => (object)Wrap(r, formId)).ToList();
            }
            return value;
        }

        /// <summary>
        /// 把实体包装为单据行：表单标识为空时按实体类型名找元数据。
        /// </summary>
        public static BOSDynamicRow Wrap(DataObject obj, string formId)
        {
            if (obj == null)
            {
                return null;
            }
            DynamicObjectType type = obj.DynamicObjectType;
            FormMetadata metadata = Kingdee.BOS.App.Core.MetaDataService.GetMetadata(string.IsNullOrWhiteSpace(formId) ? type.Name : formId);
            BusinessInfo info = metadata == null ? null : metadata.BusinessInfo;
            string entityKey = null;
            if (info != null && info.Entrys.Count > 0)
            {
                Entity entity = info.Entrys.FirstOrDefault(e => ReferenceEquals(e.DynamicObjectType, type)) ?? info.Entrys[0];
                entityKey = entity.Key;
            }
            return new BOSDynamicRow(obj, entityKey, info);
        }
    }

    /// <summary>
    /// 单据行的模型：按字段标识与行号取数据值（基础资料为引用的实体）。
    /// </summary>
    public class BOSDynamicRowModel
    {
        private readonly BOSDynamicRow _row;

        public BOSDynamicRowModel(BOSDynamicRow row)
        {
            _row = row;
        }

        public BusinessInfo BillBusinessInfo
        {
            get { return _row.BusinessInfo; }
        }

        /// <summary>
        /// 取字段值：表头字段忽略行号，分录字段取该分录第 rowIndex 行（从 0 起）。
        /// </summary>
        public object GetValue(string fieldKey, int rowIndex = 0)
        {
            Field field = BillBusinessInfo == null ? null : BillBusinessInfo.GetField(fieldKey);
            if (field == null || _row.ActiveObject == null)
            {
                return null;
            }
            DataObject head = _row.ActiveObject;
            while (head.Parent != null)
            {
                head = head.Parent;
            }
            DataObject owner;
            Entity entity = field.Entity;
            if (entity == null || entity.EntityType == EntityType.Bill)
            {
                owner = head;
            }
            else
            {
                DataObject parent = entity.ParentEntity == null || entity.ParentEntity.EntityType == EntityType.Bill ? head : _row.FindOwner(entity.ParentEntity);
                DataObjectCollection rows = parent == null || !parent.DynamicObjectType.Properties.ContainsKey(entity.PropertyName)
                    ? null : parent[entity.PropertyName] as DataObjectCollection;
                owner = rows == null || rowIndex < 0 || rowIndex >= rows.Count ? null : rows[rowIndex];
            }
            if (owner == null || !owner.DynamicObjectType.Properties.ContainsKey(field.PropertyName))
            {
                return null;
            }
            return owner[field.PropertyName];
        }
    }
}
