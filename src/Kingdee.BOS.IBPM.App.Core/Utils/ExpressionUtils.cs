/*
 * Evaluates workflow condition expressions to a boolean. A condition comes either directly as a
 * RuleExpression or by id from the IBPM_Condition form, whose FCondition text is deserialized into
 * a RuleExpression. Its CompiledExpression is wrapped in a BOSExpression and run by
 * CalcExprParser's default evaluator. Any customize-condition rows are first executed through
 * ConditionExecutorProxy, then parsed by CustomizeLogicParse into text that is ANDed onto the main
 * expression. A null or non-boolean result is logged and raised as an IBPMException. The file also
 * loads a bill by key and wraps it as a BOSDynamicRow on the first entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Condition;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Scripting;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    internal static class ExpressionUtils
    {
        /// <summary>
        /// 解析表达式并计算结果转换为Bool类型
        /// </summary>
        internal static bool EvaluateToBool(ExpressionContext ctx,
            BOSExpression expression)
        {
            // The evaluator returns an untyped object, and only an actual bool is accepted. A
            // numeric 1 or the string "true" still raises the type error below.
            var result =
                CalcExprParser.DefaultEvaluator.Run(expression, ctx);

            if (result is bool)
            {
                return (bool)result;
            }
            else
            {
                if (result == null)
                {
                    var tip = ResManager.LoadKDString("MAP表达式计算结果为空",
                        "002530030017206",
                        SubSystemType.IBPM);
                    // WriteLog is called without an exception, so this goes to the Info log, with
                    // the expression text appended for diagnosis.
                    WriteLog("IBPM.EvaluateToBool", tip + $";rule={expression.ToString()}");
                    throw new IBPMException(tip);
                }
                else
                {
                    var tip = ResManager.LoadKDString("MAP表达式计算结果的类型不正确，期望的类型为Bollean，实际类型为：",
                    "002530030017209", SubSystemType.IBPM) + result.GetType().Name;
                    WriteLog("IBPM.EvaluateToBool", tip + $";rule={expression.ToString()}");
                    throw new IBPMException(tip);
                }
            }
        }

        /// <summary>
        /// Applies the same result checks as the overload above, but first merges the customize
        /// conditions into the expression.
        /// </summary>
        internal static bool EvaluateToBool(IBPMExpressionContext expressionCtx,
            BOSExpression expression, List<CustomizeConditionRow> customizeConditionRows)
        {
            string customizeExp = ParseCustomizeCondition(expressionCtx, customizeConditionRows);
            if (!customizeExp.IsNullOrEmptyOrWhiteSpace())
            {//自定义条件客户端设置后是字符串 进行组装
                // The two sides are joined with AND and each is wrapped in parentheses, so an OR
                // inside either side keeps its grouping. For example, "A OR B" with custom text
                // "C" becomes " ( A OR B ) AND ( C )". This overwrites ExpressionText on the
                // object passed in, so the caller's expression is changed.
                expression.ExpressionText = $" ( {expression.ExpressionText} ) AND ( {customizeExp} )";
            }

            var result =
                CalcExprParser.DefaultEvaluator.Run(expression, expressionCtx);

            if (result is bool)
            {
                return (bool)result;
            }
            else
            {
                if (result == null)
                {
                    var tip = ResManager.LoadKDString("MAP表达式计算结果为空",
                       "002530030017206",
                       SubSystemType.IBPM);
                    WriteLog("IBPM.EvaluateToBool", tip + $";rule={expression.ToString()}");
                    throw new IBPMException(tip);
                }
                else
                {
                    var tip = ResManager.LoadKDString("MAP表达式计算结果的类型不正确，期望的类型为Bollean，实际类型为：",
                   "002530030017209", SubSystemType.IBPM) + result.GetType().Name;
                    WriteLog("IBPM.EvaluateToBool", tip + $";rule={expression.ToString()}");
                    throw new IBPMException(tip);
                }
            }
        }

        /// <summary>
        /// 解析自定义条件
        /// </summary>
        private static string ParseCustomizeCondition(IBPMExpressionContext expressionCtx,
            List<CustomizeConditionRow> customizeConditionRows)
        {
            // Without rows, no executor runs and an empty string leaves the expression unchanged.
            if (customizeConditionRows.IsEmpty())
            {
                return string.Empty;
            }

            //执行引擎
            ConditionExecutorProxy conditionExecutorProxy = new ConditionExecutorProxy();
            // Execution happens before parsing, on the same row objects the parser then receives.
            // A failing executor throws here, and no expression is built.
            conditionExecutorProxy.Execute(expressionCtx, customizeConditionRows);

            //解析表达式
            CustomizeLogicParse clp = new CustomizeLogicParse(customizeConditionRows);
            //解析出合法的条件表达式
            return clp.ParseExpression();
        }

        /// <summary>
        /// A message without an exception goes to Logger.Info, and one with an exception goes to
        /// Logger.Error.
        /// </summary>
        internal static void WriteLog(string subSystem, string msg, Exception ex = null)
        {
            if (ex == null)
            {
                Logger.Info(subSystem, msg);
            }
            else
            {
                Logger.Error(subSystem, msg, ex);
            }
        }

        internal static bool GetConditionResult(IBPMExpressionContext expContext, RuleExpression rule)
        {
            BOSExpression condition =
                    new BOSExpression(rule.CompiledExpression);
            //计算变迁结果
            return EvaluateToBool(expContext, condition, rule.CustomizeConditionRows);
        }

        /// <summary>
        /// An id of 0, a missing or blank condition record, or an empty compiled expression all
        /// count as satisfied and return true. This means an unset condition never blocks the flow.
        /// </summary>
        internal static bool GetConditionResult(IBPMExpressionContext expContext, long conditionId)
        {
            if (conditionId == 0)
            {
                return true;
            }
            // Every failure is rethrown as a new IBPMException carrying only the message,
            // including an IBPMException from evaluation.
            try
            {
                string condition = GetConditionContent(expContext.Context, conditionId);
                if (condition.IsNullOrEmptyOrWhiteSpace())
                {
                    return true;
                }
                var ruleExpression = KDObjectConverter.DeserializeObject<RuleExpression>(condition);
                if (string.IsNullOrWhiteSpace(ruleExpression.CompiledExpression))
                {
                    return true;
                }

                BOSExpression expression =
                       new BOSExpression(ruleExpression.CompiledExpression);

                return EvaluateToBool(expContext, expression, ruleExpression.CustomizeConditionRows);
            }
            catch (System.Exception ex)
            {
                throw new IBPMException(ex.Message);
            }
        }

        internal static string GetConditionContent(Context ctx, long conditionId)
        {
            var metadataService = ServiceHelper.GetService<IMetaDataService>();
            var metaData = metadataService.Load(ctx, "IBPM_Condition", true) as FormMetadata;
            var viewService = ServiceHelper.GetService<IViewService>();
            // Loads the record whose primary key is conditionId, using the IBPM_Condition form's
            // dynamic object type. Only the first loaded record's FCondition is read.
            var conditions = viewService.Load(ctx, new object[] { conditionId }, metaData.BusinessInfo.GetDynamicObjectType());
            if (!conditions.IsEmpty())
            {
                return Kingdee.BOS.Util.ObjectUtils.Object2String(conditions[0]["FCondition"]);
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取当前对象的单据行
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="bizInfo">单据元数据信息</param>
        /// <param name="keyValue">对象主键</param>
        /// <returns>BOSDynamicRow</returns>
        internal static BOSDynamicRow GetBOSDynamicRow(Context ctx, BusinessInfo bizInfo, object keyValue)
        {
            var viewService = ServiceHelper.GetService<IViewService>();
            DynamicObject[] dataObjects = viewService.Load(
                ctx, new object[] { keyValue }, bizInfo.GetDynamicObjectType()
                );
            // When no bill exists for the key, the method returns null instead of a row.
            if (dataObjects.IsEmpty())
            {
                return null;
            }
            return GetBOSDynamicRow(bizInfo, dataObjects.FirstOrDefault());
        }

        /// <summary>
        ///  获取当前对象的单据行
        /// </summary>
        /// <param name="bizInfo">单据元数据信息</param>
        /// <param name="activeRow">当前数据行</param>
        /// <returns>BOSDynamicRow</returns>
        internal static BOSDynamicRow GetBOSDynamicRow(BusinessInfo bizInfo, DynamicObject activeRow)
        {
            // The row is bound to the first entity in Entrys, so bizInfo must define at least one
            // entity.
            return new BOSDynamicRow(activeRow,
                bizInfo.Entrys[0].Key, bizInfo);
        }



    }
}
