/*
 * Runs customize-condition rows by handing them to plug-in executors created by reflection,
 * grouped by their ConditionClass name. Execute groups the rows, gets one executor per class
 * through GetExecutor, and calls it once with the whole group. A failure inside an executor is
 * rethrown as a KDException that names the class and gives the plug-in's message. GetExecutor
 * resolves the type through TypesContainer and creates it with Activator, so the type needs a
 * public parameterless constructor and must implement ICustomizeConditionExecutorPlugIn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Condition;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.PlugInDefine;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    /// <summary>
    /// 自定义条件执行
    /// 支持规则类、路径类的自定义条件
    /// </summary>
    class ConditionExecutorProxy
    {
        /// <summary>
        /// 执行自定义条件。
        /// </summary>
        /// <param name="expressionCtx">自定义条件的上下文数据。</param>
        /// <param name="customizeConditionList">自定义条件列表集合。</param>
        public void Execute(IBPMExpressionContext expressionCtx, List<CustomizeConditionRow> customizeConditionList)
        {
            // An empty list runs no executor.
            if (customizeConditionList.IsEmpty())
            {
                return;
            }

            // Grouping creates each executor class once and gives it all of its rows in one batch.
            // For example, rows with classes A, B, A lead to two calls: A receives two rows and B
            // receives one.
            var customizeList = from i in customizeConditionList
                                group i by i.ConditionClass;

            ICustomizeConditionExecutorPlugIn exeObj = null;
            foreach (var item in customizeList)
            {
                //取得该类对象
                exeObj = GetExecutor(item.Key);
                // Only the plug-in call is wrapped. Errors from GetExecutor keep their own
                // message, while plug-in errors are rewrapped with the class name and the
                // plug-in's message text.
                try
                {
                    //批量执行条件
                    exeObj.Execute(expressionCtx, item.ToList());
                }
                catch (Exception ex)
                {
                    throw new KDException("IBPM",
                        string.Format(
                            ResManager.LoadKDString("自定义条件执行类{0}异常：{1}",
                                "0025672000005423",
                                SubSystemType.IBPM),
                            item.Key,
                            ex.Message)
                            );
                }
            }
        }

        /// <summary>
        /// 得到执行自定义条件的执行类
        /// </summary>
        /// <returns>实现了ICustomizeConditionExecutorPlugIn插件参数的自定义条件类</returns>
        private ICustomizeConditionExecutorPlugIn GetExecutor(string className)
        {
            Type exeType = null;
            //取得执行类的类型
            if (!string.IsNullOrWhiteSpace(className))
            {
                // A blank class name skips the lookup, leaves exeType null and falls into the
                // not-found error below.
                exeType = TypesContainer.GetOrRegister(className);
            }
            if (exeType == null)
            {
                throw new KDException("IBPM",
                    string.Format(
                        ResManager.LoadKDString("自定义条件的执行类“{0}”不存在。",
                            "0025672000005293",
                            SubSystemType.IBPM), className)
                            );
            }
            // The as-cast gives null for a type that exists but does not implement the plug-in
            // interface, and that case is reported apart from a missing type.
            var obj = Activator.CreateInstance(exeType) as ICustomizeConditionExecutorPlugIn;
            if (obj == null)
            {
                throw new KDException("IBPM",
                    string.Format(
                        ResManager.LoadKDString("无法实例化自定义条件的执行类“{0}”，请确保执行类继承自AbstractConditionExecutorPlugIn。",
                            "0025672000005429",
                            SubSystemType.IBPM), className)
                            );
            }
            return obj;
        }
    }
}
