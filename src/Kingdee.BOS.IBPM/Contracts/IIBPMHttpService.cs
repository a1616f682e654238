using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.Model.Args;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.IBPM.Contracts
{
    /// <summary>
    /// HTTP服务插件：在发送请求前调整服务参数或取消调用（服务参数 PluginClass 指定的类实现它，需有无参构造）
    /// </summary>
    public interface IIBPMHttpService
    {
        /// <summary>
        /// 发送请求前（已替换参数中的字段值，尚未加入令牌）
        /// </summary>
        /// <param name="e">事件参数：可改 ServiceParas，或置 Cancel 取消调用</param>
        void BeforeExecute(BeforeExecuteEventArgs e);
    }
}

namespace Kingdee.BOS.IBPM.Model.Args
{
    /// <summary>
    /// HTTP服务发送请求前的事件参数
    /// </summary>
    public class BeforeExecuteEventArgs
    {
        public BeforeExecuteEventArgs(Context ctx, BusinessInfo bizInfo, Dictionary<string, string> serviceParas, ActionOperationData actionData, DynamicObject billData)
        {
            this.Context = ctx;
            this.BusinessInfo = bizInfo;
            this.ServiceParas = serviceParas;
            this.ActionData = actionData;
            this.BillData = billData;
        }

        /// <summary>
        /// 上下文
        /// </summary>
        public Context Context { get; private set; }

        /// <summary>
        /// 单据业务信息
        /// </summary>
        public BusinessInfo BusinessInfo { get; private set; }

        /// <summary>
        /// 服务参数（URL、UrlParams、HeadParams、BodyParams、AuthType 等，值均为文本），可修改或替换
        /// </summary>
        public Dictionary<string, string> ServiceParas { get; set; }

        /// <summary>
        /// 触发动作的单据操作数据
        /// </summary>
        public ActionOperationData ActionData { get; private set; }

        /// <summary>
        /// 单据数据包
        /// </summary>
        public DynamicObject BillData { get; private set; }

        /// <summary>
        /// 是否取消调用
        /// </summary>
        public bool Cancel { get; set; }
    }
}
