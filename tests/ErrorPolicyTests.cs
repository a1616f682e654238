/*
 * Tests how a step's error policy, and a condition-group entry, decide what happens when a service
 * fails or a condition is evaluated. NewCenter registers FailingServiceHandler in T_IBPM_SERVICE
 * under the id TestFail. The handler counts its calls per data center in static dictionaries, so
 * tests running in different data centers don't share counts. Most tests save an order and read
 * the outcome from the close status and the instance tables. The aborting-policy test instead
 * builds the operate option itself and runs BusinessRulePolicyEngine directly, so it can catch the
 * exception.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.App.Core.Engine;
using Kingdee.BOS.IBPM.App.Core.ServiceHandler;
using Kingdee.BOS.IBPM.Engine;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.Orm;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 测试服务：抛出异常（数据中心在 FailedCalls 中时只有前几次），按数据中心计数
    /// </summary>
    public class FailingServiceHandler : AbstractServiceJobHandler
    {
        /// <summary>
        /// Execute calls keyed by data center id. The dictionary is static and shared by all tests,
        /// which is why every key is a data center.
        /// </summary>
        public static readonly ConcurrentDictionary<string, int> Calls = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Per data center, the number of initial calls that throw. A data center with no entry
        /// here fails on every call.
        /// </summary>
        public static readonly ConcurrentDictionary<string, int> FailedCalls = new ConcurrentDictionary<string, int>();

        public override ExecuteJobResult Execute()
        {
            // AddOrUpdate returns the new count: 1 on the first call for a data center, then one
            // more on each later call.
            int calls = Calls.AddOrUpdate(BOSContext.DBId, 1, (k, v) => v + 1);
            // Example: with FailedCalls set to 1, call 1 throws and call 2 succeeds. With no
            // entry, TryGetValue fails and every call throws.
            if (FailedCalls.TryGetValue(BOSContext.DBId, out int failedCalls) && calls > failedCalls)
            {
                return new ExecuteJobResult { IsSuccess = true };
            }
            throw new InvalidOperationException("service failed");
        }
    }

    /// <summary>
    /// 错误策略与条件分组（单据本身的条件行）
    /// </summary>
    public class ErrorPolicyTests
    {
        /// <summary>
        /// Registers the test handler by its assembly-qualified class name so that steps can name
        /// TestFail as their FServiceId.
        /// </summary>
        private static Context NewCenter()
        {
            Context ctx = TestHost.NewDataCenter();
            TestHost.Exec(ctx, "INSERT INTO T_IBPM_SERVICE(FID,FNAME,FSERVICECLASS) VALUES('TestFail','失败','Kingdee.BOS.IBPM.Tests.FailingServiceHandler,Kingdee.BOS.IBPM.Tests')");
            return ctx;
        }

        /// <summary>
        /// Every action here is numbered E1, so each test saves only one action.
        /// </summary>
        private static string Action(Context ctx, params object[] entries)
        {
            return TestData.SaveOk(ctx, "IBPM_Action", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FNumber = "E1",
                FFormId = "DEMO_Order",
                FOperationCode = "Save",
                FActionEntry = entries
            }));
        }

        /// <summary>
        /// Used as a second step; a closed bill shows that execution went on past the step before
        /// it.
        /// </summary>
        private static readonly object Close = new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"Close\"}" };

        [Fact]
        public void ForbidAndContinueFailsTheInstanceAndRunsTheNextStep()
        {
            Context ctx = NewCenter();
            // The failing step comes first. The bill still closes, which proves the next step ran,
            // while the instance ends as Failed and the failed item keeps the handler's message.
            Action(ctx, new { FServiceId = "TestFail", FErrorPolicy = (int)ErrorPolicy.ForbidAndContinue }, Close);

            string orderId = TestData.Order(ctx, "SO-1", 1);

            Assert.Equal("B", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
            Assert.Equal(((int)ActInstStatus.Failed).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_ACTINST"));
            Assert.Contains("service failed", TestHost.Scalar<string>(ctx, "SELECT FFAILEDMSG FROM T_IBPM_SERVICEITEM WHERE FSTATUS='3'"));
        }

        [Fact]
        public void RetryAndSkipRetriesRetryCountTimesAndEndsSuccessful()
        {
            Context ctx = NewCenter();
            // No FailedCalls entry is set, so every call throws. With RetryCount 2 the handler is
            // called three times, yet this policy still ends both the service and the action
            // instance as successful.
            Action(ctx, new { FServiceId = "TestFail", FErrorPolicy = (int)ErrorPolicy.RetryAndSkip, FRetryCount = 2 });

            TestData.Order(ctx, "SO-1", 1);

            // 第一次执行之后再重试 RetryCount 次
            Assert.Equal(3, FailingServiceHandler.Calls[ctx.DBId]);
            Assert.Equal(((int)ServiceInstStatus.Success).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_SERVICEINST"));
            Assert.Equal(((int)ActInstStatus.Completion).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_ACTINST"));
        }

        [Fact]
        public void RetryAndContinueKeepsARetryThatSucceeds()
        {
            Context ctx = NewCenter();
            // Only the first call throws, so the first retry succeeds. The result is two calls in
            // total, and the service instance records zero in FFAILEDCOUNT.
            FailingServiceHandler.FailedCalls[ctx.DBId] = 1;
            Action(ctx, new { FServiceId = "TestFail", FErrorPolicy = (int)ErrorPolicy.RetryAndContinue, FRetryCount = 2 });

            TestData.Order(ctx, "SO-1", 1);

            Assert.Equal(2, FailingServiceHandler.Calls[ctx.DBId]);
            Assert.Equal(((int)ServiceInstStatus.Success).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_SERVICEINST"));
            Assert.Equal(0L, TestHost.Scalar<long>(ctx, "SELECT FFAILEDCOUNT FROM T_IBPM_SERVICEINST"));
            Assert.Equal(((int)ActInstStatus.Completion).ToString(), TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM T_IBPM_ACTINST"));
        }

        [Fact]
        public void AnAbortingPolicyStopsTheActionAndTheExceptionReachesTheCaller()
        {
            Context ctx = NewCenter();
            string actionId = Action(ctx, new { FServiceId = "TestFail", FErrorPolicy = (int)ErrorPolicy.中断执行且回滚事务 }, Close);
            string orderId = TestData.Order(ctx, "SO-1", 1);
            BusinessInfo info = TestData.Info(ctx, "DEMO_Order");
            // The order is saved first. The option is then filled by hand with the context,
            // business info, bill data and operation data, so the action can run outside the save
            // and its exception reaches this test.
            OperateOption option = OperateOption.Create();
            OperateContextUtil.SetBOSContext(option, ctx);
            OperateContextUtil.SetActionBusinessInfo(option, info);
            OperateContextUtil.SetActionBillData(option, TestData.Load(ctx, "DEMO_Order", orderId));
            OperateContextUtil.SetActionOperationData(option, new ActionOperationData { FormId = "DEMO_Order", OperationCode = "Save", KeyValues = orderId });
            ActionModel action = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.IBPM.Contracts.IActionService>().GetActionModel(ctx, actionId);

            // Do runs the single policy; the exception it throws must carry the handler's message.
            Exception ex = Assert.ThrowsAny<Exception>(() => new BusinessRulePolicyEngine(new[] { new BusinessRulePolicy(option, action) }).Do());

            Assert.Contains("service failed", ex.Message);
            // Close is the second step and never ran, so the bill stays at "A".
            Assert.Equal("A", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
        }

        /// <summary>
        /// Tracing the cases through the grouping below: customer C1 or C2 with amount 100
        /// satisfies the bracket and is not small, so the step runs. Amount 5 is small. Customer C3
        /// fails both bracketed rows.
        /// </summary>
        [Theory]
        [InlineData(100, "C1", true)]
        [InlineData(100, "C2", true)]
        [InlineData(5, "C1", false)]
        [InlineData(100, "C3", false)]
        public void AConditionGroupCombinesRowsWithBracketsLogicAndExpectedValues(int amount, string customer, bool runs)
        {
            Context ctx = NewCenter();
            long isC1 = TestData.Condition(ctx, "FCustomer == 'C1'", "DEMO_Order");
            long isC2 = TestData.Condition(ctx, "FCustomer == 'C2'", "DEMO_Order");
            long small = TestData.Condition(ctx, "FAmount < 10", "DEMO_Order");
            // ( C1 OR C2 ) AND NOT small
            string group = TestData.SaveOk(ctx, "IBPM_ConditionGroup", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FNumber = "G1",
                FEntityCustCondition = new object[]
                {
                    new { FLeftBracket = "(", FConditionID = isC1, FConditionValue = 0, FLogic = 1 },
                    new { FConditionID = isC2, FConditionValue = 0, FRightBracket = ")", FLogic = 0 },
                    new { FConditionID = small, FConditionValue = 1 }
                }
            }));
            // FConditionType marks FConditionId as a condition-group id rather than a single
            // condition. SaveOk returns ids as text, hence the long.Parse.
            Action(ctx, new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"Close\"}", FConditionType = "IBPM_ConditionGroup", FConditionId = long.Parse(group) });

            string orderId = TestData.Order(ctx, "SO-1", amount, customer);

            Assert.Equal(runs ? "B" : "A", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
        }
    }
}
