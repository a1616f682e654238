/*
 * Tests for the strategy form IBPM_Action and the condition form IBPM_Condition, driven through
 * the save, delete, enable and disable operations. Every test starts with a fresh context from
 * TestHost.NewDataCenter and creates records by posting JSON through TestData. It then checks the
 * result twice: once in the operation's messages and once by querying the tables directly. The
 * cases cover the rule for polling entries, refusals to delete or disable, and how the strategy's
 * status changes what later DEMO_Order saves do.
 */
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 策略的保存、删除、启用、禁用与系统预置（平台的操作管道运行 IBPM 的服务插件）
    /// </summary>
    public class ActionConfigTests
    {
        /// <summary>
        /// Serializes an anonymous object into the JSON that TestData.Save and SaveOk take. The
        /// entry becomes the only row of FActionEntry, so each strategy built here has exactly one
        /// entry row, bound to the Save operation of DEMO_Order.
        /// </summary>
        private static string ActionJson(string number, object entry)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FNumber = number,
                FFormId = "DEMO_Order",
                FOperationCode = "Save",
                FActionEntry = new[] { entry }
            });
        }

        /// <summary>
        /// Joins every message with ";" so that Assert.Contains can find one message among several,
        /// as in the delete test where only one of two ids is refused.
        /// </summary>
        private static string Messages(IOperationResult result)
        {
            return string.Join(";", result.OperateResult.Select(r => r.Message));
        }

        [Fact]
        public void APollingEntryNeedsACompletionCondition()
        {
            Context ctx = TestHost.NewDataCenter();
            // FExecutePolicy "1" with no FCompleteCondition must be refused and must leave
            // T_IBPM_ACTION empty. The second save adds a condition id from TestData.Condition and
            // must succeed.
            IOperationResult refused = TestData.Save(ctx, "IBPM_Action", ActionJson("P1", new { FServiceId = "InvokeOperation", FExecutePolicy = "1" }));
            Assert.False(refused.IsSuccess);
            Assert.Contains("轮询必须设置结束条件。", Messages(refused));
            Assert.Equal(0, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_ACTION"));

            long condition = TestData.Condition(ctx, "FAmount > 10");
            string id = TestData.SaveOk(ctx, "IBPM_Action", ActionJson("P1", new { FServiceId = "InvokeOperation", FExecutePolicy = "1", FCompleteCondition = condition }));
            // The entry row is found by the header FID (bound to @A), which is enough because
            // ActionJson always gives exactly one entry.
            Assert.Equal(condition, (long)TestHost.Query(ctx, "SELECT FCOMPLETECONDITION FROM T_IBPM_ACTIONENTRY WHERE FID=@A", id)[0][0]);
        }

        [Fact]
        public void AnActionWithInstancesIsNotDeletedWhileTheOthersAre()
        {
            Context ctx = TestHost.NewDataCenter();
            string used = TestData.SaveOk(ctx, "IBPM_Action", ActionJson("USED", new { FServiceId = "InvokeOperation" }));
            string free = TestData.SaveOk(ctx, "IBPM_Action", ActionJson("FREE", new { FServiceId = "InvokeOperation" }));
            // Inserting an instance row directly marks USED as in use without running any order.
            TestHost.Exec(ctx, "INSERT INTO T_IBPM_ACTINST(FACTINSTID,FACTIONID) VALUES('I1','" + used + "')");

            // Both ids go into one Delete: the refusal for USED must not stop FREE, so afterwards
            // only USED is left in T_IBPM_ACTION and FREE has no entry rows.
            IOperationResult result = TestData.Op(ctx, "IBPM_Action", "Delete", used, free);

            Assert.Contains("编码为USED的策略已存在实例，不能删除！", Messages(result));
            Assert.Equal(new[] { used }, TestHost.Query(ctx, "SELECT FID FROM T_IBPM_ACTION").Select(r => r[0].ToString()).ToArray());
            Assert.Empty(TestHost.Query(ctx, "SELECT FENTRYID FROM T_IBPM_ACTIONENTRY WHERE FID=@A", free));
        }

        [Fact]
        public void DisableAndEnableChangeTheStatusAndTheNextBillOperationSeesIt()
        {
            Context ctx = TestHost.NewDataCenter();
            string id = TestData.SaveOk(ctx, "IBPM_Action", ActionJson("A1", new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"Close\"}" }));
            // Saving order SO-1 while the strategy is enabled adds the first instance row.
            TestData.Order(ctx, "SO-1", 1);
            Assert.Equal(1, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_ACTINST"));

            // Disabling writes FBILLSTATUS "0", and SO-2 then adds no instance, so the count stays
            // at 1. Enabling writes "1", and SO-3 brings the count to 2.
            Assert.True(TestData.Op(ctx, "IBPM_Action", "Disable", id).IsSuccess);
            Assert.Equal("0", TestHost.Scalar<string>(ctx, "SELECT FBILLSTATUS FROM T_IBPM_ACTION"));
            TestData.Order(ctx, "SO-2", 1);
            Assert.Equal(1, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_ACTINST"));

            Assert.True(TestData.Op(ctx, "IBPM_Action", "Enable", id).IsSuccess);
            Assert.Equal("1", TestHost.Scalar<string>(ctx, "SELECT FBILLSTATUS FROM T_IBPM_ACTION"));
            TestData.Order(ctx, "SO-3", 1);
            Assert.Equal(2, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_ACTINST"));
        }

        [Theory]
        [InlineData("IBPM_Action", "Disable")]
        [InlineData("IBPM_Action", "Delete")]
        [InlineData("IBPM_Condition", "Delete")]
        public void APresetRecordIsRefused(string formId, string operation)
        {
            Context ctx = TestHost.NewDataCenter();
            bool action = formId == "IBPM_Action";
            string table = action ? "T_IBPM_ACTION" : "T_IBPM_CONDITION";
            // A condition is saved from bare JSON holding only FNumber. The preset flag is set by
            // SQL after the save, so the save itself is not refused.
            string id = TestData.SaveOk(ctx, formId, action ? ActionJson("SYS01", new { FServiceId = "InvokeOperation" }) : "{\"FNumber\":\"SYS01\"}");
            TestHost.Exec(ctx, "UPDATE " + table + " SET FSYSTEMPRESET='1'");

            IOperationResult result = TestData.Op(ctx, formId, operation, id);

            Assert.False(result.IsSuccess);
            Assert.Contains("操作失败：编码为SYS01的记录为系统预置。", Messages(result));
            // For strategies the row must still exist with FBILLSTATUS "1", which covers both
            // cases: Disable left the status alone and Delete kept the row. For conditions the row
            // must simply still exist.
            Assert.Equal(1L, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM " + table + (action ? " WHERE FBILLSTATUS='1'" : "")));
        }
    }
}
