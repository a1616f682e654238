/*
 * Runs end-to-end tests of the process engine and the polling schedule against a fresh data
 * center. Process stores a flow definition whose service nodes run bill operations. It also
 * registers a Save action that starts the engine, so saving an order through TestData.Order
 * launches an instance that walks the flow. The tests then read the instance and activity tables.
 * The polling test instead registers an action with execute policy 1 and drives it with
 * ScheduleRunner.RunDue, checking the service, activity and polling rows after each run.
 */
using System.Linq;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.ScheduleService;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 流程：保存单据启动流程，沿条件成立的连线执行节点动作直至结束；轮询：计划任务重试直至完成条件成立
    /// </summary>
    public class ProcessFlowTests
    {
        /// <summary>
        /// Saves an IBPM_Action on DEMO_Order for the given operation with the given entries and
        /// returns its id. The random eight-character suffix keeps FNumber distinct when one test
        /// saves several actions.
        /// </summary>
        private static string Action(Context ctx, string operation, params object[] entries)
        {
            return TestData.SaveOk(ctx, "IBPM_Action", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FNumber = "A-" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
                FFormId = "DEMO_Order",
                FOperationCode = operation,
                FActionEntry = entries
            }));
        }

        /// <summary>
        /// Builds one action entry that runs the named bill operation through the InvokeOperation
        /// service. The operation code is spliced straight into the parameter JSON.
        /// </summary>
        private static object Invoke(string operation)
        {
            return new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"" + operation + "\"}" };
        }

        /// <summary>
        /// 流程版本：开始 → 提交 → (条件 yes) 审核 / (条件 no) 关闭 → 结束；保存订单时启动
        /// </summary>
        private static void Process(Context ctx, long yes, long no)
        {
            // Placeholders 0 to 2 take the ids of three separately saved Flow actions (Submit,
            // Audit, Close). Placeholders 3 and 4 take the condition ids on the two lines leaving
            // node 2, so the yes condition leads to Audit and the no condition leads to Close.
            string xml = string.Format(@"<FlowElement><Nodes>
<StartNode NodeId=""1"" DisplayName=""开始""/>
<ServiceNode NodeId=""2"" DisplayName=""提交"" ActionId=""{0}""/>
<ServiceNode NodeId=""3"" DisplayName=""审核"" ActionId=""{1}""/>
<ServiceNode NodeId=""4"" DisplayName=""关闭"" ActionId=""{2}""/>
<EndNode NodeId=""5"" DisplayName=""结束""/></Nodes><Lines>
<Line SourceNodeId=""1"" TargetNodeId=""2""/>
<Line SourceNodeId=""2"" TargetNodeId=""3"" ConditionId=""{3}""/>
<Line SourceNodeId=""2"" TargetNodeId=""4"" ConditionId=""{4}""/>
<Line SourceNodeId=""3"" TargetNodeId=""5""/>
<Line SourceNodeId=""4"" TargetNodeId=""5""/></Lines></FlowElement>",
                Action(ctx, "Flow", Invoke("Submit")), Action(ctx, "Flow", Invoke("Audit")), Action(ctx, "Flow", Invoke("Close")), yes, no);
            // Stores the definition as version 0001 of definition P1 under version id V1, the same
            // ids the start listener below refers to.
            TestHost.Exec(ctx, "INSERT INTO T_IBPM_PROCVERSION(FPROCVERID,FPROCDEFID,FVERSION,FDEFINITIONXML) VALUES('V1','P1','0001',@X)",
                new SqlParam("@X", KDDbType.String, xml));
            // Registers a Save action on DEMO_Order whose StartEngineListener entry starts P1/V1,
            // so every later order save launches an instance.
            Action(ctx, "Save", new { FServiceId = "StartEngineListener", FServicePara = "{\"FormId\":\"DEMO_Order\",\"ProcDefId\":\"P1\",\"ProcVerId\":\"V1\"}" });
        }

        [Fact]
        public void SavingABillRunsItsProcessAlongTheTrueBranchToTheEnd()
        {
            Context ctx = TestHost.NewDataCenter();
            // The amount is 100, so FAmount > 50 holds: the line to node 3 (Audit) is taken and
            // node 4 (Close) is skipped.
            Process(ctx, TestData.Condition(ctx, "FAmount > 50"), TestData.Condition(ctx, "FAmount <= 50"));

            string orderId = TestData.Order(ctx, "SO-1", 100);

            DynamicObject order = TestData.Load(ctx, "DEMO_Order", orderId);
            // The order ends with DocumentStatus C from the Audit node, and CloseStatus stays A
            // because Close never ran.
            Assert.Equal("C", order["DocumentStatus"]);
            Assert.Equal("A", order["CloseStatus"]);
            // Exactly one instance exists; it is keyed by the order's id and completed.
            DynamicObjectCollection proc = TestHost.Query(ctx, "SELECT FPROCINSTID,FSTATUS,FKEYVALUE FROM T_IBPM_PROCINST");
            Assert.Single(proc);
            Assert.Equal(orderId, proc[0]["FKEYVALUE"].ToString());
            Assert.Equal(((int)ProcInstStatus.Completed).ToString(), proc[0]["FSTATUS"].ToString());
            DynamicObjectCollection acts = TestHost.Query(ctx, "SELECT FACTIVITYID,FSTATUS FROM T_IBPM_ACTINST WHERE FPROCINSTID=@A ORDER BY FACTIVITYID", proc[0]["FPROCINSTID"]);
            // Activities 1, 2, 3 and 5 each have a completed row and node 4 has none. Ordering by
            // FACTIVITYID makes the sequence fixed.
            Assert.Equal(new[] { "1", "2", "3", "5" }, acts.Select(a => a["FACTIVITYID"].ToString()));
            Assert.All(acts, a => Assert.Equal(((int)ActInstStatus.Completed).ToString(), a["FSTATUS"].ToString()));

            // 开始流程的消息服务描述它的流程实例
            IAsyncService start = (IAsyncService)System.Activator.CreateInstance(typeof(ProcessInstance).Assembly.GetType("Kingdee.BOS.IBPM.App.Core.AsyncService.StartProcAsyncService"), true);
            // The service type is created by reflection with nonPublic set to true, so it needs no
            // public constructor. Its GetDataInfo text must carry the instance id.
            Assert.Contains(proc[0]["FPROCINSTID"].ToString(), start.GetDataInfo(new ProcessInstance { ProcInstId = proc[0]["FPROCINSTID"].ToString() }));
        }

        /// <summary>
        /// Each case expects the Audit branch. The line out of node 2 sees FormId DEMO_Order,
        /// CurrentActivityId 2, the current user as originator, and the order id as KeyValue.
        /// </summary>
        [Theory]
        [InlineData("IBPM.FormId == 'DEMO_Order'", true)]
        [InlineData("IBPM.CurrentActivityId == 2 AND IBPM.OriginatorId == SYS.UserId", true)]
        [InlineData("IBPM.KeyValue == str(FID)", true)]
        public void ALineConditionReadsTheProcessVariables(string expression, bool auditBranch)
        {
            Context ctx = TestHost.NewDataCenter();
            // The no branch gets the expression wrapped in NOT (...), so exactly one of the two
            // lines out of node 2 can hold.
            Process(ctx, TestData.Condition(ctx, expression), TestData.Condition(ctx, "NOT (" + expression + ")"));

            string orderId = TestData.Order(ctx, "SO-1", 100);

            DynamicObject order = TestData.Load(ctx, "DEMO_Order", orderId);
            // On the Audit branch the order ends as C/A. On the Close branch only Submit ran, so
            // DocumentStatus is B, and Close set CloseStatus to B.
            Assert.Equal(auditBranch ? "C" : "B", order["DocumentStatus"]);
            Assert.Equal(auditBranch ? "A" : "B", order["CloseStatus"]);
            // Only one of nodes 3 and 4 gets an activity row, so the scalar names the branch that
            // was taken.
            Assert.Equal(auditBranch ? "3" : "4", TestHost.Scalar<string>(ctx, "SELECT FACTIVITYID FROM T_IBPM_ACTINST WHERE FACTIVITYID IN (3,4)"));
            Assert.Equal(((int)ProcInstStatus.Completed).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_PROCINST"));
        }

        /// <summary>
        /// The action runs on Save with execute policy 1 and completes only when the order is
        /// audited. With onlyWhenAudited, its entry condition also needs audit, so the first run
        /// waits as Running without closing. Without it, Close runs at once, but the step stays at
        /// Retry because the completion condition is still false.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APollingEntryRetriesOnEachScheduleRunUntilItsCompleteConditionHolds(bool onlyWhenAudited)
        {
            Context ctx = TestHost.NewDataCenter();
            long audited = TestData.Condition(ctx, "FDocumentStatus == 'C'");
            string actionId = Action(ctx, "Save", new
            {
                FServiceId = "InvokeOperation",
                FServicePara = "{\"OperationCode\":\"Close\"}",
                FExecutePolicy = 1,
                FConditionId = onlyWhenAudited ? audited : 0,
                FCompleteCondition = audited
            });
            string orderId = TestData.Order(ctx, "SO-1", 100);
            string actStatus = "SELECT FSTATUS FROM T_IBPM_ACTINST WHERE FACTIONID=" + actionId;
            string svrStatus = "SELECT FSTATUS FROM T_IBPM_SERVICEINST";
            // Status of the polling schedule, read by its fixed id; it is 0 before any run.
            string schedule = "SELECT FSTATUS FROM T_BAS_SCHEDULEINFO WHERE FSCHEDULEID='61429a6325ca8e'";
            string waiting = ((int)(onlyWhenAudited ? ServiceInstStatus.Running : ServiceInstStatus.Retry)).ToString();
            Assert.Equal("0", TestHost.Scalar<string>(ctx, schedule));

            // The first RunDue executes this schedule. The activity stays Processing and one
            // polling row is kept for the next run.
            Assert.Contains(ScheduleRunner.RunDue(ctx), s => s.Id == "61429a6325ca8e");
            Assert.Equal(((int)ActInstStatus.Processing).ToString(), TestHost.Scalar<string>(ctx, actStatus));
            Assert.Equal(waiting, TestHost.Scalar<string>(ctx, svrStatus));
            Assert.Equal(1L, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_POLLING"));
            Assert.Equal(onlyWhenAudited ? "A" : "B", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);

            // Auditing makes both conditions true, so the next run closes the order if needed. It
            // also marks the service Success and the activity Completed, and removes the polling
            // row.
            Assert.True(TestData.Op(ctx, "DEMO_Order", "Audit", orderId).IsSuccess);
            ScheduleRunner.RunDue(ctx);
            Assert.Equal("B", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
            Assert.Equal(((int)ActInstStatus.Completed).ToString(), TestHost.Scalar<string>(ctx, actStatus));
            Assert.Equal(((int)ServiceInstStatus.Success).ToString(), TestHost.Scalar<string>(ctx, svrStatus));
            Assert.Equal(0L, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_POLLING"));

            // Once no polling rows are left, a further run sets the schedule status to 1. After
            // that, RunDue finds nothing due.
            ScheduleRunner.RunDue(ctx);
            Assert.Equal("1", TestHost.Scalar<string>(ctx, schedule));
            Assert.Empty(ScheduleRunner.RunDue(ctx));
        }
    }
}
