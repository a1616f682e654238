/*
 * Describes an action bound to a form operation as three ORM-mapped models: ActionModel (table
 * T_IBPM_ACTION) owns a collection of ActionEntryModel rows (T_IBPM_ACTIONENTRY), and each entry
 * points by ServiceId to a ServiceModel (T_IBPM_SERVICE) that names its handler class. Each model
 * builds one static DynamicObjectType that lists its properties and the columns they map to. Its
 * typed properties are casts over the DynamicObject indexer by property name, so a name used in a
 * getter must match its registration exactly. The enums hold the trigger scene, the execute policy
 * and the error policy stored on the action and its entries.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.IBPM.Model.Designer
{
    /// <summary>
    /// 触发场景
    /// </summary>
    public enum TriggerScene
    {
        /// <summary>操作后（不校验）</summary>
        OperationNoCheck = 0,

        /// <summary>操作后</summary>
        Operation = 1
    }

    /// <summary>
    /// 执行策略：立即执行（发起后端服务任务）或轮询
    /// </summary>
    public enum ExecutePolicy
    {
        /// <summary>
        /// This name and Immediate both have value 0, so they are equal as values; turning 0 back
        /// into a name (ToString, serialization) may give either one, so compare these members by
        /// value, not by name.
        /// </summary>
        发起后端服务任务 = 0,
        Immediate = 0,
        Polling = 1
    }

    /// <summary>
    /// 错误策略
    /// </summary>
    public enum ErrorPolicy
    {
        /// <summary>记录错误，服务视为成功</summary>
        ForbidAndSkip = 0,

        /// <summary>记录错误，服务失败，继续后续服务</summary>
        ForbidAndContinue = 1,

        /// <summary>重试，仍失败时服务视为成功</summary>
        RetryAndSkip = 2,

        /// <summary>重试，仍失败时服务失败</summary>
        RetryAndContinue = 3,

        放弃提交事务 = 4,

        中断执行且回滚事务 = 5
    }

    /// <summary>
    /// 动作设计模型（T_IBPM_ACTION）
    /// </summary>
    public class ActionModel : DynamicObject
    {
        /// <summary>
        /// Built once, when the class is first used, and shared by every ActionModel instance.
        /// CreateType reads ActionEntryModel.ActionEntryModelType, which in turn reads
        /// ServiceModel.ServiceModelType, so those two descriptions are built before this one.
        /// </summary>
        public static readonly DynamicObjectType ActionModelType = CreateType();

        private static DynamicObjectType CreateType()
        {
            // Passing typeof(ActionModel) names ActionModel as the class for objects of this type;
            // the last argument of each registration below is the column in T_IBPM_ACTION that the
            // property reads and writes.
            DynamicObjectType type = new DynamicObjectType("ActionModel", typeof(ActionModel), "T_IBPM_ACTION");
            type.RegisterSimpleProperty("Id", typeof(string), null, "FID");
            type.RegisterSimpleProperty("Number", typeof(string), null, "FNUMBER");
            type.RegisterSimpleProperty("Name", typeof(LocaleValue), null, "FNAME");
            type.RegisterSimpleProperty("Description", typeof(LocaleValue), null, "FDESCRIPTION");
            type.RegisterSimpleProperty("FormId", typeof(string), null, "FFORMID");
            type.RegisterSimpleProperty("OperationCode", typeof(string), null, "FOPERATIONCODE");
            type.RegisterSimpleProperty("OperationName", typeof(LocaleValue), null, "FOPERATIONNAME");
            type.RegisterSimpleProperty("StartConditionId", typeof(string), null, "FSTARTCONDITIONID");
            type.RegisterSimpleProperty("TriggerScene", typeof(TriggerScene), null, "FTRIGGERSCENE");
            // "1" is passed as the default here, so a newly created action already has BillStatus
            // "1" (enabled, per the property's comment) until it is changed.
            type.RegisterSimpleProperty("BillStatus", typeof(string), "1", "FBILLSTATUS");
            type.RegisterSimpleProperty("CreatorId", typeof(long), null, "FCREATORID");
            type.RegisterSimpleProperty("ModifierId", typeof(long), null, "FMODIFIERID");
            // The entry collection has no column of its own; entry rows are tied to their action
            // through the entry type's ParentKeyAlias FID.
            type.RegisterCollectionProperty("ActionEntry", ActionEntryModel.ActionEntryModelType);
            return type;
        }

        public ActionModel() : base(ActionModelType)
        {
        }

        /// <summary>
        /// Wraps a data object of this type, such as a loaded row; the ActionEntry getter uses the
        /// matching ActionEntryModel constructor in the same way.
        /// </summary>
        public ActionModel(DynamicObject obj) : base(obj)
        {
        }

        /// <summary>
        /// Returns the model itself, for callers that take a plain DynamicObject.
        /// </summary>
        public DynamicObject DataEntity
        {
            get { return this; }
        }

        public string Id { get { return (string)this["Id"]; } set { this["Id"] = value; } }

        public string Number { get { return (string)this["Number"]; } set { this["Number"] = value; } }

        public LocaleValue Name { get { return (LocaleValue)this["Name"]; } set { this["Name"] = value; } }

        public LocaleValue Description { get { return (LocaleValue)this["Description"]; } set { this["Description"] = value; } }

        public string FormId { get { return (string)this["FormId"]; } set { this["FormId"] = value; } }

        public string OperationCode { get { return (string)this["OperationCode"]; } set { this["OperationCode"] = value; } }

        public LocaleValue OperationName { get { return (LocaleValue)this["OperationName"]; } set { this["OperationName"] = value; } }

        public string StartConditionId { get { return (string)this["StartConditionId"]; } set { this["StartConditionId"] = value; } }

        public TriggerScene TriggerScene { get { return (TriggerScene)this["TriggerScene"]; } set { this["TriggerScene"] = value; } }

        /// <summary>状态：'1' 启用</summary>
        public string BillStatus { get { return (string)this["BillStatus"]; } set { this["BillStatus"] = value; } }

        public long CreatorId { get { return (long)this["CreatorId"]; } set { this["CreatorId"] = value; } }

        public long ModifierId { get { return (long)this["ModifierId"]; } set { this["ModifierId"] = value; } }

        /// <summary>服务条目</summary>
        public ModelCollection<ActionEntryModel> ActionEntry
        {
            // Each read builds a new ModelCollection over the stored DynamicObjectCollection and
            // maps each row through the ActionEntryModel(DynamicObject) constructor, so keep the
            // result in a variable rather than calling this getter inside a loop.
            get { return new ModelCollection<ActionEntryModel>((DynamicObjectCollection)this["ActionEntry"], m => new ActionEntryModel(m)); }
        }
    }

    /// <summary>
    /// 动作的服务条目（T_IBPM_ACTIONENTRY）
    /// </summary>
    public class ActionEntryModel : DynamicObject
    {
        public static readonly DynamicObjectType ActionEntryModelType = CreateType();

        private static DynamicObjectType CreateType()
        {
            // ParentKeyAlias FID is the entry-table column that holds the owning action's FID, and
            // SeqAlias FSEQ is the column that orders the entries within one action.
            DynamicObjectType type = new DynamicObjectType("ActionEntryModel", typeof(ActionEntryModel), "T_IBPM_ACTIONENTRY")
            {
                ParentKeyAlias = "FID",
                SeqAlias = "FSEQ"
            };
            type.RegisterSimpleProperty("EntryId", typeof(string), null, "FENTRYID");
            type.RegisterSimpleProperty("ServiceId", typeof(string), null, "FSERVICEID");
            // ServiceModel has no column of its own: it is a reference resolved from the ServiceId
            // value. Its getter uses 'as', so it returns null when the reference has not been
            // filled.
            type.RegisterComplexProperty("ServiceModel", ServiceModel.ServiceModelType, "ServiceId");
            type.RegisterSimpleProperty("ServicePara", typeof(string), null, "FSERVICEPARA");
            type.RegisterSimpleProperty("ServiceDescription", typeof(LocaleValue), null, "FSERVICEDESCRIPTION");
            type.RegisterSimpleProperty("ExecutePolicy", typeof(ExecutePolicy), null, "FEXECUTEPOLICY");
            type.RegisterSimpleProperty("ErrorPolicy", typeof(ErrorPolicy), null, "FERRORPOLICY");
            type.RegisterSimpleProperty("RetryCount", typeof(int), null, "FRETRYCOUNT");
            // string.Empty is the default here, and the ConditionType getter also turns a stored
            // null into "", so callers can compare with "" (a plain condition) or
            // "IBPM_ConditionGroup" without checking for null.
            type.RegisterSimpleProperty("ConditionType", typeof(string), string.Empty, "FCONDITIONTYPE");
            type.RegisterSimpleProperty("ConditionId", typeof(long), null, "FCONDITIONID");
            type.RegisterSimpleProperty("CompleteCondition", typeof(long), null, "FCOMPLETECONDITION");
            type.RegisterSimpleProperty("SuccessNotice", typeof(string), null, "FSUCCESSNOTICE");
            type.RegisterSimpleProperty("FailedNotice", typeof(string), null, "FFAILEDNOTICE");
            return type;
        }

        public ActionEntryModel() : base(ActionEntryModelType)
        {
        }

        public ActionEntryModel(DynamicObject obj) : base(obj)
        {
        }

        public string EntryId { get { return (string)this["EntryId"]; } set { this["EntryId"] = value; } }

        public string ServiceId { get { return (string)this["ServiceId"]; } set { this["ServiceId"] = value; } }

        /// <summary>服务（含处理类）</summary>
        public ServiceModel ServiceModel { get { return this["ServiceModel"] as ServiceModel; } }

        /// <summary>服务参数（JSON）</summary>
        public string ServicePara { get { return (string)this["ServicePara"]; } set { this["ServicePara"] = value; } }

        public LocaleValue ServiceDescription { get { return (LocaleValue)this["ServiceDescription"]; } set { this["ServiceDescription"] = value; } }

        public ExecutePolicy ExecutePolicy { get { return (ExecutePolicy)this["ExecutePolicy"]; } set { this["ExecutePolicy"] = value; } }

        public ErrorPolicy ErrorPolicy { get { return (ErrorPolicy)this["ErrorPolicy"]; } set { this["ErrorPolicy"] = value; } }

        public int RetryCount { get { return (int)this["RetryCount"]; } set { this["RetryCount"] = value; } }

        /// <summary>条件类型：空为条件，IBPM_ConditionGroup 为条件分组</summary>
        public string ConditionType { get { return (string)this["ConditionType"] ?? string.Empty; } set { this["ConditionType"] = value; } }

        public long ConditionId { get { return (long)this["ConditionId"]; } set { this["ConditionId"] = value; } }

        /// <summary>轮询的结束条件</summary>
        public long CompleteCondition { get { return (long)this["CompleteCondition"]; } set { this["CompleteCondition"] = value; } }

        /// <summary>成功通知（消息定义）</summary>
        public string SuccessNotice { get { return (string)this["SuccessNotice"]; } set { this["SuccessNotice"] = value; } }

        /// <summary>失败通知（消息定义）</summary>
        public string FailedNotice { get { return (string)this["FailedNotice"]; } set { this["FailedNotice"] = value; } }
    }

    /// <summary>
    /// 服务（T_IBPM_SERVICE）：服务标识与处理类
    /// </summary>
    public class ServiceModel : DynamicObject
    {
        /// <summary>
        /// Unlike the other two models, ServiceModel has only a parameterless constructor, and its
        /// typed properties have no setters, so its values are set through the indexer or by
        /// loading rows of T_IBPM_SERVICE.
        /// </summary>
        public static readonly DynamicObjectType ServiceModelType = CreateType();

        private static DynamicObjectType CreateType()
        {
            DynamicObjectType type = new DynamicObjectType("ServiceModel", typeof(ServiceModel), "T_IBPM_SERVICE");
            type.RegisterSimpleProperty("Id", typeof(string), null, "FID");
            type.RegisterSimpleProperty("Name", typeof(LocaleValue), null, "FNAME");
            type.RegisterSimpleProperty("ServiceClass", typeof(string), null, "FSERVICECLASS");
            return type;
        }

        public ServiceModel() : base(ServiceModelType)
        {
        }

        public string Id { get { return (string)this["Id"]; } }

        /// <summary>服务处理类（类全名,程序集）</summary>
        public string ServiceClass { get { return (string)this["ServiceClass"]; } }
    }
}
