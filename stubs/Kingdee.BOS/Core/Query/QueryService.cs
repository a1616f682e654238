// 平台替身（stand-in for the ERP platform）：查询服务。按表单的字段标识选字段、写过滤与排序，译成表单各表上的 SQL。
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.SqlBuilder
{
    /// <summary>
    /// 查询参数：选择字段、过滤与排序都用字段标识书写。
    /// 标识可以是表头或分录字段的标识、表头主键名（如 FID）、“分录标识_分录主键名”、“基础资料字段标识.被引用表单的字段标识”。
    /// </summary>
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }

        /// <summary>表单业务信息，为空时按 FormId 加载</summary>
        public BusinessInfo BusinessInfo { get; set; }

        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();

        public string FilterClauseWihtKey { get; set; }

        public string OrderByClauseWihtKey { get; set; }

        /// <summary>分页起始行（从 0 开始），与 Limit 一起使用</summary>
        public int StartRow { get; set; }

        /// <summary>分页行数，0 为不分页</summary>
        public int Limit { get; set; }

        /// <summary>最多返回的行数，0 为不限</summary>
        public int TopRowCount { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IQueryService
    {
        DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null);
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 查询服务：结果每行一个动态实体，属性名为选择的标识（“.”换成“_”）；
    /// 选择或过滤到分录字段时表头左连接分录，每个分录行一行。
    /// </summary>
    public class QueryService : IQueryService
    {
        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null)
        {
            if (para == null)
            {
                throw new ArgumentNullException("para");
            }
            BusinessInfo info = para.BusinessInfo;
            if (info == null)
            {
                FormMetadata metadata = ServiceHelper.GetService<IMetaDataService>().Load(ctx, para.FormId, true) as FormMetadata;
                if (metadata == null)
                {
                    throw new KDException("BOS", string.Format("表单“{0}”不存在。", para.FormId));
                }
                info = metadata.BusinessInfo;
            }

            QuerySqlBuilder builder = new QuerySqlBuilder(ctx, info);
            List<string> keys = (para.SelectItems ?? new List<SelectorItemInfo>()).Select(s => s.Key)
                .Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (keys.Count == 0)
            {
                keys.Add(info.Entrys[0].EntryPkFieldName);
            }
            string sql = builder.Build(keys, para.FilterClauseWihtKey, para.OrderByClauseWihtKey, para.StartRow, para.Limit, para.TopRowCount,
                out List<QuerySqlBuilder.Column> columns);

            DynamicObjectType type = new DynamicObjectType(info.GetForm().Id + "_Query");
            foreach (QuerySqlBuilder.Column column in columns)
            {
                type.RegisterSimpleProperty(column.PropertyName, column.Type);
            }
            DynamicObjectCollection result = new DynamicObjectCollection(type);
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, paramList ?? new List<SqlParam>()))
            {
                while (reader.Read())
                {
                    DynamicObject obj = new DynamicObject(type);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        try
                        {
                            obj[i] = value;
                        }
                        catch (Exception)
                        {
                            // 列中的值不合字段类型时保留默认值
                        }
                    }
                    result.Add(obj);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// 把字段标识写的查询译成 SQL：表头别名 t0，分录 t1…，引用的基础资料 b1…
    /// </summary>
    internal class QuerySqlBuilder
    {
        private static readonly Regex LiteralRegex = new Regex(@"'(?:[^']|'')*'");
        private static readonly Regex KeyRegex = new Regex(@"(?<![\w@.$#])([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)(?![\w.])");

        private readonly Context _ctx;
        private readonly BusinessInfo _info;
        private readonly Entity _head;
        private readonly List<Entity> _joinedEntities = new List<Entity>();
        private readonly Dictionary<string, string> _lookupAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _lookupJoins = new List<string>();

        public QuerySqlBuilder(Context ctx, BusinessInfo info)
        {
            _ctx = ctx;
            _info = info;
            _head = info.Entrys[0];
        }

        /// <summary>
        /// 结果列：属性名、SQL 表达式、值类型
        /// </summary>
        public class Column
        {
            public string PropertyName { get; set; }

            public string Expression { get; set; }

            public Type Type { get; set; }
        }

        public string Build(List<string> keys, string filter, string orderBy, int startRow, int limit, int top, out List<Column> columns)
        {
            columns = new List<Column>();
            foreach (string key in keys)
            {
                Column column = Resolve(key.Trim());
                if (column == null)
                {
                    throw new KDException("BOS", string.Format("表单“{0}”没有字段“{1}”。", _info.GetForm().Id, key));
                }
                column.PropertyName = key.Trim().Replace('.', '_');
                columns.Add(column);
            }
            string where = Translate(filter);
            string order = Translate(orderBy);

            // 排序：给定的排序，再按表头主键与各分录的顺序，保证结果稳定
            List<string> orders = new List<string>();
            if (!string.IsNullOrWhiteSpace(order))
            {
                orders.Add(order);
            }
            orders.Add(Alias(_head) + "." + _head.EntryPkFieldName);
            foreach (Entity entity in _joinedEntities)
            {
                orders.Add(Alias(entity) + "." + (string.IsNullOrEmpty(entity.SeqFieldName) ? entity.EntryPkFieldName : entity.SeqFieldName));
                if (!string.IsNullOrEmpty(entity.SeqFieldName))
                {
                    orders.Add(Alias(entity) + "." + entity.EntryPkFieldName);
                }
            }

            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT ").Append(string.Join(", ", columns.Select(c => c.Expression + " AS \"" + c.PropertyName + "\"")));
            sql.Append(" FROM ").Append(_head.TableName).Append(" ").Append(Alias(_head));
            foreach (Entity entity in _joinedEntities)
            {
                Entity parent = ParentOf(entity);
                sql.AppendFormat(" LEFT JOIN {0} {1} ON {1}.{2} = {3}.{4}", entity.TableName, Alias(entity), entity.ParentKeyFieldName,
                    Alias(parent), parent.EntryPkFieldName);
            }
            foreach (string join in _lookupJoins)
            {
                sql.Append(join);
            }
            if (!string.IsNullOrWhiteSpace(where))
            {
                sql.Append(" WHERE ").Append(where);
            }
            sql.Append(" ORDER BY ").Append(string.Join(", ", orders));
            if (top > 0)
            {
                sql.Append(" LIMIT ").Append(top);
            }
            else if (limit > 0)
            {
                sql.Append(" LIMIT ").Append(limit).Append(" OFFSET ").Append(Math.Max(startRow, 0));
            }
            return sql.ToString();
        }

        /// <summary>
        /// 过滤、排序中的标识换成列（字符串常量不动，不是标识的名称原样保留）
        /// </summary>
        private string Translate(string clause)
        {
            if (string.IsNullOrWhiteSpace(clause))
            {
                return clause;
            }
            StringBuilder sb = new StringBuilder();
            int pos = 0;
            foreach (Match literal in LiteralRegex.Matches(clause))
            {
                sb.Append(TranslatePart(clause.Substring(pos, literal.Index - pos)));
                sb.Append(literal.Value);
                pos = literal.Index + literal.Length;
            }
            sb.Append(TranslatePart(clause.Substring(pos)));
            return sb.ToString();
        }

        private string TranslatePart(string part)
        {
            return KeyRegex.Replace(part, m =>
            {
                Column column = Resolve(m.Groups[1].Value);
                return column == null ? m.Value : column.Expression;
            });
        }

        /// <summary>
        /// 标识 → 列；不是本表单的标识时返回 null
        /// </summary>
        private Column Resolve(string key)
        {
            if (string.Equals(key, _head.EntryPkFieldName, StringComparison.OrdinalIgnoreCase))
            {
                return new Column { Expression = Use(_head) + "." + _head.EntryPkFieldName, Type = _head.PkFieldType };
            }
            foreach (Entity entity in _info.Entrys.Skip(1))
            {
                if (string.Equals(key, entity.Key + "_" + entity.EntryPkFieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return new Column { Expression = Use(entity) + "." + entity.EntryPkFieldName, Type = entity.PkFieldType };
                }
            }
            int dot = key.IndexOf('.');
            if (dot < 0)
            {
                Field field = _info.GetField(key);
                if (field == null || field.Entity == null || string.IsNullOrEmpty(field.Entity.TableName))
                {
                    return null;
                }
                BaseDataField baseData = field as BaseDataField;
                return new Column
                {
                    Expression = Use(field.Entity) + "." + field.FieldName,
                    Type = baseData != null ? baseData.RefIdType : ValueType(field.PropertyType)
                };
            }
            return ResolveDisplay(key.Substring(0, dot), key.Substring(dot + 1));
        }

        /// <summary>
        /// “基础资料字段.被引用表单的字段”：左连接被引用表单的表头表
        /// </summary>
        private Column ResolveDisplay(string baseKey, string displayKey)
        {
            BaseDataField field = _info.GetField(baseKey) as BaseDataField;
            if (field == null || field.Entity == null || string.IsNullOrEmpty(field.Entity.TableName))
            {
                return null;
            }
            string owner = Use(field.Entity) + "." + field.FieldName;
            if (string.IsNullOrWhiteSpace(field.LookUpObjectFormId))
            {
                // 单据类型写在字段上：按可选类型取编码或名称
                BillTypeField billType = field as BillTypeField;
                if (billType == null || billType.BillTypeInfo.Count == 0)
                {
                    return null;
                }
                string property = string.Equals(displayKey, "FNumber", StringComparison.OrdinalIgnoreCase) ? "Number"
                    : string.Equals(displayKey, "FName", StringComparison.OrdinalIgnoreCase) ? "Name" : null;
                if (property == null)
                {
                    return null;
                }
                string cases = string.Join(" ", billType.BillTypeInfo.Select(t => string.Format("WHEN {0} THEN {1}",
                    Quote(Convert.ToString(t["Id"])), Quote(Convert.ToString(t[property])))));
                return new Column { Expression = string.Format("(CASE CAST({0} AS TEXT) {1} END)", owner, cases), Type = typeof(string) };
            }

            FormMetadata metadata = ServiceHelper.GetService<IMetaDataService>().Load(_ctx, field.LookUpObjectFormId, true) as FormMetadata;
            if (metadata == null)
            {
                throw new KDException("BOS", string.Format("字段“{0}”引用的表单“{1}”不存在。", field.Key, field.LookUpObjectFormId));
            }
            Entity refHead = metadata.BusinessInfo.Entrys[0];
            string column;
            Type type;
            if (string.Equals(displayKey, refHead.EntryPkFieldName, StringComparison.OrdinalIgnoreCase))
            {
                column = refHead.EntryPkFieldName;
                type = refHead.PkFieldType;
            }
            else
            {
                Field refField = refHead.Fields.FirstOrDefault(f => string.Equals(f.Key, displayKey, StringComparison.OrdinalIgnoreCase));
                if (refField == null)
                {
                    return null;
                }
                column = refField.FieldName;
                type = refField is BaseDataField refBaseData ? refBaseData.RefIdType : ValueType(refField.PropertyType);
            }
            if (!_lookupAliases.TryGetValue(field.Key, out string alias))
            {
                alias = "b" + (_lookupAliases.Count + 1);
                _lookupAliases[field.Key] = alias;
                _lookupJoins.Add(string.Format(" LEFT JOIN {0} {1} ON {1}.{2} = {3}", refHead.TableName, alias, refHead.EntryPkFieldName, owner));
            }
            return new Column { Expression = alias + "." + column, Type = type };
        }

        /// <summary>
        /// 实体参与查询：分录（及子分录的上级分录）加入连接；返回实体的别名
        /// </summary>
        private string Use(Entity entity)
        {
            if (entity != _head && !_joinedEntities.Contains(entity))
            {
                Entity parent = ParentOf(entity);
                if (parent != _head)
                {
                    Use(parent);
                }
                _joinedEntities.Add(entity);
            }
            return Alias(entity);
        }

        private Entity ParentOf(Entity entity)
        {
            SubEntryEntity sub = entity as SubEntryEntity;
            Entity parent = sub == null ? null : _info.GetEntity(sub.ParentEntityKey);
            return parent ?? _head;
        }

        private string Alias(Entity entity)
        {
            return "t" + _info.Entrys.IndexOf(entity);
        }

        private static Type ValueType(Type propertyType)
        {
            return propertyType == typeof(LocaleValue) ? typeof(string) : propertyType;
        }

        private static string Quote(string value)
        {
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }
    }
}
