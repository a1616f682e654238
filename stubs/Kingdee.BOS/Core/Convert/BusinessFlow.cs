// 平台替身（stand-in for the ERP platform）：业务流程跟踪（全流程追溯）：由下推登记的源单→目标单关联找出与单据同一流程的单据行。
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS
{
    public static partial class ServiceFactory
    {
        /// <summary>
        /// 业务流程跟踪服务
        /// </summary>
        public static ITrackAllFlowService GetTrackAllFlowService(Context ctx)
        {
            return Kingdee.BOS.App.ServiceHelper.GetService<ITrackAllFlowService>();
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    /// <summary>
    /// 业务流程跟踪服务
    /// </summary>
    public interface ITrackAllFlowService
    {
        /// <summary>
        /// 单据各实体（表头、分录）的行内码，作为查找流程实例的参数
        /// </summary>
        List<LoadInstancesByCrossEntityIdArgs> LoadInstancesByCrossEntityIdArgs(Context ctx, BusinessInfo businessInfo, DynamicObject bill);

        /// <summary>
        /// 参数中的行所在的业务流程实例：每个实例从最上游的行开始，子节点为其下游的全部行
        /// </summary>
        List<BusinessFlowInstance> GetInstanceByCrossEntity(Context ctx, LoadInstancesByCrossEntityIdArgs args);
    }
}

namespace Kingdee.BOS.Core.BusinessFlow.ServiceArgs
{
    /// <summary>
    /// 按实体行查找流程实例的参数
    /// </summary>
    public class LoadInstancesByCrossEntityIdArgs
    {
        public string FormId { get; set; }

        public string EntityKey { get; set; }

        /// <summary>实体的数据表</summary>
        public string TableName { get; set; }

        /// <summary>是否表头实体</summary>
        public bool IsHead { get; set; }

        public string BillId { get; set; }

        /// <summary>实体的行内码（表头为单据内码）</summary>
        public List<string> EntityIds { get; } = new List<string>();
    }
}

namespace Kingdee.BOS.BusinessEntity.BusinessFlow
{
    /// <summary>
    /// 业务流程实例
    /// </summary>
    public class BusinessFlowInstance
    {
        /// <summary>实例标识（起始行的表与内码）</summary>
        public string Id { get; set; }

        /// <summary>起始节点（最上游的单据行）</summary>
        public RouteTreeNode FirstNode { get; set; }
    }

    /// <summary>
    /// 流程节点：一张单据的一行（分录行，或整单关联时的表头）
    /// </summary>
    public class RouteTreeNode
    {
        public Id Id { get; set; }

        public string FormId { get; set; }

        public string BillId { get; set; }

        /// <summary>直接下游节点</summary>
        public List<RouteTreeNode> ChildNodes { get; } = new List<RouteTreeNode>();

        /// <summary>全部下游节点</summary>
        public List<RouteTreeNode> AllChildNodes { get; } = new List<RouteTreeNode>();
    }

    /// <summary>
    /// 节点标识：数据表与行内码
    /// </summary>
    public class Id
    {
        public string Tbl { get; set; }

        public long EId { get; set; }

        public override bool Equals(object obj)
        {
            Id other = obj as Id;
            return other != null && other.EId == EId && string.Equals(other.Tbl, Tbl, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (Tbl ?? string.Empty).ToUpperInvariant().GetHashCode() ^ EId.GetHashCode();
        }

        public override string ToString()
        {
            return Tbl + ":" + EId;
        }
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 业务流程跟踪服务：读 T_BF_CONVERTLINK。节点为一张单据的一行：分录级关联为分录表与分录内码，
    /// 整单关联（行号 '0'）为表头表与单据内码；表头节点代表整张单据。
    /// </summary>
    public class TrackAllFlowService : ITrackAllFlowService
    {
        public List<LoadInstancesByCrossEntityIdArgs> LoadInstancesByCrossEntityIdArgs(Context ctx, BusinessInfo businessInfo, DynamicObject bill)
        {
            List<LoadInstancesByCrossEntityIdArgs> result = new List<LoadInstancesByCrossEntityIdArgs>();
            if (businessInfo == null || bill == null)
            {
                return result;
            }
            businessInfo.GetDynamicObjectType();
            string billId = ObjectUtils.Object2String(bill["Id"]);
            foreach (Entity entity in businessInfo.Entrys)
            {
                LoadInstancesByCrossEntityIdArgs args = new LoadInstancesByCrossEntityIdArgs
                {
                    FormId = businessInfo.GetForm().Id,
                    EntityKey = entity.Key,
                    TableName = entity.TableName,
                    IsHead = entity.EntityType == EntityType.Bill,
                    BillId = billId
                };
                args.EntityIds.AddRange(ConvertService.GetEntityRows(bill, entity).Select(r => ObjectUtils.Object2String(r["Id"]))
                    .Where(id => !string.IsNullOrWhiteSpace(id)));
                if (args.EntityIds.Count > 0)
                {
                    result.Add(args);
                }
            }
            return result;
        }

        public List<BusinessFlowInstance> GetInstanceByCrossEntity(Context ctx, LoadInstancesByCrossEntityIdArgs args)
        {
            List<BusinessFlowInstance> instances = new List<BusinessFlowInstance>();
            if (args == null)
            {
                return instances;
            }
            // 由参数中的行向上游找起始行
            List<NodeKey> roots = new List<NodeKey>();
            HashSet<NodeKey> visited = new HashSet<NodeKey>();
            Queue<NodeKey> queue = new Queue<NodeKey>();
            foreach (string id in args.EntityIds)
            {
                NodeKey start = new NodeKey(args.FormId, args.TableName, args.BillId, args.IsHead ? "0" : id);
                if (visited.Add(start))
                {
                    queue.Enqueue(start);
                }
            }
            while (queue.Count > 0)
            {
                NodeKey node = queue.Dequeue();
                List<Link> ups = Upstream(ctx, node);
                if (ups.Count == 0)
                {
                    if (Downstream(ctx, node).Count > 0)
                    {
                        roots.Add(node);
                    }
                    continue;
                }
                foreach (Link link in ups)
                {
                    if (visited.Add(link.Source))
                    {
                        queue.Enqueue(link.Source);
                    }
                }
            }
            // 每个起始行一个实例，向下游展开
            foreach (NodeKey root in roots)
            {
                HashSet<NodeKey> inTree = new HashSet<NodeKey> { root };
                RouteTreeNode first = BuildTree(ctx, root, inTree);
                instances.Add(new BusinessFlowInstance { Id = root.Table + ":" + root.RowId, FirstNode = first });
            }
            return instances;
        }

        private RouteTreeNode BuildTree(Context ctx, NodeKey key, HashSet<NodeKey> inTree)
        {
            RouteTreeNode node = new RouteTreeNode
            {
                Id = new Id { Tbl = key.Table, EId = ObjectUtils.Object2Int64(key.RowId) },
                FormId = key.FormId,
                BillId = key.BillId
            };
            foreach (Link link in Downstream(ctx, key))
            {
                if (!inTree.Add(link.Target))
                {
                    continue;
                }
                RouteTreeNode child = BuildTree(ctx, link.Target, inTree);
                node.ChildNodes.Add(child);
                node.AllChildNodes.Add(child);
                node.AllChildNodes.AddRange(child.AllChildNodes);
            }
            return node;
        }

        /// <summary>
        /// 以该行为源的关联：同一单据中该行的、表头的（整单下推）；表头节点取整张单据的
        /// </summary>
        private static List<Link> Downstream(Context ctx, NodeKey node)
        {
            return Query(ctx, "SELECT * FROM T_BF_CONVERTLINK WHERE FSFORMID = @FORMID AND FSBILLID = @BILLID "
                + "AND (@ISHEAD = 1 OR FSENTRYID = '0' OR (FSTABLENAME = @TBL AND FSENTRYID = @ENTRYID)) ORDER BY FID", node);
        }

        /// <summary>
        /// 以该行为目标的关联（规则同 Downstream）
        /// </summary>
        private static List<Link> Upstream(Context ctx, NodeKey node)
        {
            return Query(ctx, "SELECT * FROM T_BF_CONVERTLINK WHERE FTFORMID = @FORMID AND FTBILLID = @BILLID "
                + "AND (@ISHEAD = 1 OR FTENTRYID = '0' OR (FTTABLENAME = @TBL AND FTENTRYID = @ENTRYID)) ORDER BY FID", node);
        }

        private static List<Link> Query(Context ctx, string sql, NodeKey node)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql,
                new SqlParam("@FORMID", KDDbType.String, node.FormId),
                new SqlParam("@BILLID", KDDbType.String, node.BillId),
                new SqlParam("@ISHEAD", KDDbType.Int32, node.EntryId == "0" ? 1 : 0),
                new SqlParam("@TBL", KDDbType.String, node.Table),
                new SqlParam("@ENTRYID", KDDbType.String, node.EntryId))
                .Select(r => new Link
                {
                    Source = new NodeKey(ObjectUtils.Object2String(r["FSFORMID"]), ObjectUtils.Object2String(r["FSTABLENAME"]),
                        ObjectUtils.Object2String(r["FSBILLID"]), ObjectUtils.Object2String(r["FSENTRYID"])),
                    Target = new NodeKey(ObjectUtils.Object2String(r["FTFORMID"]), ObjectUtils.Object2String(r["FTTABLENAME"]),
                        ObjectUtils.Object2String(r["FTBILLID"]), ObjectUtils.Object2String(r["FTENTRYID"]))
                }).ToList();
        }

        private class Link
        {
            public NodeKey Source { get; set; }

            public NodeKey Target { get; set; }
        }

        /// <summary>
        /// 节点：表单、数据表、单据内码、分录内码（'0' 为表头）
        /// </summary>
        private sealed class NodeKey : IEquatable<NodeKey>
        {
            public NodeKey(string formId, string table, string billId, string entryId)
            {
                FormId = formId ?? string.Empty;
                Table = table ?? string.Empty;
                BillId = billId ?? string.Empty;
                EntryId = string.IsNullOrWhiteSpace(entryId) ? "0" : entryId;
            }

            public string FormId { get; }

            public string Table { get; }

            public string BillId { get; }

            public string EntryId { get; }

            /// <summary>行内码：分录内码，表头为单据内码</summary>
            public string RowId
            {
                get { return EntryId == "0" ? BillId : EntryId; }
            }

            public bool Equals(NodeKey other)
            {
                return other != null && string.Equals(FormId, other.FormId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Table, other.Table, StringComparison.OrdinalIgnoreCase)
                    && BillId == other.BillId && EntryId == other.EntryId;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as NodeKey);
            }

            public override int GetHashCode()
            {
                return (FormId.ToUpperInvariant() + "|" + Table.ToUpperInvariant() + "|" + BillId + "|" + EntryId).GetHashCode();
            }
        }
    }
}
