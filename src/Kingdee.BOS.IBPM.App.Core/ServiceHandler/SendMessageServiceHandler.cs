/*
 * Runs as a background job that sends a message: it reads the job's service parameters, requires a
 * "MessageDefId" entry, and passes that id to a MessageService built from the BOS and job
 * contexts, whose result is returned unchanged.
 */
using Kingdee.BOS.IBPM.App.Core.Runtime;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.IBPM.App.Core.ServiceHandler
{
    /// <summary>
    /// 发送消息服务（异步）
    /// </summary>
    public class SendMessageServiceHandler : AbstractServiceJobHandler
    {
        /// <summary>
        /// 执行后台任务。
        /// </summary>
        public override ExecuteJobResult Execute()
        {
            return SendMessage();
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        private ExecuteJobResult SendMessage()
        {
            ExecuteJobResult result = new ExecuteJobResult();
            System.Collections.Generic.Dictionary<string, string> serviceParas = OperateContextUtil.GetServiceParams(JobContext);
            // Without the message definition id nothing can be sent, so the returned result only
            // carries a localized explanatory message.
            if (!serviceParas.TryGetValue("MessageDefId", out string messageDefId))
            {
                result.Message = ResManager.LoadKDString("未定义发送消息参数。", "00222898030038780",
                    Kingdee.BOS.Resource.SubSystemType.IBPM);
                return result;
            }

            MessageService messageService = new MessageService(BOSContext, JobContext);
            return messageService.SendMessage(messageDefId);
        }
    }
}
