/*
 * Operation plug-in whose only job is to add CheckSystemPresetValidator, so operations it is
 * attached to fail for records flagged as system preset.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using System.ComponentModel;

namespace Kingdee.BOS.IBPM.App.Core.ServicePlugIns
{
    /// <summary>
    /// 智能业务系统预置校验服务端插件
    /// </summary>
    [Description("智能业务系统预置校验服务端插件")]
    public class IBPMCheckSystemPresetServicePlugIn : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 添加操作校验器
        /// </summary>
        /// <param name="e">参数</param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            base.OnAddValidators(e);

            // Added after the base call, alongside any validators already in the list.
            e.Validators.Add(new CheckSystemPresetValidator());
        }
    }
}
