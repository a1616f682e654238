/*
 * Loads workflow chart definitions and finds their start node. GetProcess reads a process
 * version's definition XML from T_IBPM_PROCVERSION and deserializes it into a FlowElement. It
 * caches the result per database under the version id, so later calls reuse the same object.
 * GetProcessByInstId first maps an instance id to its version id. GetStartNode picks a node that
 * is the source of some line but the target of none.
 */
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Cache;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    using Kingdee.BOS.IBPM.Core;
    using Kingdee.BOS.IBPM.Model.Element;

    /// <summary>
    /// 流程图工具类
    /// </summary>
    class FlowChartUtils
    {
        private const string CacheProcess_CacheKey = "IBPM_CacheProcess";

        /// <summary>
        /// 根据版本获取流程图定义
        /// </summary>
        internal static FlowElement GetProcess(Context ctx,
            string procVerId)
        {
            // The cache manager is chosen by ctx.DBId, so the same version id in different
            // databases does not collide.
            IKCacheManager cacheManager =
                KCacheManagerFactory.Instance.GetCacheManager(CacheProcess_CacheKey, ctx.DBId);
            FlowElement result = cacheManager.Get<FlowElement>(procVerId);
            if (result == null)
            {

                var sql = $@"SELECT FDEFINITIONXML FROM T_IBPM_PROCVERSION WHERE FPROCVERID=@FPROCVERID";
                
                string procVerData = DBUtils.ExecuteScalar<string>(ctx, sql, string.Empty, new SqlParam("@FPROCVERID", KDDbType.AnsiString, procVerId));
                result = IBPMSerializer.Default.Deserialize<FlowElement>(procVerData);
                // ProcVerId is set on the deserialized object before caching, so the cached object
                // carries it.
                result.ProcVerId = procVerId;
                cacheManager.Set(
                    procVerId,
                    result, null
                    );
            }
            return result;
        }

        /// <summary>
        /// 根据流程实例ID获取流程图定义
        /// </summary>
        internal static FlowElement GetProcessByInstId(Context ctx, string procInstId)
        {
            var sql = $@"SELECT FPROCVERID FROM T_IBPM_PROCINST WHERE FPROCINSTID=@FPROCINSTID";
            string procVerId = DBUtils.ExecuteScalar<string>(ctx, sql, string.Empty, new SqlParam("@FPROCINSTID", KDDbType.AnsiString, procInstId));

            return GetProcess(ctx, procVerId);
        }

        internal static NodeElement GetStartNode(FlowElement process)
        {
            if (process.Lines.IsEmpty())
            {//没有连线，只有节点定义时，取第一个元素
                // With no lines, the first node is used, or null when there are no nodes.
                return process.Nodes.FirstOrDefault();
            }

            var startIds = from m in process.Lines select m.SourceNodeId;
            var endIds = from m in process.Lines select m.TargetNodeId;
            var startId = startIds.Except(endIds).FirstOrDefault();
            return process.Nodes.FirstOrDefault(m => m.NodeId == startId);
        }
    }
}
