/*
 * Decides whether a step action's condition group passes. It loads the group record for the
 * action's ConditionId and turns its custom-condition entries into ConditionGroupRow objects. Each
 * row is checked either against the triggering bill or against bills of another form found through
 * business-flow tracking. ConditionGroupLogicParse then combines the row results, brackets and
 * logic into one expression, which is evaluated to a boolean. ParseCondition must run first,
 * because it fills Ctx, SrcBusinessInfo and SrcBillData, which every later step reads. A
 * ConditionId of zero, or a group with no usable rows, passes; caught exceptions are logged and
 * give false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Condition;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Util;
using Kingdee.BOS.WebApi.FormService;
using Kingdee.BOS.Resource;
using System.Data;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Log;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Condition;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.IBPM.App.Core.Common;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    public class ConditionGroupExecutor : AbstractConditionExecutor
    {
        /// <summary>
        /// Property keys read from each custom-condition entry row in GetCustomizeConditions.
        /// </summary>
        private const string P_ConditionLeftBracket = "LeftBracket";

        private const string P_ConditionRightBracket = "RightBracket";

        private const string P_ConditionValidateValue = "ConditionValue";

        private const string P_ConditionLogic = "Logic";

        /// <summary>
        /// Filled by ParseCondition with the triggering bill. It serves as the target for same-form
        /// rows and as the starting point for flow tracking on cross-form rows.
        /// </summary>
        public DynamicObject SrcBillData { get; set; }

        public BusinessInfo SrcBusinessInfo { get; set; }

        public Context Ctx { get; set; }

        public ConditionGroupExecutor(OperateOption context, ActionEntryModel action) : base(context, action)
        {

        }

        /// <summary>
        /// 分析条件
        /// </summary>
        /// <returns></returns>
        public override bool ParseCondition()
        {
            this.Ctx = OperateContextUtil.GetBOSContext(this.OperateContext);
            this.SrcBusinessInfo = OperateContextUtil.GetActionBusinessInfo(this.OperateContext);
            this.SrcBillData = OperateContextUtil.GetActionBillData(this.OperateContext);
            return this.GetLaunchConditionGroupResult();
        }

        private bool GetLaunchConditionGroupResult()
        {
           

            // Loads the group through the "IBPM_ConditionGroup" form metadata and reads the first
            // loaded object.
            if (this.Action.ConditionId == 0)
            {
                // 没有选则条件
                return true;
            }

            try
            {
                // 获取条件分组
                var viewService = ServiceHelper.GetService<IViewService>();
                
                var metaDataService = ServiceHelper.GetService<IMetaDataService>();
                //获取条件分组的表单元数据
                FormMetadata formMetadata = metaDataService.Load(Ctx, "IBPM_ConditionGroup", true) as FormMetadata;
                BusinessInfo businessInfo = formMetadata.BusinessInfo;

                DynamicObject[] conditionGroup = viewService.Load(Ctx, new Object[] { Action.ConditionId }, businessInfo.GetDynamicObjectType());

                //获取条件分组单据头自定义条件分录
                List<ConditionGroupRow> customizeConditions = this.GetCustomizeConditions(conditionGroup[0]);
                if (customizeConditions.Count == 0)
                {
                    return true;
                }

                return this.EvaluateConditionGroupToBool(customizeConditions);
            }
            catch (Exception ex)
            {
                // Any failure while loading or evaluating is logged with the source form id and
                // falls through to false, so an error never lets the group pass.
                Logger.Error("GetLaunchConditionGroupResult", "执行决策条件分组条件出现异常。FormId:" + this.SrcBusinessInfo.GetForm().Id, ex);
            }

            return false;
        }

        //主实体-》分录实体-》分录ID list
        private Dictionary<string, List<Id>> GetIdList(List<BusinessFlowInstance> instances, Dictionary<string, Entity> targetTableNames)
        {
            // Puts the id of every instance's first node and all of its child nodes into one list.
            // It then groups those ids under each entry entity whose table name matches the id's
            // Tbl, ignoring case. Tables with no matching ids get no key; for example, nodes in
            // T_A and T_B with only T_A among the entities give one key, T_A.
            var rsltDic = new Dictionary<string, List<Id>>();
            var idList = new List<Id>();
            foreach (var instance in instances)
            {
                if (instance.FirstNode != null)
                {
                    idList.Add(instance.FirstNode.Id);
                }
                if (instance.FirstNode != null && instance.FirstNode.AllChildNodes.Count > 0)
                {
                    foreach (var child in instance.FirstNode.AllChildNodes)
                    {
                        idList.Add(child.Id);
                    }
                }
            }

            //遍历每个实体，如果实体和id的实体编码相同，则放在一起

            foreach (var tabItem in targetTableNames)
            {
                var filterItems = idList.Where(p => p.Tbl.EqualsIgnoreCase(tabItem.Key)).ToList();
                if (filterItems.Count > 0)
                {
                    rsltDic[tabItem.Key] = filterItems;
                }
            }

            return rsltDic;
        }

        /// <summary>
        /// 分析自定义条件
        /// </summary>
        /// <param name="conditionGroupRows"></param>
        /// <returns></returns>
        private bool EvaluateConditionGroupToBool(List<ConditionGroupRow> conditionGroupRows)
        {
            // Sets each row's ConditionResult in the loop, then combines all rows. It returns
            // false for null or empty input, for a blank combined expression, or when any
            // exception is caught.
            bool bReturn = false;
            if (conditionGroupRows == null || conditionGroupRows.Count == 0)
            {
                return bReturn;
            }
            try
            {
                // 通过条件分组获取自定义的条件
                var viewService = ServiceHelper.GetService<IViewService>();

                
                List<LoadInstancesByCrossEntityIdArgs> parameters = null;
                var instances = new List<BusinessFlowInstance>();
                foreach (var conditionRow in conditionGroupRows)
                {
                    //表单ID                    
                    var targetFormId = ObjectUtils.Object2String(conditionRow.ConditionData["FTagetForm_Id"]);
                    //获取目标单据的表单元数据
                    var metaDataService = ServiceHelper.GetService<IMetaDataService>();
                    FormMetadata form = metaDataService.Load(Ctx, targetFormId, true) as FormMetadata;
                    BusinessInfo dbInfo = form.BusinessInfo;

                    // For a same-form row, ConditionResult is true when the expression result
                    // equals ValidateValue. For example, an expression that yields false with
                    // ValidateValue false gives true.
                    if (targetFormId.EqualsIgnoreCase(this.SrcBusinessInfo.GetForm().Id))
                    {
                        //目标单=本体单
                        var expContext = new IBPMExpressionContext(Ctx, this.SrcBusinessInfo, ExpressionUtils.GetBOSDynamicRow(this.SrcBusinessInfo, this.SrcBillData));

                        bool bResult = this.GetConditionResult(expContext, conditionRow);

                        conditionRow.ConditionResult = bResult == conditionRow.ValidateValue;
                    }
                    else
                    {
                        //目标单<>本体单
                        var trackAllFlowService = ServiceFactory.GetTrackAllFlowService(this.Ctx);
                        // Tracking data is loaded once, on the first row that targets another
                        // form, and the collected instances are reused by every later such row.
                        if (parameters == null)
                        {
                            parameters = trackAllFlowService.LoadInstancesByCrossEntityIdArgs(this.Ctx,
                            this.SrcBusinessInfo, this.SrcBillData);

                            foreach (var parameter in parameters)
                            {
                                var result = trackAllFlowService.GetInstanceByCrossEntity(this.Ctx, parameter);
                                instances.AddRange(result);
                            }
                        }
                        // When there are no tracked instances, the row is logged and skipped, and
                        // its ConditionResult is left unchanged.
                        if (instances.Count == 0)
                        {
                            Logger.Info("EvaluateConditionGroupToBool", "执行决策条件分组条件获取业务流程实例为空。ConditionId:" + conditionRow.ConditionId);
                            continue;
                        }

                        // The root entity supplies the head primary-key column that GetBillIdList
                        // selects to turn entry ids into bill ids.
                        var headEntity = dbInfo.Entrys[0]; //目标单头单体单据只有一个根实体

                        //目标单实体
                        var entryEntities = dbInfo.Entrys.Where(p => p is EntryEntity && !(p is SubEntryEntity)).ToDictionary(p => p.TableName, p => p, StringComparer.OrdinalIgnoreCase);

                        // Entry entities, excluding sub-entries, are keyed by table name ignoring
                        // case, so each key returned by GetIdList can look up its entity in the
                        // loop below.
                        var entityAndIds = this.GetIdList(instances, entryEntities);
                        List<Int64> trackAllBillIds = new List<Int64>();
                        //获取 单据ID-》分录ID
                        foreach (var item in entityAndIds)
                        {
                            var entryIds = item.Value.Select(p => p.EId).ToList();
                            trackAllBillIds.AddRange(this.GetBillIdList(entryIds, headEntity, entryEntities[item.Key]));
                        }

                        // The same bill can be reached from several entry rows or tables, so the
                        // bill ids are de-duplicated before the target bills are loaded in one
                        // call.
                        DynamicObject[] objs = viewService.Load(Ctx, trackAllBillIds.Distinct().Select(p => (Object)p).ToArray(), dbInfo.GetDynamicObjectType());
                        // The row passes as soon as any loaded bill gives a result equal to
                        // ValidateValue. For example, with ValidateValue true and bills yielding
                        // false, true, false, the loop stops at the second bill with
                        // ConditionResult true; if no bill matches, the row ends false.
                        foreach (var obj in objs)
                        {
                            var expContext = new IBPMExpressionContext(Ctx, dbInfo, ExpressionUtils.GetBOSDynamicRow(dbInfo, obj));
                            conditionRow.ConditionResult = this.GetConditionResult(expContext, conditionRow);

                            //只要遇到任何一个动态对象满足表达式那么就跳出这个循环
                            if (conditionRow.ValidateValue == conditionRow.ConditionResult)
                            {
                                conditionRow.ConditionResult = true;
                                break;
                            }
                            conditionRow.ConditionResult = false;
                        }

                    }
                }

                //根据逻辑组合条件
                ConditionGroupLogicParse logicParse = new ConditionGroupLogicParse(conditionGroupRows);
                // Parse runs only after every row has been evaluated. Its Expression is evaluated
                // with a plain BOSExpressionContext, and a blank Expression leaves the result
                // false.
                logicParse.Parse();
                if (!string.IsNullOrWhiteSpace(logicParse.Expression))
                {
                    var context = new BOSExpressionContext(Ctx);
                    bReturn = ExpressionUtils.EvaluateToBool(context, logicParse.Expression);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("EvaluateConditionGroupToBool", "执行决策条件分组条件出现异常。FormId:" + this.SrcBusinessInfo.GetForm().Id, ex);
            }

            return bReturn;
        }

        /// <summary>
        /// 获取结果
        /// </summary>
        /// <param name="expContext"></param>
        /// <param name="conditionRow"></param>
        /// <returns></returns>
        private bool GetConditionResult(IBPMExpressionContext expContext, ConditionGroupRow conditionRow)
        {
            // An empty FCondition counts as passing. Otherwise the stored JSON is deserialized
            // into a RuleExpression and evaluated in the given context. Any failure is rethrown as
            // an IBPMException carrying only the message, which the caller catches and turns into
            // a false group result.
            if (this.Action.ConditionId == 0)
            {
                // 没有选则条件
                return true;
            }

            try
            {
                var exp = ObjectUtils.Object2String(conditionRow.ConditionData["FCondition"]);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(exp))
                {
                    return true;
                }

                //条件条件
                var ruleExpression = Kingdee.BOS.JSON.KDObjectConverter.DeserializeObject<RuleExpression>(exp);

                return ExpressionUtils.GetConditionResult(expContext, ruleExpression);
            }
            catch (Exception ex)
            {
                throw new IBPMException(ex.Message);
            }
        }

        /// <summary>
        ///  entryIds->billIds
        /// </summary>
        /// <param name="entryIds"></param>
        /// <returns></returns>
        private List<long> GetBillIdList(List<long> entryIds, Entity headEntity, Entity entryEntity)
        {
            // Maps entry ids to their parent bill ids by selecting the head key column from the
            // entry table, with a query shape chosen by count. One id uses a single parameter; up
            // to 30 ids are written as numbers into an IN list; more go through an Int64 array
            // parameter combined with the SQL built by StringUtils.GetSqlWithCardinality. One row
            // is read per matching entry, so a bill can repeat.
            List<long> billIds = new List<long>();
            string sql = String.Empty;
            SqlParam sqlParam = null;
            if (entryIds.Count == 1)
            {
                sql = String.Format("SELECT {0} FROM {1} WHERE {2}=@EntryId",
                     headEntity.EntryPkFieldName,
                     entryEntity.TableName,
                     entryEntity.EntryPkFieldName);
                sqlParam = new SqlParam("@EntryId", KDDbType.Int64, entryIds[0]);
            }
            else if (entryIds.Count <= 30)
            {
                sql = String.Format("SELECT {0} FROM {1} WHERE {2} IN({3})",
                     headEntity.EntryPkFieldName,
                     entryEntity.TableName,
                     entryEntity.EntryPkFieldName,
                     String.Join(",", entryIds));
            }
            else
            {
                string strSql = StringUtils.GetSqlWithCardinality(entryIds.Distinct().Count(), "@EntryIds", 1, false);
                sql = String.Format("SELECT {0} FROM {1} WHERE EXISTS ({2}  WHERE FID = {1}.{3});",
                     headEntity.EntryPkFieldName,
                     entryEntity.TableName,
                     strSql,
                     entryEntity.EntryPkFieldName);
                sqlParam = new SqlParam("@EntryIds", KDDbType.Int64Array, entryIds.Distinct().ToArray());
            }
            // Disposing in finally releases the reader even if converting a value throws.
            IDataReader rs = DBUtils.ExecuteReader(this.Ctx, sql, sqlParam);
            try
            {
                while (rs.Read())
                {
                    billIds.Add(Convert.ToInt64(rs[headEntity.EntryPkFieldName]));
                }
            }
            finally
            {
                if (rs != null)
                {
                    rs.Dispose();
                }
            }
            return billIds;
        }

        /// <summary>
        /// 获取单据头的自定义条件分录
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private List<ConditionGroupRow> GetCustomizeConditions(DynamicObject obj)
        {
            // Builds one ConditionGroupRow for each entry row whose ConditionID reference is set.
            // Entries without that reference are dropped, so the group can have fewer rows than
            // entries.
            List<ConditionGroupRow> rows = new List<ConditionGroupRow>();
            DynamicObjectCollection entryRows = obj["EntityCustCondition"] as DynamicObjectCollection;
            int conditionCount = entryRows.Count;
            if (conditionCount == 0)
            {
                return rows;
            }


            List<object> conditionIds = new List<object>();

            for (int i = 0; i < conditionCount; i++)
            { //遍历每条分录 
                var objTmpRow = entryRows[i];
                //读条件条列
                var condObj = objTmpRow["ConditionID"] as DynamicObject;
                if (condObj != null)
                {
                    ConditionGroupRow conditionRow = new ConditionGroupRow();
                    conditionRow.LeftBracket = Convert.ToString(objTmpRow[P_ConditionLeftBracket]); //左括号
                    conditionRow.ConditionId = Convert.ToString(condObj["Id"]);//条件ID                        
                    conditionRow.RightBracket = Convert.ToString(objTmpRow[P_ConditionRightBracket]); //右括号
                    // A stored ConditionValue of 0 means the condition is expected to be true; any
                    // other number expects false.
                    conditionRow.ValidateValue = Convert.ToInt32(objTmpRow[P_ConditionValidateValue]) == 0; //验证值，默认是True

                    // Logic is assigned only when the cell is non-blank; otherwise the row keeps
                    // the default Logic of ConditionGroupRow.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(Convert.ToString(objTmpRow[P_ConditionLogic])))
                    {

                        conditionRow.Logic = (ConditionLogic)Convert.ToInt32(objTmpRow[P_ConditionLogic]); //逻辑运算
                    }

                    rows.Add(conditionRow);

                    conditionIds.Add(condObj["Id"]);
                }
            }

            //获取条件条列
            if (rows.Count == 0)
            {
                return rows;
            }

            // All referenced conditions are loaded in one call by distinct id from the
            // "IBPM_Condition" form and matched back by id string. A row whose condition is not
            // returned gets no ConditionData.
            var viewService = ServiceHelper.GetService<IViewService>();
            var metaDataService = ServiceHelper.GetService<IMetaDataService>();
            //条件单据的表单元数据
            FormMetadata form = metaDataService.Load(Ctx, "IBPM_Condition", true) as FormMetadata;
            BusinessInfo dbInfo = form.BusinessInfo;
            var results = viewService.Load(Ctx, conditionIds.Distinct().ToArray(), dbInfo.GetDynamicObjectType());
            var objDic = results.ToDictionary(p => Convert.ToString(p["Id"]));

            foreach (var item in rows)
            {
                if (objDic.ContainsKey(item.ConditionId))
                {
                    item.ConditionData = objDic[item.ConditionId];
                }
            }
            return rows;
        }
    }
}
