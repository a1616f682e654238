/*
 * Helpers the tests share to create and read bills through the platform services. Each helper
 * resolves the form's BusinessInfo from its metadata. Save turns JSON into a bill with
 * JsonBillReader and calls the save service, and SaveOk asserts success and returns the new id.
 * Condition and Order build their JSON and go through SaveOk.
 */
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.Example;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 测试数据：单据按 JSON（字段标识或属性名）经表单的保存操作写入，与示例宿主的 save 命令相同
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// The loaded metadata is cast to FormMetadata; any other metadata type throws
        /// InvalidCastException.
        /// </summary>
        public static BusinessInfo Info(Context ctx, string formId)
        {
            return ((FormMetadata)ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId)).BusinessInfo;
        }

        public static IOperationResult Save(Context ctx, string formId, string json, OperateOption option = null)
        {
            BusinessInfo info = Info(ctx, formId);
            // A null option is replaced by a fresh OperateOption.
            return ServiceHelper.GetService<ISaveService>().Save(ctx, info, JsonBillReader.Read(ctx, info, json), option ?? OperateOption.Create());
        }

        /// <summary>
        /// 保存并返回新单据的内码
        /// </summary>
        public static string SaveOk(Context ctx, string formId, string json, OperateOption option = null)
        {
            IOperationResult result = Save(ctx, formId, json, option);
            // On failure, the assertion message joins every operate-result message with ';'.
            Assert.True(result.IsSuccess, string.Join(";", result.OperateResult.Select(r => r.Message)));
            // The id is taken from the first saved entity.
            return System.Convert.ToString(result.SuccessDataEnity.First()["Id"]);
        }

        public static IOperationResult Op(Context ctx, string formId, string operation, params object[] ids)
        {
            // Runs any named operation on the given ids; the result is returned, not asserted.
            return OperationPipeline.Run(ctx, Info(ctx, formId), operation, ids, OperateOption.Create());
        }

        public static DynamicObject Load(Context ctx, string formId, object id)
        {
            return ServiceHelper.GetService<IViewService>().LoadSingle(ctx, id, Info(ctx, formId).GetDynamicObjectType());
        }

        /// <summary>
        /// 条件（IBPM_Condition）：表达式写入 RuleExpression 的 CompiledExpression
        /// </summary>
        public static long Condition(Context ctx, string expression, string targetFormId = null)
        {
            string rule = Newtonsoft.Json.JsonConvert.SerializeObject(new { CompiledExpression = expression });
            // FNumber comes from the expression's hash code, so the same expression saved twice
            // gets the same number.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new { FNumber = "C" + expression.GetHashCode(), FCondition = rule, FTagetForm = targetFormId });
            // The id is returned as a long because conditions are referenced by numeric id.
            return long.Parse(SaveOk(ctx, "IBPM_Condition", json));
        }

        /// <summary>
        /// 示例订单（DEMO_Order）
        /// </summary>
        public static string Order(Context ctx, string billNo, decimal amount, string customer = "C1", long creatorId = 100)
        {
            // Adds two lines, M1 with quantity 2 and price 5 and M2 with quantity 10 and price 1.
            // FAmount is set on its own, not summed from the lines.
            return SaveOk(ctx, "DEMO_Order", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                FBillNo = billNo,
                FAmount = amount,
                FCustomer = customer,
                FCreatorId = creatorId,
                FEntity = new[] { new { FMaterial = "M1", FQty = 2, FPrice = 5 }, new { FMaterial = "M2", FQty = 10, FPrice = 1 } }
            }));
        }
    }
}
