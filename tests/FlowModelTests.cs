/*
 * Checks the flow chart service round trip. SaveModelBase64 takes base64-encoded XML and returns
 * the ProcDefId, and GetModelById returns the text decoded. A second save with the same ProcDefId
 * updates the single row in T_IBPM_FLOWMODEL instead of adding another.
 */
using System;
using System.Text;
using Kingdee.BOS.App;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model.Element;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 流程图模型：以（多重）base64 保存、按流程定义读取、再次保存即更新
    /// </summary>
    public class FlowModelTests
    {
        /// <summary>
        /// Encodes UTF-8 bytes as base64. The definition is wrapped twice below, and the model is
        /// expected back fully decoded.
        /// </summary>
        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void AModelSavedInBase64IsLoadedDecodedAndASecondSaveUpdatesIt()
        {
            Context ctx = TestHost.NewDataCenter();
            IFlowChartService service = ServiceHelper.GetService<IFlowChartService>();
            string definition = "<FlowElement><Nodes><StartNode NodeId=\"1\" DisplayName=\"开始\"/></Nodes></FlowElement>";

            Assert.Equal("P1", service.SaveModelBase64(ctx, new FlowModel
            {
                ProcDefId = "P1",
                Number = "F1",
                Name = new LocaleValue("订单流程"),
                DefinitionXml = Base64(Base64(definition)),
                DesignerXml = Base64("<Designer/>")
            }));
            FlowModel model = service.GetModelById(ctx, "P1");
            Assert.Equal(definition, model.DefinitionXml);
            Assert.Equal("<Designer/>", model.DesignerXml);
            Assert.Equal("订单流程", model.Name.Value);

            // The second save changes the number and definition and stores an empty DesignerXml,
            // which must read back as an empty string rather than stay at the old value.
            service.SaveModelBase64(ctx, new FlowModel { ProcDefId = "P1", Number = "F2", DefinitionXml = Base64("<FlowElement/>"), DesignerXml = "" });
            model = service.GetModelById(ctx, "P1");
            Assert.Equal("F2", model.Number);
            Assert.Equal("<FlowElement/>", model.DefinitionXml);
            Assert.Equal(string.Empty, model.DesignerXml);
            Assert.Equal(1L, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_FLOWMODEL"));
        }
    }
}
