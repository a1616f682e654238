using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.Orm;
using System.Collections.Generic;

namespace Kingdee.BOS.IBPM.App.Core.ServiceHandler
{
    /// <summary>
    /// 服务作业处理器抽象类
    /// </summary>
    public abstract class AbstractServiceJobHandler : IServiceJobHandler
    {
        /// <summary>
        /// 服务作业处理器使用上下文
        /// </summary>
        public OperateOption JobContext { get; set; }

        /// <summary>
        /// 服务作业处理器使用业务系统上下文
        /// </summary>
        public Context BOSContext { get; set; }

        /// <summary>
        /// 服务作业绑定参数
        /// </summary>
        public Dictionary<string, string> ServiceParas { get; set; }

        /// <summary>
        /// 初始化服务作业处理器（在执行前运行）
        /// </summary>
        /// <param name="ctx">服务作业执行上下文</param>
        public void Initialize(OperateOption ctx)
        {
            // Must be set first, because both lookups below read JobContext.
            JobContext = ctx;
            BOSContext = OperateContextUtil.GetBOSContext(JobContext);
            ServiceParas = OperateContextUtil.GetServiceParams(JobContext);
        }

        /// <summary>
        /// 服务作业执行前
        /// </summary>
        public void BeforeExecute() { }

        /// <summary>
        /// 执行服务作业
        /// </summary>
        /// <returns>执行结果</returns>
        public virtual ExecuteJobResult Execute()
        {
            // The default reports an empty result. Handlers that do real work override this.
            return new ExecuteJobResult();
        }

        /// <summary>
        /// 服务作业执行后
        /// </summary>
        public void AfterExecute() { }
    }
}
