/*
 * Declares the flow chart entity that stores a process definition and a designer layout as XML
 * text, and the FlowElement graph of nodes and lines that the definition XML describes.
 * XmlArrayItem attributes choose the node subclass from each element name, and lines refer to
 * nodes by NodeId. The file also holds the condition rule with its custom rows, the variable and
 * participant types, and MemberCollection, which lets the interface-typed member list pass through
 * XmlSerializer. AbstractMemberWrapper gives empty defaults for the optional lookups and helpers
 * that turn member ids into distinct long values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.IBPM.Model.Element
{
    /// <summary>
    /// 流程图模型（T_IBPM_FLOWMODEL）
    /// </summary>
    public class FlowModel : DynamicObject
    {
        /// <summary>
        /// Built once, the type maps each property to a column of T_IBPM_FLOWMODEL, for example
        /// ProcDefId to FPROCDEFID.
        /// </summary>
        public static readonly DynamicObjectType FlowModelType = CreateType();

        private static DynamicObjectType CreateType()
        {
            DynamicObjectType type = new DynamicObjectType("FlowModel", typeof(FlowModel), "T_IBPM_FLOWMODEL");
            type.RegisterSimpleProperty("ProcDefId", typeof(string), null, "FPROCDEFID");
            type.RegisterSimpleProperty("Number", typeof(string), null, "FNUMBER");
            type.RegisterSimpleProperty("Name", typeof(LocaleValue), null, "FNAME");
            type.RegisterSimpleProperty("Description", typeof(LocaleValue), null, "FDESCRIPTION");
            type.RegisterSimpleProperty("CreatorId", typeof(long), null, "FCREATORID");
            // The create and modify dates are registered as nullable, so a model can exist without
            // them, unlike the long ids.
            type.RegisterSimpleProperty("CreateDate", typeof(DateTime?), null, "FCREATEDATE");
            type.RegisterSimpleProperty("ModifierId", typeof(long), null, "FMODIFIERID");
            type.RegisterSimpleProperty("ModifyDate", typeof(DateTime?), null, "FMODIFYDATE");
            type.RegisterSimpleProperty("DefinitionXml", typeof(string), null, "FDEFINITIONXML");
            type.RegisterSimpleProperty("DesignerXml", typeof(string), null, "FDESIGNERXML");
            return type;
        }

        public FlowModel() : base(FlowModelType)
        {
        }

        public DynamicObject DataEntity { get { return this; } }

        public string ProcDefId { get { return (string)this["ProcDefId"]; } set { this["ProcDefId"] = value; } }

        public string Number { get { return (string)this["Number"]; } set { this["Number"] = value; } }

        public LocaleValue Name { get { return (LocaleValue)this["Name"]; } set { this["Name"] = value; } }

        public LocaleValue Description { get { return (LocaleValue)this["Description"]; } set { this["Description"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public DateTime? CreateDate { get { return (DateTime?)this["CreateDate"]; } set { this["CreateDate"] = value; } }

        public long ModifierId { get { return (long)this["ModifierId"]; } set { this["ModifierId"] = value; } }

        public DateTime? ModifyDate { get { return (DateTime?)this["ModifyDate"]; } set { this["ModifyDate"] = value; } }

        /// <summary>流程定义（FlowElement 的 XML）</summary>
        public string DefinitionXml { get { return (string)this["DefinitionXml"]; } set { this["DefinitionXml"] = value; } }

        /// <summary>设计器布局 XML</summary>
        public string DesignerXml { get { return (string)this["DesignerXml"]; } set { this["DesignerXml"] = value; } }
    }

    /// <summary>
    /// 流程定义：节点与连线
    /// </summary>
    [XmlRoot("FlowElement")]
    public class FlowElement
    {
        /// <summary>
        /// XmlIgnore keeps this value out of the definition XML, so it must be set again after each
        /// deserialize.
        /// </summary>
        [XmlIgnore]
        public string ProcVerId { get; set; }

        /// <summary>
        /// The element name chooses the subclass: &lt;StartNode&gt; becomes StartNodeElement and
        /// &lt;EndNode&gt; becomes EndNodeElement. XmlSerializer rejects any NodeElement subclass
        /// that is not listed here.
        /// </summary>
        [XmlArray("Nodes")]
        [XmlArrayItem("StartNode", typeof(StartNodeElement))]
        [XmlArrayItem("ServiceNode", typeof(ServiceNodeElement))]
        [XmlArrayItem("HandlerNode", typeof(HandlerNodeElement))]
        [XmlArrayItem("EndNode", typeof(EndNodeElement))]
        public List<NodeElement> Nodes { get; set; } = new List<NodeElement>();

        /// <summary>
        /// Both lists start empty, so a new definition serializes with empty Nodes and Lines arrays
        /// rather than nulls.
        /// </summary>
        [XmlArray("Lines")]
        [XmlArrayItem("Line")]
        public List<LineElement> Lines { get; set; } = new List<LineElement>();

        /// <summary>
        /// 解码一次 base64（不是 base64 时原样返回）
        /// </summary>
        public static string DeserializeFromBase64(string input)
        {
            // Null or whitespace input is returned unchanged, including null itself.
            if (string.IsNullOrWhiteSpace(input))
            {
                return input;
            }
            try
            {
                // The input is trimmed before decoding. Text with characters outside base64, such
                // as "<FlowElement/>", raises FormatException and is returned untrimmed below.
                return Encoding.UTF8.GetString(Convert.FromBase64String(input.Trim()));
            }
            catch (FormatException)
            {
                return input;
            }
        }
    }

    /// <summary>
    /// 节点
    /// </summary>
    public abstract class NodeElement
    {
        /// <summary>
        /// Lines refer to this value through SourceNodeId and TargetNodeId, so it must be unique
        /// within one definition.
        /// </summary>
        [XmlAttribute]
        public int NodeId { get; set; }

        [XmlAttribute]
        public string DisplayName { get; set; }
    }

    public class StartNodeElement : NodeElement
    {
        [XmlAttribute]
        public string ActionId { get; set; }
    }

    public class EndNodeElement : NodeElement
    {
        [XmlAttribute]
        public string ActionId { get; set; }
    }

    /// <summary>
    /// 服务节点：执行动作
    /// </summary>
    public class ServiceNodeElement : NodeElement
    {
        [XmlAttribute]
        public string ActionId { get; set; }
    }

    public class HandlerNodeElement : NodeElement
    {
        [XmlAttribute]
        public string ActionId { get; set; }
    }

    /// <summary>
    /// 连线：条件（IBPM_Condition）成立时创建目标节点
    /// </summary>
    public class LineElement
    {
        [XmlAttribute]
        public int SourceNodeId { get; set; }

        [XmlAttribute]
        public int TargetNodeId { get; set; }

        /// <summary>
        /// Names the condition that must hold for the target node to be created.
        /// </summary>
        [XmlAttribute]
        public string ConditionId { get; set; }
    }

    /// <summary>
    /// 条件规则（IBPM_Condition.FCondition 的 JSON）
    /// </summary>
    public class RuleExpression
    {
        /// <summary>编译后的表达式</summary>
        public string CompiledExpression { get; set; }

        /// <summary>
        /// Starts as an empty list, so a rule with no custom rows yields an empty row list rather
        /// than null.
        /// </summary>
        public List<CustomizeConditionRow> CustomizeConditionRows { get; set; } = new List<CustomizeConditionRow>();
    }

    /// <summary>
    /// 变量范围
    /// </summary>
    public enum VariableScope
    {
        System,
        Process,
        Activity
    }

    /// <summary>
    /// 变量
    /// </summary>
    public abstract class Variable
    {
        public VariableScope VariableScope { get; set; }

        public string Name { get; set; }

        public LocaleValue Description { get; set; }
    }

    /// <summary>
    /// Adds no members to Variable, so it only marks the variable's kind.
    /// </summary>
    public class TextVariable : Variable
    {
    }

    /// <summary>
    /// 参与人类型
    /// </summary>
    public enum ParticipantType
    {
        User,
        Role,
        Contact,
        Customer,
        Supplier,
        Staff
    }

    /// <summary>
    /// 参与人成员
    /// </summary>
    public interface IMember
    {
        string Id { get; set; }

        string Name { get; set; }

        /// <summary>成员类型（IBPM_D_ParticipantType 的标识）</summary>
        string MemberTypeId();
    }

    /// <summary>
    /// 变量成员：运行时的值（逗号分隔的内码）
    /// </summary>
    public interface IVariableMember : IMember
    {
        string IdWarpper { get; set; }

        ParticipantType ParticipantType { get; set; }

        string RefBDFormId { get; set; }
    }

    /// <summary>
    /// 用户成员
    /// </summary>
    public class UserMember : IMember
    {
        /// <summary>
        /// As a private field it is not written by XmlSerializer, so custom variables do not
        /// survive serialization.
        /// </summary>
        private readonly Dictionary<string, string> _customerVariables = new Dictionary<string, string>();

        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>解析来源的成员类型</summary>
        [XmlIgnore]
        public string ParticipantType { get; set; }

        [XmlIgnore]
        public long PostId { get; set; }

        /// <summary>
        /// Each member class returns a fixed type id: "User" here, "Role" and "Variable" in the
        /// others.
        /// </summary>
        public string MemberTypeId()
        {
            return "User";
        }

        public void SetCustomerVariable(string key, string value)
        {
            // Setting an existing key overwrites its value.
            _customerVariables[key] = value;
        }
    }

    /// <summary>
    /// 角色成员
    /// </summary>
    public class RoleMember : IMember
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        public string MemberTypeId()
        {
            return "Role";
        }
    }

    /// <summary>
    /// 变量成员
    /// </summary>
    public class VariableMember : IVariableMember
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string IdWarpper { get; set; }

        [XmlAttribute]
        public ParticipantType ParticipantType { get; set; }

        [XmlAttribute]
        public string RefBDFormId { get; set; }

        public string MemberTypeId()
        {
            return "Variable";
        }
    }

    /// <summary>
    /// 成员集合
    /// </summary>
    public class MemberCollection
    {
        /// <summary>
        /// XmlSerializer cannot write a list typed by an interface, so this list is ignored and
        /// SerializableMembers stands in for it in XML.
        /// </summary>
        [XmlIgnore]
        public List<IMember> Members { get; set; } = new List<IMember>();

        [XmlArray("Members")]
        [XmlArrayItem("User", typeof(UserMember))]
        [XmlArrayItem("Role", typeof(RoleMember))]
        [XmlArrayItem("Variable", typeof(VariableMember))]
        public object[] SerializableMembers
        {
            // Builds a new array on each read. For example, a UserMember and a RoleMember are
            // written as <Members><User .../><Role .../></Members>.
            get { return Members.Cast<object>().ToArray(); }
            // A null array gives an empty list, and an element that is not an IMember throws
            // InvalidCastException.
            set { Members = (value ?? new object[0]).Cast<IMember>().ToList(); }
        }
    }

    /// <summary>
    /// 参与人解析
    /// </summary>
    public interface IMemberWrapper
    {
        UserMember[] GetUserMember(Context ctx, IEnumerable<IMember> members);

        UserMember[] GetVariableUsers(Context ctx, IEnumerable<IVariableMember> members);

        IEnumerable<long> GetVariablePosts(Context ctx, IEnumerable<IVariableMember> members);

        List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> memberList);

        List<string> CheckMember(Context ctx, IEnumerable<IMember> memberList);

        List<string> CheckMemberValidation(Context ctx, IEnumerable<IMember> memberList, string objectTypeId);
    }

    /// <summary>
    /// 参与人解析基类
    /// </summary>
    public abstract class AbstractMemberWrapper : IMemberWrapper
    {
        public abstract UserMember[] GetUserMember(Context ctx, IEnumerable<IMember> members);

        /// <summary>
        /// The base class returns empty results for the variable lookups and the validation check,
        /// so subclasses override only what they support.
        /// </summary>
        public virtual UserMember[] GetVariableUsers(Context ctx, IEnumerable<IVariableMember> members)
        {
            return new UserMember[0];
        }

        public virtual IEnumerable<long> GetVariablePosts(Context ctx, IEnumerable<IVariableMember> members)
        {
            return new long[0];
        }

        public abstract List<IMember> GetValidMember(Context ctx, IEnumerable<IMember> memberList);

        public abstract List<string> CheckMember(Context ctx, IEnumerable<IMember> memberList);

        public virtual List<string> CheckMemberValidation(Context ctx, IEnumerable<IMember> memberList, string objectTypeId)
        {
            return new List<string>();
        }

        /// <summary>
        /// 成员内码
        /// </summary>
        protected IEnumerable<long> GetMemberIds(IEnumerable<IMember> members)
        {
            // Parses each Id with Convert.ToInt64, which gives 0 for a null Id and throws
            // FormatException for text that is not a number. Duplicates are then removed, and the
            // result is materialized once.
            return members.Select(m => Convert.ToInt64(m.Id)).Distinct().ToList();
        }

        /// <summary>
        /// 变量成员的值（逗号分隔的内码）
        /// </summary>
        protected IEnumerable<long> GetMemberIdWarppers(IEnumerable<IVariableMember> members)
        {
            // Values "101, 102" and "102,,103" split into 101, 102, 102 and 103, which become 101,
            // 102 and 103 after Distinct. A null IdWarpper adds nothing.
            return members.SelectMany(m => (m.IdWarpper ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(id => Convert.ToInt64(id.Trim())).Distinct().ToList();
        }
    }
}
