/*
 * Creates IBPM action records from action templates, and runs the active actions for a form
 * operation on a background worker. CreateFromTemplate loads the template rows and maps each one,
 * with its service entries, to an ActionModel. It saves them all in one call and then clears the
 * IBPM cache region. ExecuteAction gets the ids of actions with status '1' for the form and
 * operation code, and caches them in that same region. It then queues work that loads those
 * actions and the bills named in KeyValues. For each bill, the work writes a behaviour log and
 * runs a rule engine over the actions that have entries.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.OSS.LogModel;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.OSS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.App.Core.Engine;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.IBPM.App.Core.Designer
{
    /// <summary>
    /// 动作配置服务。
    /// </summary>
    public class ActionService : IActionService
    {
        #region IActionService
        /// <summary>
        /// 获取动作设计模型。
        /// </summary>
        /// <param name="ctx">上下文。</param>
        /// <param name="actionId">动作设计主键。</param>
        /// <returns>动作设计模型。</returns>
        public ActionModel GetActionModel(Context ctx, string actionId)
        {
            // Loads a single id. FirstOrDefault gives null when nothing is found, and the 'as'
            // cast gives null when the object is not an ActionModel, so callers must check for
            // null.
            return ServiceHelper.GetService<IViewService>().Load(ctx, new object[] { actionId }, ActionModel.ActionModelType).FirstOrDefault() as ActionModel;
        }

        /// <summary>
        /// 根据模板生成动作。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="templateIds"></param>
        public void CreateFromTemplate(Context ctx, string[] templateIds)
        {
            // The template form's metadata is needed only for its dynamic object type, which tells
            // Load how to read the template rows.
            FormMetadata metadata = ServiceHelper.GetService<IMetaDataService>().Load(ctx, "IBPM_ActionTemplate", true) as FormMetadata;
            DynamicObject[] templates = ServiceHelper.GetService<IViewService>().Load(ctx, templateIds, metadata.BusinessInfo.GetDynamicObjectType());
            List<ActionModel> actions = new List<ActionModel>();
            foreach (DynamicObject template in templates)
            {
                actions.Add(CreateFromTemplate(ctx, template));
            }
            // Every mapped action is saved in a single Save call; an empty template list passes an
            // empty array.
            ServiceHelper.GetService<ISaveService>().Save(ctx, actions.Select(m => m.DataEntity).ToArray());
            // Drops the cached id lists in the IBPM region, so the next GetActionIds call queries
            // T_IBPM_ACTION again instead of returning a list cached before these actions existed.
            CacheUtil.ClearCache(ctx.GetAreaCacheKey(), "IBPM");
        }

        /// <summary>
        /// 根据模板[单据表体]生成动作。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        private ActionModel CreateFromTemplate(Context ctx, DynamicObject template)
        {
            ActionModel action = new ActionModel
            {
                Number = ObjectUtils.Object2String(template["Number"]),
                Name = template["Name"] as LocaleValue,
                Description = template["Description"] as LocaleValue,
                FormId = ObjectUtils.Object2String(template["FormId"]),
                StartConditionId = ObjectUtils.Object2String(template["StartConditionId"]),
                TriggerScene = ObjectUtils.Object2Int(template["TriggerScene"]) == (int)TriggerScene.Operation ? TriggerScene.Operation : TriggerScene.OperationNoCheck,
                OperationCode = ObjectUtils.Object2String(template["OperationCode"]),
                OperationName = template["OperationName"] as LocaleValue,
                CreatorId = ctx.UserId,
                ModifierId = ctx.UserId
            };
            DynamicObjectCollection actionEntries = template["ActionTempEntry"] as DynamicObjectCollection;
            // A template with a missing or empty entry collection still yields an action, but with
            // no entries; ExecuteActions skips such actions, so it never runs.
            if (ListUtils.IsEmpty(actionEntries))
            {
                //模板必须存在服务条目。
                return action;
            }
            List<ActionEntryModel> models = new List<ActionEntryModel>();
            foreach (DynamicObject actionEntry in actionEntries)
            {
                models.Add(CreateEntryFromTemplate(ctx, actionEntry));
            }
            // Entries are added only after all of them have been mapped.
            models.ForEach(m => action.ActionEntry.Add(m));
            return action;
        }

        /// <summary>
        /// 根据模板[服务条目]生成动作子条目。
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="templateEntry"></param>
        /// <returns></returns>
        private ActionEntryModel CreateEntryFromTemplate(Context ctx, DynamicObject templateEntry)
        {
            ActionEntryModel actionEntry = new ActionEntryModel
            {
                ServiceId = ObjectUtils.Object2String(templateEntry["ServiceId"]),
                ServicePara = ObjectUtils.Object2String(templateEntry["ServicePara"]),
                ServiceDescription = templateEntry["ServiceDescription"] as LocaleValue,
                ExecutePolicy = ObjectUtils.Object2Int(templateEntry["ExecutePolicy"]) == (int)ExecutePolicy.Polling ? ExecutePolicy.Polling : ExecutePolicy.Immediate,
                ErrorPolicy = (ErrorPolicy)ObjectUtils.Object2Int(templateEntry["ErrorPolicy"]),
                ConditionType =ObjectUtils.Object2String(templateEntry["ConditionType"]),
                ConditionId = ObjectUtils.Object2Int64(templateEntry["ConditionId"]),
                CompleteCondition = ObjectUtils.Object2Int64(templateEntry["CompleteCondition"]),
                SuccessNotice = ObjectUtils.Object2String(templateEntry["SuccessNotice"]),
                FailedNotice = ObjectUtils.Object2String(templateEntry["FailedNotice"]),
            };
            return actionEntry;
        }

        /// <summary>
        /// 执行具体动作。
        /// </summary>
        /// <param name="ctx">上下文。</param>
        public void ExecuteAction(Context ctx, Kingdee.BOS.Core.Objects.IBPM.ActionOperationData data)
        {
            List<string> lstActionIds = GetActionIds(ctx, data);
            // When no active action matches this form and operation, nothing is queued.
            if (ListUtils.IsEmpty(lstActionIds))
            {
                return;
            }
            // The actions run on the main worker, so this method returns before they finish; the
            // callback logs only a failed result that carries an exception.
            KDThread.MainWorker.QuequeTask(ctx, () => { ExecuteActions(ctx, data, lstActionIds); }, result =>
            {
                if (!result.Success&&result.Exception!=null)
                {
                    Logger.Error("ExecuteAction", "执行动作失败。", result.Exception);
                }
            });
        }

        /// <summary>
        /// 获取执行的动作。
        /// </summary>
        /// <param name="ctx">上下文。</param>
        /// <returns>执行的动作。</returns>
        private List<string> GetActionIds(Context ctx,Kingdee.BOS.Core.Objects.IBPM.ActionOperationData data)
        {
            // One cache entry exists per form id and operation code; for example, form "A" with
            // operation "Save" uses the key "ActionIds_A_Save".
            string cacheKey = "ActionIds_" + data.FormId + "_" + data.OperationCode;
            List<string> lstActionIds = CacheUtil.GetCache(ctx.GetAreaCacheKey(), "IBPM", cacheKey) as List<string>;
            // An empty list is cached as well, since only null triggers the query, so operations
            // without actions skip the database until the IBPM region is cleared.
            if (lstActionIds == null)
            {
                // Only rows whose FBILLSTATUS is '1' are returned; the values are passed as
                // AnsiString parameters.
                string sql = "SELECT FID FROM T_IBPM_ACTION WHERE FBILLSTATUS = '1' AND FFORMID=@FFORMID AND FOPERATIONCODE=@FOPERATIONCODE";

                // 带参数形式执行
                var result = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text,
                     new SqlParam("FFORMID", KDDbType.AnsiString, data.FormId),
                    new SqlParam("FOPERATIONCODE", KDDbType.AnsiString, data.OperationCode));
                // The first column (FID) of each row is converted to a string id.
                lstActionIds = (from m in result select ObjectUtils.Object2String(m[0])).ToList();
                CacheUtil.SetCache(ctx.GetAreaCacheKey(), "IBPM", cacheKey, lstActionIds);
            }
            return lstActionIds;
        }

        /// <summary>
        /// 执行动作。
        /// </summary>
        /// <param name="ctx">上下文。</param>
        /// <param name="data">操作数据。</param>
        /// <param name="lstActionIds">执行的动作。</param>
        private void ExecuteActions(Context ctx, Kingdee.BOS.Core.Objects.IBPM.ActionOperationData data, List<string> lstActionIds)
        {
            var viewService = ServiceHelper.GetService<IViewService>();
            // The actions are loaded once and shared by every bill below.
            DynamicObject[] actions = viewService.Load(ctx,
                lstActionIds.ToArray(),
                ActionModel.ActionModelType);

            string formId = data.FormId;
            // KeyValues holds comma-separated bill keys, and empty parts are dropped; for example,
            // "100,,101" gives two ids.
            string[] bizObjectIds = data.KeyValues.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            FormMetadata metaData = (FormMetadata)ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId, true);
            BusinessInfo bizInfo = metaData.BusinessInfo;
            // All bills are loaded in one call, and each one is then processed separately with the
            // same action set.
            DynamicObject[] billDatas = viewService.Load(ctx, bizObjectIds, bizInfo.GetDynamicObjectType());
            foreach (DynamicObject billData in billDatas)
            {
                this.ExecuteActions(ctx, bizInfo, billData, data, actions);
            }
        }

        /// <summary>
        /// 执行动作[规则引擎处理]。
        /// </summary>
        /// <param name="ctx">上下文。</param>
        /// <param name="bizInfo">单据业务元数据。</param>
        /// <param name="billData">单据数据。</param>
        /// <param name="actions">动作列表。</param>
        private void ExecuteActions(Context ctx, BusinessInfo bizInfo, DynamicObject billData, Kingdee.BOS.Core.Objects.IBPM.ActionOperationData data, DynamicObject[] actions)
        {
            //实现OSS-埋点日志-支撑用户行为分析需求  获取操作账号、国家地区信息、单据tag、页面类型 ,时区信息,userBehaviorLog
            WriteUserBehaviorLog(ctx, bizInfo, data);
            // One operate context is built per bill and shared by every policy created for that
            // bill.
            var option = CommonUtils.CreateOperateContext(ctx, bizInfo, billData, data, string.Empty);
            List<BusinessRulePolicy> policies = new List<BusinessRulePolicy>();
            for (int i = 0; i < actions.Length; i++)
            {
                DynamicObject dynamicObject = actions[i];
                ActionModel actionModel = new ActionModel(dynamicObject);
                // Actions without service entries produce no policy.
                if (actionModel.ActionEntry.Count == 0)
                {
                    continue;
                }
                policies.Add(new BusinessRulePolicy(option, actionModel));
            }
            // The engine is built even when no policy was added, in which case it gets an empty
            // array.
            BusinessRulePolicyEngine engine = new BusinessRulePolicyEngine(policies.ToArray());
            engine.Do();
        }

        /// <summary>
        /// 仅执行一次，然后存起来
        /// </summary>
        private static string sProductVersion = string.Empty;
        /// <summary>
        /// Set together with sProductVersion only while the version is blank; after that, both
        /// static values are reused by every later call in the process.
        /// </summary>
        private static bool sOSLogServiceIsOpen = false;
        /// <summary>
        /// Sends one user behaviour record per bill to the OSS log service, when that service is
        /// switched on for object type 173.
        /// </summary>
        private static void WriteUserBehaviorLog(Context ctx, BusinessInfo bizInfo, Kingdee.BOS.Core.Objects.IBPM.ActionOperationData data)
        {
            try
            {
                int objectType = 173; // 单据类型:173:IBPM动作设计
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(sProductVersion))
                {
                    // If the returned version is blank, both values are fetched again on the next
                    // call.
                    sProductVersion = ServiceFactory.GetDataCenterService(ctx).GetProductVersion(ctx);
                    sOSLogServiceIsOpen = ServiceHelper.GetService<IOSLogService>().IsOpen(ctx, LogType.UserBehaviorLog, objectType);
                }
                // When the log service is off, nothing else in this method runs.
                if (!sOSLogServiceIsOpen)
                {
                    return;
                }
                // A string that does not start with '-' gets a '+' prefix, so "08:00:00" is logged
                // as "+08:00:00" and "-05:00:00" stays as it is.
                string utcStr = ctx.CurrentUserTimeZone.UtcOffset.ToString();
                UserBehaviorLog log = new UserBehaviorLog(objectType, ctx.KDPassportId, bizInfo.GetForm().Id, "", data.OperationCode, 1, "")
                {
                    ErpUserName = ctx.UserName,
                    GDCID = ctx.GDCID,
                    DBID = ctx.DBId,
                    DBName = ctx.DataCenterName,
                    TimeZone = utcStr.StartsWith("-") ? utcStr : "+" + utcStr,
                    ProductVersion = sProductVersion,
                    ObjectTypeName = bizInfo.GetForm().Name,
                    OperateType = data.OperationId.ToString(),
                    OperateName = data.OperationCode,
                    ClientIP = ctx.ClientInfo == null ? "" : ctx.ClientInfo.IpAddress,
                    PrePageId = "",
                };
                // Any exception anywhere in this method is caught and discarded by the empty catch
                // below, so a logging failure does not stop the rule engine that runs after it.
                ServiceHelper.GetService<IOSLogService>().Put(ctx, log);
            }
            catch
            {
            }
        }


        #endregion
    }
}
