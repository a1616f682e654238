using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    internal abstract class AbstractDataHandler
    {
        public abstract void Run(Context ctx, ActInstContext actInstCtx);
    }

    internal abstract class IdledDataHandler : AbstractDataHandler
    {
    }

    internal abstract class SuspendDataHandler : AbstractDataHandler
    {
    }

    internal abstract class FailureDataHandler : AbstractDataHandler
    {
    }

    internal abstract class CompletedDataHandler : AbstractDataHandler
    {
    }

    internal abstract class TerminateDataHandler : AbstractDataHandler
    {
    }

    internal abstract class OtherDataHandler : AbstractDataHandler
    {
    }
}
