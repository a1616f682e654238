// 平台替身（stand-in for the ERP platform）：表单操作管道（插件、校验器、写入、操作后调用 IBPM）与操作结果。
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core
{
    /// <summary>
    /// 校验用的扩展数据实体
    /// </summary>
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex, int rowIndex)
        {
            DataEntity = dataEntity;
            DataEntityIndex = dataEntityIndex;
            RowIndex = rowIndex;
        }

        public DynamicObject DataEntity { get; }

        public int DataEntityIndex { get; }

        public int RowIndex { get; }

        public string BillNo { get; set; }
    }
}

namespace Kingdee.BOS.Core.Objects.IBPM
{
    /// <summary>
    /// 操作完成后交给 IBPM 的操作数据
    /// </summary>
    public class ActionOperationData
    {
        public string FormId { get; set; }

        public string OperationCode { get; set; }

        public long OperationId { get; set; }

        /// <summary>单据主键，逗号分隔</summary>
        public string KeyValues { get; set; }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public enum ErrorLevel
    {
        Warning,
        Error,
        FatalError
    }

    /// <summary>
    /// 校验错误
    /// </summary>
    public class ValidationErrorInfo
    {
        public ValidationErrorInfo(string displayToFieldKey, string pkValue, int dataEntityIndex, int rowIndex, string id, string message, string title, ErrorLevel level = ErrorLevel.Error)
        {
            DisplayToFieldKey = displayToFieldKey;
            BillPKID = pkValue;
            DataEntityIndex = dataEntityIndex;
            RowIndex = rowIndex;
            Id = id;
            Message = message;
            Title = title;
            Level = level;
        }

        public string DisplayToFieldKey { get; }

        public string BillPKID { get; }

        public int DataEntityIndex { get; }

        public int RowIndex { get; }

        public string Id { get; }

        public string Message { get; }

        public string Title { get; }

        public ErrorLevel Level { get; }
    }

    /// <summary>
    /// 校验上下文
    /// </summary>
    public class ValidateContext
    {
        private readonly List<ValidationErrorInfo> _errors = new List<ValidationErrorInfo>();

        public BusinessInfo BusinessInfo { get; set; }

        public List<ValidationErrorInfo> Error()
        {
            return _errors;
        }

        public void AddError(object dataEntity, ValidationErrorInfo error)
        {
            _errors.Add(error);
        }
    }

    /// <summary>
    /// 校验器
    /// </summary>
    public abstract class AbstractValidator
    {
        public string EntityKey { get; set; }

        public virtual void InitializeConfiguration(ValidateContext validateContext, Context ctx)
        {
        }

        public abstract void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx);
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum MessageType
    {
        Normal,
        Warning,
        FatalError
    }

    /// <summary>
    /// 单条操作结果
    /// </summary>
    public class OperateResult
    {
        public string Name { get; set; }

        public string Number { get; set; }

        public string Message { get; set; }

        public MessageType MessageType { get; set; }

        public object PKValue { get; set; }

        public bool SuccessStatus { get; set; }
    }

    public interface IOperationResult
    {
        bool IsSuccess { get; set; }

        IEnumerable<DynamicObject> SuccessDataEnity { get; set; }

        List<OperateResult> OperateResult { get; }

        List<ValidationErrorInfo> ValidationErrors { get; set; }

        void MergeResult(IOperationResult result);

        void MergeValidateErrors();
    }

    /// <summary>
    /// 操作结果
    /// </summary>
    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; } = true;

        public IEnumerable<DynamicObject> SuccessDataEnity { get; set; }

        public List<OperateResult> OperateResult { get; } = new List<OperateResult>();

        public List<ValidationErrorInfo> ValidationErrors { get; set; } = new List<ValidationErrorInfo>();

