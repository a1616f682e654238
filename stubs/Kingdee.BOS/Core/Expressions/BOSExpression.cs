// 平台替身（stand-in for the ERP platform）：条件表达式、表达式上下文与求值器（交给 IronPython 计算）。
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Scripting;

namespace Kingdee.BOS.Condition
{
    /// <summary>
    /// 表达式（Python 语法，可写大写的 AND/OR/NOT）
    /// </summary>
    public class BOSExpression
    {
        public BOSExpression()
        {
        }

        public BOSExpression(string expressionText)
        {
            ExpressionText = expressionText;
        }

        public string ExpressionText { get; set; }

        public override string ToString()
        {
            return ExpressionText ?? string.Empty;
        }

        public static implicit operator BOSExpression(string expressionText)
        {
            return new BOSExpression(expressionText);
        }
    }

    /// <summary>
    /// 表达式上下文：上下文、业务信息、当前单据行、函数库与命名变量（子类可登记如 IBPM、SYS 的变量对象）。
    /// 表达式中的名称依次按变量、函数、当前行的成员解析。
    /// </summary>
    public class ExpressionContext
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ExpressionContext(Context ctx)
        {
            Context = ctx;
        }

        public ExpressionContext(Context ctx, BusinessInfo businessInfo, BOSDynamicRow activeRow)
        {
            Context = ctx;
            BusinessInfo = businessInfo;
            ActiveRow = activeRow;
        }

        public Context Context { get; set; }

        public BusinessInfo BusinessInfo { get; set; }

        /// <summary>当前单据行（可为空）</summary>
        public BOSDynamicRow ActiveRow { get; set; }

        /// <summary>函数库（可为空）</summary>
        public FunctionManage FunctionManage { get; private set; }

        public void SetFunctionManage(FunctionManage functionManage)
        {
            FunctionManage = functionManage;
        }

        /// <summary>
        /// 登记命名变量（如 IBPM、SYS），值为空则移除。
        /// </summary>
        public void SetVariable(string name, object value)
        {
            if (value == null)
            {
                _variables.Remove(name);
            }
            else
            {
                _variables[name] = value;
            }
        }

        /// <summary>
        /// 取命名变量：子类可重写以按需提供变量。
        /// </summary>
        public virtual bool TryGetVariable(string name, out object value)
        {
            return _variables.TryGetValue(name, out value);
        }
    }

    /// <summary>
    /// 没有单据行的表达式上下文
    /// </summary>
    public class BOSExpressionContext : ExpressionContext
    {
        public BOSExpressionContext(Context ctx) : base(ctx)
        {
        }
    }

    /// <summary>
    /// 表达式求值器
    /// </summary>
    public class CalcExprParser
    {
        private static readonly CalcExprParser Default = new CalcExprParser();

        /// <summary>默认求值器</summary>
        public static CalcExprParser DefaultEvaluator
        {
            get { return Default; }
        }

        /// <summary>
        /// 计算表达式，返回 .NET 对象（条件为 bool）；空表达式返回 null。
        /// </summary>
        public object Run(BOSExpression expression, ExpressionContext context)
        {
            string text = expression == null ? null : expression.ExpressionText;
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            return PythonExpressionEngine.Evaluate(text, context);
        }
    }
}
