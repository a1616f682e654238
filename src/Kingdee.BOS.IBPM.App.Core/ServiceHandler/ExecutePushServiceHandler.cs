/*
 * Runs an automatic push (conversion) from one source bill to a target form as a background job
 * step, then saves, optionally submits and audits the generated target bills. DoAction reads the
 * service parameters, loads source and target metadata and turns an optional filter expression
 * into SQL. DoPush then builds PushArgs by checking the conversion rule, selecting source rows,
 * and choosing the target bill type and organisation, before calling the convert, save, submit and
 * audit services. The ids of saved target bills are written back into ServiceParas under
 * TargetSaveBillIds. When that key already holds ids, DoPush instead calls DoRetryPush, which
 * reloads those bills and moves each one forward according to its current bill status. Every
 * failure is raised as an IBPMException whose message starts with a shared header text.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Convert;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.WebApi.FormService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.IBPM.App.Core.ServiceHandler
{
    /// <summary>
    /// 执行下推服务作业处理器
    /// </summary>
    public class ExecutePushServiceHandler : AbstractServiceJobHandler
    {
        /// <summary>
        /// Key in ServiceParas that is read into TargetSaveBillIds on entry and written back by
        /// DoPush with the comma-joined ids of the saved target bills. When it is non-blank on a
        /// later execution, DoPush retries those bills and does not push again.
        /// </summary>
        private const string Cons_TargetSaveBillIds = "TargetSaveBillIds";

        /// <summary>
        /// Entry point called by the job engine. Only missing configuration keys come back as a
        /// failed result; every push, save, submit or audit failure reaches the caller as an
        /// IBPMException thrown from DoPush or DoRetryPush.
        /// </summary>
        public override ExecuteJobResult Execute()
        {
            return this.DoAction();
        }

        /// <summary>
        /// 执行下推动作
        /// </summary>
        /// <returns></returns>
        private ExecuteJobResult DoAction()
        {
            // 校验服务配置参数是否完备
            // 校验是否配置源单标识
            if (!this.ServiceParas.ContainsKey("SourceFormId"))
            {
                // Only the presence of each required key is tested here, not whether its value is
                // blank. Blank source or target ids are rejected later by CheckAutoPushParameter,
                // if metadata loading gets that far.
                return new ExecuteJobResult
                {
                    IsSuccess = false,
                    Message = "ActionFormId is Null."
                };
            }
            // 校验是否配置目标单标识
            if (!this.ServiceParas.ContainsKey("TargetFormId"))
            {
                return new ExecuteJobResult
                {
                    IsSuccess = false,
                    Message = "TargetFormId is Null."
                };
            }
            // 校验是否配置转换规则
            if (!this.ServiceParas.ContainsKey("ConvertRuleKey"))
            {
                return new ExecuteJobResult
                {
                    IsSuccess = false,
                    Message = "ConvertRuleKey is Null."
                };
            }
            // The data of the bill the job acts on. Its "Id" becomes SourceKeyValue, and the whole
            // object is wrapped into ActiveRow, which is used later to read the source bill type
            // and main organisation.
            var actionBillData = OperateContextUtil.GetActionBillData(this.JobContext);
            // 批量引擎的执行，每次可能列表明细有多行，但是作业加载的第一条数据
            // 这里需要根据业务对象，构造一个动作对象
            var actionArgs = new AutoPushActionArgs();
            // 源单标识
            actionArgs.SourceFormId = this.ServiceParas["SourceFormId"];
            // 目标单标识
            actionArgs.TargetFormId = this.ServiceParas["TargetFormId"];
            // 转换规则
            actionArgs.ConvertRuleKey = this.ServiceParas["ConvertRuleKey"];
            // 保存失败时是否暂存
            actionArgs.IsDraftWhenSaveFailed = this.ServiceParas.ContainsKey("IsDraftWhenSaveFailed") ? ObjectUtils.Object2Bool(this.ServiceParas["IsDraftWhenSaveFailed"], false) : false;
            // 保存成功时是否自动提交
            actionArgs.IsAutoSubmit = this.ServiceParas.ContainsKey("IsAutoSubmit") ? ObjectUtils.Object2Bool(this.ServiceParas["IsAutoSubmit"], false) : false;
            // 提交成功时是否自动审核
            actionArgs.IsAutoAudit = this.ServiceParas.ContainsKey("IsAutoAudit") ? ObjectUtils.Object2Bool(this.ServiceParas["IsAutoAudit"], false) : false;
            // A non-empty value means an earlier execution already saved target bills. DoPush then
            // goes to the retry path.
            actionArgs.TargetSaveBillIds = this.ServiceParas.ContainsKey(Cons_TargetSaveBillIds) ? this.ServiceParas[Cons_TargetSaveBillIds] : string.Empty;
            // 是否按分录过滤
            var hasEntryCondition = this.ServiceParas.ContainsKey("HasEntryCondition") ? ObjectUtils.Object2Bool(this.ServiceParas["HasEntryCondition"], false) : true;
            // Example: HasEntryCondition = "false" gives an empty filterExpression, so
            // GetFilterSql returns empty and GetListSelectedRow keeps the single whole-bill row.
            var filterExpression = hasEntryCondition ? (this.ServiceParas.ContainsKey("FilterExpression") ? ObjectUtils.Object2String(this.ServiceParas["FilterExpression"]) : string.Empty) : string.Empty;
            // 动态对象数据包解析成元数据对象
            IMetaDataService metaDataService = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IMetaDataService>();
            // Both form ids must load as FormMetadata. The BusinessInfo access on the next line
            // relies on a non-null result.
            FormMetadata sourceMetaData = metaDataService.Load(this.BOSContext, actionArgs.SourceFormId) as FormMetadata;
            var sourceBizInfo = sourceMetaData.BusinessInfo;
            FormMetadata targetMetaData = metaDataService.Load(this.BOSContext, actionArgs.TargetFormId) as FormMetadata;
            var targetBizInfo = targetMetaData.BusinessInfo;

            // Receives, through ref, the comma-joined ids of the saved target bills from DoPush.
            // The job result returned below carries only a fixed message.
            var targetBillId = string.Empty;
            // The filter is built against the source form, because it restricts which source entry
            // rows are pushed.
            string filterString = this.GetFilterSql(this.BOSContext, sourceMetaData, filterExpression);
            // Combines the raw parameters with the resolved metadata, source key, active row and
            // filter SQL. RealSourceFormId and SourceFormId are both filled from the same
            // configured source id, so the comparison in CheckAutoPushParameter sees equal values.
            AutoPushActionArgs autoPushActionArgs = new AutoPushActionArgs
            {
                RealSourceFormId = actionArgs.SourceFormId,
                SourceFormId = actionArgs.SourceFormId,
                SourceBizInfo = sourceBizInfo,
                SourceKeyValue = ObjectUtils.Object2String(actionBillData["Id"]),
                TargetFormId = actionArgs.TargetFormId,
                TargetBizInfo = targetBizInfo,
                ActiveRow = ExpressionUtils.GetBOSDynamicRow(sourceBizInfo, actionBillData),
                ConvertRuleKey = actionArgs.ConvertRuleKey,
                FilterSql = filterString,
                IsDraftWhenSaveFailed = actionArgs.IsDraftWhenSaveFailed,
                IsAutoSubmit = actionArgs.IsAutoSubmit,
                IsAutoAudit = actionArgs.IsAutoAudit,
                TargetSaveBillIds = actionArgs.TargetSaveBillIds
            };
            // DoPush throws on every reported failure, so reaching the next line means the push or
            // retry completed.
            DoPush(this.BOSContext, autoPushActionArgs, ref targetBillId);

            return new ExecuteJobResult() { IsSuccess = true, Message = "Push is finished." };
        }

        /// <summary>
        /// 获取过滤的sql
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="srcMetaData"></param>
        /// <param name="filterExpression"></param>
        /// <returns></returns>
        private string GetFilterSql(Context ctx, FormMetadata srcMetaData, string filterExpression)
        {
            // A blank expression means no entry-level filtering. The empty SQL makes
            // GetListSelectedRow fall back to pushing the whole bill.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filterExpression))
            {
                return string.Empty;
            }

            // The filter object is built over the source metadata. The stored expression is
            // assigned as its Setting, and the object then renders the SQL text.
            FilterObject filter = Kingdee.BOS.IBPM.App.Core.Utils.CommonUtils.BuildFilterObject(ctx, srcMetaData, true);
            filter.Setting = filterExpression;
            // The user's current date-time is only looked up when some filter row needs it.
            // Otherwise null is passed to GetFilterSQLString.
            DateTime? userNow = this.GetUserNow(ctx, filter);
            return filter.GetFilterSQLString(ctx, userNow);
        }

        private DateTime? GetUserNow(Context ctx, FilterObject filter)
        {
            // Scans the filter rows until one has FieldType 58, 189 or 61 and stops there.
            // Example: field types 10 then 61 set flag to true on the second row and break. With
            // no rows, or no match, flag stays false.
            bool flag = false;
            foreach (FilterRow filterRow in filter.FilterRows)
            {
                flag = (filterRow.FilterField.FieldType == 58 || filterRow.FilterField.FieldType == 189 || filterRow.FilterField.FieldType == 61);
                if (flag)
                {
                    break;
                }
            }
            // The user-local date-time from ITimeService is returned only when a matching row was
            // found. Otherwise the result is null.
            return flag ? new DateTime?(Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>().GetUserDateTime(ctx)) : null;
        }

        /// <summary>
        /// Order of work: build PushArgs, branch to the retry path if TargetSaveBillIds is set, run
        /// the push, save the targets, optionally submit and audit them, draft failed saves, store
        /// the saved ids in ServiceParas, then throw if the combined result failed.
        /// </summary>
        private void DoPush(Context ctx, AutoPushActionArgs actionArgs, ref string targetBillId)
        {
            // Localised header text that prefixes every exception message thrown by this method.
            var headMsg = Kingdee.BOS.Resource.ResManager.LoadKDString("自动下推失败！\n\r", "002529030033878", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);

            string errorMessage = string.Empty;
            // 构建Push服务参数对象
            PushArgs pushArgs = BuildPushArgs(ctx, actionArgs, ref errorMessage);
            // Every null return from BuildPushArgs also sets errorMessage, so this throws whenever
            // the arguments could not be built. The check comes before the retry branch, so
            // retries also need a valid rule, bill type and organisation.
            if (pushArgs == null && !string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new Kingdee.BOS.IBPM.Model.IBPMException(headMsg + errorMessage);
            }

            // 多次尝试保存暂存的单据
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(actionArgs.TargetSaveBillIds))
            {
                // On the retry path nothing is pushed again. DoRetryPush works only on the bills
                // whose ids were stored earlier.
                DoRetryPush(ctx, actionArgs, ref targetBillId);
                return;
            }

            ConvertOperationResult pushResult = null;
            // Push需要进行参数检查，主要校验插单权限
            var convertOption = OperateOption.Create();
            // These options go to the push engine. They ask for permission validation, whole-bill
            // selection and the "WFAutoConvert" conversion type.
            convertOption.SetVariableValue("ValidatePermission", true);
            //必须将OperateOption的"指定生成方式"设置为"整单下推"，否则为"指定行下推"，"指定行下推"目前还不支持UC按上游单据行去获取license
            convertOption.SetVariableValue("SelectByBillId", false);
            //WFAutoConvert:工作流分配自动化
            convertOption.SetVariableValue("ConvertType", "WFAutoConvert");

            // 调用Push引擎
            var convertService = ServiceFactory.GetService<IConvertService>(ctx);
            // The push only builds target data entities in memory; they are stored by the Save
            // call below.
            pushResult = convertService.Push(ctx, pushArgs, convertOption);
            // Deferred query over the push result. Each ToArray or ToList call below enumerates
            // TargetDataEntities again.
            var targetDataEntitys = pushResult.TargetDataEntities.Select(p => p.DataEntity);

            // Throws only when nothing was generated and validation errors exist. If nothing was
            // generated without any errors, the save below runs on an empty array.
            if (targetDataEntitys.ToArray().Length <= 0 && pushResult.ValidationErrors != null && pushResult.ValidationErrors.Count > 0)
            {
                errorMessage = string.Join(";\r\n", pushResult.ValidationErrors.Select(t => t.Message));
                throw new Kingdee.BOS.IBPM.Model.IBPMException(headMsg + errorMessage);
            }

            // 处理下推后的转换附件信息
            List<ConvertAttachmentResultInfo> attachmentResult;
            // The push engine may leave converted attachment results in convertOption. They are
            // copied into the save options so the save receives them.
            convertOption.TryGetVariableValue("ConvertAttachmentResults", out attachmentResult);
            OperateOption saveOption = OperateOption.Create();
            // The save ignores warnings and interaction flags, so it does not wait for a
            // confirmation that no one can give in a job.
            OperateOptionUtils.SetIgnoreWarning(saveOption, true); // 忽略警告
            saveOption.SetIgnoreInteractionFlag(true); // 忽略交互标识

            if (!ListUtils.IsEmpty(attachmentResult))
            {
                saveOption.SetVariableValue("ConvertAttachmentResults", attachmentResult);
            }

            // 保存生成的目标单行分录
            var saveService = ServiceFactory.GetService<ISaveService>(ctx);
            // All generated targets are saved in one call. The result can be a partial success,
            // where SuccessDataEnity lists only the bills that were saved.
            var saveResult = saveService.Save(ctx, actionArgs.TargetBizInfo, targetDataEntitys.ToArray(), saveOption);

            IOperationResult submitResult = null;
            // Only bills that were actually saved are submitted, and only when IsAutoSubmit is
            // set. Auditing is chained inside SubmitData when IsAutoAudit is set.
            if (saveResult.SuccessDataEnity != null)
            {
                var lstSucDataEntity = saveResult.SuccessDataEnity.ToList();
                if (lstSucDataEntity.Count > 0 && actionArgs.IsAutoSubmit)
                {
                    submitResult = SubmitData(ctx, actionArgs, lstSucDataEntity);
                }
            }
            // 保存失败进行暂存
            if (!saveResult.IsSuccess && actionArgs.IsDraftWhenSaveFailed)
            {
                // DraftData rewrites saveResult in place. It replaces IsSuccess, the validation
                // errors and the failed messages with the draft outcome, and adds the drafted
                // bills to the success list. A successful draft therefore stops the exception
                // below, and the drafted ids are stored for the retry path.
                this.DraftData(ctx, saveResult, actionArgs.TargetBizInfo, targetDataEntitys.ToList(), saveOption.Copy());
            }

            // 成功保存的数据更新至服务执行任务参数表中
            if (!ListUtils.IsEmpty(saveResult.SuccessDataEnity))
            {
                // Distinct ids of the saved (and, after DraftData, drafted) bills are stored as
                // text. Example: ids 1001 and 1002 give "1001,1002", which sends the next
                // execution to DoRetryPush.
                var ids = saveResult.SuccessDataEnity.Select(p => p["Id"]).Distinct().ToArray();
                ServiceParas[Cons_TargetSaveBillIds] = string.Join(",", ids);
            }

            // 最后返回批量保存与单据提交结果
            if (submitResult != null)
            {
                // Submit and audit messages join the save messages, so one failure check below
                // covers all three steps.
                saveResult.MergeResult(submitResult);
            }

            // 处理保存Push转换返回失败的情况，此处发生异常直接抛异常
            if (!saveResult.IsSuccess)
            {
                // Validation errors are folded into OperateResult before the messages are read.
                // When there are no messages, a generic "save failed" text is used instead.
                saveResult.MergeValidateErrors();
                if (saveResult.OperateResult == null || saveResult.OperateResult.Count == 0)
                {
                    errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("目标单据保存不成功！", "002002030024472", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                    throw new Kingdee.BOS.IBPM.Model.IBPMException(headMsg + errorMessage);
                }
                else
                {
                    // Messages are joined with ";\r\n" under a second localised header that marks
                    // the failure as a validation failure.
                    errorMessage = string.Join(";\r\n", saveResult.OperateResult.Select(t => t.Message));
                    throw new Kingdee.BOS.IBPM.Model.IBPMException(headMsg + Kingdee.BOS.Resource.ResManager.LoadKDString("目标单据保存校验不通过：\n\r", "002002030024473", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]) + errorMessage);
                }
            }

            //返回单据id
            if (saveResult.SuccessDataEnity != null)
            {
                // m[0] reads the first property of each success entity by position, not by name.
                // The values are joined with commas into the ref parameter.
                targetBillId = string.Join<object>(",", saveResult.SuccessDataEnity.Select(m => m[0]));
            }
        }

        /// <summary>
        /// 多次尝试重试下推，针对保存暂存成功，但是失败的保存单据数据，这里需要单独提交
        /// 这种情况下，批量分录的主表和分录的实体行会变为一个单行主表，这个单行主表可能会
        /// 有若干行分录
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actionArgs"></param>
        /// <param name="targetBillId"></param>
        private void DoRetryPush(Context ctx, AutoPushActionArgs actionArgs, ref string targetBillId)
        {
            // The string[] from Split is assigned to object[] through array covariance. The ids
            // therefore reach the view service as strings.
            object[] ids = actionArgs.TargetSaveBillIds.Split(new char[] { ',' });
            IViewService viewService = ServiceFactory.GetService<IViewService>(ctx);
            // Reloads the current state of the stored bills, because their status may have changed
            // since the earlier execution.
            DynamicObject[] loadedObjs = viewService.Load(ctx, ids, actionArgs.TargetBizInfo.GetDynamicObjectType());
            if (ListUtils.IsEmpty(loadedObjs))
            {
                // Raised when none of the stored ids can be loaded. The message includes the
                // stored id text and the target form id.
                throw new Kingdee.BOS.IBPM.Model.IBPMException(string.Format(Kingdee.BOS.Resource.ResManager.LoadKDString("未查询到内码:{0}，FormId:{1}相关的单据！", "00232031030056278", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]), actionArgs.TargetSaveBillIds, actionArgs.TargetBizInfo.GetForm().Id));
            }
            // Maps each bill id to its current status text. Later stages overwrite the entries as
            // each step succeeds, which lets one run move a bill through several stages.
            ConcurrentDictionary<string, string> dic = new ConcurrentDictionary<string, string>();
            foreach (DynamicObject obj in loadedObjs)
            {
                // GetBillStatus returns empty when the target has no status field. Such bills
                // match none of the stage filters below and are left untouched.
                dic[obj["Id"].GetString()] = this.GetBillStatus(actionArgs.TargetBizInfo, obj);
            }

            // Starts as a success, so a run in which no stage applies throws nothing.
            IOperationResult result = new OperationResult();
            result.IsSuccess = true;
            // Stage one: bills whose status is "Z" (compared case-insensitively) are saved again,
            // using the same unattended options as the first save.
            if (dic.Any(i => "Z".EqualsIgnoreCase(i.Value)))
            {
                OperateOption saveOption = OperateOption.Create();
                OperateOptionUtils.SetIgnoreWarning(saveOption, true); // 忽略警告
                saveOption.SetIgnoreInteractionFlag(true); // 忽略交互标识
                var saveService = ServiceFactory.GetService<ISaveService>(ctx);
                var zIds = dic.Where(i => "Z".EqualsIgnoreCase(i.Value)).Select(i => i.Key);
                // zIds is a deferred query, evaluated again for each loaded object. Matching is
                // done on the id text.
                var zObjs = loadedObjs.Where(obj => zIds.Contains(obj["Id"].GetString())).ToArray();
                // The save result replaces the initial result. Submit and audit outcomes are
                // merged into it below.
                result = saveService.Save(ctx, actionArgs.TargetBizInfo, zObjs, saveOption);

                if (result.SuccessDataEnity != null)
                {
                    var successList = result.SuccessDataEnity.ToList();
                    if (successList.Count > 0)
                    {
                        foreach (var item in successList)
                        {
                            // Bills saved successfully are marked "A" here, so the submit stage
                            // below picks them up in this same run.
                            dic[item["Id"].GetString()] = "A";
                        }
                    }
                }
            }

            // Stays null when submit does not run or nothing succeeds. DoAudit then finds no bill
            // numbers and names the bills by id in its messages.
            List<DynamicObject> submitSuccessList = null;
            if (actionArgs.IsAutoSubmit)
            {
                // Example: statuses {1:"A" after re-save, 2:"D", 3:"C"} submit bills 1 and 2; bill
                // 3 is left as it is.
                var needSubmitPks = dic.Where(i => "A".EqualsIgnoreCase(i.Value) || "D".EqualsIgnoreCase(i.Value)).ToList();
                if (!ListUtils.IsEmpty(needSubmitPks))
                {
                    var submitPks = needSubmitPks.Select(i => i.Key).ToArray();
                    // Submission goes through the Web API helper, the same path the first push
                    // uses. It returns lightweight Id and Number objects for the bills it
                    // submitted.
                    var submitResult = this.DoSubmitByApi(ctx, actionArgs.TargetFormId, submitPks);
                    result.MergeResult(submitResult);

                    if (!ListUtils.IsEmpty(submitResult.SuccessDataEnity))
                    {
                        submitSuccessList = submitResult.SuccessDataEnity.ToList();
                        foreach (var item in submitSuccessList)
                        {
                            // Bills submitted successfully are marked "B", so the audit stage
                            // below includes them.
                            dic[item["Id"].GetString()] = "B";
                        }
                    }
                }
            }

            if (actionArgs.IsAutoAudit)
            {
                // Audits every bill at status "B". This includes bills that already had that
                // status when they were loaded, even when no submit ran in this execution.
                var needAuditPks = dic.Where(i => "B".EqualsIgnoreCase(i.Value)).ToList();
                if (!ListUtils.IsEmpty(needAuditPks))
                {
                    var auditPks = needAuditPks.Select(i => i.Key).ToArray();
                    var auditResult = this.DoAudit(ctx, actionArgs, submitSuccessList, auditPks);
                    result.MergeResult(auditResult);
                }
            }

            // 处理保存Push转换返回失败的情况，此处发生异常直接抛异常
            if (!result.IsSuccess)
            {
                // Error reporting here follows the same format as DoPush: a shared header, then
                // either a generic save-failure text or the joined operation messages.
                var headMsg = Kingdee.BOS.Resource.ResManager.LoadKDString("自动下推失败！\n\r", "002529030033878", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                string errorMessage = string.Empty;
                result.MergeValidateErrors();
                if (result.OperateResult == null || result.OperateResult.Count == 0)
                {
                    errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("目标单据保存不成功！", "002002030024472", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                    throw new Kingdee.BOS.IBPM.Model.IBPMException(headMsg + errorMessage);
                }
                else
                {
                    errorMessage = string.Join(";\r\n", result.OperateResult.Select(t => t.Message));
                    throw new Kingdee.BOS.IBPM.Model.IBPMException(headMsg + Kingdee.BOS.Resource.ResManager.LoadKDString("目标单据保存校验不通过：\n\r", "002002030024473", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]) + errorMessage);
                }
            }
        }

        /// <summary>
        /// Submits the saved bills through the Web API, then audits the ones that were submitted if
        /// IsAutoAudit is set. It returns the submit result with the audit outcome merged in.
        /// </summary>
        private IOperationResult SubmitData(Context ctx, AutoPushActionArgs actionArgs, List<DynamicObject> successDataEntitys)
        {
            // The primary keys of the saved entities become the ids sent to the submit call.
            var ids = successDataEntitys.Select(p => p["Id"]).ToArray();
            // 提交目标单（只用"WebApi.Submit"进行提交）
            var result = this.DoSubmitByApi(ctx, actionArgs.TargetFormId, ids);
            var successSubmitItems = result.SuccessDataEnity.ToList();
            if (successSubmitItems.Count > 0 && actionArgs.IsAutoAudit)
            {
                // 审核目标单
                var submitSuccIds = successSubmitItems.Select(p => p["Id"]).ToArray();
                // successSubmitItems are the Id and Number objects built by DoSubmitByApi. Passing
                // them lets DoAudit name blocked bills by their number rather than their id.
                var auditResult = this.DoAudit(ctx, actionArgs, successSubmitItems, submitSuccIds);
                result.MergeResult(auditResult);
            }

            return result;
        }

        /// <summary>
        /// 针对下推保存提交生成的目标单，构建一个临时业务对象，主要用来传递目标单Id
        /// </summary>
        /// <returns></returns>
        private Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType CreateObjectType()
        {
            // A minimal object type with only string Id and Number properties. DoSubmitByApi
            // creates one object per submitted bill from the Web API response.
            var objType = new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType("SuccSubmiDataEntity");
            objType.RegisterSimpleProperty("Id", typeof(string));
            objType.RegisterSimpleProperty("Number", typeof(string));
            return objType;
        }

        /// <summary>
        /// 构建Push转换参数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actionArgs"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private PushArgs BuildPushArgs(Context ctx, AutoPushActionArgs actionArgs, ref string errorMessage)
        {
            // 校验转换规则是否有效
            ConvertRuleElement ruleElement = null;
            // Selects the conversion rule. On failure this returns null with errorMessage set, and
            // DoPush turns that into an exception.
            if (!this.CheckAutoPushParameter(ctx, actionArgs, ref errorMessage, out ruleElement))
            {
                return null;
            }

            // 获取下推列表选中行数据
            var selectedRowList = GetListSelectedRow(ctx, actionArgs, ruleElement);

            // 获取目标单据类型
            var firstRow = selectedRowList.FirstOrDefault();
            // The first BillTypeField on the target. It is null when the target has none, in which
            // case the bill type check passes and the bill type id stays empty.
            var targetBillTypeField = actionArgs.TargetBizInfo.GetFieldList().FirstOrDefault(t => t is BillTypeField) as BillTypeField;
            // The target bill type comes from the rule's bill-type mapping policy when there is
            // one. Otherwise it comes from the target's default or first normal bill type.
            var targetBillTypeId = GetTargetBillTypeId(actionArgs.SourceBizInfo, actionArgs.ActiveRow, ruleElement, targetBillTypeField, firstRow);
            // Rejects the push only when the target defines bill types but none could be chosen
            // for this source bill.
            if (!CheckBillType(targetBillTypeField, targetBillTypeId))
            {
                errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("受源单所选单据类型限制，不允许下推目标单！", "002013030003742", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                return null;
            }

            // 获取目标单主业务组织
            long targetOrgId = 0;
            // Any message set by TryGetTargetOrgId is replaced here with a more general one about
            // the main organisation.
            if (!TryGetTargetOrgId(ctx, actionArgs, ruleElement, firstRow, out targetOrgId, ref errorMessage))
            {
                errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("下游单据主业务组织无法确定，不允许下推目标单！", "002012030021072", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                return null;
            }
            Dictionary<string, object> customParams = new Dictionary<string, object>();
            // One selected row per source entry to push, or one whole-bill row. The target
            // organisation and bill type are fixed for all rows.
            PushArgs pushArgs = new PushArgs(ruleElement, selectedRowList.ToArray())
            {
                TargetOrgId = targetOrgId,
                TargetBillTypeId = targetBillTypeId,//指定生成BillTyppeId
                CustomParams = customParams//附属其他参数
            };

            return pushArgs;
        }

        /// <summary>
        /// 校验自动下推服务参数是否合法，主要用来校验上下游单据配置
        /// 以及转换规则是否配置正确
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actionArgs"></param>
        /// <param name="errorMessage"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        private bool CheckAutoPushParameter(Context ctx, AutoPushActionArgs actionArgs, ref string errorMessage, out ConvertRuleElement rule)
        {
            // 获取当前生效的转换规则
            rule = null;
            // Both values are compared ignoring case. DoAction fills them from the same parameter.
            var sourceFormId = actionArgs.RealSourceFormId;
            var srcFormId = actionArgs.SourceFormId;
            if (!sourceFormId.EqualsIgnoreCase(srcFormId))
            {
                errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("自动下推服务配置的源单与本单不一致，不允许自动下推！", "002002030024477", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                return false;
            }
            var targetFormId = actionArgs.TargetFormId;
            var ruleKey = actionArgs.ConvertRuleKey;

            if (string.IsNullOrWhiteSpace(srcFormId))
            {
                errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("自动下推服务配置不完整，上游单据未配置！", "002002030024475", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                return false;
            }

            if (string.IsNullOrWhiteSpace(targetFormId))
            {
                errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("自动下推服务配置不完整，下游单据未配置！", "002002030024476", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                return false;
            }

            // Load转换规则服务获取所有单据间的有效转换规则
            var convertService = ServiceFactory.GetService<IConvertService>(ctx);
            // Gets all conversion rules defined between the source and target forms.
            var convertRules = convertService.GetConvertRules(ctx, srcFormId, targetFormId);
            // Lookup order with a blank key: the rule flagged IsDefault, then the first rule. With
            // a key: match on Id, then on Key, both ignoring case, then the first rule. Example:
            // key "R9" matching nothing among two rules selects the first rule.
            if (string.IsNullOrWhiteSpace(ruleKey))
            {
                // 如果下推服务没有配置下推规则，那么获取默认下推规则
                // 如果不存在默认规则，那么获取第一个下推规则
                rule = convertRules.FirstOrDefault(t => t.IsDefault);
                if (rule == null && convertRules.Count > 0)
                {
                    rule = convertRules[0];
                }
            }
            else
            {
                // 否则获取下推服务中配置的下推规则
                rule = convertRules.FirstOrDefault(t => t.Id.Equals(ruleKey, StringComparison.OrdinalIgnoreCase));
                if (rule == null)
                {
                    rule = convertRules.FirstOrDefault(t => t.Key.Equals(ruleKey, StringComparison.OrdinalIgnoreCase));
                }
                if (rule == null && convertRules.Count > 0)
                {
                    rule = convertRules[0];
                }
            }

            // Reached only when no conversion rule exists between the two forms.
            if (rule == null)
            {
                errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("自动下推服务，未找到可用的转换规则，无法下推！", "002002030024478", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the source rows to push. By default this is the whole bill. When a filter and an
        /// entry-based default policy exist, it is one row for each entry that matches the filter.
        /// </summary>
        private List<ListSelectedRow> GetListSelectedRow(Context ctx, AutoPushActionArgs actionArgs, ConvertRuleElement rule)
        {
            // 默认从表单动作获取当前actionBillData所在的表单数据
            // 默认情况下当前只有一行选中
            var rows = new List<ListSelectedRow>
            {
                new ListSelectedRow(actionArgs.SourceKeyValue, null, 0, actionArgs.SourceFormId)
            };

            // With no filter SQL, no rule, or no policies, the whole bill is pushed.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(actionArgs.FilterSql) || rule == null || ListUtils.IsEmpty(rule.Policies))
            {
                return rows;
            }

            // 如果转换规则中拉单策略中有过滤条件，那么执行拉单策略，获取需要下推的记录
            var policy = rule.Policies.FirstOrDefault(m => m is DefaultConvertPolicyElement) ??
                                rule.Policies.FirstOrDefault();
            // 仅对默认分录起过滤条件进行处理
            if (!(policy is DefaultConvertPolicyElement defaultPolicy) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(defaultPolicy.SourceEntryKey))
            {
                return rows;
            }
            var entryEntity = actionArgs.SourceBizInfo.GetEntity(defaultPolicy.SourceEntryKey);
            // The entry key in the policy must exist on the source business info. If it does not,
            // the whole bill is pushed.
            if (entryEntity == null)
            {
                return rows;
            }
            // 构建查询语句
            var headPK = actionArgs.SourceBizInfo.Entrys[0].EntryPkFieldName;
            // Alias under which the entry primary key is selected and then read back from each
            // query row, formed as "<entry key>_<entry pk field name>".
            var entryPK = $"{entryEntity.Key}_{entryEntity.EntryPkFieldName}";
            // The key value is quoted only when the head primary key is a string, with single
            // quotes doubled. Example: O'1 becomes (pk='O''1'); 100 becomes (pk=100).
            var headPKFilter = actionArgs.SourceBizInfo.Entrys[0].PkFieldType == typeof(string) ? "({0}='{1}')" : "({0}={1})";
            headPKFilter = string.Format(headPKFilter, headPK, (actionArgs.SourceKeyValue ?? string.Empty).Replace("'", "''"));
            QueryBuilderParemeter builderParemeter = new QueryBuilderParemeter
            {
                FormId = actionArgs.SourceFormId,
                BusinessInfo = actionArgs.SourceBizInfo,
                SelectItems = SelectorItemInfo.CreateItems($"{headPK},{entryPK}"),
                FilterClauseWihtKey = $"{headPKFilter} AND ({actionArgs.FilterSql})"
            };
            // The query returns one row for each entry of this bill that meets both the head-key
            // filter and the configured filter SQL.
            var data = Kingdee.BOS.App.ServiceHelper.GetService<IQueryService>().GetDynamicObjectCollection(ctx, builderParemeter);
            // If no entry matches, the whole-bill row is kept, so the bill is still pushed without
            // entry selection.
            if (ListUtils.IsEmpty(data))
            {
                return rows;
            }
            // Replaces the default row with one row per matching entry, indexed 0, 1, 2 and so on,
            // each tagged with the policy's entry key.
            rows.Clear();
            int rowIndex = 0;
            foreach (var item in data)
            {
                rows.Add(new ListSelectedRow(actionArgs.SourceKeyValue, ObjectUtils.Object2String(item[entryPK]), rowIndex++, actionArgs.SourceFormId)
                {
                    EntryEntityKey = defaultPolicy.SourceEntryKey
                });
            }

            return rows;
        }

        /// <summary>
        /// 判断是否限制下推目标单据类型
        /// </summary>
        /// <param name="billTypeField"></param>
        /// <param name="billTypeId"></param>
        /// <returns></returns>
        private bool CheckBillType(BillTypeField billTypeField, string billTypeId)
        {
            // The check fails only when the target has a bill type field with configured bill
            // types and no bill type id was chosen. In every other case it passes.
            if (billTypeField == null)
            {
                return true;
            }
            if (billTypeField.BillTypeInfo.Count == 0)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(billTypeId))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 得到可下推目标单据类型
        /// </summary>
        /// <param name="sourceBizInfo"></param>
        /// <param name="activeRow"></param>
        /// <param name="rule"></param>
        /// <param name="targetBillTypeField"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        private string GetTargetBillTypeId(BusinessInfo sourceBizInfo, BOSDynamicRow activeRow, ConvertRuleElement rule, BillTypeField targetBillTypeField, ListSelectedRow row)
        {
            // Returns empty when there is no rule or the target has no bill type field.
            // CheckBillType accepts that case.
            string billTypeId = string.Empty;
            if (rule == null || targetBillTypeField == null)
            {
                return billTypeId;
            }
            // Only the first BillTypeMapPolicyElement is used. Without one, the default bill type
            // is chosen with no exclusions.
            BillTypeMapPolicyElement policy = rule.Policies.FirstOrDefault(item => item is BillTypeMapPolicyElement) as BillTypeMapPolicyElement;
            if (policy == null)
            {
                billTypeId = GetBillTypeEnumListWithOutPolicy(targetBillTypeField, null);
            }
            else
            {
                // The source bill type is read from the active row and drives the mapping lookup.
                string srcBillTypeId = GetSrcBillTypeId(sourceBizInfo, activeRow);
                billTypeId = GetBillTypeEnumListWithPolicy(rule, targetBillTypeField, policy, srcBillTypeId);
            }
            return billTypeId;
        }

        /// <summary>
        /// 没有单据类型的拉单策略暂且获取默认单据类型
        /// </summary>
        /// <param name="billTypeField"></param>
        /// <param name="cannotSelectedTypes"></param>
        /// <returns></returns>
        private string GetBillTypeEnumListWithOutPolicy(BillTypeField billTypeField, List<string> cannotSelectedTypes)
        {
            // A null exclusion list is treated as empty.
            if (cannotSelectedTypes == null)
            {
                cannotSelectedTypes = new List<string>();
            }
            string resultBillTypeId = string.Empty;

            // 只取业务类型时料先获取设计器中的动态类型信息对象
            DynamicObject[] dyBillTypes = billTypeField.BillTypeInfo
                .Where(p => billTypeField.BillTypeIsNormal(p))
                .OrderBy(p => p["Number"])
                .ToArray();

            // Goes through normal bill types ordered by Number. It keeps the first one that is not
            // excluded, unless a later one is flagged IsDefault, which wins and stops the loop.
            // Example: A01, A02 (default), A03 gives A02; with no default it gives A01.
            foreach (DynamicObject info in dyBillTypes)
            {
                if (info == null)
                {
                    continue;
                }

                string billTypeId = ObjectUtils.Object2String(info["Id"]);
                if (cannotSelectedTypes.Contains(billTypeId))
                {
                    continue;
                }
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(resultBillTypeId))
                {
                    resultBillTypeId = billTypeId;
                }
                bool bIsDefault = ObjectUtils.Object2Bool(info["IsDefault"], false);
                if (bIsDefault)
                {
                    resultBillTypeId = billTypeId;
                    break;
                }
            }

            return resultBillTypeId;
        }

        /// <summary>
        /// 如果设置了单据类型映射规则,需要按单据类型映射关系获取可选择的下游单据类型
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="targetBillTypeField"></param>
        /// <param name="billTypeMapPolicy"></param>
        /// <param name="srcBillTypeId"></param>
        /// <returns></returns>
        private string GetBillTypeEnumListWithPolicy(ConvertRuleElement rule, BillTypeField targetBillTypeField, BillTypeMapPolicyElement billTypeMapPolicy, string srcBillTypeId)
        {
            string resultId = string.Empty;

            List<BillTypeMapElement> mapElements = new List<BillTypeMapElement>();
            bool needOutputAllBillType = false;
            bool targetIsMobileForm = false;//是否移动端下推
            List<string> cannotSelectList = null;
            // Returns the mapping entries allowed for this source bill type, plus flags and the
            // exclusion list as out values.
            mapElements = billTypeMapPolicy.GetCanPushBillTypeMap(srcBillTypeId, out needOutputAllBillType, out targetIsMobileForm, out cannotSelectList);
            // For a mobile target form an empty id is returned. CheckBillType then rejects the
            // push if the target defines bill types.
            if (targetIsMobileForm)
            {
                return resultId;
            }
            // When all types may be output, or no mapping applies, the fallback picks the default
            // type among all normal types, minus the exclusions.
            if (needOutputAllBillType || mapElements.Count == 0)
            {
                resultId = GetBillTypeEnumListWithOutPolicy(targetBillTypeField, cannotSelectList);
                return resultId;
            }

            // Bill type ids that the mapping allows as targets.
            List<string> idList = mapElements.Select(p => p.TargetBillTypeId).ToList(); // 单据类型映射关系中允许下推的单据类型
            // 只取业务类型时料先获取设计器中的动态类型信息对象
            DynamicObject[] dyBillTypeList = targetBillTypeField.BillTypeInfo
                .Where(p => targetBillTypeField.BillTypeIsNormal(p))
                .OrderBy(p => p["Number"])
                .ToArray();

            foreach (DynamicObject info in dyBillTypeList)
            {
                if (info == null)
                {
                    continue;
                }
                string billTypeId = ObjectUtils.Object2String(info["Id"]);
                // A candidate must appear in the mapping and not be excluded. The selection rule
                // is then the same as above: the first by Number, or the one flagged IsDefault.
                if (!idList.Contains(billTypeId) || cannotSelectList.Contains(billTypeId))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(resultId))
                {
                    resultId = billTypeId;
                }

                bool bIsDefault = System.Convert.ToBoolean(info["IsDefault"]);
                if (bIsDefault)
                {
                    resultId = billTypeId;
                    break;
                }
            }

            return resultId;
        }

        /// <summary>
        /// 获取源单的单据类型Id
        /// </summary>
        /// <param name="sourceBizInfo"></param>
        /// <param name="activeRow"></param>
        /// <returns></returns>
        private string GetSrcBillTypeId(BusinessInfo sourceBizInfo, BOSDynamicRow activeRow)
        {
            // Returns empty when the source form has no bill type field or the active row has no
            // value for it.
            BillTypeField billTypeField = sourceBizInfo.GetBillTypeField();
            if (billTypeField == null)
            {
                return string.Empty;
            }
            object tempBillTypeId = null;
            if (activeRow.TryGetMember(billTypeField.Key, out tempBillTypeId))
            {
                // The member value is read dynamically through its Id property and converted to a
                // string.
                return System.Convert.ToString(((dynamic)tempBillTypeId).Id);
            }
            return string.Empty;
        }

        /// <summary>
        /// 单据类型可以用来构建的目标单组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actionArgs"></param>
        /// <param name="rule"></param>
        /// <param name="selectedRow"></param>
        /// <param name="targetOrgId"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool TryGetTargetOrgId(Context ctx, AutoPushActionArgs actionArgs, ConvertRuleElement rule, ListSelectedRow selectedRow, out long targetOrgId, ref string errorMessage)
        {
            // Returns false only when an organisation is required and none could be resolved. In
            // that case errorMessage is set.
            targetOrgId = 0;
            var needOrg = false;
            var srcOrgId = GetSrcMainOrgId(ctx, actionArgs.SourceBizInfo, actionArgs.ActiveRow);
            // Single-organisation contexts, and targets without a main organisation field, use the
            // source organisation, then the current organisation. needOrg stays false, so the
            // method succeeds even with 0.
            if (!ctx.IsMultiOrg || actionArgs.TargetBizInfo.MainOrgField == null)
            {
                // 在非多组织情况下，默认为当前组织
                targetOrgId = srcOrgId;
                if (targetOrgId == 0)
                {
                    targetOrgId = ctx.CurrentOrganizationInfo == null ? 0 : ctx.CurrentOrganizationInfo.ID;
                }
            }
            else
            {
                // 组织功能过滤
                needOrg = true;
                // Lists the organisations that have the functions required by the target's main
                // organisation field.
                List<long> validOrgIds = OrgfunctionFilter(ctx, actionArgs.TargetBizInfo, srcOrgId);
                if (validOrgIds != null && validOrgIds.Count > 0)
                {
                    // Only reached when there is at least one valid organisation. If there is
                    // none, needOrg stays true with 0, and the method fails.
                    targetOrgId = GetDefaultOrgId(ctx, rule, selectedRow, validOrgIds, srcOrgId, out needOrg);
                }
            }
            // Fails only when an organisation is required and none was resolved.
            if (needOrg && targetOrgId == 0)
            {
                errorMessage = Kingdee.BOS.Resource.ResManager.LoadKDString("请选择目标组织。", "002013030003739", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 根据组织功能过滤组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="businessInfo"></param>
        /// <param name="srcOrgId"></param>
        /// <returns></returns>
        private List<long> OrgfunctionFilter(Context ctx, BusinessInfo businessInfo, long srcOrgId)
        {
            // Without a main organisation field, or without required functions, the source
            // organisation is the only candidate.
            OrgField orgField = businessInfo.MainOrgField;
            if (orgField == null)
            {
                return new List<long> { srcOrgId };
            }
            if (string.IsNullOrWhiteSpace(orgField.OrgFuncs))
            {
                return new List<long> { srcOrgId };
            }
            string strOrgFunIds = orgField.OrgFuncs;
            IOrganizationService organizationService = Kingdee.BOS.App.ServiceHelper.GetService<IOrganizationService>();
            // The function ids are passed as one string to the organisation service. It returns
            // every organisation that has those functions.
            long[] orgIds = organizationService.GetOrgIdsByFuncId(ctx, strOrgFunIds);

            return orgIds.ToList();
        }

        /// <summary>
        /// 获取默认组织值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rule"></param>
        /// <param name="selectedRow"></param>
        /// <param name="validOrgIds"></param>
        /// <param name="srcOrgId"></param>
        /// <param name="needOrg"></param>
        /// <returns></returns>
        private long GetDefaultOrgId(Context ctx, ConvertRuleElement rule, ListSelectedRow selectedRow, List<long> validOrgIds, long srcOrgId, out bool needOrg)
        {
            long resultOrgId = 0;
            ListSelectedRowCollection rows = new ListSelectedRowCollection();
            rows.Add(selectedRow);
            IConvertService convertService = Kingdee.BOS.App.ServiceHelper.GetService<IConvertService>();
            // Asks whether the rule's organisation mapping gives no value for this row. When it
            // gives a value, the method returns 0 with needOrg false, and TryGetTargetOrgId
            // accepts 0 as the target organisation.
            bool isEmpty = convertService.IsOrgMapValueEmpty(ctx, rule, rows);
            needOrg = isEmpty;
            // Prefers the source organisation when it is valid, and otherwise takes the first
            // valid one. Example: valid [5, 8] with source 8 gives 8; with source 3 it gives 5.
            if (isEmpty && srcOrgId != 0 && validOrgIds.Contains(srcOrgId))
            {
                resultOrgId = srcOrgId;
            }
            else if (isEmpty && validOrgIds.Count > 0)
            {
                resultOrgId = validOrgIds[0];
            }
            return resultOrgId;
        }

        /// <summary>
        /// 获取源单当前活动行主业务组织
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sourceBizInfo"></param>
        /// <param name="activeRow"></param>
        /// <returns></returns>
        private long GetSrcMainOrgId(Context ctx, BusinessInfo sourceBizInfo, BOSDynamicRow activeRow)
        {
            // Without a main organisation field the result is 0.
            OrgField orgField = sourceBizInfo.MainOrgField;
            if (orgField == null)
            {
                return 0L;
            }
            object tempOrgId = null;
            if (activeRow.TryGetMember(orgField.Key, out tempOrgId))
            {
                // The organisation value is read dynamically through its Id property and converted
                // to long.
                return System.Convert.ToInt64(((dynamic)tempOrgId).Id);
            }
            // Falls back to the current organisation only when the active row has no value for the
            // organisation field.
            if (ctx.CurrentOrganizationInfo != null)
            {
                return ctx.CurrentOrganizationInfo.ID;
            }
            return 0L;
        }

        /// <summary>
        /// 暂存被修改的数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="saveResult">保存结果</param>
        /// <param name="targetBizInfo">目标单据业务实体</param>
        /// <param name="lstTargetDataEntitys">待保存的目标单据数据</param>
        /// <param name="option">保存操作选项</param>
        private void DraftData(Context ctx, IOperationResult saveResult, BusinessInfo targetBizInfo,
            List<DynamicObject> lstTargetDataEntitys, OperateOption option)
        {
            // Drafts the targets that failed to save and merges the draft outcome into saveResult.
            var lstDraftDataEntity = new List<DynamicObject>();
            if (ListUtils.IsEmpty(saveResult.SuccessDataEnity))
            {
                // With no saved bills, every target is drafted. Otherwise only targets whose Id
                // text is not among the saved ids are drafted.
                lstDraftDataEntity = lstTargetDataEntitys;
            }
            else
            {
                var succPKs = saveResult.SuccessDataEnity.Select(x => x["Id"].ToString());
                lstDraftDataEntity = lstTargetDataEntitys.Where(x => !succPKs.Contains(x["Id"].ToString())).ToList();
            }

            // Nothing is left to draft, so saveResult is left unchanged.
            if (ListUtils.IsEmpty(lstDraftDataEntity))
            {
                return;
            }

            IDraftService draftService = Kingdee.BOS.App.ServiceHelper.GetService<IDraftService>();
            IOperationResult draftResult = draftService.Draft(ctx, targetBizInfo, lstDraftDataEntity.ToArray(), option);

            // 将保存成功的暂存成功信息从操作结果OperateResult中去掉
            List<OperateResult> needDelete = saveResult.OperateResult.Where(x => !x.SuccessStatus).ToList();
            foreach (OperateResult operate in needDelete)
            {
                saveResult.OperateResult.Remove(operate);
            }
            saveResult.ValidationErrors = draftResult.ValidationErrors;
            saveResult.IsSuccess = draftResult.IsSuccess;

            if (draftResult.OperateResult != null)
            {
                foreach (OperateResult operate in draftResult.OperateResult)
                {
                    // Draft messages are added unless the same entry is already present.
                    if (!saveResult.OperateResult.Contains(operate))
                    {
                        saveResult.OperateResult.Add(operate);
                    }
                }
            }

            if (saveResult.SuccessDataEnity == null)
            {
                saveResult.SuccessDataEnity = draftResult.SuccessDataEnity;
            }
            else
            {
                if (draftResult.SuccessDataEnity != null)
                {
                    // Saved and drafted bills are combined in one success list. DoPush stores
                    // their ids for the retry path.
                    saveResult.SuccessDataEnity = saveResult.SuccessDataEnity.Union(draftResult.SuccessDataEnity);
                }
            }
        }

        /// <summary>
        /// 构建日志JSON对象
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actionArgs"></param>
        /// <returns></returns>
        private JSONObject GetExecuteLog(Context ctx, AutoPushActionArgs actionArgs)
        {
            // Builds a log object with localised labels for source form, source id, target form,
            // target id and the system completion time.
            string sourceFormId = actionArgs.RealSourceFormId;
            string sourceId = actionArgs.SourceKeyValue;
            string targetFormId = actionArgs.TargetFormId;
            string targetId = actionArgs.TargetKeyValue;
            var timeService = Kingdee.BOS.App.ServiceHelper.GetService<ITimeService>();
            DateTime executeTime = timeService.GetSystemDateTime(ctx);
            //记录日志
            JSONObject executelog = new JSONObject();
            executelog.Add(Kingdee.BOS.Resource.ResManager.LoadKDString("源单类型", "002534030016840", Kingdee.BOS.Resource.SubSystemType.IBPM, new object[0]), sourceFormId);
            executelog.Add(Kingdee.BOS.Resource.ResManager.LoadKDString("源单内码", "002534030016843", Kingdee.BOS.Resource.SubSystemType.IBPM, new object[0]), sourceId);
            executelog.Add(Kingdee.BOS.Resource.ResManager.LoadKDString("目标单类型", "002534030016846", Kingdee.BOS.Resource.SubSystemType.IBPM, new object[0]), targetFormId);
            executelog.Add(Kingdee.BOS.Resource.ResManager.LoadKDString("目标单内码", "002534030016849", Kingdee.BOS.Resource.SubSystemType.IBPM, new object[0]), targetId);
            executelog.Add(Kingdee.BOS.Resource.ResManager.LoadKDString("完成时间", "002534030016852", Kingdee.BOS.Resource.SubSystemType.IBPM, new object[0]), executeTime);
            return executelog;
        }

        /// <summary>
        /// Returns the bill status text, or empty when the business info, the object or the status
        /// field is missing.
        /// </summary>
        private string GetBillStatus(BusinessInfo businessInfo, DynamicObject dynamicObject)
        {
            if (businessInfo == null || dynamicObject == null)
            {
                return string.Empty;
            }

            BillStatusField field = businessInfo.GetBillStatusField();
            if (field == null)
            {
                return string.Empty;
            }
            // The value is read through the status field's dynamic property, so the field's own
            // property name decides where it comes from.
            var value = field.DynamicProperty.GetValue(dynamicObject);
            return value.GetString();
        }

        /// <summary>
        /// 提交操作
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="formId">表单标识</param>
        /// <param name="ids">待提交的单据内码列表</param>
        /// <returns>操作结果OperateResult</returns>
        private IOperationResult DoSubmitByApi(Context ctx, string formId, object[] ids)
        {
            // Submits through the Web API helper and maps the response into an operation result.
            // Exceptions never escape this method.
            IOperationResult submitResult = new OperationResult();
            // All ids go in one comma-joined string. Example: ids 1001 and 1002 give {"ids":
            // "1001,1002"}.
            var data = $"{{\"ids\": \"{string.Join(",", ids.ToArray())}\"}}";
            try
            {
                var response = WebApiServiceCall.Submit(ctx, formId, data);
                // The response is serialised for the info log and parsed as a JObject. The outcome
                // is read from Result.ResponseStatus.
                var respMsg = JsonUtil.Serialize(response, true);
                LoggerWithContext.Info(ctx, "BOS.IPBM.PushService.Submit", $"reqData:{data}；respData:{respMsg}");
                var obj = Newtonsoft.Json.Linq.JObject.Parse(JsonUtil.Serialize(response, true));
                submitResult.IsSuccess = obj["Result"]["ResponseStatus"]["IsSuccess"].Value<bool>();
                var successEntitys = obj["Result"]["ResponseStatus"]["SuccessEntitys"].Value<Newtonsoft.Json.Linq.JArray>();
                if (!ListUtils.IsEmpty(successEntitys))
                {
                    var dyCollection = new List<DynamicObject>();
                    var dynamicObjectType = CreateObjectType();
                    foreach (var item in successEntitys)
                    {
                        // Each success entity becomes a lightweight Id/Number object. Callers use
                        // these objects both to mark bills as submitted and to look up bill
                        // numbers.
                        DynamicObject dynamicObject = new DynamicObject(dynamicObjectType);
                        dynamicObject["Id"] = item["Id"];
                        dynamicObject["Number"] = item["Number"];
                        dyCollection.Add(dynamicObject);
                    }
                    submitResult.SuccessDataEnity = dyCollection;
                }

                // 如果提交未成功，合并提交后的错误消息
                if (!submitResult.IsSuccess)
                {
                    // The error list is read only when the submit failed. Each error message
                    // becomes a separate OperateResult entry.
                    var errors = obj["Result"]["ResponseStatus"]["Errors"].Value<Newtonsoft.Json.Linq.JArray>();
                    if (!ListUtils.IsEmpty(errors))
                    {
                        foreach (var item in errors)
                        {
                            submitResult.OperateResult.Add(new OperateResult()
                            {
                                MessageType = MessageType.Normal,
                                Message = $"{item["Message"]}"
                            });
                        }
                    }
                }

                return submitResult;
            }
            catch (Exception ex)
            {
                // Any exception, including a missing JSON path in the response, is logged and
                // turned into a failed result with the exception message. The caller then handles
                // it like any other failed submit.
                LoggerWithContext.Error(ctx, "BOS.IBPM.ExecutePushServiceHandler.SubmitData", $"WebApiServiceCall.Submit error,formId:{formId}, ids:{string.Join(",", ids)}", ex);
                submitResult.IsSuccess = false;
                submitResult.OperateResult.Add(new OperateResult()
                {
                    MessageType = MessageType.Normal,
                    Message = ex.Message
                });
                return submitResult;
            }
        }

        /// <summary>
        /// 审核操作
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="actionArgs">自动下推服务参数</param>
        /// <param name="successSubmitDataEntitys">提交操作的成功单据集合</param>
        /// <param name="submitSuccIds">提交操作的成功的单据标识集合</param>
        /// <returns>审核操作结果</returns>
        private IOperationResult DoAudit(Context ctx, AutoPushActionArgs actionArgs, List<DynamicObject> successSubmitDataEntitys, object[] submitSuccIds)
        {
            // Audits the submitted bills, except those with an unfinished workflow instance, which
            // are reported as failures instead.
            IOperationResult result = new OperationResult();
            //要审核的id列表
            var ids = new List<object>();

            //提交成功的单据，先检查非工作流方式发起的是否能进行审核，因为存在无流程单据提交时，开启工作流，实例化工作流也是一种操作，此时提交无法感知到，也一直提交成功，当审核时将无法通过
            Kingdee.BOS.Workflow.Contracts.IProcInstService service = Kingdee.BOS.Workflow.Contracts.ServiceFactory.GetService<Kingdee.BOS.Workflow.Contracts.IProcInstService>(ctx);
            // Finds which of the submitted ids still have incomplete workflow process instances on
            // the target form.
            object[] noWorkflowIds = service.GetUnCompletePrcInstIds(ctx, actionArgs.TargetFormId, submitSuccIds);
            if (noWorkflowIds != null && noWorkflowIds.Length > 0)
            {
                string[] strArrIds = noWorkflowIds.Select(p => p.Object2String()).ToArray();
                IOperationResult tmpResult = new OperationResult();
                tmpResult.IsSuccess = false;
                foreach (string id in strArrIds)
                {
                    // Names the bill by its number when the submitted objects carry one, and
                    // otherwise by its id.
                    string billNumber = this.GetNumberById(successSubmitDataEntitys, id);
                    string errMsg;
                    if (!billNumber.IsNullOrEmptyOrWhiteSpace())
                    {
                        errMsg = string.Format(Kingdee.BOS.Resource.ResManager.LoadKDString("单据编码为{0}已关联工作流实例，不支持通过智能流程进行传统审批", "00232031000037513", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]), billNumber);
                    }
                    else
                    {
                        errMsg = string.Format(Kingdee.BOS.Resource.ResManager.LoadKDString("单据内码为{0}已关联工作流实例，不支持通过智能流程进行传统审批", "00232031000037580", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]), id);
                    }
                    tmpResult.OperateResult.Add(new OperateResult()
                    {
                        Name = billNumber.IsNullOrEmptyOrWhiteSpace() ? id : billNumber,
                        Message = errMsg,
                        MessageType = MessageType.Normal,
                        PKValue = id,
                        SuccessStatus = false
                    });
                }
                result.MergeResult(tmpResult);

                // Ids are compared as text. Example: submitted [1, 2, 3] with workflow [2] audits
                // [1, 3]. If every id is excluded, only the failure entries are returned.
                ids.AddRange(submitSuccIds.Where(id => !strArrIds.Contains(id.ToString())));
                if (ListUtils.IsEmpty(ids))
                {
                    return result;
                }
            }
            else
            {
                ids.AddRange(submitSuccIds);
            }

            IAuditService auditService = ServiceFactory.GetService<IAuditService>(ctx);
            // Audits the remaining bills with default options. Its outcome is merged after any
            // workflow failure entries.
            var auditResult = auditService.Audit(ctx, actionArgs.TargetBizInfo, ids.ToArray(), OperateOption.Create());
            result.MergeResult(auditResult);
            return result;
        }

        /// <summary>
        /// 根据单据标识，获取单据编码
        /// </summary>
        /// <param name="dataEntitys">提交成功的单据集合</param>
        /// <param name="pkValue">单据标识</param>
        /// <returns>单据编码</returns>
        private string GetNumberById(List<DynamicObject> dataEntitys, string pkValue)
        {
            // Returns empty for a blank id, an empty or null list, no matching entity, or an
            // entity without a "Number" property.
            if (pkValue.IsNullOrEmptyOrWhiteSpace() || ListUtils.IsEmpty(dataEntitys))
            {
                return string.Empty;
            }

            var item = dataEntitys.FirstOrDefault(obj => pkValue.ToString().Equals(obj["Id"].GetString()));
            if (item == null)
            {
                return string.Empty;
            }
            // Objects loaded as full bills may not define a "Number" property, so its presence is
            // checked first.
            if (item.DynamicObjectType.Properties.Contains("Number"))
            {
                return item["Number"].GetString();
            }

            return string.Empty;
        }

        /// <summary>
        /// 执行自动下推的操作参数
        /// </summary>
        private class AutoPushActionArgs
        {
            /// <summary>
            /// 源单标识
            /// </summary>
            public string SourceFormId { get; set; }

            /// <summary>
            /// 真实源单标识
            /// </summary>
            public string RealSourceFormId { get; set; }

            /// <summary>
            /// 源单数据内码值
            /// </summary>
            public string SourceKeyValue { get; set; }

            /// <summary>
            /// 目标单标识
            /// </summary>
            public string TargetFormId { get; set; }

            /// <summary>
            /// 目标单数据内码值
            /// </summary>
            public string TargetKeyValue { get; set; }

            /// <summary>
            /// 下推转换规则
            /// </summary>
            public string ConvertRuleKey { get; set; }

            /// <summary>
            /// 动态对象
            /// </summary>
            public BOSDynamicRow ActiveRow { get; set; }

            /// <summary>
            /// 源单业务对象
            /// </summary>
            public BusinessInfo SourceBizInfo { get; set; }

            /// <summary>
            /// 目标单业务对象
            /// </summary>
            public BusinessInfo TargetBizInfo { get; set; }

            /// <summary>
            /// 保存失败时是否暂存
            /// </summary>
            public bool IsDraftWhenSaveFailed { get; set; }

            /// <summary>
            /// 保存成功时是否提交
            /// </summary>
            public bool IsAutoSubmit { get; set; }

            /// <summary>
            /// 提交成功时是否审核
            /// </summary>
            public bool IsAutoAudit { get; set; }

            /// <summary>
            /// SQL built by GetFilterSql from the source filter expression. Empty means the whole
            /// bill is pushed without entry selection.
            /// </summary>
            public string FilterSql { get; set; }

            /// <summary>
            /// Comma-joined target bill ids from ServiceParas. A non-blank value sends DoPush to
            /// DoRetryPush.
            /// </summary>
            public string TargetSaveBillIds { get; set; }
        }
    }
}
