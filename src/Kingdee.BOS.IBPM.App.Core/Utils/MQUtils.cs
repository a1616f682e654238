/*
 * Packages workflow data into AsyncMessage objects that name the async service type to handle
 * them. These are either sent through MessageQueueAsyncService or wrapped as ActivityMqStore
 * records. SendStartProc and SendWakeup send at once and rethrow any send failure. The
 * Get...MqStore methods only build serialized records with status NotExecute. SendAsyncMessage
 * reports a failure by logging it and returning the exception instead of throwing.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Core.ScheduleService;
using Kingdee.BOS.IBPM.App.Core.AsyncService;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    class MQUtils
    {
        /// <summary>
        /// 发送开始流程消息
        /// 开始节点一次只会有一条消息
        /// </summary>
        internal static void SendStartProc(Context ctx, ProcessInstance args)
        {
            // The send failure has already been logged inside SendAsyncMessage, and rethrowing it
            // here makes it visible to the caller.
            var ex = SendAsyncMessage<StartProcAsyncService>(ctx, args, null);
            if (ex != null)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 发送唤醒节点消息
        /// </summary>
        internal static void SendWakeup(Context ctx, WakeupEngineArgs args)
        {
            var ex = SendAsyncMessage<WakeUpAsyncService>(ctx, args, null);
            if (ex != null)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 获取开始节点的MQ消息
        /// </summary>
        internal static ActivityMqStore GetStartProcMqStore(Context ctx, DateTime executedTime, ProcessInstance args)
        {
            // ServiceType stores the assembly-qualified type name, and the start record passes an
            // empty activity instance id to GetMqStore.
            var msg = new AsyncMessage
            {
                Context = ctx,
                ServiceType = typeof(StartProcAsyncService).AssemblyQualifiedName,
                DataInfo = args
            };
            return GetMqStore(ctx, string.Empty, executedTime, msg);
        }

        /// <summary>
        /// 获取唤醒节点的MQ消息
        /// </summary>
        internal static ActivityMqStore GetWakeupMqStore(Context ctx,
            string actInstId, DateTime executedTime, ProcessInstance args)
        {
            var msg = new AsyncMessage
            {
                Context = ctx,
                ServiceType = typeof(StartProcAsyncService).AssemblyQualifiedName,
                DataInfo = args
            };
            return GetMqStore(ctx, actInstId, executedTime, msg);
        }

        /// <summary>
        /// 发送异步信息
        /// </summary>
        /// <typeparam name="T">异步操作类型</typeparam>
        /// <param name="ctx">上下文</param>
        /// <param name="dataInfo">传入对象</param>
        /// <param name="method">发送前调用的方法（可为空）</param>
        /// <returns>若无异常则返回null；出现异常则返回该异常对象</returns>
        internal static Exception SendAsyncMessage<T>(Context ctx, object dataInfo, Action method)
        {
            var msg = new AsyncMessage
            {
                Context = ctx,
                DataInfo = dataInfo,
                ServiceType = typeof(T).AssemblyQualifiedName
            };
            Exception ex = null;

            // The optional callback runs before the send and outside the try, so an exception from
            // it propagates instead of being returned.
            if (method != null)
            {
                method();
            }

            // Send failures are caught, logged under IBPM and returned; a null return means Send
            // completed without throwing.
            try
            {
                MessageQueueAsyncService service = new MessageQueueAsyncService();
                service.Send(msg);
            }
            catch (Exception e)
            {
                ex = e;
                Logger.Error("IBPM", e.Message, e);
            }
            return ex;
        }

        /// <summary>
        /// 同步发送消息队列
        /// </summary>
        private static void SendSyncMessage<T>(Context ctx, object dataInfo, Action method, bool startNewThread = true)
        {
            // With startNewThread, the work runs on a MainWorker task and this method returns at
            // once. Otherwise it runs on the caller's thread, and exceptions propagate through the
            // rethrow.
            if (startNewThread)
            {
                MainWorker.QuequeTask(ctx, () =>
                {
                    // T is created with its parameterless constructor and is then used as an
                    // IAsyncService. The callback runs inside the task, before Excute.
                    var asyncObj = Activator.CreateInstance<T>();
                    if (method != null)
                    {
                        method();
                    }
                    var asyncService = asyncObj as IAsyncService;
                    asyncService.Excute(ctx, dataInfo);
                }, (result) =>
                {
                    if (!result.Success)
                    {
                        Exception err = result.Exception;
                    }
                });
                return;
            }

            try
            {
                T asyncObj = Activator.CreateInstance<T>();
                if (method != null)
                {
                    method();
                }
                IAsyncService asyncService = asyncObj as IAsyncService;
                asyncService.Excute(ctx, dataInfo);
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal static ActivityMqStore GetMqStore(Context ctx, string actInstId, DateTime executedTime,
            AsyncMessage msg)
        {
            // The whole message is serialized into MsgData. The record also stores the sending
            // user, the given execution time and the activity instance id, and starts as
            // NotExecute.
            return new ActivityMqStore
            {
                MsgData = SerializatonUtil.Serialize(msg),
                SendUserId = ctx.UserId,
                CREATEDATE = executedTime,
                ActInstId = actInstId,
                Status = ActivityMqStatus.NotExecute
            };
        }
    }
}
