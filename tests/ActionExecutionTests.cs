/*
 * Tests that saving a DEMO_Order bill fires an IBPM_Action bound to the Save operation. Each test
 * stores an action whose step invokes the Close operation, then saves an order through
 * TestData.Order. It then inspects the bill's CloseStatus and the rows in T_IBPM_ACTINST,
 * T_IBPM_SERVICEINST and T_IBPM_SERVICEITEM. The action must be saved before the order, because it
 * runs as part of the order's own save.
 */
using System.Linq;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 单据操作后执行动作：启动条件、步骤条件、实例与服务记录、调用操作服务
    /// </summary>
    public class ActionExecutionTests
    {
        /// <summary>
        /// Saves the action and returns its id. The six-character GUID slice in FNumber keeps
        /// several actions in one data center apart. A null startCondition stores the action with
        /// no start condition, which the first test shows always runs.
        /// </summary>
        private static string Action(Context ctx, string operation, string startCondition, params object[] entries)
        {
            return TestData.SaveOk(ctx, "IBPM_Action", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FNumber = "A-" + operation + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 6),
                FFormId = "DEMO_Order",
                FOperationCode = operation,
                FStartConditionId = startCondition,
                FActionEntry = entries
            }));
        }

        /// <summary>
        /// Builds the step entry that calls InvokeOperation with OperationCode Close. The default
        /// conditionId 0 is what the first test uses for an unconditioned step that runs.
        /// </summary>
        private static object InvokeClose(long conditionId = 0, int errorPolicy = 0)
        {
            return new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"Close\"}", FConditionId = conditionId, FErrorPolicy = errorPolicy };
        }

        [Fact]
        public void SavingABillRunsItsActionAndTheInvokedOperationMovesTheBillOn()
        {
            Context ctx = TestHost.NewDataCenter();
            string actionId = Action(ctx, "Save", null, InvokeClose());

            string orderId = TestData.Order(ctx, "SO-1", 100);

            // The tests expect "B" once Close has run on the bill and "A" when it has not.
            Assert.Equal("B", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
            DynamicObjectCollection inst = TestHost.Query(ctx, "SELECT FACTINSTID,FSTATUS,FKEYVALUE FROM T_IBPM_ACTINST WHERE FACTIONID=@A", actionId);
            Assert.Single(inst);
            Assert.Equal(orderId, inst[0]["FKEYVALUE"].ToString());
            // Statuses are compared as text because the queried columns are read back through
            // ToString.
            Assert.Equal(((int)ActInstStatus.Completion).ToString(), inst[0]["FSTATUS"].ToString());
            Assert.Equal(((int)ServiceInstStatus.Success).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_SERVICEINST"));
            Assert.Equal("服务执行成功！", TestHost.Scalar<string>(ctx, "SELECT FFAILEDMSG FROM T_IBPM_SERVICEITEM"));
        }

        [Fact]
        public void AFailingStartConditionLeavesNoInstance()
        {
            Context ctx = TestHost.NewDataCenter();
            long condition = TestData.Condition(ctx, "FAmount > 1000");
            Action(ctx, "Save", condition.ToString(), InvokeClose());

            string orderId = TestData.Order(ctx, "SO-1", 100);

            // The amount 100 fails FAmount > 1000, so no instance row is written at all. A failing
            // step condition, by contrast, still leaves a completed instance.
            Assert.Equal("A", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
            Assert.Equal(0, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_ACTINST"));
        }

        [Fact]
        public void AStepWhoseConditionFailsIsRecordedAsNotRun()
        {
            Context ctx = TestHost.NewDataCenter();
            long condition = TestData.Condition(ctx, "FCustomer == 'C9' AND NOT FAmount < 10");
            Action(ctx, "Save", null, InvokeClose(condition));

            string orderId = TestData.Order(ctx, "SO-1", 100);

            // The order's customer is not C9, so the step is skipped and the bill stays open. The
            // instance still completes, and the step item records the not-run message instead of
            // the success one.
            Assert.Equal("A", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
            Assert.Equal("执行条件不成立，服务未执行！", TestHost.Scalar<string>(ctx, "SELECT FFAILEDMSG FROM T_IBPM_SERVICEITEM"));
            Assert.Equal(((int)ActInstStatus.Completion).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_ACTINST"));
        }

        [Fact]
        public void GetUserInfoReadsTheCreatorInACondition()
        {
            Context ctx = TestHost.NewDataCenter();
            // 创建人不是当前用户（administrator）
            TestHost.Exec(ctx, "INSERT INTO T_SEC_USER(FUSERID,FNAME,FFORBIDSTATUS) VALUES(101,'张三','A')");
            long condition = TestData.Condition(ctx, "IBPM_GetUserInfo(FCreatorId_Id).FName == '张三'");
            Action(ctx, "Save", condition.ToString(), InvokeClose());

            // The extra arguments are the customer and the creator id. Creator 101 is the user
            // inserted above, so the condition must look the creator up through IBPM_GetUserInfo
            // rather than use the current user.
            string orderId = TestData.Order(ctx, "SO-1", 100, "C1", 101);

            Assert.Equal("B", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
        }
    }
}
