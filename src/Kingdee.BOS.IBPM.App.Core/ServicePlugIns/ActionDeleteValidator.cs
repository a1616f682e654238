/*
 * Validator for deleting strategies: it fails each bill whose id already appears as FACTIONID in
 * T_IBPM_ACTINST, meaning the strategy has instance records. Bills that earlier validators already
 * flagged are left out of the query, and each hit gets a fatal error that names the bill's number.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.Collections.Generic;

namespace Kingdee.BOS.IBPM.App.Core.ServicePlugIns
{
    public class ActionDeleteValidator : AbstractValidator
    {
        /// <summary>
        /// 是否分录校验
        /// </summary>
        public override void InitializeConfiguration(ValidateContext validateContext, Kingdee.BOS.Context ctx)
        {
            base.InitializeConfiguration(validateContext, ctx);

            if (validateContext.BusinessInfo == null || validateContext.BusinessInfo.Entrys.Count == 0)
            {
                return;
            }

            // Sets EntityKey to the first entity's key; with no business info or no entities the
            // base configuration is left as is.
            EntityKey = validateContext.BusinessInfo.GetEntity(0).Key; 
        }


        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="dataEntities">单据数据</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Kingdee.BOS.Context ctx)
        {
            if (ListUtils.IsEmpty(dataEntities))
            {
                return;
            }

            CheckActionInstRef(ctx, validateContext, dataEntities);
        }

        /// <summary>
        /// 检查是否被流程引用
        /// </summary>
        private void CheckActionInstRef(Kingdee.BOS.Context ctx, ValidateContext validateContext, ExtendedDataEntity[] dataEntities)
        {
            // Ids are compared as strings, and ids of bills already holding errors are removed,
            // e.g. ids 1, 2, 3 with 2 already failed leave 1 and 3.
            List<string> ids = dataEntities.Select(p => ObjectUtils.Object2String(p.DataEntity["Id"])).ToList();

            // 非校验失败的数据
            var errors = validateContext.Error();
            if (!ListUtils.IsEmpty(errors))
            {
                ids = ids.Except(errors.Select(m => m.BillPKID)).ToList();
            }

            if (ids.Count == 0)
            {
                return;
            }

            // The remaining ids are joined into one IN list, e.g. ('1','3'), with any single quote
            // in an id doubled.
            string sql = $@"SELECT FACTIONID FROM T_IBPM_ACTINST WHERE FACTIONID IN ('{string.Join("','", ids.Select(id => id?.Replace("'", "''")))}') ";
            DynamicObjectCollection billDatas = DBUtils.ExecuteDynamicObject(ctx, sql);
            if (ListUtils.IsEmpty(billDatas))
            {
                return;
            }

            // A set removes duplicates when one strategy has several instance rows; every bill
            // whose id is in it, e.g. 3, is then failed.
            HashSet<string> existsIds = new HashSet<string>(billDatas.Select(m => ObjectUtils.Object2String(m[0])));
            ExtendedDataEntity[] canceled = dataEntities.Where(p => existsIds.Contains(ObjectUtils.Object2String(p.DataEntity["Id"]))).ToArray();
            AddValidatorError(validateContext, canceled, ResManager.LoadKDString("编码为{0}的策略已存在实例，不能删除！", "00225941000021232", Kingdee.BOS.Resource.SubSystemType.IBPM));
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
                // The error is keyed by the bill's Id, and the message's {0} is filled with the
                // bill's BillNo, so the user sees which strategy cannot be deleted.
                var billPKID = Convert.ToString(dataEntity.DataEntity["Id"]);
                validateContext.AddError(dataEntity.DataEntity, new ValidationErrorInfo("Id",
                    billPKID,
                    dataEntity.DataEntityIndex, dataEntity.RowIndex, billPKID,
                    string.Format(errorMsg, dataEntity.BillNo),
                    dataEntity.BillNo, ErrorLevel.FatalError));
            }
        }
    }
}
