// 平台替身（stand-in for the ERP platform）：消息队列与后台线程（同步执行）、计划任务、操作日志与用户行为日志。
using System;
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.Core.ScheduleService
{
    /// <summary>
    /// 异步服务
    /// </summary>
    public interface IAsyncService
    {
        void Excute(Context ctx, object arg);

        string GetDataInfo(object arg);
    }

    /// <summary>
    /// 队列消息
    /// </summary>
    public class AsyncMessage
    {
        public Context Context { get; set; }

        /// <summary>服务类型（程序集限定名）</summary>
        public string ServiceType { get; set; }

        public object DataInfo { get; set; }
    }

    /// <summary>
    /// 消息队列：替身在发送时即执行消息的服务，调用返回时所有引发的工作已完成
    /// </summary>
    public class MessageQueueAsyncService
    {
        public void Send(AsyncMessage msg)
        {
            Type type = Type.GetType(msg.ServiceType, false) ?? TypesContainer.GetOrRegister(msg.ServiceType);
            if (type == null)
            {
                throw new KDException("BOS", "消息服务类型不存在：" + msg.ServiceType);
            }
            IAsyncService service = (IAsyncService)Activator.CreateInstance(type, true);
            service.Excute(msg.Context, msg.DataInfo);
        }
    }
}

namespace Kingdee.BOS.KDThread
{
    public class AsyncResult
    {
        public bool Success { get; set; }

        public Exception Exception { get; set; }
    }

    /// <summary>
    /// 后台任务：替身同步执行任务与回调
    /// </summary>
    public static class MainWorker
    {
        public static void QuequeTask(Context ctx, Action action, Action<AsyncResult> callback)
        {
            AsyncResult result = new AsyncResult { Success = true };
            try
            {
                // Unlike the platform's MainWorker, which runs the action on a background thread,
                // this stub runs it on the calling thread. The callback therefore sees the outcome
                // before QuequeTask returns, and an exception from the action is caught into the
                // result rather than raised on another thread.
                action();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Exception = ex;
            }
            if (callback != null)
            {
                callback(result);
            }
        }
    }
}

namespace Kingdee.BOS.Core
{
    /// <summary>
    /// 计划任务
    /// </summary>
    public class Schedule
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string ExecuteClass { get; set; }

        public string Parameters { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    /// <summary>
    /// 计划任务服务
    /// </summary>
    public interface IScheduleService
    {
        void Run(Context ctx, Schedule schedule);
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 计划任务调度：执行一次所有启用（FSTATUS='0'）的计划任务
    /// </summary>
    public static class ScheduleRunner
    {
        public static List<Schedule> RunDue(Context ctx)
        {
            List<Schedule> schedules = new List<Schedule>();
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx, "SELECT FSCHEDULEID,FNAME,FEXECUTECLASS,FPARAMETERS FROM T_BAS_SCHEDULEINFO WHERE FSTATUS='0' ORDER BY FSCHEDULEID"))
            {
                schedules.Add(new Schedule
                {
                    Id = ObjectUtils.Object2String(row["FSCHEDULEID"]),
                    Name = ObjectUtils.Object2String(row["FNAME"]),
                    ExecuteClass = ObjectUtils.Object2String(row["FEXECUTECLASS"]),
                    Parameters = ObjectUtils.Object2String(row["FPARAMETERS"])
                });
            }
            foreach (Schedule schedule in schedules)
            {
                IScheduleService service = TypesContainer.CreateInstance<IScheduleService>(schedule.ExecuteClass);
                if (service == null)
                {
                    Logger.Error("BOS.Schedule", "计划任务执行类不存在：" + schedule.ExecuteClass);
                    continue;
                }
                service.Run(ctx, schedule);
                DBUtils.Execute(ctx, "UPDATE T_BAS_SCHEDULEINFO SET FLASTRUNTIME=@T WHERE FSCHEDULEID=@ID",
                    new SqlParam("@T", KDDbType.DateTime, DateTime.Now), new SqlParam("@ID", KDDbType.String, schedule.Id));
            }
            return schedules;
        }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public enum OperatingEnvironment
    {
        Client,
        Server
    }

    /// <summary>
    /// 业务操作日志
    /// </summary>
    public class LogObject
    {
        public string ObjectTypeId { get; set; }

        public string pkValue { get; set; }

        public string SubSystemId { get; set; }

        public OperatingEnvironment Environment { get; set; }

        public LocaleValue OperateName { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// 宿主的操作日志服务
    /// </summary>
    public interface ILogService
    {
        void WriteLog(Context ctx, LogObject log);
    }

    public class OperateLogService : ILogService
    {
        public void WriteLog(Context ctx, LogObject log)
        {
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_OPERATELOG(FOBJECTTYPEID,FPKVALUE,FSUBSYSTEMID,FOPERATENAME,FDESCRIPTION,FUSERID,FDATETIME) VALUES(@O,@P,@S,@N,@D,@U,@T)",
                new SqlParam("@O", KDDbType.String, log.ObjectTypeId), new SqlParam("@P", KDDbType.String, log.pkValue),
                new SqlParam("@S", KDDbType.String, log.SubSystemId), new SqlParam("@N", KDDbType.String, log.OperateName == null ? null : log.OperateName.Value),
                new SqlParam("@D", KDDbType.String, log.Description), new SqlParam("@U", KDDbType.Int64, ctx.UserId),
                new SqlParam("@T", KDDbType.DateTime, DateTime.Now));
        }
    }
}

namespace Kingdee.BOS.BusinessEntity.OSS.LogModel
{
    /// <summary>
    /// 用户行为日志（云端统计服务的数据，替身不上传）
    /// </summary>
    public class UserBehaviorLog
    {
        public UserBehaviorLog(int objectType, string passportId, string formId, string pageId, string operation, int count, string remark)
        {
            ObjectType = objectType;
            FormId = formId;
            Operation = operation;
        }

        public int ObjectType { get; }

        public string FormId { get; }

        public string Operation { get; }

        public string ErpUserName { get; set; }

        public string GDCID { get; set; }

        public string DBID { get; set; }

        public string DBName { get; set; }

        public string TimeZone { get; set; }

        public string ProductVersion { get; set; }

        public LocaleValue ObjectTypeName { get; set; }

        public string OperateType { get; set; }

        public string OperateName { get; set; }

        public string ClientIP { get; set; }

        public string PrePageId { get; set; }
    }
}

namespace Kingdee.BOS.Contracts.OSS
{
    /// <summary>
    /// 云端统计日志服务：替身未开通
    /// </summary>
    public interface IOSLogService
    {
        bool IsOpen(Context ctx, LogType logType, int objectType);

        void Put(Context ctx, Kingdee.BOS.BusinessEntity.OSS.LogModel.UserBehaviorLog log);
    }

    public class OSLogService : IOSLogService
    {
        public bool IsOpen(Context ctx, LogType logType, int objectType)
        {
            return false;
        }

        public void Put(Context ctx, Kingdee.BOS.BusinessEntity.OSS.LogModel.UserBehaviorLog log)
        {
        }
    }
}
