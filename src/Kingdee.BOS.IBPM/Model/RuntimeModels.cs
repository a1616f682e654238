/*
 * Declares runtime records (activity, process and service instances, service results, polling
 * records and stored messages) as DynamicObject subclasses. Each is bound to its table by a
 * DynamicObjectType that is built once in a static field from name, CLR type and column triples.
 * Typed properties read and write the record's values by registered property name, so an accessor
 * works only while its key matches a registered name. The enums give the values held in the Status
 * fields, and the plain classes carry wake-up parameters and the process and activity context
 * passed between steps.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.IBPM.Model.Runtime
{
    /// <summary>
    /// 节点实例状态
    /// </summary>
    public enum ActInstStatus
    {
        /// <summary>
        /// Running and Processing share 1, and Completion and Completed share 2. Either name parses
        /// to and compares as the same value, and formatting such a value may give either name, so
        /// compare values, not names.
        /// </summary>
        None = 0,
        Running = 1,
        Processing = 1,
        Completion = 2,
        Completed = 2,
        Failed = 3
    }

    /// <summary>
    /// 流程实例状态（提交即就绪）
    /// </summary>
    public enum ProcInstStatus
    {
        /// <summary>
        /// None is 0 and therefore default(ProcInstStatus); Submit and Ready both store 1, and
        /// formatting 1 may give either name.
        /// </summary>
        None = 0,
        Submit = 1,
        Ready = 1,
        Completed = 2,
        Socket = 3,
        Suspend = 4,
        Terminate = 5
    }

    /// <summary>
    /// 服务实例状态：未完成（运行中）、成功、失败、重试（轮询中）
    /// </summary>
    public enum ServiceInstStatus
    {
        /// <summary>
        /// Running is 0, so default(ServiceInstStatus) is Running; there is no separate unset
        /// member.
        /// </summary>
        Running = 0,
        Success = 1,
        Failed = 2,
        Retry = 3
    }

    /// <summary>
    /// 服务执行结果状态
    /// </summary>
    public enum ServiceItemStatus
    {
        /// <summary>
        /// Numbering starts at 1, so default(ServiceItemStatus), which is 0, matches none of the
        /// named members.
        /// </summary>
        Success = 1,
        Inform = 2,
        Error = 3
    }

    /// <summary>
    /// 队列消息状态
    /// </summary>
    public enum ActivityMqStatus
    {
        /// <summary>
        /// NotExecute is 0 and therefore default(ActivityMqStatus).
        /// </summary>
        NotExecute = 0,
        Executed = 1
    }

    /// <summary>
    /// 运行时模型的动态类型构建
    /// </summary>
    internal static class RuntimeTypes
    {
        /// <summary>
        /// Reads the flat array as (property name, CLR type, column name) triples and registers one
        /// simple property per triple, in array order. Example: ActivityInstance passes 13 triples,
        /// which is 39 elements, so i takes 0, 3, ..., 36. A length that is not divisible by three
        /// throws IndexOutOfRangeException on the last partial triple, and an element of the wrong
        /// kind throws InvalidCastException at its cast.
        /// </summary>
        internal static DynamicObjectType Create(string name, Type clrType, string table, params object[] properties)
        {
            DynamicObjectType type = new DynamicObjectType(name, clrType, table);
            for (int i = 0; i < properties.Length; i += 3)
            {
                type.RegisterSimpleProperty((string)properties[i], (Type)properties[i + 1], null, (string)properties[i + 2]);
            }
            return type;
        }
    }

    /// <summary>
    /// 节点实例（T_IBPM_ACTINST）：一次动作执行或流程节点
    /// </summary>
    public class ActivityInstance : DynamicObject
    {
        /// <summary>
        /// Built once, when the class is first used, and given to every ActivityInstance made with
        /// the parameterless constructor.
        /// </summary>
        public static readonly DynamicObjectType ActivityInstanceType = CreateType();

        private static DynamicObjectType CreateType()
        {
            // The first string of each triple is the key the accessors below use, so renaming a
            // property here means renaming it in its accessor too.
            DynamicObjectType type = RuntimeTypes.Create("ActivityInstance", typeof(ActivityInstance), "T_IBPM_ACTINST",
                "ActInstId", typeof(string), "FACTINSTID",
                "ActionId", typeof(string), "FACTIONID",
                "KeyValue", typeof(string), "FKEYVALUE",
                "BillNo", typeof(string), "FBILLNO",
                "ProcInstId", typeof(string), "FPROCINSTID",
                "ActivityId", typeof(int), "FACTIVITYID",
                "ActivityName", typeof(string), "FACTIVITYNAME",
                "Status", typeof(ActInstStatus), "FSTATUS",
                "CreatorId", typeof(long), "FCREATORID",
                "CreateDate", typeof(DateTime), "FCREATEDATE",
                "ModifierId", typeof(long), "FMODIFIERID",
                "ModifyDate", typeof(DateTime), "FMODIFYDATE",
                "CompletedDate", typeof(DateTime?), "FCOMPLETEDDATE");
            // ProcInst is tied to the ProcInstId property and typed by ProcessInstanceType, which
            // is the object the ProcInst getter returns. Reading
            // ProcessInstance.ProcessInstanceType here runs ProcessInstance's static
            // initialisation first, so that type exists before this one is returned.
            type.RegisterComplexProperty("ProcInst", ProcessInstance.ProcessInstanceType, "ProcInstId");
            return type;
        }

        public ActivityInstance() : base(ActivityInstanceType)
        {
        }

        public ActivityInstance(DynamicObject obj) : base(obj)
        {
        }

        /// <summary>
        /// Returns the instance itself, so callers expecting a plain DynamicObject get this same
        /// object.
        /// </summary>
        public DynamicObject DataEntity { get { return this; } }

        /// <summary>
        /// Each accessor casts the stored value straight to the property type. A value of another
        /// type under the key throws InvalidCastException, and for the int, long, DateTime and enum
        /// properties a null value throws NullReferenceException on unboxing.
        /// </summary>
        public string ActInstId { get { return (string)this["ActInstId"]; } set { this["ActInstId"] = value; } }

        public string ActionId { get { return (string)this["ActionId"]; } set { this["ActionId"] = value; } }

        public string KeyValue { get { return (string)this["KeyValue"]; } set { this["KeyValue"] = value; } }

        public string BillNo { get { return (string)this["BillNo"]; } set { this["BillNo"] = value; } }

        public string ProcInstId { get { return (string)this["ProcInstId"]; } set { this["ProcInstId"] = value; } }

        /// <summary>流程节点标识（动作直接执行时为 0）</summary>
        public int ActivityId { get { return (int)this["ActivityId"]; } set { this["ActivityId"] = value; } }

        public string ActivityName { get { return (string)this["ActivityName"]; } set { this["ActivityName"] = value; } }

        /// <summary>
        /// Unboxing to ActInstStatus also accepts a boxed int, because the enum's underlying type
        /// is int.
        /// </summary>
        public ActInstStatus Status { get { return (ActInstStatus)this["Status"]; } set { this["Status"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }

        public long ModifierId { get { return (long)this["ModifierId"]; } set { this["ModifierId"] = value; } }

        public DateTime ModifyDate { get { return (DateTime)this["ModifyDate"]; } set { this["ModifyDate"] = value; } }

        /// <summary>所属流程实例</summary>
        public ProcessInstance ProcInst { get { return this["ProcInst"] as ProcessInstance; } }
    }

    /// <summary>
    /// 流程实例（T_IBPM_PROCINST）
    /// </summary>
    public class ProcessInstance : DynamicObject
    {
        /// <summary>
        /// Has no complex property of its own. It is the target of ActivityInstance's ProcInst,
        /// which that side links through its ProcInstId.
        /// </summary>
        public static readonly DynamicObjectType ProcessInstanceType = RuntimeTypes.Create("ProcessInstance", typeof(ProcessInstance), "T_IBPM_PROCINST",
            "ProcInstId", typeof(string), "FPROCINSTID",
            "ProcDefId", typeof(string), "FPROCDEFID",
            "ProcVerId", typeof(string), "FPROCVERID",
            "ProcConfigId", typeof(string), "FPROCCONFIGID",
            "ProcConfigEntryId", typeof(string), "FPROCCONFIGENTRYID",
            "FormId", typeof(string), "FFORMID",
            "KeyValue", typeof(string), "FKEYVALUE",
            "BillNo", typeof(string), "FBILLNO",
            "Status", typeof(ProcInstStatus), "FSTATUS",
            "CreatorId", typeof(long), "FCREATORID",
            "CreateDate", typeof(DateTime), "FCREATEDATE");

        public ProcessInstance() : base(ProcessInstanceType)
        {
        }

        public ProcessInstance(DynamicObject obj) : base(obj)
        {
        }

        public DynamicObject DataEntity { get { return this; } }

        public string ProcInstId { get { return (string)this["ProcInstId"]; } set { this["ProcInstId"] = value; } }

        public string ProcDefId { get { return (string)this["ProcDefId"]; } set { this["ProcDefId"] = value; } }

        public string ProcVerId { get { return (string)this["ProcVerId"]; } set { this["ProcVerId"] = value; } }

        public string ProcConfigId { get { return (string)this["ProcConfigId"]; } set { this["ProcConfigId"] = value; } }

        public string ProcConfigEntryId { get { return (string)this["ProcConfigEntryId"]; } set { this["ProcConfigEntryId"] = value; } }

        public string FormId { get { return (string)this["FormId"]; } set { this["FormId"] = value; } }

        public string KeyValue { get { return (string)this["KeyValue"]; } set { this["KeyValue"] = value; } }

        public string BillNo { get { return (string)this["BillNo"]; } set { this["BillNo"] = value; } }

        /// <summary>
        /// Submit and Ready write the same stored value here.
        /// </summary>
        public ProcInstStatus Status { get { return (ProcInstStatus)this["Status"]; } set { this["Status"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }
    }

    /// <summary>
    /// 服务实例（T_IBPM_SERVICEINST）：节点实例中一个服务条目的执行
    /// </summary>
    public class ServiceInstance : DynamicObject
    {
        public static readonly DynamicObjectType ServiceInstanceType = RuntimeTypes.Create("ServiceInstance", typeof(ServiceInstance), "T_IBPM_SERVICEINST",
            "SvrInstId", typeof(string), "FSVRINSTID",
            "ActInstId", typeof(string), "FACTINSTID",
            "ActionEntryId", typeof(string), "FACTIONENTRYID",
            "Status", typeof(ServiceInstStatus), "FSTATUS",
            "ExecuteCount", typeof(int), "FEXECUTECOUNT",
            "FailedCount", typeof(int), "FFAILEDCOUNT",
            "CreatorId", typeof(long), "FCREATORID",
            "CreateDate", typeof(DateTime), "FCREATEDATE",
            "ModifierId", typeof(long), "FMODIFIERID",
            "ModifyDate", typeof(DateTime), "FMODIFYDATE");

        /// <summary>
        /// Like ServiceItem, PollingInfo and ActivityMqStore, this class offers only a
        /// parameterless constructor, so instances start as a new record of their type and are
        /// filled through the setters.
        /// </summary>
        public ServiceInstance() : base(ServiceInstanceType)
        {
        }

        public DynamicObject DataEntity { get { return this; } }

        public string ActInstId { get { return (string)this["ActInstId"]; } set { this["ActInstId"] = value; } }

        public string ActionEntryId { get { return (string)this["ActionEntryId"]; } set { this["ActionEntryId"] = value; } }

        public ServiceInstStatus Status { get { return (ServiceInstStatus)this["Status"]; } set { this["Status"] = value; } }

        public int ExecuteCount { get { return (int)this["ExecuteCount"]; } set { this["ExecuteCount"] = value; } }

        public int FailedCount { get { return (int)this["FailedCount"]; } set { this["FailedCount"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }

        public long ModifierId { get { return (long)this["ModifierId"]; } set { this["ModifierId"] = value; } }

        public DateTime ModifyDate { get { return (DateTime)this["ModifyDate"]; } set { this["ModifyDate"] = value; } }
    }

    /// <summary>
    /// 服务执行结果（T_IBPM_SERVICEITEM）
    /// </summary>
    public class ServiceItem : DynamicObject
    {
        /// <summary>
        /// Id is registered but has no typed accessor, so it is reached only through the indexer
        /// key "Id".
        /// </summary>
        public static readonly DynamicObjectType ServiceItemType = RuntimeTypes.Create("ServiceItem", typeof(ServiceItem), "T_IBPM_SERVICEITEM",
            "Id", typeof(long), "FID",
            "SvrInstId", typeof(string), "FSVRINSTID",
            "ActInstId", typeof(string), "FACTINSTID",
            "Status", typeof(ServiceItemStatus), "FSTATUS",
            "FailedMsg", typeof(string), "FFAILEDMSG",
            "CreatorId", typeof(long), "FCREATORID",
            "CreateDate", typeof(DateTime), "FCREATEDATE");

        public ServiceItem() : base(ServiceItemType)
        {
        }

        public DynamicObject DataEntity { get { return this; } }

        public string SvrInstId { get { return (string)this["SvrInstId"]; } set { this["SvrInstId"] = value; } }

        public string ActInstId { get { return (string)this["ActInstId"]; } set { this["ActInstId"] = value; } }

        public ServiceItemStatus Status { get { return (ServiceItemStatus)this["Status"]; } set { this["Status"] = value; } }

        public string FailedMsg { get { return (string)this["FailedMsg"]; } set { this["FailedMsg"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }
    }

    /// <summary>
    /// 轮询记录（T_IBPM_POLLING）
    /// </summary>
    public class PollingInfo : DynamicObject
    {
        public static readonly DynamicObjectType PollingInfoType = RuntimeTypes.Create("PollingInfo", typeof(PollingInfo), "T_IBPM_POLLING",
            "Id", typeof(long), "FID",
            "ActInstId", typeof(string), "FACTINSTID",
            "Parameters", typeof(string), "FPARAMETERS",
            "CreatorId", typeof(long), "FCREATORID",
            "CreateDate", typeof(DateTime), "FCREATEDATE");

        public PollingInfo() : base(PollingInfoType)
        {
        }

        public DynamicObject DataEntity { get { return this; } }

        public string ActInstId { get { return (string)this["ActInstId"]; } set { this["ActInstId"] = value; } }

        /// <summary>轮询参数（PollingParameters 的 JSON）</summary>
        public string Parameters { get { return (string)this["Parameters"]; } set { this["Parameters"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }
    }

    /// <summary>
    /// 轮询参数：再次执行时的上下文与操作数据
    /// </summary>
    public class PollingParameters
    {
        public Context Context { get; set; }

        public ActionOperationData ActionData { get; set; }
    }

    /// <summary>
    /// 流程消息存储（T_IBPM_MQSTORE）
    /// </summary>
    public class ActivityMqStore : DynamicObject
    {
        /// <summary>
        /// The date property is registered as CREATEDATE, upper-case unlike CreateDate in the other
        /// types, and the CREATEDATE accessor below uses that same spelling as its key.
        /// </summary>
        public static readonly DynamicObjectType ActivityMqStoreType = RuntimeTypes.Create("ActivityMqStore", typeof(ActivityMqStore), "T_IBPM_MQSTORE",
            "Id", typeof(long), "FID",
            "ActInstId", typeof(string), "FACTINSTID",
            "MsgData", typeof(string), "FMSGDATA",
            "SendUserId", typeof(long), "FSENDUSERID",
            "CREATEDATE", typeof(DateTime), "FCREATEDATE",
            "Status", typeof(ActivityMqStatus), "FSTATUS");

        public ActivityMqStore() : base(ActivityMqStoreType)
        {
        }

        public DynamicObject DataEntity { get { return this; } }

        public string ActInstId { get { return (string)this["ActInstId"]; } set { this["ActInstId"] = value; } }

        public string MsgData { get { return (string)this["MsgData"]; } set { this["MsgData"] = value; } }

        public long SendUserId { get { return (long)this["SendUserId"]; } set { this["SendUserId"] = value; } }

        public DateTime CREATEDATE { get { return (DateTime)this["CREATEDATE"]; } set { this["CREATEDATE"] = value; } }

        public ActivityMqStatus Status { get { return (ActivityMqStatus)this["Status"]; } set { this["Status"] = value; } }
    }

    /// <summary>
    /// 唤醒引擎参数
    /// </summary>
    public class WakeupEngineArgs
    {
        public string ActInstId { get; set; }

        public string ProcVerId { get; set; }

        /// <summary>
        /// Starts as an empty dictionary so callers can add variables without a null check;
        /// assigning null through the setter removes that guarantee.
        /// </summary>
        public Dictionary<string, object> Variables { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// 流程实例上下文
    /// </summary>
    public class ProcInstContext
    {
        /// <summary>
        /// All five values are taken at construction and exposed through get-only properties, so a
        /// ProcInstContext never changes which objects it refers to; those objects themselves stay
        /// mutable. No argument is checked for null.
        /// </summary>
        public ProcInstContext(Context ctx, BusinessInfo businessInfo, FlowElement process, ProcessInstance procInst, BOSDynamicRow billRow)
        {
            Context = ctx;
            BusinessInfo = businessInfo;
            Process = process;
            ProcInst = procInst;
            BillRow = billRow;
        }

        public Context Context { get; }

        public BusinessInfo BusinessInfo { get; }

        public FlowElement Process { get; }

        public ProcessInstance ProcInst { get; }

        public BOSDynamicRow BillRow { get; }
    }

    /// <summary>
    /// 节点实例上下文
    /// </summary>
    public class ActInstContext
    {
        /// <summary>
        /// Both properties are settable and start as null, so an ActInstContext is filled after
        /// construction and can be pointed at another activity or process context.
        /// </summary>
        public ActivityInstance ActInst { get; set; }

        public ProcInstContext ProcInstContext { get; set; }
    }
}
