/*
 * Runs as a scheduled job that works through pending polling records of activity instances. Run
 * reads each polling row joined with its activity instance's action id and bill key, and loads the
 * action models for the distinct action ids in one call. DoBusinessRulePolicy turns each usable
 * row into a BusinessRulePolicy for that row's bill, then hands them all to one
 * BusinessRulePolicyEngine run. When no polling rows exist, the job instead updates a fixed
 * schedule row and stops.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.App.Core.Engine;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.ServicePlugIns
{
    /// <summary>
    /// 轮询计划服务
    /// </summary>
    [HotUpdate]
    public class PollingScheduleService : IScheduleService
    {
        /// <summary>
        /// 后台执行
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="schedule"></param>
        public void Run(Context ctx, Schedule schedule)
        {
            // 查询轮询记录
            var sql = @"SELECT T0.*,T1.FACTIONID,T1.FKEYVALUE FROM T_IBPM_POLLING T0 INNER JOIN T_IBPM_ACTINST T1 ON T0.FACTINSTID=T1.FACTINSTID";
            var lstPolling = DBUtils.ExecuteDynamicObject(ctx, sql);
            if (lstPolling.IsEmpty())
            {
                // The NOT EXISTS test checks the polling table again at update time, so the
                // schedule row changes only if no polling record was added since the query above.
                sql = @"UPDATE T_BAS_SCHEDULEINFO SET FSTATUS='1' WHERE FSCHEDULEID='61429a6325ca8e' AND NOT EXISTS(SELECT 1 FROM T_IBPM_POLLING)";
                DBUtils.Execute(ctx, sql);
                return;
            }
            // Distinct action ids keep the model load to one entry per action even when many
            // polling rows share the same action.
            var lstActionId = lstPolling.Select(m => m["FACTIONID"].Object2String()).Distinct().ToList();

            // 查询节点数据服务
            var lstActionModel = GetActionModels(ctx, lstActionId);
            if (lstActionModel.IsEmpty())
            {
                return;
            }
            DoBusinessRulePolicy(ctx, lstPolling, lstActionModel);
        }

        // 查询节点数据服务
        private List<ActionModel> GetActionModels(Context ctx, List<string> lstActionIds)
        {
            var lstActionModel = ServiceHelper
                .GetService<IViewService>()
                .Load(ctx, lstActionIds.ToArray(),
                    ActionModel.ActionModelType)
                .ToList()
                .ConvertAll(m => new ActionModel(m));

            // An empty load result is replaced by a new empty list, so Run can test the result
            // without a null check.
            if (!lstActionModel.IsEmpty())
            {
                return lstActionModel;
            }
            return new List<ActionModel>();
        }

        // 执行策略
        private void DoBusinessRulePolicy(Context ctx, IEnumerable<DynamicObject> lstPolling,
            List<ActionModel> lstActionModel)
        {
            List<BusinessRulePolicy> lstPolicy = new List<BusinessRulePolicy>();
            foreach (var row in lstPolling)
            {
                var actInstId = row["FACTINSTID"].Object2String();
                var actionId = row["FACTIONID"].Object2String();
                var actionModel = lstActionModel.FirstOrDefault(m => actionId == m.Id);
                // Rows whose action has no model or no entries are skipped, as are rows with blank
                // FPARAMETERS; such rows produce no policy.
                if (actionModel == null || actionModel.ActionEntry.Count == 0)
                {
                    continue;
                }
                var strParams = row["FPARAMETERS"].Object2String();
                if (strParams.IsNullOrEmptyOrWhiteSpace())
                {
                    continue;
                }
                var parameters = KDObjectConverter.DeserializeObject<PollingParameters>(strParams);
                var form = ServiceHelper.GetService<IMetaDataService>().Load(ctx, actionModel.FormId) as FormMetadata;
                var keyValue = row["FKEYVALUE"];
                var lstBillObj = ServiceHelper.GetService<IViewService>()
                    .Load(ctx, new[] {keyValue}, form.BusinessInfo.GetDynamicObjectType());
                // A key value that no longer loads a bill gives a null model, which is still
                // passed on to the operate context.
                var model = lstBillObj.IsEmpty() ? null : lstBillObj[0];

                var option = CommonUtils.CreateOperateContext(parameters.Context, form.BusinessInfo, model,
                    parameters.ActionData, actInstId);
                lstPolicy.Add(new BusinessRulePolicy(option, actionModel));
            }
            // All collected policies run in a single engine call, which also happens when every
            // row was skipped.
            var engine = new BusinessRulePolicyEngine(lstPolicy.ToArray());
            engine.Do();
        }
    }
}
