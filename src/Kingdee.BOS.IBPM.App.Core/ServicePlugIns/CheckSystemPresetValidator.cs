/*
 * Validator that blocks an operation on records flagged as system preset. It takes the ids of
 * bills not already failed and queries the root entity's own table for those with FSYSTEMPRESET =
 * '1'. It adds a fatal error naming the bill number for each match. The table and key column come
 * from the first entity of the business info, so the same validator works for any form whose table
 * has that flag column.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.ServicePlugIns
{
    public class CheckSystemPresetValidator : AbstractValidator
    {
        /// <summary>
        /// 初始化校验实例
        /// </summary>
        public override void InitializeConfiguration(ValidateContext validateContext, Kingdee.BOS.Context ctx)
        {
            base.InitializeConfiguration(validateContext, ctx);

            if (validateContext.BusinessInfo == null || validateContext.BusinessInfo.Entrys.Count == 0)
            {
                return;
            }

            EntityKey = validateContext.BusinessInfo.GetEntity(0).Key;
        }

        /// <summary>
        /// 校验方法
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Kingdee.BOS.Context ctx)
        {
            // Returns early without business info or entities, since the table and key column
            // below come from the first entity.
            if (validateContext.BusinessInfo == null || validateContext.BusinessInfo.Entrys.Count == 0 || ListUtils.IsEmpty(dataEntities))
            {
                return;
            }

            List<string> ids = dataEntities.Select(p => ObjectUtils.Object2String(p.DataEntity["Id"])).ToList();

            // 非校验失败的数据
            var errors = validateContext.Error();
            // As in the delete check, ids of bills that earlier validators already failed are not
            // queried again.
            if (!ListUtils.IsEmpty(errors))
            {
                ids = ids.Except(errors.Select(m => m.BillPKID)).ToList();
            }

            if (ids.Count == 0)
            {
                return;
            }

            Entity entity = validateContext.BusinessInfo.GetEntity(0);
            string tableName = entity.TableName; // 根实体表名
            string keyField = entity.EntryPkFieldName; // 根实体主键字段
            // Example: table T and key column FID with ids 5 and 7 give SELECT FID FROM T WHERE
            // FSYSTEMPRESET='1' AND FID IN ('5','7'); single quotes in ids are doubled.
            string sql = $@"SELECT {keyField} FROM {tableName} WHERE FSYSTEMPRESET='1' AND {keyField} IN ('{string.Join("','", ids.Select(id => id?.Replace("'", "''")))}') ";
            DynamicObjectCollection billDatas = DBUtils.ExecuteDynamicObject(ctx, sql);
            if (ListUtils.IsEmpty(billDatas))
            {
                return;
            }

            var existsIds = billDatas.Select(m => ObjectUtils.Object2String(m[0])).ToList();
            // Rows come back with the key in column 0, and a bill is failed when its Id string
            // equals one of them.
            ExtendedDataEntity[] canceled = dataEntities.Where(p => existsIds.Contains(ObjectUtils.Object2String(p.DataEntity["Id"]))).ToArray();
            AddValidatorError(validateContext, canceled, ResManager.LoadKDString("操作失败：编码为{0}的记录为系统预置。", "00225941000021283", SubSystemType.IBPM));
        }

        //添加错误信息
        private void AddValidatorError(ValidateContext validateContext, ExtendedDataEntity[] dataEntities, string errorMsg)
        {
            if (ListUtils.IsEmpty(dataEntities))
            {
                return;
            }

            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                // {0} in the message becomes the bill's BillNo, and the error level is fatal.
                var billPKID = System.Convert.ToString(dataEntity.DataEntity["Id"]);
                validateContext.AddError(dataEntity.DataEntity, new ValidationErrorInfo("Id",
                    billPKID,
                    dataEntity.DataEntityIndex, dataEntity.RowIndex, billPKID,
                    string.Format(errorMsg, dataEntity.BillNo),
                    dataEntity.BillNo, ErrorLevel.FatalError));
            }
        }
    }
}
