// 平台替身（stand-in for the ERP platform）：通用过滤（过滤字段、过滤条件行，译成以字段标识书写的过滤子句）与表单的查询信息。
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Metadata.QueryElement
{
    /// <summary>
    /// 表单的查询信息：可查询的字段
    /// </summary>
    public class QueryInfo
    {
        public List<SelectField> SelectFields { get; } = new List<SelectField>();
    }

    /// <summary>
    /// 查询字段（Key 为字段标识）
    /// </summary>
    public class SelectField
    {
        public string Key { get; set; }

        /// <summary>可见性（位 1：过滤可见）</summary>
        public int Visible { get; set; } = 1;

        public DbType DatabaseType { get; set; }

        /// <summary>字段所在实体</summary>
        public Entity EntityTable { get; set; }

        public int FieldType { get; set; }

        public Field Field { get; set; }
    }

    /// <summary>
    /// 基础资料查询字段
    /// </summary>
    public class SelectLookUpField : SelectField
    {
        public BaseDataField LookUpField { get; set; }

        /// <summary>显示字段（被引用表单的字段标识）</summary>
        public string DispalyFieldName { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public partial class BusinessInfo
    {
        /// <summary>
        /// 查询信息：各实体的全部字段
        /// </summary>
        public QueryInfo GetQueryInfo()
        {
            QueryInfo info = new QueryInfo();
            foreach (Entity entity in Entrys)
            {
                foreach (Field field in entity.Fields)
                {
                    BaseDataField baseData = field as BaseDataField;
                    SelectField select = baseData == null ? new SelectField()
                        : new SelectLookUpField { LookUpField = baseData, DispalyFieldName = baseData.SrcDisplayFieldName };
                    select.Key = field.Key;
                    select.Field = field;
                    select.EntityTable = entity;
                    select.FieldType = field.FieldType;
                    select.DatabaseType = FilterValueFormatter.GetDbType(field);
                    info.SelectFields.Add(select);
                }
            }
            return info;
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    /// <summary>
    /// 通用过滤服务
    /// </summary>
    public interface ICommonFilterService
    {
        FilterMetaData GetFilterMetaData(Context ctx, string formId);
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 通用过滤服务
    /// </summary>
    public class CommonFilterService : ICommonFilterService
    {
        public FilterMetaData GetFilterMetaData(Context ctx, string formId)
        {
            return new FilterMetaData();
        }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    /// <summary>
    /// 过滤元数据：支持的比较符
    /// </summary>
    public class FilterMetaData
    {
        /// <summary>比较符（大写）→ 说明</summary>
        public Dictionary<string, string> CompareTypes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "=", "等于" }, { "<>", "不等于" }, { "!=", "不等于" }, { ">", "大于" }, { ">=", "大于等于" }, { "<", "小于" }, { "<=", "小于等于" },
            { "LIKE", "包含" }, { "NOT LIKE", "不包含" }, { "STARTWITH", "开头是" }, { "ENDWITH", "结尾是" },
            { "IN", "在列表中（值以逗号分隔）" }, { "NOT IN", "不在列表中" }, { "IS NULL", "为空" }, { "IS NOT NULL", "不为空" }
        };
    }

    /// <summary>
    /// 过滤字段
    /// </summary>
    public class FilterField
    {
        public LocaleValue Caption { get; set; }

        public DbType DatabaseType { get; set; }

        /// <summary>字段标识</summary>
        public string FieldName { get; set; }

        public string EntityKey { get; set; }

        public int FieldType { get; set; }

        public int CompareGroupID { get; set; }

        public FilterEditorControl Editor { get; set; }
    }

    /// <summary>
    /// 基础资料过滤字段
    /// </summary>
    public class FilterLookUpField : FilterField
    {
        public BaseDataField LookUpField { get; set; }

        public string SrcFieldName { get; set; }
    }

    /// <summary>
    /// 过滤值编辑控件
    /// </summary>
    public class FilterEditorControl
    {
        public FieldAppearance Appearance { get; set; }
    }

    public static class FilterFieldAppearanceExtensions
    {
        /// <summary>
        /// 字段外观在过滤中的值编辑控件
        /// </summary>
        public static FilterEditorControl CreateFilterEditorControl(this FieldAppearance appearance)
        {
            return new FilterEditorControl { Appearance = appearance };
        }
    }

    /// <summary>
    /// 过滤条件行：(左括号) 字段 比较符 值 (右括号) 逻辑（与下一行的连接：AND/OR）
    /// </summary>
    public class FilterRow
    {
        public FilterField FilterField { get; set; }

        public string LeftBracket { get; set; }

        public string Compare { get; set; }

        public string Value { get; set; }

        public string RightBracket { get; set; }

        public string Logic { get; set; }
    }

    /// <summary>
    /// 过滤对象。Setting 为过滤条件：
    /// JSON 数组 [{"FieldName":"FQty","Compare":">","Value":"5","Logic":"AND","LeftBracket":"(","RightBracket":")"}]，
    /// 每行一个条件，Logic 连接下一行（缺省 AND）；或直接为以字段标识书写的条件（如 FQty &gt; 5），原样使用。
    /// </summary>
    public class FilterObject
    {
        private static readonly Regex KeyRegex = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$");

        private static readonly Regex BracketRegex = new Regex(@"^[\s\(\)]*$");

        private string _setting;

        public FilterMetaData FilterMetaData { get; set; }

        public List<FilterField> FilterFields { get; } = new List<FilterField>();

        public List<FilterRow> FilterRows { get; } = new List<FilterRow>();

        /// <summary>选择的实体（逗号分隔的实体标识，空为全部）</summary>
        public string SelectEntity { get; private set; }

        /// <summary>直接书写的条件（Setting 不是 JSON 时）</summary>
        public string FilterString { get; private set; }

        public string Setting
        {
            get
            {
                return _setting;
            }
            set
            {
                _setting = value;
                ParseSetting();
            }
        }

        public void AddField(FilterField field)
        {
            FilterFields.RemoveAll(f => string.Equals(f.FieldName, field.FieldName, StringComparison.OrdinalIgnoreCase));
            FilterFields.Add(field);
        }

        public void SetSelectEntity(string entityKeys)
        {
            SelectEntity = entityKeys;
        }

        /// <summary>
        /// 过滤子句（字段标识书写）；userNow 为 @Today/@Now 的取值
        /// </summary>
        public string GetFilterSQLString(Context ctx, DateTime? userNow)
        {
            if (FilterRows.Count == 0)
            {
                return FilterString ?? string.Empty;
            }
            DateTime now = userNow ?? DateTime.Now;
            StringBuilder sql = new StringBuilder();
            for (int i = 0; i < FilterRows.Count; i++)
            {
                FilterRow row = FilterRows[i];
                sql.Append(row.LeftBracket).Append(BuildCondition(row, now)).Append(row.RightBracket);
                if (i < FilterRows.Count - 1)
                {
                    sql.Append(string.Equals(row.Logic, "OR", StringComparison.OrdinalIgnoreCase) ? " OR " : " AND ");
                }
            }
            return sql.ToString();
        }

        private void ParseSetting()
        {
            FilterRows.Clear();
            FilterString = null;
            string text = (_setting ?? string.Empty).Trim();
            if (!text.StartsWith("[", StringComparison.Ordinal))
            {
                FilterString = text;
                return;
            }
            FilterMetaData meta = FilterMetaData ?? new FilterMetaData();
            foreach (JToken token in JArray.Parse(text))
            {
                string name = Str(token, "FieldName");
                string compare = (Str(token, "Compare") ?? "=").Trim().ToUpperInvariant();
                compare = Regex.Replace(compare, @"\s+", " ");
                string logic = (Str(token, "Logic") ?? "AND").Trim().ToUpperInvariant();
                string left = Str(token, "LeftBracket") ?? string.Empty;
                string right = Str(token, "RightBracket") ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name) || !KeyRegex.IsMatch(name.Trim()))
                {
                    throw new KDException("BOS", string.Format("过滤条件的字段标识“{0}”不正确。", name));
                }
                if (!meta.CompareTypes.ContainsKey(compare))
                {
                    throw new KDException("BOS", string.Format("过滤条件的比较符“{0}”不支持。", compare));
                }
                if (logic != "AND" && logic != "OR")
                {
                    throw new KDException("BOS", string.Format("过滤条件的逻辑“{0}”不支持（AND 或 OR）。", logic));
                }
                if (!BracketRegex.IsMatch(left) || !BracketRegex.IsMatch(right))
                {
                    throw new KDException("BOS", "过滤条件的括号只能是“(”“)”。");
                }
                FilterRows.Add(new FilterRow
                {
                    FilterField = FindField(name.Trim()),
                    Compare = compare,
                    Value = Str(token, "Value"),
                    Logic = logic,
                    LeftBracket = left.Trim(),
                    RightBracket = right.Trim()
                });
            }
        }

        /// <summary>
        /// 过滤字段：已加入的字段；“基础资料字段.被引用字段”按文本比较
        /// </summary>
        private FilterField FindField(string name)
        {
            FilterField field = FilterFields.FirstOrDefault(f => string.Equals(f.FieldName, name, StringComparison.OrdinalIgnoreCase));
            if (field != null)
            {
                return field;
            }
            int dot = name.IndexOf('.');
            if (dot > 0 && FilterFields.OfType<FilterLookUpField>().Any(f => string.Equals(f.FieldName, name.Substring(0, dot), StringComparison.OrdinalIgnoreCase)))
            {
                return new FilterField { FieldName = name, DatabaseType = DbType.String, Caption = new LocaleValue(name) };
            }
            throw new KDException("BOS", string.Format("过滤条件的字段“{0}”不存在。", name));
        }

        private static string BuildCondition(FilterRow row, DateTime now)
        {
            string key = row.FilterField.FieldName;
            string value = row.Value ?? string.Empty;
            DbType type = row.FilterField.DatabaseType;
            switch (row.Compare)
            {
                case "IS NULL":
                    return type == DbType.String ? string.Format("({0} IS NULL OR {0} = '')", key) : string.Format("{0} IS NULL", key);
                case "IS NOT NULL":
                    return type == DbType.String ? string.Format("({0} IS NOT NULL AND {0} <> '')", key) : string.Format("{0} IS NOT NULL", key);
                case "LIKE":
                    return string.Format("{0} LIKE {1}", key, FilterValueFormatter.Quote("%" + value + "%"));
                case "NOT LIKE":
                    return string.Format("{0} NOT LIKE {1}", key, FilterValueFormatter.Quote("%" + value + "%"));
                case "STARTWITH":
                    return string.Format("{0} LIKE {1}", key, FilterValueFormatter.Quote(value + "%"));
                case "ENDWITH":
                    return string.Format("{0} LIKE {1}", key, FilterValueFormatter.Quote("%" + value));
                case "IN":
                case "NOT IN":
                    string list = string.Join(",", value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0)
                        .Select(v => FilterValueFormatter.Format(type, v, now, key)));
                    return string.Format("{0} {1} ({2})", key, row.Compare, list.Length == 0 ? "NULL" : list);
                case "!=":
                    return string.Format("{0} <> {1}", key, FilterValueFormatter.Format(type, value, now, key));
                default:
                    return string.Format("{0} {1} {2}", key, row.Compare, FilterValueFormatter.Format(type, value, now, key));
            }
        }

        private static string Str(JToken token, string name)
        {
            JToken value = token[name];
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }
    }

    /// <summary>
    /// 过滤值的 SQL 字面量
    /// </summary>
    internal static class FilterValueFormatter
    {
        public static DbType GetDbType(Field field)
        {
            if (field is BaseDataField baseData)
            {
                return baseData.RefIdType == typeof(string) ? DbType.String : DbType.Int64;
            }
            if (field is IntegerField)
            {
                return DbType.Int64;
            }
            if (field is DecimalField)
            {
                return DbType.Decimal;
            }
            if (field is DateTimeField)
            {
                return DbType.DateTime;
            }
            if (field is CheckBoxField)
            {
                return DbType.Boolean;
            }
            return DbType.String;
        }

        public static string Quote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        public static string Format(DbType type, string value, DateTime now, string key)
        {
            value = (value ?? string.Empty).Trim();
            switch (type)
            {
                case DbType.Int64:
                case DbType.Int32:
                case DbType.Decimal:
                    if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
                    {
                        throw new KDException("BOS", string.Format("过滤条件“{0}”的值“{1}”不是数字。", key, value));
                    }
                    return number.ToString(CultureInfo.InvariantCulture);
                case DbType.Boolean:
                    return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
                case DbType.DateTime:
                    DateTime date;
                    if (value.Equals("@Today", StringComparison.OrdinalIgnoreCase))
                    {
                        date = now.Date;
                    }
                    else if (value.Equals("@Now", StringComparison.OrdinalIgnoreCase))
                    {
                        date = now;
                    }
                    else if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        throw new KDException("BOS", string.Format("过滤条件“{0}”的值“{1}”不是日期。", key, value));
                    }
                    return Quote(date.ToString("yyyy-MM-dd HH:mm:ss"));
                default:
                    return Quote(value);
            }
        }
    }
}
