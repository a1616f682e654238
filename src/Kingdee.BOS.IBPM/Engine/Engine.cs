/*
 * Runs business rules in layers. The engine runs each policy in order, each policy builds its
 * steps and runs them one by one, and each step can build a condition executor to decide whether
 * it applies. A policy routes a step's exception according to that step's error policy and stops
 * the remaining steps when a service is still running or is waiting to retry. Alongside this, the
 * file declares the service job handler contract and the custom condition plug-in contract. It
 * also holds CustomizeLogicParse, which turns the rows filled by that plug-in into a textual
 * True/False expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.IBPM.Engine
{
    /// <summary>
    /// 条件执行器
    /// </summary>
    public interface IConditionExecutor
    {
        bool ParseCondition();
    }

    /// <summary>
    /// 条件执行器基类
    /// </summary>
    public abstract class AbstractConditionExecutor : IConditionExecutor
    {
        /// <summary>
        /// Keeps the operate option and the action entry so that subclasses can evaluate the
        /// condition against them.
        /// </summary>
        protected AbstractConditionExecutor(OperateOption context, ActionEntryModel action)
        {
            OperateContext = context;
            Action = action;
        }

        public OperateOption OperateContext { get; }

        public ActionEntryModel Action { get; }

        public abstract bool ParseCondition();
    }

    /// <summary>
    /// 步骤动作：一个服务条目
    /// </summary>
    public interface IStepAction
    {
        ActionEntryModel Action { get; }

        bool ParseCondition();

        void Do();

        void AfterConditionFalseExecute();
    }

    /// <summary>
    /// 步骤动作基类
    /// </summary>
    public abstract class AbstractStepAction<TExecutor> : IStepAction where TExecutor : IConditionExecutor
    {
        protected AbstractStepAction(OperateOption context, ActionEntryModel action)
        {
            OperateContext = context;
            Action = action;
        }

        public OperateOption OperateContext { get; }

        public ActionEntryModel Action { get; }

        /// <summary>
        /// Called afresh on every ParseCondition, so no executor state carries over between
        /// evaluations.
        /// </summary>
        public abstract TExecutor CreateConditionExecutor();

        /// <summary>
        /// 执行条件是否成立
        /// </summary>
        public bool ParseCondition()
        {
            return CreateConditionExecutor().ParseCondition();
        }

        /// <summary>
        /// Runs the action without checking the condition, so any caller that needs the condition
        /// must call ParseCondition first.
        /// </summary>
        public void Do()
        {
            Execute();
        }

        protected abstract void Execute();

        /// <summary>
        /// 条件不成立后
        /// </summary>
        public virtual void AfterConditionFalseExecute()
        {
        }
    }

    /// <summary>
    /// 业务规则策略：按顺序执行步骤，异常交给错误策略
    /// </summary>
    public abstract class AbstractBusinessRulePolicy
    {
        protected AbstractBusinessRulePolicy(OperateOption context, ActionModel rule)
        {
            OperateContext = context;
            Rule = rule;
        }

        public OperateOption OperateContext { get; }

        public ActionModel Rule { get; }

        protected abstract IStepAction[] BuildSteps();

        /// <summary>
        /// Defaults to true, and Do never calls it, so the start condition applies only when a
        /// caller checks it.
        /// </summary>
        public virtual bool ParseStartCondition()
        {
            return true;
        }

        protected abstract void DoExecutePolicy(IStepAction step);

        protected abstract void DoErrorPolicy(IStepAction step, Exception ex);

        protected abstract ServiceInstStatus GetServiceResult(IStepAction step);

        protected virtual void AfterDo()
        {
        }

        /// <summary>
        /// 执行：放弃提交事务、中断执行且回滚事务时异常中止动作并抛给调用方；
        /// 服务仍在运行或轮询重试时，后续步骤暂不执行。
        /// </summary>
        public void Do()
        {
            IStepAction[] steps = BuildSteps();
            // With no steps, the method returns before AfterDo, so AfterDo runs only when at least
            // one step exists.
            if (steps == null || steps.Length == 0)
            {
                return;
            }
            foreach (IStepAction step in steps)
            {
                try
                {
                    DoExecutePolicy(step);
                }
                catch (Exception ex)
                {
                    // For these two error policies the exception is rethrown with its stack kept,
                    // which skips the remaining steps and AfterDo. Any other failure goes to
                    // DoErrorPolicy, and the loop continues.
                    if (step.Action.ErrorPolicy == ErrorPolicy.放弃提交事务 || step.Action.ErrorPolicy == ErrorPolicy.中断执行且回滚事务)
                    {
                        throw;
                    }
                    DoErrorPolicy(step, ex);
                }
                // The status is checked even after a handled error, so a failed step can still
                // halt the following steps.
                ServiceInstStatus status = GetServiceResult(step);
                if (status == ServiceInstStatus.Running || status == ServiceInstStatus.Retry)
                {
                    // Leaving the loop early still reaches AfterDo, unlike the rethrow above.
                    break;
                }
            }
            AfterDo();
        }
    }

    /// <summary>
    /// 业务规则引擎：依次执行策略
    /// </summary>
    public class BusinessRulePolicyEngine
    {
        private readonly AbstractBusinessRulePolicy[] _policies;

        public BusinessRulePolicyEngine(AbstractBusinessRulePolicy[] policies)
        {
            // A null array becomes an empty one, so Do then does nothing.
            _policies = policies ?? new AbstractBusinessRulePolicy[0];
        }

        public void Do()
        {
            // Policies run in array order, and an exception from one policy stops every policy
            // after it.
            foreach (AbstractBusinessRulePolicy policy in _policies)
            {
                policy.Do();
            }
        }
    }
}

namespace Kingdee.BOS.IBPM.ServiceHandler
{
    /// <summary>
    /// 服务作业执行结果
    /// </summary>
    public class ExecuteJobResult
    {
        /// <summary>
        /// Reports the outcome of Execute as a success flag and a message.
        /// </summary>
        public bool IsSuccess { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// 服务作业处理器
    /// </summary>
    public interface IServiceJobHandler
    {
        void Initialize(OperateOption ctx);

        void BeforeExecute();

        ExecuteJobResult Execute();

        void AfterExecute();
    }
}

namespace Kingdee.BOS.IBPM.PlugInDefine
{
    using Kingdee.BOS.IBPM.App.Core.Utils;

    /// <summary>
    /// 自定义条件执行插件：为每行写入 Result
    /// </summary>
    public interface ICustomizeConditionExecutorPlugIn
    {
        /// <summary>
        /// The plug-in is expected to set Result on every row, and CustomizeLogicParse reads those
        /// values afterwards.
        /// </summary>
        void Execute(IBPMExpressionContext expressionCtx, List<CustomizeConditionRow> rows);
    }
}

namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    /// <summary>
    /// 自定义条件逻辑解析：括号、结果、逻辑组成表达式
    /// </summary>
    internal class CustomizeLogicParse
    {
        private readonly List<CustomizeConditionRow> _rows;

        public CustomizeLogicParse(List<CustomizeConditionRow> rows)
        {
            _rows = rows ?? new List<CustomizeConditionRow>();
        }

        /// <summary>
        /// Rows ("(", true, "", "AND") and ("", false, ")", "OR") give "( True AND" and "False )",
        /// joined as "( True AND False )". The last row's Logic is ignored, any value other than OR
        /// counts as AND, and no rows give "".
        /// </summary>
        public string ParseExpression()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < _rows.Count; i++)
            {
                CustomizeConditionRow row = _rows[i];
                // Null brackets format as empty text, and the Trim removes the spaces they would
                // leave at the edges of each part.
                string part = string.Format("{0} {1} {2}", row.LeftBracket, row.Result ? "True" : "False", row.RightBracket).Trim();
                if (i < _rows.Count - 1)
                {
                    part += string.Equals(row.Logic, "OR", StringComparison.OrdinalIgnoreCase) ? " OR" : " AND";
                }
                parts.Add(part);
            }
            return string.Join(" ", parts);
        }
    }
}