        public void MergeResult(IOperationResult result)
        {
            if (result == null)
            {
                return;
            }
            IsSuccess = IsSuccess && result.IsSuccess;
            OperateResult.AddRange(result.OperateResult);
            if (result.ValidationErrors != null)
            {
                ValidationErrors.AddRange(result.ValidationErrors);
            }
            if (result.SuccessDataEnity != null)
            {
                SuccessDataEnity = SuccessDataEnity == null ? result.SuccessDataEnity : SuccessDataEnity.Union(result.SuccessDataEnity).ToList();
            }
        }

        /// <summary>
        /// 把校验错误并入操作结果
        /// </summary>
        public void MergeValidateErrors()
        {
            foreach (ValidationErrorInfo error in ValidationErrors ?? new List<ValidationErrorInfo>())
            {
                if (!OperateResult.Any(r => !r.SuccessStatus && r.Message == error.Message))
                {
                    OperateResult.Add(new OperateResult { Name = error.Title, Message = error.Message, PKValue = error.BillPKID, MessageType = MessageType.FatalError });
                }
            }
        }
    }
}

namespace Kingdee.BOS.Core.Interaction
{
    public class InteractionContext
    {
        public string SimpleMessage { get; set; }
    }

    public interface IInteractionResult
    {
        InteractionContext InteractionContext { get; }
    }

