/*
 * Server-side operation plug-ins for business strategy records: delete, save, disable and enable.
 * Each one clears the "IBPM" cache of the current area when the operation transaction ends, so
 * readers of that cache see the changed strategies. The delete plug-in also registers
 * ActionDeleteValidator, which fails strategies that already have instance records. The save
 * plug-in throws when any polling execution entry lacks a usable completion condition.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.ComponentModel;

namespace Kingdee.BOS.IBPM.App.Core.ServicePlugIns
{
    /// <summary>
    /// 智能业务策略删除服务端插件
    /// </summary>
    [Description("智能业务策略删除服务端插件"), HotUpdate]
    public class ActionDeleteServicePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 添加操作校验器
        /// </summary>
        /// <param name="e">参数</param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            base.OnAddValidators(e);

            // Registered here so that bills whose strategies still have instance records fail
            // validation for this delete.
            e.Validators.Add(new ActionDeleteValidator());
        }

        /// <summary>
        /// 结束操作事务
        /// </summary>
        /// <param name="e">Args</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);

            // The cache is cleared after the base handling of the ended transaction; the same call
            // ends the save, disable and enable plug-ins.
            CacheUtil.ClearCache(Context.GetAreaCacheKey(), "IBPM");
        }
    }

    /// <summary>
    /// 智能业务策略保存服务端插件
    /// </summary>
    [Description("智能业务策略保存服务端插件"), HotUpdate]
    public class ActionSaveServicePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// Validates polling settings before the save runs. Any failure throws a KDException, which
        /// stops the loop and the save at the first offending entry.
        /// </summary>
        public override void BeforeDoSaveExecute(BeforeDoSaveExecuteEventArgs e)
        {
            if (ListUtils.IsEmpty(e.DataEntities))
            {
                return;
            }

            foreach (DynamicObject bill in e.DataEntities)
            {
                // Bills without the execution entry, or with an empty one, have nothing to check
                // and are skipped.
                if (!DynamicObjectUtils.Contains(bill, "ActionEntry"))
                {
                    continue;
                }

                // 策略执行设置
                DynamicObjectCollection executions = bill["ActionEntry"] as DynamicObjectCollection;
                if (ListUtils.IsEmpty(executions))
                {
                    continue;
                }

                // Only entries whose ExecutePolicy converts to the Polling value are checked; a
                // missing or non-numeric policy converts to 0.
                foreach (DynamicObject execution in executions)
                {
                    // 执行策略为轮询
                    if (ObjectUtils.Object2Int(execution["ExecutePolicy"], 0) == (int)Kingdee.BOS.IBPM.Model.Designer.ExecutePolicy.Polling)
                    {
                        // 结束条件必须存在
                        if (!DynamicObjectUtils.Contains(execution, "CompleteCondition_Id"))
                        {
                            throw new KDException("IBPM", ResManager.LoadKDString("轮询必须设置结束条件。", "00225941000030474", Kingdee.BOS.Resource.SubSystemType.IBPM));
                        }

                        // Four checks run in turn, all with the same message: the condition
                        // reference field exists, its id is positive (null or non-numeric gives
                        // 0), its stored content is not blank, and the deserialized RuleExpression
                        // has a non-blank compiled expression.
                        long completeConditionId = ObjectUtils.Object2Int64(execution["CompleteCondition_Id"], 0);
                        if (completeConditionId <= 0)
                        {
                            throw new KDException("IBPM", ResManager.LoadKDString("轮询必须设置结束条件。", "00225941000030474", Kingdee.BOS.Resource.SubSystemType.IBPM));
                        }

                        string completeConditionContent = Utils.ExpressionUtils.GetConditionContent(Context, completeConditionId);
                        if (string.IsNullOrWhiteSpace(completeConditionContent))
                        {
                            throw new KDException("IBPM", ResManager.LoadKDString("轮询必须设置结束条件。", "00225941000030474", Kingdee.BOS.Resource.SubSystemType.IBPM));
                        }

                        // The condition content is read as a serialized RuleExpression; only a
                        // non-blank CompiledExpression counts as a usable end condition for
                        // polling.
                        var condt = Kingdee.BOS.JSON.KDObjectConverter.DeserializeObject<Kingdee.BOS.IBPM.Model.Element.RuleExpression>(completeConditionContent);
                        if (string.IsNullOrWhiteSpace(condt.CompiledExpression))
                        {
                            throw new KDException("IBPM", ResManager.LoadKDString("轮询必须设置结束条件。", "00225941000030474", Kingdee.BOS.Resource.SubSystemType.IBPM));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 结束操作事务
        /// </summary>
        /// <param name="e">Args</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);

            CacheUtil.ClearCache(Context.GetAreaCacheKey(), "IBPM");
        }
    }

    /// <summary>
    /// 智能业务策略停用服务端插件
    /// </summary>
    [Description("智能业务策略停用服务端插件"), HotUpdate]
    public class ActionDisableServicePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 结束操作事务
        /// </summary>
        /// <param name="e">Args</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);

            CacheUtil.ClearCache(Context.GetAreaCacheKey(), "IBPM");
        }
    }

    /// <summary>
    /// 智能业务策略启用服务端插件
    /// </summary>
    [Description("智能业务策略启用服务端插件"), HotUpdate]
    public class ActionEnableServicePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 结束操作事务
        /// </summary>
        /// <param name="e">Args</param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            base.EndOperationTransaction(e);

            CacheUtil.ClearCache(Context.GetAreaCacheKey(), "IBPM");
        }
    }

}
