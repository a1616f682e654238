/*
 * Defines a handler base with a single Run method that takes the platform context and an
 * activity-instance context, plus several state-named subclasses. Every concrete Run shown here
 * has an empty body, so calling one has no effect. FailureDataHandler stays abstract and adds no
 * members.
 */
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Engine
{
    internal abstract class AbstractDataHandler
    {
        public abstract void Run(Context ctx, ActInstContext actInstCtx);
    }

    internal class IdledDataHandler : AbstractDataHandler
    {
        public override void Run(Context ctx, ActInstContext actInstCtx)
        {
        }
    }

    internal class SuspendDataHandler : AbstractDataHandler
    {
        public override void Run(Context ctx, ActInstContext actInstCtx)
        {
        }
    }

    /// <summary>
    /// With no override of Run it cannot be instantiated; a subclass must implement Run first.
    /// </summary>
    internal abstract class FailureDataHandler : AbstractDataHandler
    {
    }

    internal class CompletedDataHandler : AbstractDataHandler
    {
        public override void Run(Context ctx, ActInstContext actInstCtx)
        {
        }
    }

    internal class TerminateDataHandler : AbstractDataHandler
    {
        public override void Run(Context ctx, ActInstContext actInstCtx)
        {
        }
    }

    internal class OtherDataHandler : AbstractDataHandler
    {
        public override void Run(Context ctx, ActInstContext actInstCtx)
        {
        }
    }
}
