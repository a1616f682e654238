/*
 * Runs the service configured on a step action. It creates the handler named by the action's
 * ServiceClass and stores the parsed execution parameters and the action model in the shared
 * operate context. It then calls the handler's Initialize, BeforeExecute, Execute and AfterExecute
 * in that order. Success or failure notices are sent through MessageService when the action
 * defines them. Subclasses supply the condition executor through CreateConditionExecutor.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.IBPM.App.Core.Common;
using Kingdee.BOS.IBPM.App.Core.ServiceHandler;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.IBPM.App.Core.Runtime;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.WebApi.FormService;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.App.Core.ScheduleService;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    /// <summary>
    /// 步骤动作的基类
    /// </summary>
    public abstract class StepActionBase : AbstractStepAction<IConditionExecutor>
    {
        public StepActionBase(OperateOption context, ActionEntryModel action) : base(context, action)
        {
        }

        /// <summary>
        /// 获取执行参数
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetExecuteParams(string jsonStr)
        {
            // Turns the action's JSON parameter text into a string map, with each value converted
            // by Object2String. Blank text or a null parse result gives an empty map.
            Dictionary<string, string> rtn = new Dictionary<string, string>();
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(jsonStr))
            {
                return rtn;
            }

            JSONObject jObj = KDObjectConverter.DeserializeObject<JSONObject>(jsonStr);
            if (jObj == null)
            {
                return rtn;
            }

            foreach (string key in jObj.Keys)
            {
                rtn[key] = ObjectUtils.Object2String(jObj[key]);
            }

            // For InvokeServiceAutoPush, TargetSaveBillIds is copied from the service parameters
            // already in the context. This works because Execute calls this method before
            // SetServiceParams replaces those parameters.
            if (StringUtils.EqualsIgnoreCase("InvokeServiceAutoPush", this.Action.ServiceId))
            {
                //如果是服务下推动作执行下推单据，则顺便归集下推后的单据ID
                var servicePara = OperateContextUtil.GetServiceParams(this.OperateContext);
                if (servicePara != null && servicePara.ContainsKey("TargetSaveBillIds"))
                {
                    rtn["TargetSaveBillIds"] = servicePara["TargetSaveBillIds"];
                }
            }

            return rtn;
        }

        /// <summary>
        /// 具体的执行名称
        /// </summary>
        protected override void Execute()
        {
            // With no service class there is nothing to run. A class name that cannot be
            // instantiated throws an IBPMException.
            string className = this.Action.ServiceModel == null ? string.Empty : this.Action.ServiceModel.ServiceClass;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(className))
            {
                return;
            }

            var serviceHandler = TypesContainer.CreateInstance<AbstractServiceJobHandler>(className);
            if (serviceHandler == null)
            {
                throw new IBPMException("serviceClass instance is null.[" + className + "]");
            }

            //添加执行参数
            OperateContextUtil.SetServiceParams(this.OperateContext, this.GetExecuteParams(this.Action.ServicePara));

            // The parameters and the action model must be on the shared context before Initialize,
            // which receives that same context.
            OperateContextUtil.SetActionEntryModel(this.OperateContext, Action);

            // 参数初始化
            serviceHandler.Initialize(this.OperateContext);

            // 服务执行前
            serviceHandler.BeforeExecute();

            //执行
            ExecuteJobResult executeResults = serviceHandler.Execute();

            //服务执行异常
            if (!executeResults.IsSuccess)
            {
                // A failure is acted on only when ExecutePolicy is 发起后端服务任务. In that case the
                // failure notice is sent, AfterExecute runs, and either of the two listed
                // ErrorPolicy values throws a KDException with the handler's message. Under any
                // other policy a failed result returns without a notice or AfterExecute.
                if (this.Action.ExecutePolicy == ExecutePolicy.发起后端服务任务)
                {
                    this.SendMessage(executeResults);

                    //服务执行后
                    serviceHandler.AfterExecute();

                    if (this.Action.ErrorPolicy == ErrorPolicy.放弃提交事务 || this.Action.ErrorPolicy == ErrorPolicy.中断执行且回滚事务)
                    {
                        throw new KDException("IBPM", executeResults.Message);
                    }
                }
            }
            else
            {
                this.SendMessage(executeResults);

                // 服务执行后
                serviceHandler.AfterExecute();
            }
        }

        /// <summary>
        /// Sends SuccessNotice or FailedNotice depending on IsSuccess. A blank notice for that
        /// outcome sends nothing.
        /// </summary>
        private void SendMessage(ExecuteJobResult executeJobResult)
        {

            if (executeJobResult.IsSuccess && !String.IsNullOrWhiteSpace(Action.SuccessNotice))
            {
                var ctx = OperateContextUtil.GetBOSContext(this.OperateContext);
                var msg = new MessageService(ctx, this.OperateContext);
                msg.SendMessage(Action.SuccessNotice);
            }
            else if (!executeJobResult.IsSuccess && !String.IsNullOrWhiteSpace(Action.FailedNotice))
            {
                var ctx = OperateContextUtil.GetBOSContext(this.OperateContext);
                var msg = new MessageService(ctx, this.OperateContext);
                msg.SendMessage(Action.FailedNotice);
            }
        }
    }
}
