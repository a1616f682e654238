using System.Net;

namespace Kingdee.BOS.IBPM.Utils
{
    /// <summary>
    /// HTTP请求结果
    /// </summary>
    public class HttpResult
    {
        /// <summary>
        /// 返回状态码（发生异常时为0）
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// 返回内容
        /// </summary>
        public string ResultString { get; set; }

        /// <summary>
        /// 请求是否发生异常（连接失败、超时、参数错误等）
        /// </summary>
        public bool IsException { get; set; }

        /// <summary>
        /// 状态说明：正常返回时为原因短语，异常时为异常信息
        /// </summary>
        public string StatusDescription { get; set; }
    }
}
