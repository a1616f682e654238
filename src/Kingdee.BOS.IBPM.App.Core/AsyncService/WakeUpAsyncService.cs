/*
 * Runs a flow-engine wakeup as an async job and renders its arguments as log text. Excute hands
 * the argument to a new FlowEngine, and GetDataInfo writes the activity instance id and then one
 * line per variable, each ending in a space and CRLF.
 */
using System.Text;
using System.Linq;
using Kingdee.BOS.App.Core.ScheduleService;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.IBPM.App.Core.Engine;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.IBPM.App.Core.AsyncService
{
    internal class WakeUpAsyncService : IAsyncService
    {
        public void Excute(Context ctx, object arg)
        {
            // A direct cast, so an argument of any other type throws InvalidCastException.
            new FlowEngine().Wakeup(ctx, (WakeupEngineArgs)arg);
        }

        public string GetDataInfo( object arg )
        {
            WakeupEngineArgs e = arg as WakeupEngineArgs;

            StringBuilder _log = new StringBuilder();

            _log.AppendFormat( ResManager.LoadKDString( "节点实例Id:{0}", "002525030023202", SubSystemType.BOS ), e.ActInstId );
            _log.Append( " \r\n" );
            foreach ( var item in e.Variables )
            {
                _log.AppendFormat( ResManager.LoadKDString( "变量名:{0}, 值:{1}", "002525030023199", SubSystemType.BOS ), item.Key, item.Value );
                _log.Append( " \r\n" );
            }

            return _log.ToString();
        }
    }
}