    public abstract class AbstractInteractionResult : Kingdee.BOS.Core.DynamicForm.OperationResult, IInteractionResult
    {
        public InteractionContext InteractionContext { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class AddValidatorsEventArgs : EventArgs
    {
        public List<AbstractValidator> Validators { get; } = new List<AbstractValidator>();
    }

    public class BeforeDoSaveExecuteEventArgs : EventArgs
    {
        public DynamicObject[] DataEntities { get; set; }
    }

    public class EndOperationTransactionArgs : EventArgs
    {
        public DynamicObject[] DataEntitys { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    /// <summary>
    /// 操作服务插件
    /// </summary>
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; set; }

        public BusinessInfo BusinessInfo { get; set; }

        public FormOperation FormOperation { get; set; }

        public OperateOption Option { get; set; }

        public virtual void OnAddValidators(AddValidatorsEventArgs e)
        {
        }

        public virtual void BeforeDoSaveExecute(BeforeDoSaveExecuteEventArgs e)
        {
        }

        public virtual void EndOperationTransaction(EndOperationTransactionArgs e)
        {
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    /// <summary>
    /// 操作管道：插件 → 校验器 → BeforeDoSaveExecute → 写入 → EndOperationTransaction → IBPM 动作。
    /// </summary>
    public static class OperationPipeline
    {
        /// <summary>IBPM 的动作服务（宿主按配置加载）</summary>
        public static string ActionServiceType { get; set; } = "Kingdee.BOS.IBPM.Contracts.IActionService,Kingdee.BOS.IBPM.App.Core";

        /// <summary>
        /// 对已保存的单据执行操作
        /// </summary>
        public static IOperationResult Run(Context ctx, BusinessInfo info, string operationCode, object[] ids, OperateOption option)
        {
            DynamicObject[] objs = new ViewService().Load(ctx, ids, info.GetDynamicObjectType());
            if (objs.Length == 0)
            {
                return Fail(string.Format("未找到内码为{0}的数据。", string.Join(",", ids)));
            }
            return Run(ctx, info, operationCode, objs, option);
        }

        public static IOperationResult Run(Context ctx, BusinessInfo info, string operationCode, DynamicObject[] dataEntities, OperateOption option)
        {
            option = option ?? OperateOption.Create();
            FormOperation op = info.GetForm().FormOperations.FirstOrDefault(o => StringUtils.EqualsIgnoreCase(o.Operation, operationCode));
            if (op == null)
            {
                if (!new[] { "Save", "Draft" }.Contains(operationCode, StringComparer.OrdinalIgnoreCase))
                {
                    return Fail(string.Format("表单{0}没有操作{1}。", info.GetForm().Id, operationCode));
                }
                op = new FormOperation { Operation = operationCode, OperationType = operationCode };
            }
            string opType = op.OperationType ?? op.Operation;
            OperationResult result = new OperationResult();
            try
            {
                List<AbstractOperationServicePlugIn> plugIns = op.PlugIns.Select(name =>
                {
                    Type type = TypesContainer.GetOrRegister(name);
                    if (type == null)
                    {
                        throw new KDException("BOS", "操作插件不存在：" + name);
                    }
                    AbstractOperationServicePlugIn plugIn = (AbstractOperationServicePlugIn)Activator.CreateInstance(type);
                    plugIn.Context = ctx;
                    plugIn.BusinessInfo = info;
                    plugIn.FormOperation = op;
                    plugIn.Option = option;
                    return plugIn;
                }).ToList();

                // 校验
                AddValidatorsEventArgs addArgs = new AddValidatorsEventArgs();
                // Of the operation plug-in events, this stub raises only OnAddValidators, then
                // BeforeDoSaveExecute (for save and draft only), then EndOperationTransaction. The
                // platform's operation service also raises other events, such as
                // OnPreparePropertys, BeginOperationTransaction and
                // AfterExecuteOperationTransaction, so plug-in code that overrides those does not
                // run here.
                plugIns.ForEach(p => p.OnAddValidators(addArgs));
                ValidateContext vctx = new ValidateContext { BusinessInfo = info };
                Field billNoField = info.GetBillNoField();
                ExtendedDataEntity[] extended = dataEntities.Select((d, i) => new ExtendedDataEntity(d, i, 0)
                {
                    BillNo = billNoField == null ? null : ObjectUtils.Object2String(billNoField.DynamicProperty.GetValue(d))
                }).ToArray();
                if (StringUtils.EqualsIgnoreCase(opType, "Save"))
                {
                    addArgs.Validators.Insert(0, new MustInputValidator());
                }
                foreach (AbstractValidator validator in addArgs.Validators)
                {
                    validator.InitializeConfiguration(vctx, ctx);
                    validator.Validate(extended, vctx, ctx);
                }
                List<ValidationErrorInfo> errors = vctx.Error();
                DynamicObject[] passed = extended.Where(e => !errors.Any(err => err.DataEntityIndex == e.DataEntityIndex)).Select(e => e.DataEntity).ToArray();
                result.ValidationErrors.AddRange(errors);
                foreach (ValidationErrorInfo error in errors)
                {
                    result.OperateResult.Add(new OperateResult { Name = error.Title, PKValue = error.BillPKID, Message = error.Message, MessageType = MessageType.FatalError });
                }
                if (passed.Length == 0)
                {
                    result.IsSuccess = false;
                    return result;
                }
                if (StringUtils.EqualsIgnoreCase(opType, "Save") || StringUtils.EqualsIgnoreCase(opType, "Draft"))
                {
                    BeforeDoSaveExecuteEventArgs saveArgs = new BeforeDoSaveExecuteEventArgs { DataEntities = passed };
                    plugIns.ForEach(p => p.BeforeDoSaveExecute(saveArgs));
                }

                Write(ctx, info, op, opType, passed);

                EndOperationTransactionArgs endArgs = new EndOperationTransactionArgs { DataEntitys = passed };
                plugIns.ForEach(p => p.EndOperationTransaction(endArgs));

                result.IsSuccess = errors.Count == 0;
                result.SuccessDataEnity = passed;
                foreach (DynamicObject obj in passed)
                {
                    string billNo = billNoField == null ? null : ObjectUtils.Object2String(billNoField.DynamicProperty.GetValue(obj));
                    result.OperateResult.Add(new OperateResult
                    {
                        PKValue = obj["Id"],
                        Number = billNo,
                        Name = billNo,
                        Message = string.Format("{0}成功", op.OperationName == null ? op.Operation : op.OperationName.ToString()),
                        SuccessStatus = true
                    });
                }
            }
            catch (Exception ex)
            {
                Exception inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Logger.Error("BOS.Operation", inner.Message, inner);
                result = (OperationResult)Fail(inner.Message);
                return result;
            }

            if (!option.GetVariableValue("IgnoreExecuteIBPM", false))
            {
                ExecuteIBPM(ctx, info, op, result.SuccessDataEnity);
            }
            return result;
        }

        private static void Write(Context ctx, BusinessInfo info, FormOperation op, string opType, DynamicObject[] objs)
        {
            if (StringUtils.EqualsIgnoreCase(opType, "Delete"))
            {
                OrmStore.Delete(ctx, info.GetDynamicObjectType(), objs.Select(o => o["Id"]).ToArray());
                return;
            }
            BillStatusField statusField = info.GetBillStatusField();
            foreach (DynamicObject obj in objs)
            {
                if (statusField != null)
                {
                    string status = ObjectUtils.Object2String(statusField.DynamicProperty.GetValue(obj));
                    string newStatus = null;
                    switch (opType.ToUpperInvariant())
                    {
                        case "SAVE":
                            newStatus = string.IsNullOrWhiteSpace(status) || status == "Z" ? "A" : null;
                            break;
                        case "DRAFT":
                            newStatus = string.IsNullOrWhiteSpace(status) ? "Z" : null;
                            break;
                        case "SUBMIT":
                            newStatus = "B";
                            break;
                        case "AUDIT":
                            newStatus = "C";
                            break;
                    }
                    if (newStatus != null)
                    {
                        statusField.DynamicProperty.SetValue(obj, newStatus);
                    }
                }
                foreach (KeyValuePair<string, object> value in op.SetValues)
                {
                    obj[value.Key] = value.Value;
                }
            }
            OrmStore.Save(ctx, objs);
            // 下推生成的目标单第一次保存（含暂存）时写入源单→目标单关联
            ConvertLinkStore.OnSaved(ctx, objs);
        }

        /// <summary>
        /// 操作成功后执行 IBPM 动作
        /// </summary>
        private static void ExecuteIBPM(Context ctx, BusinessInfo info, FormOperation op, IEnumerable<DynamicObject> objs)
        {
            Type serviceType = TypesContainer.GetOrRegister(ActionServiceType);
            if (serviceType == null || objs == null || !objs.Any())
            {
                return;
            }
            object service = typeof(ServiceHelper).GetMethod("GetService").MakeGenericMethod(serviceType).Invoke(null, null);
            ActionOperationData data = new ActionOperationData
            {
                FormId = info.GetForm().Id,
                OperationCode = op.Operation,
                OperationId = op.OperationId,
                KeyValues = string.Join(",", objs.Select(o => ObjectUtils.Object2String(o["Id"])))
            };
            serviceType.GetMethod("ExecuteAction").Invoke(service, new object[] { ctx, data });
        }

        public static IOperationResult Fail(string message)
        {
            OperationResult result = new OperationResult { IsSuccess = false };
            result.OperateResult.Add(new OperateResult { Message = message, MessageType = MessageType.FatalError });
            return result;
        }

        /// <summary>
        /// 必录字段校验（保存时）
        /// </summary>
        private class MustInputValidator : AbstractValidator
        {
            public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
            {
                List<Field> fields = validateContext.BusinessInfo.Entrys[0].Fields.Where(f => f.MustInput).ToList();
                foreach (ExtendedDataEntity e in dataEntities)
                {
                    foreach (Field field in fields.Where(f => ObjectUtils.IsNullOrZero(f.GetFieldValue(e.DataEntity))))
                    {
                        string pk = ObjectUtils.Object2String(e.DataEntity["Id"]);
                        validateContext.AddError(e.DataEntity, new ValidationErrorInfo(field.Key, pk, e.DataEntityIndex, 0, pk,
                            string.Format("字段“{0}”是必录项。", field.Name), e.BillNo, ErrorLevel.Error));
                    }
                }
            }
        }
    }
}
