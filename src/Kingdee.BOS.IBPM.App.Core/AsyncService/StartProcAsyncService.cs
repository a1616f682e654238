/*
 * Starts a flow process asynchronously and describes its input for display. Excute casts the
 * argument to ProcessInstance and passes it to a new FlowEngine's Start. GetDataInfo turns the
 * same argument into readable text: first the instance id, then one line for each property of the
 * instance's dynamic type.
 */
using System.Text;
using Kingdee.BOS.App.Core.ScheduleService;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.Resource;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.IBPM.App.Core.Engine;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Newtonsoft.Json;

namespace Kingdee.BOS.IBPM.App.Core.AsyncService
{
    class StartProcAsyncService : IAsyncService
    {
        public void Excute(Context ctx, object arg)
        {
            var engine = new FlowEngine();
            engine.Start(ctx, (ProcessInstance)arg);
        }


        public string GetDataInfo(object arg)
        {
            var obj = arg as ProcessInstance;
            var sb = new StringBuilder();
            // The format strings are loaded as localized resources, so the label text follows the
            // context language while the values are inserted unchanged.
            sb.AppendFormat(ResManager.LoadKDString("流程实例Id:{0}", "002525030023203", SubSystemType.WORKFLOW), obj.ProcInstId);
            sb.Append(" \r\n");
            foreach (var item in obj.DynamicObjectType.Properties)
            {
                sb.AppendFormat(ResManager.LoadKDString("属性名:{0}, 值:{1}", "002525030023204", SubSystemType.WORKFLOW), item.Name, item.GetValue(obj));
                sb.Append(" \r\n");
            }
            return sb.ToString();
        }
    }
}
