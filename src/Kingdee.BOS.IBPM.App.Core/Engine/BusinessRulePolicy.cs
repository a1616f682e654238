/*
 * Runs a business rule's action entries as ordered steps and records their progress in
 * activity-instance, service-instance, service-item and polling tables. The constructor reads the
 * context, activity-instance id and bill data from the operate option. BuildSteps either creates
 * the activity instance (first run) or reloads per-entry service statuses (later runs), so it must
 * run before any override that uses _actInstId. DoExecutePolicy and DoErrorPolicy write each
 * entry's service status and log items. AfterDo rolls those statuses up into the activity instance
 * status and removes the polling record once the instance is finished.
 */
using Kingdee.BOS.App.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.IBPM.App.Core.Common;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.IBPM.App.Core.Utils;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    /// <summary>
    /// 业务规则执行顺序流程实现
    /// </summary>
    public class BusinessRulePolicy : AbstractBusinessRulePolicy
    {
        /// <summary>
        /// _actInstId is empty on a first run until BuildSteps creates an instance and stores the
        /// new id here; _billData supplies the key value and bill number for that instance.
        /// </summary>
        Context _ctx;
        string _actInstId;
        DynamicObject _billData;

        /// <summary>
        /// All three values are read from the operate option once here; a later SetActInstId on the
        /// option is mirrored by assigning _actInstId directly in BuildSteps.
        /// </summary>
        public BusinessRulePolicy(OperateOption context, ActionModel rule) : base(context, rule)
        {
            _ctx = OperateContextUtil.GetBOSContext(this.OperateContext);
            _actInstId = OperateContextUtil.GetActInstId(this.OperateContext);
            _billData = OperateContextUtil.GetActionBillData(this.OperateContext);
        }

        /// <summary>
        ///  构建步骤服务
        /// </summary>
        /// <returns></returns>
        protected override IStepAction[] BuildSteps()
        {
            // Without a rule there is nothing to run and no activity instance is created.
            if (this.Rule == null)
            {
                return new StepAction[0];
            }
            // Stays empty on a first run, so no entry is skipped by the status filter below.
            Dictionary<string, ServiceInstStatus> serviceStatus = new Dictionary<string, ServiceInstStatus>();
            // An empty activity-instance id in the operate context marks the first run; a set id
            // marks re-entry, for example from polling.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(_actInstId))//首次创建
            {
                // When the start condition fails, no activity instance is created and no step
                // runs.
                if (!ParseStartCondition())
                {
                    return new StepAction[0];
                }

                // The first property of the bill data is passed as the key value; GetBosBillNo
                // also uses it as the primary key when the form has no bill number field.
                _actInstId = CreateActInst(_ctx, this.Rule.Id, ObjectUtils.Object2String(_billData[0]));//创建节点实例
                // Stored back into the operate context so that a later re-entry with the same
                // option takes the else branch instead of creating a second instance.
                OperateContextUtil.SetActInstId(this.OperateContext, _actInstId);//设置节点实例                
            }
            else
            {
                // Throws IBPMException if the instance row no longer exists; a Completion or
                // Failed instance yields no steps.
                var isFinish = IsFinishActInst(_ctx, _actInstId);//检查节点实例是否已完成
                if (isFinish)
                {
                    return new StepAction[0];
                }
                // Keyed by action entry id; entries with no service instance row are absent and
                // therefore always rebuilt.
                serviceStatus = GetServiceInst(_ctx, _actInstId);//查询服务状态

            }

            List<IStepAction> list = new List<IStepAction>();
            for (int i = 0; i < Rule.ActionEntry.Count; i++)
            {
                // Entries whose status is Running or Retry are rebuilt as steps, so a polling
                // entry left in Retry is executed again on the next run.
                var entry = Rule.ActionEntry[i];
                //如果已成功或者失败，则跳过 
                if (serviceStatus.ContainsKey(entry.EntryId) && (serviceStatus[entry.EntryId] == ServiceInstStatus.Success
                    || serviceStatus[entry.EntryId] == ServiceInstStatus.Failed))
                {
                    continue;
                }


                // The comparison ignores case, so "ibpm_conditiongroup" also selects a
                // ConditionGroupStepAction.
                if (entry.ConditionType.Equals("IBPM_ConditionGroup", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(new ConditionGroupStepAction(this.OperateContext, entry));
                }
                else
                {
                    list.Add(new StepAction(this.OperateContext, entry));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// 解析节点条件
        /// </summary>
        /// <returns>是否成立</returns>
        public override bool ParseStartCondition()
        {
            // A missing, non-numeric, zero or negative StartConditionId means no start condition,
            // so the rule runs; for example "abc" and "0" both return true.
            long conditionId;
            if (!long.TryParse(this.Rule.StartConditionId, out conditionId) || conditionId <= 0)
            {
                return true;
            }

            Context ctx = OperateContextUtil.GetBOSContext(this.OperateContext);
            BusinessInfo businessInfo = OperateContextUtil.GetActionBusinessInfo(this.OperateContext);
            DynamicObject data = OperateContextUtil.GetActionBillData(this.OperateContext);
            // Conditions are evaluated against the current bill row together with the function
            // library from VariableService; ParseCompleteCondition builds its context the same
            // way.
            var context = new IBPMExpressionContext(ctx, businessInfo, ExpressionUtils.GetBOSDynamicRow(businessInfo, data));
            context.SetFunctionManage(VariableService.GetFunctionLib(ctx));
            return ExpressionUtils.GetConditionResult(context, conditionId);
        }

        /// <summary>
        /// 执行步骤
        /// </summary>
        /// <param name="step"></param>
        protected override void DoExecutePolicy(IStepAction step)
        {
            // For polling entries a polling record is ensured first; false means the activity
            // instance is missing or already finished, and the step is then skipped without
            // touching any service instance.
            if (step.Action.ExecutePolicy == ExecutePolicy.Polling)
            {
                var result = CreatePolling(_ctx, _actInstId);
                if (!result)
                {
                    return;
                }
            }
            var entryId = step.Action.EntryId;
            // Looked up or created before the condition is evaluated, so every outcome below has a
            // service instance to update and log against.
            var svrInstId = GetSvrInstIdWithAdd(_ctx, _actInstId, entryId);//获取服务实例主键
            if (step.ParseCondition())
            {
                step.Do();

                // Immediate entries end as Success; any other policy is Success only if its
                // complete condition holds, otherwise Retry, which keeps the activity instance
                // Processing in UpdateActInst.
                var status = step.Action.ExecutePolicy == ExecutePolicy.Immediate ? ServiceInstStatus.Success :
                    ParseCompleteCondition(_ctx, step.Action.CompleteCondition) ? ServiceInstStatus.Success : ServiceInstStatus.Retry;
                UpdateServiceInstStatus(_ctx, svrInstId, status);
                // The item status is Success whenever Do returns without throwing, even when the
                // instance status was set to Retry.
                CreateServiceItem(_ctx, _actInstId, svrInstId, ServiceItemStatus.Success, ResManager.LoadKDString("服务执行成功！", "00222898030038337", SubSystemType.IBPM));

                return;
            }
            //轮询停止条件达成或者执行条件未达成
            if (step.Action.ExecutePolicy == ExecutePolicy.Polling)
            {
                // Execution condition false on a polling entry: if the complete condition now
                // holds, polling for this entry ends as Success with two inform items; otherwise
                // the status is left as it was and control falls through.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(svrInstId) && ParseCompleteCondition(_ctx, step.Action.CompleteCondition))
                {
                    UpdateServiceInstStatus(_ctx, svrInstId, ServiceInstStatus.Success);
                    CreateServiceItem(_ctx, _actInstId, svrInstId, ServiceItemStatus.Inform, ResManager.LoadKDString("执行条件不成立，服务未执行！", "00222898030038341", SubSystemType.IBPM));
                    CreateServiceItem(_ctx, _actInstId, svrInstId, ServiceItemStatus.Inform, ResManager.LoadKDString("结束条件成立，轮询结束！", "00222898030038338", SubSystemType.IBPM));
                    return;
                }
            }
            else//非轮询执行条件不成立，步骤直接返回成功
            {
                // A non-polling entry whose execution condition is false still counts as Success,
                // so it does not hold the activity instance in Processing.
                UpdateServiceInstStatus(_ctx, svrInstId, ServiceInstStatus.Success);
            }
            // Reached by non-polling entries and by polling entries whose complete condition is
            // not yet met; both log the inform item and run the step's false-condition handler.
            CreateServiceItem(_ctx, _actInstId, svrInstId, ServiceItemStatus.Inform, ResManager.LoadKDString("执行条件不成立，服务未执行！", "00222898030038341", SubSystemType.IBPM));
            step.AfterConditionFalseExecute();

        }

        /// <summary>
        /// 错误策略
        /// </summary>
        /// <param name="step"></param>
        /// <param name="ex"></param>
        protected override void DoErrorPolicy(IStepAction step, Exception ex)
        {
            // Forbid policies record the error once, and Retry policies re-run the step first; the
            // Skip variants end as Success and the Continue variants end as Failed, which makes
            // UpdateActInst mark the whole activity instance Failed. Any other policy records
            // nothing.
            switch (step.Action.ErrorPolicy)
            {
                case ErrorPolicy.ForbidAndSkip:
                    DoErrorPolicy(_ctx, _actInstId, step.Action.EntryId, ServiceInstStatus.Success, ex);
                    break;
                case ErrorPolicy.ForbidAndContinue:
                    DoErrorPolicy(_ctx, _actInstId, step.Action.EntryId, ServiceInstStatus.Failed, ex);
                    break;
                case ErrorPolicy.RetryAndSkip:
                    DoErrorPolicyTry(_ctx, _actInstId, step, ServiceInstStatus.Success, ex);
                    break;
                case ErrorPolicy.RetryAndContinue:
                    DoErrorPolicyTry(_ctx, _actInstId, step, ServiceInstStatus.Failed, ex);
                    break;
                default: break;
            }
        }

        /// <summary>
        /// 获取服务实例
        /// </summary>
        /// <param name="step"></param>
        /// <returns></returns>
        protected override ServiceInstStatus GetServiceResult(IStepAction step)
        {
            // Joins the activity instance so that its status can override the service status for
            // this entry.
            string sql = @"SELECT TOP 1 T0.FSTATUS AS FACTIONSTATUS, T1.FSTATUS AS FSERVICESTATUS FROM T_IBPM_ACTINST T0 INNER JOIN T_IBPM_SERVICEINST T1 ON T0.FACTINSTID=T1.FACTINSTID WHERE T1.FACTINSTID=@FACTINSTID AND T1.FACTIONENTRYID=@FACTIONENTRYID";
            var result = DBUtils.ExecuteDynamicObject(this._ctx, sql, null, null, CommandType.Text, new SqlParam("FACTINSTID", KDDbType.AnsiString, _actInstId),
             new SqlParam("FACTIONENTRYID", KDDbType.AnsiString, step.Action.EntryId));
            if (ListUtils.IsEmpty(result))
            {
                // No service instance row for this entry yields Failed.
                return ServiceInstStatus.Failed;//兼容重发
            }
            var actStatus = (ActInstStatus)ObjectUtils.Object2Int(result[0][0], 0);
            // Once the activity instance is Completion or Failed, Success is returned whatever the
            // service row holds.
            if (actStatus == ActInstStatus.Completion || actStatus == ActInstStatus.Failed)
            {
                return ServiceInstStatus.Success;//跳出执行
            }
            // Otherwise the stored service status is returned as is; Object2Int falls back to 0
            // for null or unparsable values.
            return (ServiceInstStatus)ObjectUtils.Object2Int(result[0][1], 0);
        }

        /// <summary>
        /// 执行后
        /// </summary>
        protected override void AfterDo()
        {
            // Runs the status roll-up after the steps, which may also delete the polling record.
            UpdateActInst(_ctx, _actInstId);
        }

        #region 节点实例
        /// <summary>
        /// 创建节点实例
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actionId"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        private string CreateActInst(Context ctx, string actionId, string keyValue)
        {
            // The new instance starts as Running with ActivityId 0; its id is the first value of
            // the first saved entity, and an empty save result throws IBPMException.
            var timeService = ServiceHelper.GetService<ITimeService>();
            var current = timeService.GetSystemDateTime(ctx);
            var actInst = new ActivityInstance()
            {
                ActionId = actionId,
                BillNo = GetBosBillNo(Rule.FormId, keyValue),
                KeyValue = keyValue,
                Status = ActInstStatus.Running,
                CreatorId = ctx.UserId,
                CreateDate = current,
                ModifierId = ctx.UserId,
                ModifyDate = current,
                ActivityId = 0
            };

            var result = ServiceHelper.GetService<ISaveService>().Save(ctx, new DynamicObject[] { actInst.DataEntity });
            if (ListUtils.IsEmpty(result))
            {
                throw new IBPMException(ResManager.LoadKDString("创建节点实例失败", "00222898030037013", SubSystemType.IBPM));
            }

            return ObjectUtils.Object2String(result[0][0]);
        }

        /// <summary>
        /// Takes the value of the form's bill number field from _billData, or formId plus the key
        /// value when the form has none, and appends a second-precision timestamp; for example
        /// formId "F" and key 100 give "F100_" followed by the 14-digit yyyyMMddHHmmss time.
        /// </summary>
        private string GetBosBillNo(string formId, object pkValue)
        {
            var businessInfo = OperateContextUtil.GetActionBusinessInfo(this.OperateContext);
            var billNoField = businessInfo.GetBillNoField();
            var billNo = string.Empty;
            if (billNoField == null || string.IsNullOrWhiteSpace(billNoField.Key))
            {
                billNo = formId + pkValue.ToString();
            }
            else
            {
                // The field is resolved again by its key and read through its DynamicProperty from
                // the bill data object.
                var value = businessInfo.GetField(billNoField.Key).DynamicProperty.GetValue(_billData);
                billNo = ObjectUtils.Object2String(value);
            }

            var timeService = ServiceHelper.GetService<ITimeService>();
            var current = timeService.GetSystemDateTime(_ctx);
            return $"{billNo}_{current.ToString("yyyyMMddHHmmss")}";
        }

        /// <summary>
        /// 检查节点实例是否已完成
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <returns></returns>
        private bool IsFinishActInst(Context ctx, string actInstId)
        {
            // Throws IBPMException when the instance row is missing rather than treating it as
            // finished.
            string sql = @"SELECT FSTATUS FROM T_IBPM_ACTINST WHERE FACTINSTID=@FACTINSTID  ";
            var result = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("FACTINSTID", KDDbType.AnsiString, actInstId));
            if (ListUtils.IsEmpty(result))
            {
                throw new IBPMException(ResManager.LoadKDString("节点实例不存在。", "00222898030037012", SubSystemType.IBPM));
            }
            var status = (ActInstStatus)ObjectUtils.Object2Int(result[0][0], 0);
            // Both Completion and Failed count as finished; every other status lets BuildSteps
            // continue.
            return status == ActInstStatus.Completion || status == ActInstStatus.Failed;

        }

        /// <summary>
        /// 更新节点实例及流程
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        private void UpdateActInst(Context ctx, string actInstId)
        {
            //1.检查所有操作服务实例结果，成功-》完成，失败-》失败，运行中-》运行中
            string sql = @"SELECT T0.FENTRYID,T2.FSTATUS FROM T_IBPM_ACTIONENTRY T0 INNER JOIN T_IBPM_ACTINST T1 ON T0.FID=T1.FACTIONID
LEFT JOIN  T_IBPM_SERVICEINST T2 ON T1.FACTINSTID=T2.FACTINSTID AND T0.FENTRYID=T2.FACTIONENTRYID WHERE T1.FACTINSTID=@FACTINSTID";
            // Starts from every action entry of the instance's action and left joins service
            // instances, so entries never executed get a null status, which Object2Int turns into
            // 0; ToDictionary throws if an entry id appears in two rows.
            var result = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("FACTINSTID", KDDbType.AnsiString, actInstId));
            var status = result.ToDictionary(m => ObjectUtils.Object2String(m["FENTRYID"]), n => (ServiceInstStatus)ObjectUtils.Object2Int(n["FSTATUS"], 0));
            ActInstStatus instStatus = ActInstStatus.Completion;
            // Precedence is Failed, then Processing, then Completion: {Success, Retry} gives
            // Processing, {Success, Failed, Retry} gives Failed, and an empty result gives
            // Completion.
            if (status.Values.ToList().Exists(m => m == ServiceInstStatus.Failed))
            {
                instStatus = ActInstStatus.Failed;
            }
            else if (status.Values.ToList().Exists(m => m == ServiceInstStatus.Running || m == ServiceInstStatus.Retry))
            {
                instStatus = ActInstStatus.Processing;
            }
            else
            {
                instStatus = ActInstStatus.Completion;
            }
            //2.更新到服务实例，如果是轮询休眠，轮询自动处理中状态，如果是立即执行...
            if (instStatus == ActInstStatus.Failed || instStatus == ActInstStatus.Completion)
            {
                UpdateActInstStatus(ctx, actInstId, instStatus);
                DeletePolling(ctx, actInstId);
            }
            else
            {
                UpdateActInstStatus(ctx, actInstId, instStatus);
            }
        }

        /// <summary>
        /// The status is stored as its integer value in string form; FCOMPLETEDDATE is added
        /// through the {0} placeholder only for Completion or Failed, and other statuses fill the
        /// placeholder with an empty string.
        /// </summary>
        private void UpdateActInstStatus(Context ctx, string actInstId, ActInstStatus status)
        {
            var timeService = ServiceHelper.GetService<ITimeService>();
            var current = timeService.GetSystemDateTime(_ctx);
            string sql = @"UPDATE T_IBPM_ACTINST SET FSTATUS=@FSTATUS,FMODIFIERID=@FMODIFIERID,FMODIFYDATE=@FMODIFYDATE {0} WHERE FACTINSTID=@FACTINSTID ";
            var paras = new List<SqlParam>();
            paras.Add(new SqlParam("FSTATUS", KDDbType.AnsiString, ((int)status).ToString()));
            paras.Add(new SqlParam("FMODIFIERID", KDDbType.Int32, ctx.UserId));
            paras.Add(new SqlParam("FMODIFYDATE", KDDbType.DateTime, current));
            if (status == ActInstStatus.Completion || status == ActInstStatus.Failed)
            {
                sql = string.Format(sql, ",FCOMPLETEDDATE=@FCOMPLETEDDATE ");
                paras.Add(new SqlParam("FCOMPLETEDDATE", KDDbType.DateTime, current));
            }
            else
            {
                sql = string.Format(sql, "");
            }
            paras.Add(new SqlParam("FACTINSTID", KDDbType.AnsiString, actInstId));

            DBUtils.Execute(ctx, sql, paras);
        }


        #endregion

        #region 服务实例和服务结果
        /// <summary>
        /// 创建服务实例
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <param name="actionEntryId"></param>
        /// <returns></returns>
        private string CreateServiceInst(Context ctx, string actInstId, string actionEntryId)
        {
            var timeService = ServiceHelper.GetService<ITimeService>();
            var current = timeService.GetSystemDateTime(ctx);
            var svrInst = new ServiceInstance()
            {
                ActInstId = actInstId,
                CreatorId = ctx.UserId,
                CreateDate = current,
                ModifierId = ctx.UserId,
                ModifyDate = current,
                ExecuteCount = 1,
                FailedCount = 0,
                Status = ServiceInstStatus.Running,
                ActionEntryId = actionEntryId
            };
            var result = ServiceHelper.GetService<ISaveService>().Save(ctx, new DynamicObject[] { svrInst.DataEntity });
            if (ListUtils.IsEmpty(result))
            {
                throw new IBPMException(ResManager.LoadKDString("创建服务实例失败。", "00222898030037022", SubSystemType.IBPM));
            }

            return ObjectUtils.Object2String(result[0][0]);
        }

        /// <summary>
        /// 创建服务执行结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="svrInstId"></param>
        /// <param name="status"></param>
        /// <param name="msg"></param>
        private void CreateServiceItem(Context ctx, string actInstId, string svrInstId, ServiceItemStatus status, string msg = "")
        {
            // The message is cut to at most 2000 characters; a blank message leaves FailedMsg
            // unset, and an empty save result throws IBPMException.
            var timeService = ServiceHelper.GetService<ITimeService>();
            var current = timeService.GetSystemDateTime(ctx);
            var svrItem = new ServiceItem()
            {
                SvrInstId = svrInstId,
                ActInstId = actInstId,
                CreatorId = ctx.UserId,
                CreateDate = current,
                Status = status
            };
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(msg))
            {
                svrItem.FailedMsg = StringUtils.SubStr(msg, 0, 2000);
            }

            var result = ServiceHelper.GetService<ISaveService>().Save(ctx, new DynamicObject[] { svrItem.DataEntity });
            if (ListUtils.IsEmpty(result))
            {
                throw new IBPMException(ResManager.LoadKDString("创建服务实例结果失败。", "00222898030037023", SubSystemType.IBPM));
            }
        }

        /// <summary>
        /// 获取服务实例
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <param name="actionEntryId"></param>
        /// <returns></returns>
        private string GetSvrInstId(Context ctx, string actInstId, string actionEntryId)
        {
            // ExecuteScalar returns string.Empty when no row matches, and GetSvrInstIdWithAdd
            // relies on that empty value to create the instance.
            string sql = @"SELECT FSVRINSTID FROM T_IBPM_SERVICEINST WHERE FACTINSTID=@FACTINSTID AND FACTIONENTRYID=@FACTIONENTRYID";
            return DBUtils.ExecuteScalar(ctx, sql, string.Empty, new SqlParam("FACTINSTID", KDDbType.AnsiString, actInstId),
               new SqlParam("FACTIONENTRYID", KDDbType.AnsiString, actionEntryId));
        }

        /// <summary>
        /// 获取服务实例，如果不存在则创建
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <param name="actionEntryId"></param>
        /// <returns></returns>
        private string GetSvrInstIdWithAdd(Context ctx, string actInstId, string actionEntryId)
        {
            // Used by both the execution path and the error paths, so an entry normally keeps one
            // service instance per activity instance across re-runs.
            var svrInstId = GetSvrInstId(ctx, actInstId, actionEntryId);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(svrInstId))
            {
                svrInstId = CreateServiceInst(ctx, actInstId, actionEntryId);
            }

            return svrInstId;
        }

        /// <summary>
        /// 更新服务实例状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="svrInstId"></param>
        /// <param name="status"></param>
        private void UpdateServiceInstStatus(Context ctx, string svrInstId, ServiceInstStatus status)
        {
            // Success sets FCOMPLETEDDATE; Failed sets it and also increments FFAILEDCOUNT in the
            // database; every other status changes only the status, modifier and modify date.
            var timeService = ServiceHelper.GetService<ITimeService>();
            var current = timeService.GetSystemDateTime(_ctx);
            string sql = @"UPDATE T_IBPM_SERVICEINST SET FSTATUS=@FSTATUS,FMODIFIERID=@FMODIFIERID,FMODIFYDATE=@FMODIFYDATE {0} WHERE FSVRINSTID=@FSVRINSTID ";
            var paras = new List<SqlParam>();
            paras.Add(new SqlParam("FSTATUS", KDDbType.AnsiString, ((int)status).ToString()));
            paras.Add(new SqlParam("FMODIFIERID", KDDbType.Int32, ctx.UserId));
            paras.Add(new SqlParam("FMODIFYDATE", KDDbType.DateTime, current));
            if (status == ServiceInstStatus.Success)
            {
                sql = string.Format(sql, ",FCOMPLETEDDATE=@FCOMPLETEDDATE ");
                paras.Add(new SqlParam("FCOMPLETEDDATE", KDDbType.DateTime, current));
            }
            else if (status == ServiceInstStatus.Failed)
            {
                sql = string.Format(sql, ",FCOMPLETEDDATE=@FCOMPLETEDDATE, FFAILEDCOUNT=FFAILEDCOUNT+1");
                paras.Add(new SqlParam("FCOMPLETEDDATE", KDDbType.DateTime, current));
            }
            else
            {
                sql = string.Format(sql, "");
            }
            paras.Add(new SqlParam("FSVRINSTID", KDDbType.AnsiString, svrInstId));

            DBUtils.Execute(ctx, sql, paras);
        }

        /// <summary>
        /// 获取服务实例
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <returns></returns>
        private Dictionary<string, ServiceInstStatus> GetServiceInst(Context ctx, string actInstId)
        {
            string sql = @"SELECT FACTIONENTRYID,FSTATUS FROM T_IBPM_SERVICEINST WHERE FACTINSTID=@FACTINSTID";
            var result = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("FACTINSTID", KDDbType.AnsiString, actInstId));
            // One entry per action entry id; a second service instance row for the same entry
            // makes ToDictionary throw.
            return result.ToDictionary(m => ObjectUtils.Object2String(m["FACTIONENTRYID"]),n=> (ServiceInstStatus)ObjectUtils.Object2Int(n["FSTATUS"], 0));
        }
        #endregion

        #region 错误策略
        /// <summary>
        /// 无重试执行
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <param name="actionEntryId"></param>
        /// <param name="status"></param>
        /// <param name="ex"></param>
        private void DoErrorPolicy(Context ctx, string actInstId, string actionEntryId, ServiceInstStatus status, Exception ex)
        {
            // The full exception text, including the stack trace, is logged as an Error item
            // before the final status is written.
            var svrInstId = GetSvrInstIdWithAdd(ctx, actInstId, actionEntryId);//获取服务实例主键
            CreateServiceItem(ctx, actInstId, svrInstId, ServiceItemStatus.Error, ex.ToString());
            UpdateServiceInstStatus(ctx, svrInstId, status);
        }

        /// <summary>
        /// 重试执行
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <param name="step"></param>
        /// <param name="status"></param>
        /// <param name="ex"></param>
        private void DoErrorPolicyTry(Context ctx, string actInstId, IStepAction step, ServiceInstStatus status, Exception ex)
        {
            // Re-runs DoExecutePolicy up to RetryCount times, with values of zero or less treated
            // as 1. A success logs an extra Success item and returns, leaving the status that
            // DoExecutePolicy wrote. For example, with RetryCount 3, failures on attempts one and
            // two are dropped silently, and only the third failure is logged before the Skip or
            // Continue status is applied.
            var entryId = step.Action.EntryId;
            var svrInstId = GetSvrInstIdWithAdd(ctx, actInstId, entryId);//获取服务实例主键
            var retryCount = step.Action.RetryCount;
            if (retryCount <= 0)
            {
                retryCount = 1;
            }
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    DoExecutePolicy(step);
                    CreateServiceItem(ctx, actInstId, svrInstId, ServiceItemStatus.Success, "");
                    return;

                }
                catch (Exception ex1)
                {
                    if (i < (retryCount - 1))
                    {
                        continue;
                    }
                    CreateServiceItem(ctx, actInstId, svrInstId, ServiceItemStatus.Error, ex1.ToString());
                    break;
                }
            }
            UpdateServiceInstStatus(ctx, svrInstId, status);
        }
        #endregion

        /// <summary>
        /// 解析完成条件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="conditionId"></param>
        /// <returns></returns>
        private bool ParseCompleteCondition(Context ctx, long conditionId)
        {
            // The expression context is built the same way as in ParseStartCondition, but
            // conditionId is used exactly as given.
            BusinessInfo businessInfo = OperateContextUtil.GetActionBusinessInfo(this.OperateContext);
            DynamicObject data = OperateContextUtil.GetActionBillData(this.OperateContext);
            var context = new IBPMExpressionContext(ctx, businessInfo, ExpressionUtils.GetBOSDynamicRow(businessInfo, data));
            context.SetFunctionManage(VariableService.GetFunctionLib(ctx));
            return ExpressionUtils.GetConditionResult(context, conditionId);

        }

        #region 轮询服务
        /// <summary>
        /// 创建轮询实例
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        /// <returns>操作是否继续</returns>
        private bool CreatePolling(Context ctx, string actInstId)
        {
            // The left join returns the instance row together with any existing polling row, so
            // one query answers whether the instance exists, whether it is finished, and whether
            // polling is already registered.
            string sql = @"SELECT T0.FActInstId,T0.FSTATUS,T1.FID FROM T_IBPM_ACTINST T0 LEFT JOIN T_IBPM_Polling T1 ON T0.FActInstId=T1.FActInstId WHERE T0.FActInstId=@FActInstId";
            var result = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("FACTINSTID", KDDbType.AnsiString, actInstId));
            if (ListUtils.IsEmpty(result))
            {
                return false;
            }
            // A row without an activity-instance id is treated like a missing instance.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ObjectUtils.Object2String(result[0][0])))
            {
                return false;
            }
            var actStatus = (ActInstStatus)ObjectUtils.Object2Int(result[0][1], 0);
            // No polling is set up for an instance that is already finished.
            if (actStatus == ActInstStatus.Completion || actStatus == ActInstStatus.Failed)
            {
                return false;
            }
            // A polling record is created only when none exists; re-entries with an existing
            // record return true without touching the schedule.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ObjectUtils.Object2String(result[0][2])))
            {
                var timeService = ServiceHelper.GetService<ITimeService>();
                var current = timeService.GetSystemDateTime(ctx);
                // The serialized parameters carry the context and the operation data so that the
                // polling run can rebuild the operation later.
                var info = new PollingInfo()
                {
                    ActInstId = actInstId,
                    Parameters=KDObjectConverter.SerializeObject(new PollingParameters()
                    {
                        Context=_ctx,
                        ActionData= OperateContextUtil.GetActionOperationData(this.OperateContext)
                    }),
                    CreatorId = ctx.UserId,
                    CreateDate = current
                };
                var saveResult = ServiceHelper.GetService<ISaveService>().Save(ctx, new DynamicObject[] { info.DataEntity });
                if (ListUtils.IsEmpty(saveResult))
                {
                    throw new IBPMException(ResManager.LoadKDString("创建轮询实例失败。", "00222898030037028", SubSystemType.IBPM));
                }

                //通知轮询任务
                sql = @"UPDATE T_BAS_SCHEDULEINFO SET FSTATUS='0' WHERE FSCHEDULEID='61429a6325ca8e'";//指定已创建的轮询任务ID
                // Sets the status of one fixed schedule row to '0' after the polling record has
                // been saved.
                DBUtils.Execute(ctx, sql);
            }

            return true;
        }


        /// <summary>
        /// 删除轮询实例
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="actInstId"></param>
        private void DeletePolling(Context ctx, string actInstId)
        {
            // Removes every polling row for the instance; UpdateActInst calls this once the
            // instance is Completion or Failed.
            string sql = @"DELETE FROM T_IBPM_Polling WHERE FActInstId=@FActInstId";
            DBUtils.Execute(ctx, sql,new SqlParam("FACTINSTID", KDDbType.AnsiString, actInstId));
        }
        #endregion





    }
}
