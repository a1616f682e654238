/*
 * Tests three services on a fresh data center each time. IActionService turns a saved action
 * template into an action, ILogService writes a log row, and IVariableService lists line and
 * launch variables. Results are checked through the returned models or the database.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Element;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 策略模板、IBPM 日志、变量
    /// </summary>
    public class TemplateLogVariableTests
    {
        [Fact]
        public void TemplatesBecomeSavedActionsWithTheirEntries()
        {
            Context ctx = TestHost.NewDataCenter();
            // FTriggerScene 1 reads back as TriggerScene.Operation, and the first entry's
            // FErrorPolicy 1 reads back as ErrorPolicy.ForbidAndContinue.
            string templateId = TestData.SaveOk(ctx, "IBPM_ActionTemplate", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FNumber = "TPL01",
                FName = "关闭订单",
                FFormId = "DEMO_Order",
                FOperationCode = "Save",
                FTriggerScene = 1,
                FActionTempEntry = new object[]
                {
                    new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"Close\"}", FErrorPolicy = 1 },
                    new { FServiceId = "SendMessage", FServicePara = "{\"MessageDefId\":\"M1\"}" }
                }
            }));

            // The created action keeps the template number TPL01, which is how the next query
            // finds it.
            ServiceHelper.GetService<IActionService>().CreateFromTemplate(ctx, new[] { templateId });

            string actionId = TestHost.Scalar<string>(ctx, "SELECT FID FROM T_IBPM_ACTION WHERE FNUMBER='TPL01'");
            ActionModel action = ServiceHelper.GetService<IActionService>().GetActionModel(ctx, actionId);
            Assert.Equal("DEMO_Order", action.FormId);
            Assert.Equal("关闭订单", action.Name.Value);
            Assert.Equal(TriggerScene.Operation, action.TriggerScene);
            // The entries keep their template order.
            Assert.Equal(new[] { "InvokeOperation", "SendMessage" }, action.ActionEntry.Select(e => e.ServiceId).ToArray());
            Assert.Equal(ErrorPolicy.ForbidAndContinue, action.ActionEntry[0].ErrorPolicy);

            // 新策略在下一次单据操作时执行
            string orderId = TestData.Order(ctx, "SO-1", 1);
            // CloseStatus B shows that the template's Close entry ran on the order's Save.
            Assert.Equal("B", TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
        }

        [Fact]
        public void ALogIsWrittenToItsTable()
        {
            Context ctx = TestHost.NewDataCenter();

            // The log is checked through its table; the message column must hold the text given
            // here.
            ServiceHelper.GetService<ILogService>().WriteLog(ctx, new IBPMLog { FormId = "DEMO_Order", KeyValue = "1", Title = "下推", Message = "已下推", CreatorId = ctx.UserId });

            Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection rows = TestHost.Query(ctx, "SELECT FFORMID,FTITLE,FMESSAGE FROM T_IBPM_LOG");
            Assert.Single(rows);
            Assert.Equal("已下推", rows[0]["FMESSAGE"]);
        }

        [Fact]
        public void LineVariablesIncludeTheCurrentActivityAndLaunchVariablesDoNot()
        {
            Context ctx = TestHost.NewDataCenter();
            IVariableService service = ServiceHelper.GetService<IVariableService>();

            // Both dictionaries are keyed by variable name.
            Dictionary<string, Variable> line = service.GetVariableForLine(ctx);
            Dictionary<string, Variable> launch = service.GetVariableForLaunch(ctx);

            Assert.Equal(VariableScope.Activity, line["IBPM.CurrentActivityId"].VariableScope);
            Assert.False(launch.ContainsKey("IBPM.CurrentActivityId"));
            // Apart from IBPM.CurrentActivityId, launch has the same keys as line, in the same
            // order.
            Assert.Equal(line.Keys.Where(k => k != "IBPM.CurrentActivityId"), launch.Keys);
        }
    }
}
