/*
 * Persists an IBPM log entry by passing its underlying DataEntity to the platform save service as
 * a one-element batch.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Common
{
    public class LogService : ILogService
    {
        public void WriteLog(Context ctx, IBPMLog log)
        {
            ServiceHelper.GetService<ISaveService>().Save(ctx, new DynamicObject[] { log.DataEntity });
        }
    }
}
