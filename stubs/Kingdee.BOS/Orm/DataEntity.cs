// 平台替身（stand-in for the ERP platform）：动态实体、动态类型与其到数据表的映射、操作选项。
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>
    /// 动态实体：按动态类型的属性保存值，属性名不区分大小写。
    /// </summary>
    public class DynamicObject
    {
        private object[] _values;

        public DynamicObject(DynamicObjectType dt)
        {
            DynamicObjectType = dt ?? throw new ArgumentNullException(nameof(dt));
            _values = new object[dt.Properties.Count];
            foreach (DynamicProperty p in dt.Properties)
            {
                _values[p.Ordinal] = p.CreateDefault(this);
            }
        }

        /// <summary>
        /// 以同一份数据创建视图（模型类包装已加载的实体时使用）
        /// </summary>
        protected DynamicObject(DynamicObject source)
        {
            DynamicObjectType = source.DynamicObjectType;
            _values = source._values;
        }

        [JsonIgnore]
        public DynamicObjectType DynamicObjectType { get; }

        public object this[string name]
        {
            get { return GetProperty(name).GetValue(this); }
            set { GetProperty(name).SetValue(this, value); }
        }

        public object this[int index]
        {
            get { return DynamicObjectType.Properties[index].GetValue(this); }
            set { DynamicObjectType.Properties[index].SetValue(this, value); }
        }

        public object this[DynamicProperty property]
        {
            get { return property.GetValue(this); }
            set { property.SetValue(this, value); }
        }

        internal object GetRaw(int ordinal)
        {
            EnsureSize();
            return _values[ordinal];
        }

        internal void SetRaw(int ordinal, object value)
        {
            EnsureSize();
            _values[ordinal] = value;
        }

        // 类型在实体创建后注册了新属性时扩展存储
        private void EnsureSize()
        {
            int count = DynamicObjectType.Properties.Count;
            if (_values.Length < count)
            {
                object[] values = new object[count];
                Array.Copy(_values, values, _values.Length);
                for (int i = _values.Length; i < count; i++)
                {
                    values[i] = DynamicObjectType.Properties[i].CreateDefault(this);
                }
                _values = values;
            }
        }

        private DynamicProperty GetProperty(string name)
        {
            if (DynamicObjectType.Properties.TryGetValue(name, out DynamicProperty p))
            {
                return p;
            }
            throw new KeyNotFoundException(string.Format("实体类型“{0}”没有属性“{1}”。", DynamicObjectType.Name, name));
        }

        /// <summary>
        /// 父实体（分录行的单据）
        /// </summary>
        [JsonIgnore]
        public DynamicObject Parent { get; set; }

        public override string ToString()
        {
            return DynamicObjectType.Name + ":" + Convert.ToString(DynamicObjectType.PrimaryKey == null ? null : this[DynamicObjectType.PrimaryKey]);
        }
    }

    /// <summary>
    /// 动态实体集合
    /// </summary>
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType dt, object parent = null)
        {
            Parent = parent as DynamicObject;
        }

        public DynamicObject Parent { get; }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (item != null && Parent != null)
            {
                item.Parent = Parent;
            }
            base.InsertItem(index, item);
        }

        public static implicit operator DynamicObject[](DynamicObjectCollection coll)
        {
            return coll == null ? null : coll.ToArray();
        }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    using Kingdee.BOS.Orm.DataEntity;

    /// <summary>
    /// 动态类型。TableName、各属性的 Alias（列名）与 ParentKeyAlias（分录表指向父表主键的列）构成替身 ORM 的映射。
    /// </summary>
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
            Properties = new DynamicPropertyCollection();
        }

        public DynamicObjectType(string name, Type clrType, string tableName) : this(name)
        {
            ClrType = clrType;
            TableName = tableName;
        }

        public string Name { get; }

        /// <summary>实体对应的数据表</summary>
        public string TableName { get; set; }

        /// <summary>分录表中指向父实体主键的列</summary>
        public string ParentKeyAlias { get; set; }

        /// <summary>分录表中的行号列</summary>
        public string SeqAlias { get; set; }

        /// <summary>加载时创建的实体类（需要无参构造函数），默认 DynamicObject</summary>
        public Type ClrType { get; set; }

        private DynamicProperty _primaryKey;

        /// <summary>主键属性，默认第一个属性</summary>
        public DynamicProperty PrimaryKey
        {
            get { return _primaryKey ?? (Properties.Count > 0 ? Properties[0] : null); }
            set { _primaryKey = value; }
        }

        public DynamicPropertyCollection Properties { get; }

        public DynamicObject CreateInstance()
        {
            if (ClrType != null && ClrType != typeof(DynamicObject))
            {
                return (DynamicObject)Activator.CreateInstance(ClrType);
            }
            return new DynamicObject(this);
        }

        public DynamicSimpleProperty RegisterSimpleProperty(string name, Type propertyType, object defaultValue = null, string alias = null)
        {
            return Add(new DynamicSimpleProperty(name, propertyType, defaultValue) { Alias = alias });
        }

        public DynamicCollectionProperty RegisterCollectionProperty(string name, DynamicObjectType itemType)
        {
            return Add(new DynamicCollectionProperty(name, itemType));
        }

        /// <summary>
        /// 引用属性：值为被引用的实体，按 refIdPropertyName 属性保存的主键加载。
        /// </summary>
        public DynamicComplexProperty RegisterComplexProperty(string name, DynamicObjectType complexType, string refIdPropertyName)
        {
            return Add(new DynamicComplexProperty(name, complexType, refIdPropertyName));
        }

        private T Add<T>(T p) where T : DynamicProperty
        {
            p.Ordinal = Properties.Count;
            Properties.Add(p);
            return p;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class DynamicPropertyCollection : KeyedCollection<string, DynamicProperty>
    {
        public DynamicPropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        protected override string GetKeyForItem(DynamicProperty item)
        {
            return item.Name;
        }

        public bool ContainsKey(string name)
        {
            return Contains(name);
        }
    }

    /// <summary>
    /// 动态属性
    /// </summary>
    public abstract class DynamicProperty
    {
        protected DynamicProperty(string name, Type propertyType)
        {
            Name = name;
            PropertyType = propertyType;
        }

        public string Name { get; }

        public Type PropertyType { get; }

        public int Ordinal { get; internal set; }

        /// <summary>数据表中的列名（为空时不保存）</summary>
        public string Alias { get; set; }

        internal virtual object CreateDefault(DynamicObject owner)
        {
            return null;
        }

        public virtual object GetValue(DynamicObject obj)
        {
            return obj.GetRaw(Ordinal);
        }

        public virtual void SetValue(DynamicObject obj, object value)
        {
            obj.SetRaw(Ordinal, value);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class DynamicSimpleProperty : DynamicProperty
    {
        public DynamicSimpleProperty(string name, Type propertyType, object defaultValue) : base(name, propertyType)
        {
            DefaultValue = defaultValue;
        }

        public object DefaultValue { get; }

        internal override object CreateDefault(DynamicObject owner)
        {
            if (DefaultValue != null)
            {
                return DefaultValue;
            }
            return PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null ? Activator.CreateInstance(PropertyType) : null;
        }

        public override void SetValue(DynamicObject obj, object value)
        {
            base.SetValue(obj, ValueConverter.ChangeType(value, PropertyType));
        }
    }

    public class DynamicCollectionProperty : DynamicProperty
    {
        public DynamicCollectionProperty(string name, DynamicObjectType itemType) : base(name, typeof(DynamicObjectCollection))
        {
            ItemType = itemType;
        }

        public DynamicObjectType ItemType { get; }

        internal override object CreateDefault(DynamicObject owner)
        {
            return new DynamicObjectCollection(ItemType, owner);
        }
    }

    public class DynamicComplexProperty : DynamicProperty
    {
        public DynamicComplexProperty(string name, DynamicObjectType complexType, string refIdPropertyName) : base(name, typeof(DynamicObject))
        {
            ComplexPropertyType = complexType;
            RefIdPropertyName = refIdPropertyName;
        }

        public DynamicObjectType ComplexPropertyType { get; }

        public string RefIdPropertyName { get; }

        public override void SetValue(DynamicObject obj, object value)
        {
            base.SetValue(obj, value);
            // 引用实体的主键同步到引用主键属性
            DynamicObject refObj = value as DynamicObject;
            if (refObj != null && !string.IsNullOrEmpty(RefIdPropertyName)
                && obj.DynamicObjectType.Properties.TryGetValue(RefIdPropertyName, out DynamicProperty idProp))
            {
                idProp.SetValue(obj, refObj[refObj.DynamicObjectType.PrimaryKey]);
            }
        }
    }

    /// <summary>
    /// 属性值类型转换
    /// </summary>
    public static class ValueConverter
    {
        public static object ChangeType(object value, Type type)
        {
            if (type == null || type == typeof(object))
            {
                return value;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(LocaleValue))
            {
                return new LocaleValue(Convert.ToString(value));
            }
            if (value is LocaleValue lv)
            {
                value = lv.Value;
            }
            if (target == typeof(string))
            {
                if (value is DateTime dt)
                {
                    return dt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                if (value is bool b)
                {
                    return b ? "1" : "0";
                }
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            string s = value as string;
            if (target == typeof(bool))
            {
                if (s != null)
                {
                    s = s.Trim();
                    return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                return Convert.ToInt64(value) != 0;
            }
            if (target.IsEnum)
            {
                if (s != null)
                {
                    return string.IsNullOrWhiteSpace(s) ? Activator.CreateInstance(target) : Enum.Parse(target, s, true);
                }
                return Enum.ToObject(target, Convert.ToInt64(value));
            }
            if (s != null && string.IsNullOrWhiteSpace(s))
            {
                return Activator.CreateInstance(target);
            }
            if (target == typeof(DateTime) && s != null)
            {
                return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is DynamicObject refObj && refObj.DynamicObjectType.PrimaryKey != null)
            {
                value = refObj[refObj.DynamicObjectType.PrimaryKey];
            }
            return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Kingdee.BOS.Orm
{
    /// <summary>
    /// 操作选项：按名称保存变量
    /// </summary>
    public class OperateOption
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static OperateOption Create()
        {
            return new OperateOption();
        }

        public void SetVariableValue(string name, object value)
        {
            _variables[name] = value;
        }

        public bool TryGetVariableValue<T>(string name, out T value)
        {
            if (_variables.TryGetValue(name, out object obj) && obj is T t)
            {
                value = t;
                return true;
            }
            value = default(T);
            return false;
        }

        public T GetVariableValue<T>(string name, T defaultValue = default(T))
        {
            return TryGetVariableValue(name, out T value) ? value : defaultValue;
        }

        public void SetIgnoreInteractionFlag(bool value)
        {
            SetVariableValue("IgnoreInteractionFlag", value);
        }

        public OperateOption Copy()
        {
            OperateOption option = new OperateOption();
            foreach (KeyValuePair<string, object> item in _variables)
            {
                option._variables[item.Key] = item.Value;
            }
            return option;
        }
    }
}
