/*
 * Routes log output three ways: IBPM log records to the IBPM log service, text messages to Logger,
 * and business operation entries as a LogObject to the platform log service.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.Log;


namespace Kingdee.BOS.IBPM.App.Core.Utils
{
    public class LogUtils
    {
        internal static void WriteLog(Context ctx, IBPMLog log)
        {
            Kingdee.BOS.IBPM.Contracts.ILogService logService = ServiceHelper.GetService<Kingdee.BOS.IBPM.Contracts.ILogService>();
            logService.WriteLog(ctx, log);
        }

        internal static void WriteTxtLog(Context ctx, LogType logType, string subSystem,
             string message, Exception ex = null)
        {
            // A supplied exception forces Error whatever logType is. Info and Debug both go to
            // Logger.Info, and any other type falls through to Logger.Debug.
            if (ex != null || logType == LogType.Error)
            {
                Logger.Error(subSystem, message, ex);
                return;
            }
            else if (logType == LogType.Info || logType == LogType.Debug)
            {
                Logger.Info(subSystem, message);
                return;
            }
            Logger.Debug(subSystem, message);
        }

        //IBPM业务日志直接取这个方法吧
        internal static void WriteOperateLog(Context ctx, string formId, string keyValue,
            LocaleValue operateName, string description)
        {
            // Entries are tagged with subsystem IBPM and the server environment. formId and
            // keyValue identify the bill the entry concerns.
            LogObject logObj = new LogObject()
            {
                ObjectTypeId = formId,
                pkValue = keyValue,
                SubSystemId = "IBPM",
                Environment = OperatingEnvironment.Server,
                OperateName = operateName,
                Description = description
            };
            ILogService logService = ServiceHelper.GetService<ILogService>();
            logService.WriteLog(ctx, logObj);
        }
    }
}
