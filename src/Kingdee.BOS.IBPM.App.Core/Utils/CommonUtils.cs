/*
 * Builds two framework objects for the workflow layer. The first is an OperateOption that carries
 * the context, business info, bill data, operation data and activity instance id into an
 * operation. The second is a FilterObject listing the query fields of a form that can appear in a
 * common filter. The filter builder walks the form's query select fields and keeps those that pass
 * the visibility bit and have a layout appearance. It turns each one into a FilterField or
 * FilterLookUpField whose caption, type, entity key and editor come from the metadata.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    using Kingdee.BOS.Core.Objects.IBPM;
    internal static class CommonUtils
    {
        /// <summary>
        /// The five values are attached one after another to a single new option, and none of them
        /// is checked here.
        /// </summary>
        internal static OperateOption CreateOperateContext(Context ctx,
            BusinessInfo bizInfo, DynamicObject billData, ActionOperationData data, string actInstId)
        {

            OperateOption opt = OperateOption.Create();
            //传入上下文
            OperateContextUtil.SetBOSContext(opt, ctx);
            //传入业务对象信息
            OperateContextUtil.SetActionBusinessInfo(opt, bizInfo);
            //传入单据数据
            OperateContextUtil.SetActionBillData(opt, billData);
            //传入操作数据
            OperateContextUtil.SetActionOperationData(opt, data);

            OperateContextUtil.SetActInstId(opt, actInstId);

            return opt;
        }

        /// <summary>
        /// 构建查询对象
        /// </summary>
        internal static FilterObject BuildFilterObject(Context ctx, FormMetadata formMetadata,
            bool isShowHide)
        {
            FilterObject filterObject = new FilterObject();
            filterObject.FilterMetaData =
                ServiceHelper.GetService<ICommonFilterService>().GetFilterMetaData(ctx, "");
            CommonFilterService svc = new CommonFilterService();
            filterObject.FilterMetaData = svc.GetFilterMetaData(ctx, "");

            QueryInfo queryInfo = formMetadata.BusinessInfo.GetQueryInfo();
            LayoutInfo layoutInfo = formMetadata.GetLayoutInfo();
            foreach (SelectField field in queryInfo.SelectFields)
            {
                // Visible is treated as a bit flag, and only fields whose lowest bit is set go on.
                // For example, a value of 3 passes and a value of 2 is skipped.
                if ((field.Visible & 1) != 1)
                    continue;
                // The layout lookup uses a key derived from field.Key, while FieldName below keeps
                // the full key.
                var fieldKey = StringUtils.GetString(field.Key, 1, ".");
                //找时候显示：CommonFilter管理
                FieldAppearance fieldAppearance = layoutInfo.GetFieldAppearance(fieldKey);
                // A field with no layout appearance is skipped even when isShowHide is true.
                if (fieldAppearance == null)
                    continue;
                // Fields not marked visible for filtering are still included when isShowHide is
                // true.
                if (!fieldAppearance.IsFilterVisible() && !isShowHide)
                    continue;
                FilterField fld;
                // Lookup fields become FilterLookUpField, so the lookup definition and the display
                // field name travel with them. Every other select field uses a plain FilterField.
                if (field is SelectLookUpField)
                {
                    fld = new FilterLookUpField();
                    (fld as FilterLookUpField).LookUpField = (field as SelectLookUpField).LookUpField;
                    (fld as FilterLookUpField).SrcFieldName = (field as SelectLookUpField).DispalyFieldName;
                }
                else
                {
                    fld = new FilterField();
                }
                fld.Caption = fieldAppearance.Caption;
                fld.DatabaseType = field.DatabaseType;
                fld.FieldName = field.Key;
                fld.EntityKey = field.EntityTable.Key;
                fld.FieldType = field.FieldType;
                // The compare group comes from the layout field's ConditionType, not from the
                // select field.
                fld.CompareGroupID = fieldAppearance.Field.ConditionType;
                fld.Editor = fieldAppearance.CreateFilterEditorControl();
                filterObject.AddField(fld);
            }
            filterObject.SetSelectEntity("");
            return filterObject;
        }
    }
}
