/*
 * Builds the context for evaluating expressions over a bill row. On top of what the base context
 * provides, it registers two variables. IBPM is built from a dictionary that holds the process and
 * activity instances when a node context is given. SYS holds the current time and the context's
 * user id, both taken once when the context is constructed.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Kingdee.BOS.Condition;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.App.Core.Common;
using Kingdee.BOS.IBPM.Model.Runtime;

namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    /// <summary>
    /// 智能业务表达式上下文：单据行字段、函数、IBPM 变量（流程与节点实例）、SYS 变量
    /// </summary>
    public class IBPMExpressionContext : ExpressionContext
    {
        public IBPMExpressionContext(Context ctx, BusinessInfo info, BOSDynamicRow row)
            : this(ctx, info, row, null)
        {
        }

        public IBPMExpressionContext(Context ctx, BusinessInfo info, BOSDynamicRow row, ActInstContext actInstCtx)
            : base(ctx, info, row)
        {
            ActInstContext = actInstCtx;
            IDictionary<string, object> instances = new ExpandoObject();
            if (actInstCtx != null)
            {
                // A node context that has no process context still produces a ProcessInstance
                // entry, set to null; with no ActInstContext at all, neither key is added and the
                // dictionary stays empty.
                instances["ProcessInstance"] = actInstCtx.ProcInstContext == null ? null : actInstCtx.ProcInstContext.ProcInst;
                instances["ActivityInstance"] = actInstCtx.ActInst;
            }
            SetVariable("IBPM", new IBPMVariables(ctx, instances));

            // 系统变量（VariableService 列出的 SYS.*）
            IDictionary<string, object> sys = new ExpandoObject();
            sys["CurrentLongDate"] = DateTime.Now;
            sys["UserId"] = ctx.UserId;
            SetVariable("SYS", sys);
        }

        /// <summary>节点实例上下文（流程中执行时）</summary>
        public ActInstContext ActInstContext { get; }
    }
}
