/*
 * Tests the auto-push service that converts a DEMO_Order into DEMO_Delivery bills, plus one case
 * that pushes between two TEST_ forms. Each test writes its conversion rules straight into the
 * metadata tables with Rule. It then registers an IBPM_Action whose InvokeServiceAutoPush entry
 * carries parameters built by Paras, runs the source operation, and inspects the target, entry and
 * conversion-link tables. One test drives ExecutePushServiceHandler directly through an
 * OperateOption to read the parameters it writes back.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.IBPM.App.Core.ServiceHandler;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 下推服务：订单（DEMO_Order）按转换规则下推发货单（DEMO_Delivery），保存、提交、审核、暂存与重试；关联单据上的条件分组
    /// </summary>
    public class PushServiceTests
    {
        /// <summary>
        /// Copies bill number, customer, material and quantity one to one; each pair is written as
        /// target=source.
        /// </summary>
        private const string FullMap = "FBillNo=FBillNo,FCustomer=FCustomer,FMaterial=FMaterial,FQty=FQty";

        private static void Sql(Context ctx, string sql, params string[] values)
        {
            // Binds the values in order to @A, @B, @C and so on, so the SQL must name its
            // parameters in that sequence.
            TestHost.Exec(ctx, sql, values.Select((v, i) => new SqlParam("@" + (char)('A' + i), KDDbType.String, v)).ToArray());
        }

        /// <summary>
        /// 转换规则（编码为内码加 -KEY）；maps 为“目标字段=源字段,…”
        /// </summary>
        private static void Rule(Context ctx, string id, bool isDefault, string sourceEntry, string maps, string src = "DEMO_Order", string tgt = "DEMO_Delivery")
        {
            // The rule number is the id plus -KEY, so a test can name a rule by either. isDefault
            // is stored as "1" or "0".
            Sql(ctx, "INSERT INTO T_META_CONVERTRULE (FID,FNUMBER,FSOURCEFORMID,FTARGETFORMID,FISDEFAULT,FSOURCEENTRYKEY) VALUES (@A,@B,@C,@D,@E,@F)",
                id, id + "-KEY", src, tgt, isDefault ? "1" : "0", sourceEntry);
            // Each comma-separated pair becomes one field-map row; a pair without '=' would fail
            // on map[1].
            foreach (string[] map in maps.Split(',').Select(m => m.Split('=')))
            {
                Sql(ctx, "INSERT INTO T_META_CONVERTRULEFIELDMAP (FRULEID,FTARGETFIELDKEY,FSOURCEFIELDKEY) VALUES (@A,@B,@C)", id, map[0], map[1]);
            }
        }

        /// <summary>
        /// 下推参数：默认订单→发货单、默认规则、提交并审核；extra（JSON 对象）覆盖或追加
        /// </summary>
        private static Dictionary<string, string> Paras(string extra)
        {
            // The defaults are order to delivery, an empty ConvertRuleKey, automatic submit and
            // audit, and no draft when the save fails.
            Dictionary<string, string> paras = JsonConvert.DeserializeObject<Dictionary<string, string>>("{\"SourceFormId\":\"DEMO_Order\",\"TargetFormId\":\"DEMO_Delivery\","
                + "\"ConvertRuleKey\":\"\",\"IsAutoSubmit\":\"1\",\"IsAutoAudit\":\"1\",\"IsDraftWhenSaveFailed\":\"0\"}");
            // Keys from extra overwrite the defaults or add new ones, and a null extra changes
            // nothing. Values must be JSON strings because the dictionary is string to string; for
            // example, {"IsAutoSubmit":"0"} turns off only the submit.
            foreach (KeyValuePair<string, string> p in JsonConvert.DeserializeObject<Dictionary<string, string>>(extra ?? "{}"))
            {
                paras[p.Key] = p.Value;
            }
            return paras;
        }

        private static object Push(string extra = null, int errorPolicy = 0)
        {
            // The parameters are nested as a JSON string inside the entry, and errorPolicy goes
            // into FErrorPolicy unchanged.
            return new { FServiceId = "InvokeServiceAutoPush", FServicePara = JsonConvert.SerializeObject(Paras(extra)), FErrorPolicy = errorPolicy };
        }

        private static void Action(Context ctx, string formId, string operation, params object[] entries)
        {
            // Unlike the helper in ProcessFlowTests, this one takes the form as a parameter and
            // does not return the id.
            TestData.SaveOk(ctx, "IBPM_Action", JsonConvert.SerializeObject(new
            {
                FNumber = "P-" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
                FFormId = formId,
                FOperationCode = operation,
                FActionEntry = entries
            }));
        }

        private static string AuditOrder(Context ctx, string customer = "C1")
        {
            // Saving and then auditing the order fires any Audit action registered on DEMO_Order.
            // The Audit result itself is not checked.
            string orderId = TestData.Order(ctx, "SO-1", 100, customer);
            TestData.Op(ctx, "DEMO_Order", "Audit", orderId);
            return orderId;
        }

        private static DynamicObjectCollection Deliveries(Context ctx)
        {
            return TestHost.Query(ctx, "SELECT FID,FBILLNO,FCUSTOMER,FDOCUMENTSTATUS FROM T_DEMO_DELIVERY ORDER BY FID");
        }

        /// <summary>
        /// The delivery takes the order's number and customer C7 and ends audited (C). It gets one
        /// entry per order line and one conversion link per entry.
        /// </summary>
        [Fact]
        public void AuditingAnOrderPushesADeliveryThatIsSubmittedAndAudited()
        {
            Context ctx = TestHost.NewDataCenter();
            Rule(ctx, "R1", true, "FEntity", FullMap);
            Action(ctx, "DEMO_Order", "Audit", Push());

            string orderId = AuditOrder(ctx, "C7");

            DynamicObjectCollection deliveries = Deliveries(ctx);
            Assert.Single(deliveries);
            Assert.Equal("SO-1/C7/C", deliveries[0]["FBILLNO"] + "/" + deliveries[0]["FCUSTOMER"] + "/" + deliveries[0]["FDOCUMENTSTATUS"]);
            string deliveryId = deliveries[0]["FID"].ToString();
            // Quantities are formatted with "0" so that 2 and 10 compare whatever decimal scale
            // the column returns.
            Assert.Equal(new[] { "M1:2", "M2:10" }, TestHost.Query(ctx, "SELECT FMATERIAL,FQTY FROM T_DEMO_DELIVERYENTRY WHERE FID=@A ORDER BY FSEQ", deliveryId)
                .Select(r => r["FMATERIAL"] + ":" + System.Convert.ToDecimal(r["FQTY"]).ToString("0")));
            DynamicObjectCollection links = TestHost.Query(ctx, "SELECT FSBILLID,FTBILLID,FTTABLENAME FROM T_BF_CONVERTLINK");
            // There are two links because the rule's source entry is FEntity and the order has two
            // rows.
            Assert.Equal(2, links.Count);
            Assert.All(links, l => Assert.Equal(orderId + ">" + deliveryId + ":T_DEMO_DELIVERYENTRY", l["FSBILLID"] + ">" + l["FTBILLID"] + ":" + l["FTTABLENAME"]));
        }

        /// <summary>
        /// R1 (not default) copies the customer, while R2 (default) copies the bill number into the
        /// customer. An empty key or the unknown R9 fall back to R2 and give SO-1. R1 by id, or
        /// r1-key matched against R1-KEY regardless of case, give C1.
        /// </summary>
        [Theory]
        [InlineData("", "SO-1")]
        [InlineData("R1", "C1")]
        [InlineData("r1-key", "C1")]
        [InlineData("R9", "SO-1")]
        public void TheRuleIsTheOneNamedByIdOrKeyElseTheDefault(string ruleKey, string customer)
        {
            Context ctx = TestHost.NewDataCenter();
            Rule(ctx, "R1", false, "FEntity", "FCustomer=FCustomer");
            Rule(ctx, "R2", true, "FEntity", "FCustomer=FBillNo");
            Action(ctx, "DEMO_Order", "Audit", Push("{\"ConvertRuleKey\":\"" + ruleKey + "\"}"));

            AuditOrder(ctx);

            Assert.Equal(customer, Deliveries(ctx)[0]["FCUSTOMER"]);
        }

        [Fact]
        public void AnOpenWorkflowOnTheTargetStopsTheAuditAndTheRetriedStepDoesNotPushAgain()
        {
            Context ctx = TestHost.NewDataCenter();
            Rule(ctx, "R1", true, "FEntity", FullMap);
            // The test expects the pushed delivery to get id 100001, the key of this open workflow
            // row on DEMO_Delivery, so the delivery's audit is refused.
            Sql(ctx, "INSERT INTO T_WF_PROCINST (FPROCINSTID,FOBJECTTYPEID,FKEYVALUE,FSTATUS) VALUES ('W1','DEMO_Delivery','100001','1')");
            // With error policy 2 the step is retried. The single delivery asserted below shows
            // the retry pushes nothing new.
            Action(ctx, "DEMO_Order", "Audit", Push(errorPolicy: 2));

            AuditOrder(ctx);

            DynamicObjectCollection deliveries = Deliveries(ctx);
            Assert.Single(deliveries);
            // Status B means the delivery was submitted but not audited.
            Assert.Equal("100001/B", deliveries[0]["FID"] + "/" + deliveries[0]["FDOCUMENTSTATUS"]);
            // 重试时带上了 TargetSaveBillIds：只审核已生成的单据（提交结果不在，按内码报告）
            Assert.Contains("单据内码为100001已关联工作流实例", TestHost.Scalar<string>(ctx, "SELECT FFAILEDMSG FROM T_IBPM_SERVICEITEM"));
        }

        [Fact]
        public void AFailingSaveDraftsTheTargetAndARunWithItsIdSavesSubmitsAndAuditsIt()
        {
            Context ctx = TestHost.NewDataCenter();
            // This rule leaves the delivery's customer empty. The later UPDATE fills it before the
            // drafted bill is saved.
            Rule(ctx, "R1", true, "FEntity", "FBillNo=FBillNo,FMaterial=FMaterial");
            string orderId = TestData.Order(ctx, "SO-1", 100);
            // 如 StepActionBase：参数放进执行上下文，处理器执行后参数中留下目标单内码
            OperateOption option = OperateOption.Create();
            // These four settings are read by Initialize. The same paras dictionary is read
            // afterwards to find the id the handler wrote into it.
            OperateContextUtil.SetBOSContext(option, ctx);
            OperateContextUtil.SetActionBusinessInfo(option, TestData.Info(ctx, "DEMO_Order"));
            OperateContextUtil.SetActionBillData(option, TestData.Load(ctx, "DEMO_Order", orderId));
            Dictionary<string, string> paras = Paras("{\"IsDraftWhenSaveFailed\":\"1\"}");
            OperateContextUtil.SetServiceParams(option, paras);
            ExecutePushServiceHandler handler = new ExecutePushServiceHandler();
            handler.Initialize(option);

            // Execute reports success even though the target was only drafted.
            Assert.True(handler.Execute().IsSuccess);

            DynamicObjectCollection deliveries = Deliveries(ctx);
            string deliveryId = deliveries.Single()["FID"].ToString();
            // The draft already has links to both order entries.
            Assert.Equal("Z", deliveries[0]["FDOCUMENTSTATUS"]);
            Assert.Equal(deliveryId, paras["TargetSaveBillIds"]);
            Assert.Equal(2L, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_BF_CONVERTLINK WHERE FTBILLID=@A", new SqlParam("@A", KDDbType.String, deliveryId)));

            // 补全暂存单后，参数带 TargetSaveBillIds 的一次执行：保存、提交、审核暂存单，不再下推
            Sql(ctx, "UPDATE T_DEMO_DELIVERY SET FCUSTOMER='C5'");
            // This Close action carries the drafted id, so running it saves, submits and audits
            // that bill, and Single confirms no second delivery was pushed.
            Action(ctx, "DEMO_Order", "Close", Push("{\"TargetSaveBillIds\":\"" + deliveryId + "\"}"));
            TestData.Op(ctx, "DEMO_Order", "Close", orderId);

            Assert.Equal("C", Deliveries(ctx).Single()["FDOCUMENTSTATUS"]);
        }

        /// <summary>
        /// With HasEntryCondition set to 1, the filter picks the entries; it can be an expression
        /// or a JSON list of field comparisons. With 0 it is ignored. The lines are M1 with
        /// quantity 2 and M2 with quantity 10, so FQty &gt; 5 keeps only M2, and the link count
        /// equals the entry count.
        /// </summary>
        [Theory]
        [InlineData("1", "FQty > 5", "M2")]
        [InlineData("1", "[{\"FieldName\":\"FMaterial\",\"Compare\":\"=\",\"Value\":\"M1\"}]", "M1")]
        [InlineData("0", "FQty > 5", "M1,M2")]
        public void AnEntryFilterPushesOnlyTheEntriesItSelects(string hasEntryCondition, string filter, string materials)
        {
            Context ctx = TestHost.NewDataCenter();
            Rule(ctx, "R1", true, "FEntity", FullMap);
            Action(ctx, "DEMO_Order", "Audit", Push(JsonConvert.SerializeObject(new { HasEntryCondition = hasEntryCondition, FilterExpression = filter })));

            AuditOrder(ctx);

            Assert.Equal(materials, string.Join(",", TestHost.Query(ctx, "SELECT FMATERIAL FROM T_DEMO_DELIVERYENTRY ORDER BY FSEQ").Select(r => r["FMATERIAL"])));
            Assert.Equal(materials.Split(',').Length, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_BF_CONVERTLINK"));
        }

        /// <summary>
        /// When not multi-org, org 1 stays 1. In multi-org, org 3 (functions 101,103) stays 3, but
        /// org 1 (function 102) becomes org 2. The bill type is T1 unless the map has a row for the
        /// source type S1, so S2&gt;T2 changes nothing.
        /// </summary>
        [Theory]
        [InlineData(false, 1, "", "1/T1")]
        [InlineData(false, 1, "S2>T2", "1/T1")]
        [InlineData(true, 3, "", "3/T1")]
        [InlineData(true, 1, "S1>T2", "2/T2")]
        public void TargetOrgAndBillTypeFollowTheContextTheOrgFunctionsAndTheBillTypeMap(bool multiOrg, int sourceOrg, string billTypeMap, string orgAndType)
        {
            Context ctx = TestHost.NewDataCenter();
            ctx.IsMultiOrg = multiOrg;
            Sql(ctx, "INSERT INTO T_ORG_ORGANIZATIONS (FORGID,FORGFUNCTIONS) VALUES (1,'102'),(2,'101'),(3,'101,103')");
            // This rule has no source entry key and maps only the bill number; IsAutoSubmit is
            // turned off in the action below.
            Rule(ctx, "R1", true, null, "FBillNo=FBillNo", "TEST_PushSource", "TEST_PushTarget");
            if (billTypeMap.Length > 0)
            {
                Sql(ctx, "INSERT INTO T_META_CONVERTRULEBILLTYPEMAP (FRULEID,FSOURCEBILLTYPEID,FTARGETBILLTYPEID) VALUES ('R1',@A,@B)", billTypeMap.Split('>'));
            }
            Action(ctx, "TEST_PushSource", "Save", Push("{\"SourceFormId\":\"TEST_PushSource\",\"TargetFormId\":\"TEST_PushTarget\",\"IsAutoSubmit\":\"0\"}"));

            // Saving the source bill fires its Save action, which pushes the target.
            TestData.SaveOk(ctx, "TEST_PushSource", JsonConvert.SerializeObject(new { FBillNo = "S-1", FOrgId = sourceOrg, FBillTypeID = "S1" }));

            DynamicObject target = TestHost.Query(ctx, "SELECT FBILLNO,FORGID,FBILLTYPEID FROM T_TEST_PUSHTARGET").Single();
            Assert.Equal("S-1:" + orgAndType, target["FBILLNO"] + ":" + target["FORGID"] + "/" + target["FBILLTYPEID"]);
        }

        /// <summary>
        /// The group has one row: a condition on the linked delivery and the value it expects.
        /// Close ran (B) for C7 with 0 and for C9 with 1, but not for the other two combinations.
        /// Without a push there is no linked delivery, and Close does not run.
        /// </summary>
        [Theory]
        [InlineData("FCustomer == 'C7'", 0, true, "B")]
        [InlineData("FCustomer == 'C9'", 0, true, "A")]
        [InlineData("FCustomer == 'C9'", 1, true, "B")]
        [InlineData("FCustomer == 'C7'", 1, true, "A")]
        [InlineData("FCustomer == 'C9'", 1, false, "A")]
        public void AConditionGroupRowOnTheLinkedDeliveryDecidesTheStep(string expression, int expected, bool push, string closeStatus)
        {
            Context ctx = TestHost.NewDataCenter();
            Rule(ctx, "R1", true, "FEntity", FullMap);
            long condition = TestData.Condition(ctx, expression, "DEMO_Delivery");
            // The saved group's id goes into FConditionId, and FConditionType names the group
            // form.
            string group = TestData.SaveOk(ctx, "IBPM_ConditionGroup", JsonConvert.SerializeObject(new
            {
                FNumber = "G1",
                FEntityCustCondition = new[] { new { FConditionID = condition, FConditionValue = expected } }
            }));
            object close = new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"Close\"}", FConditionType = "IBPM_ConditionGroup", FConditionId = group };
            Action(ctx, "DEMO_Order", "Audit", push ? new[] { Push(), close } : new[] { close });

            string orderId = AuditOrder(ctx, "C7");

            // Only a pushed delivery reaches status C.
            Assert.Equal(push ? 1 : 0, Deliveries(ctx).Count(d => "C".Equals(d["FDOCUMENTSTATUS"])));
            Assert.Equal(closeStatus, TestData.Load(ctx, "DEMO_Order", orderId)["CloseStatus"]);
        }
    }
}
