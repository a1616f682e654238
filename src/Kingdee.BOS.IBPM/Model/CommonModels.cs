/*
 * Declares the data shapes that IBPM passes around. These are the log entity mapped to its table,
 * the dynamic text variable and parameter types, a generic result wrapper, and the custom
 * condition row. Condition group rows carry a bracket, a result and a logic value, and
 * ConditionGroupLogicParse joins them into a True/False expression string once Parse is called.
 * IBPMSerializer round-trips objects through XML and can wrap that XML in UTF-8 base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.IBPM.Model
{
    /// <summary>
    /// 智能业务日志（T_IBPM_LOG）
    /// </summary>
    public class IBPMLog : DynamicObject
    {
        /// <summary>
        /// Built once by the static initializer, the type maps each property to a column, for
        /// example Id to FID and Message to FMESSAGE.
        /// </summary>
        public static readonly DynamicObjectType IBPMLogType = CreateType();

        private static DynamicObjectType CreateType()
        {
            DynamicObjectType type = new DynamicObjectType("IBPMLog", typeof(IBPMLog), "T_IBPM_LOG");
            type.RegisterSimpleProperty("Id", typeof(long), null, "FID");
            type.RegisterSimpleProperty("FormId", typeof(string), null, "FFORMID");
            type.RegisterSimpleProperty("KeyValue", typeof(string), null, "FKEYVALUE");
            type.RegisterSimpleProperty("ActInstId", typeof(string), null, "FACTINSTID");
            type.RegisterSimpleProperty("Title", typeof(string), null, "FTITLE");
            type.RegisterSimpleProperty("Message", typeof(string), null, "FMESSAGE");
            type.RegisterSimpleProperty("CreatorId", typeof(long), null, "FCREATORID");
            type.RegisterSimpleProperty("CreateDate", typeof(DateTime), null, "FCREATEDATE");
            return type;
        }

        public IBPMLog() : base(IBPMLogType)
        {
        }

        /// <summary>
        /// Returns the same instance, so callers that expect a DataEntity property get the log
        /// object itself.
        /// </summary>
        public DynamicObject DataEntity { get { return this; } }

        /// <summary>
        /// Each typed property reads and writes the dynamic property of the same name, so these
        /// names must match the registrations above.
        /// </summary>
        public long Id { get { return (long)this["Id"]; } set { this["Id"] = value; } }

        public string FormId { get { return (string)this["FormId"]; } set { this["FormId"] = value; } }

        public string KeyValue { get { return (string)this["KeyValue"]; } set { this["KeyValue"] = value; } }

        public string ActInstId { get { return (string)this["ActInstId"]; } set { this["ActInstId"] = value; } }

        public string Title { get { return (string)this["Title"]; } set { this["Title"] = value; } }

        public string Message { get { return (string)this["Message"]; } set { this["Message"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }
    }

    /// <summary>
    /// 动态文本变量（{Key::Text}）
    /// </summary>
    public class DynamicTextVar
    {
        public string Key { get; set; }

        public string Text { get; set; }

        public string KeyNameText { get; set; }

        /// <summary>所属实体标识</summary>
        public string TypeId { get; set; }

        /// <summary>BillHead 或 BillEntry</summary>
        public string Type { get; set; }

        public string TypeName { get; set; }

        public bool IsNumber { get; set; }
    }

    /// <summary>
    /// 动态文本参数
    /// </summary>
    public class DynamicTextParam
    {
        /// <summary>
        /// Names the bill's metadata, the bill key values, the variables that can be substituted
        /// and the source text that GetContent works from.
        /// </summary>
        public FormMetadata BillMetadata { get; set; }

        public string[] KeyValues { get; set; }

        public DynamicTextVar[] DynamicTextVars { get; set; }

        public string DynamicTextStr { get; set; }
    }

    /// <summary>
    /// 结果
    /// </summary>
    public class ResultInfo<T>
    {
        /// <summary>
        /// Wraps a result with a success flag and a message instead of signalling failure by an
        /// exception.
        /// </summary>
        public bool Successful { get; set; }

        public T Result { get; set; }

        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.IBPM.Model.Designer
{
    /// <summary>
    /// 自定义条件行：由条件类（ConditionClass）执行，结果写入 Result
    /// </summary>
    public class CustomizeConditionRow
    {
        public string Id { get; set; }

        /// <summary>执行类（类全名,程序集），实现 ICustomizeConditionExecutorPlugIn</summary>
        public string ConditionClass { get; set; }

        /// <summary>条件参数</summary>
        public string Parameter { get; set; }

        public string LeftBracket { get; set; }

        public string RightBracket { get; set; }

        /// <summary>与下一行的逻辑：AND 或 OR</summary>
        public string Logic { get; set; }

        /// <summary>
        /// Starts as false and is set by the condition plug-in before the row is turned into an
        /// expression.
        /// </summary>
        public bool Result { get; set; }
    }
}

namespace Kingdee.BOS.IBPM.Condition
{
    /// <summary>
    /// 条件分组的逻辑
    /// </summary>
    public enum ConditionLogic
    {
        /// <summary>
        /// And has the value 0, so a row whose Logic is never set joins the next row with AND.
        /// </summary>
        And = 0,
        Or = 1
    }

    /// <summary>
    /// 条件分组行
    /// </summary>
    public class ConditionGroupRow
    {
        public string LeftBracket { get; set; }

        public string ConditionId { get; set; }

        public string RightBracket { get; set; }

        /// <summary>期望值</summary>
        public bool ValidateValue { get; set; } = true;

        /// <summary>与下一行的逻辑</summary>
        public ConditionLogic Logic { get; set; }

        /// <summary>条件（IBPM_Condition）数据</summary>
        public DynamicObject ConditionData { get; set; }

        /// <summary>该行是否成立（条件结果为期望值）</summary>
        public bool ConditionResult { get; set; }
    }

    /// <summary>
    /// 条件分组逻辑解析：括号、各行是否成立（条件结果是否为期望值）、逻辑组成表达式
    /// </summary>
    public class ConditionGroupLogicParse
    {
        private readonly List<ConditionGroupRow> _rows;

        public ConditionGroupLogicParse(List<ConditionGroupRow> rows)
        {
            _rows = rows ?? new List<ConditionGroupRow>();
        }

        public string Expression { get; private set; }

        /// <summary>
        /// Rows "(" True with Or and ")" False give "( True  OR  False )": inner spaces can be
        /// doubled because only the ends are trimmed. No rows give "", and Expression stays null
        /// until Parse runs.
        /// </summary>
        public void Parse()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _rows.Count; i++)
            {
                ConditionGroupRow row = _rows[i];
                // Null brackets are appended as nothing, and the space separators are still
                // written.
                sb.Append(row.LeftBracket).Append(' ');
                sb.Append(row.ConditionResult ? "True" : "False");
                sb.Append(' ').Append(row.RightBracket);
                if (i < _rows.Count - 1)
                {
                    sb.Append(row.Logic == ConditionLogic.Or ? " OR " : " AND ");
                }
            }
            Expression = sb.ToString().Trim();
        }
    }
}

namespace Kingdee.BOS.IBPM.Core
{
    /// <summary>
    /// 智能业务序列化（XML，可再编码为 base64）
    /// </summary>
    public class IBPMSerializer
    {
        public static IBPMSerializer Default { get; } = new IBPMSerializer();

        /// <summary>
        /// Blank text gives default(T), which is null for a class. Text that is not valid XML for T
        /// makes XmlSerializer throw InvalidOperationException.
        /// </summary>
        public T Deserialize<T>(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return default(T);
            }
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        public string Serialize(object obj)
        {
            // The runtime type of obj is used, so a derived type is written with its own members.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public string SerializeToBase64(object obj)
        {
            // Encodes the XML text as UTF-8 before converting it to base64, which matches the
            // UTF-8 decoding that DeserializeFromBase64 uses.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Serialize(obj)));
        }

        public T DeserializeFromBase64<T>(string base64)
        {
            // The text goes through FlowElement.DeserializeFromBase64, which returns text that is
            // not base64 unchanged, so plain XML is accepted here as well.
            return Deserialize<T>(FlowElement.DeserializeFromBase64(base64));
        }
    }
}
