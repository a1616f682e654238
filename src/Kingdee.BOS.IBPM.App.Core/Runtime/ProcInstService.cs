/*
 * Starts process instances and tracks when they finish. The internal Submit saves a
 * ProcessInstance, rebuilds it from the saved object, stores a start-process message record built
 * from it and then sends that message. ProcInstIsCompleted and SetProcInstCompleted let a caller
 * that has just finished an activity instance check whether any other activity of the same process
 * is still open and, if not, mark the process row completed. GetProcInst loads one instance by id
 * and returns null when nothing is found.
 */
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.App.Core.Utils;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.IBPM.App.Core.Runtime
{
    /// <summary>
    /// 流程实例服务
    /// </summary>
    public class ProcInstService : IProcInstService
    {
        #region IProcInstService 成员

        /// <summary>
        /// 提交流程
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="args">参数</param>
        public void Submit(Context ctx, SubmitArgs args)
        {
            // Empty key values or a missing business object end the call silently, without an
            // exception.
            if (args.KeyValues.IsEmpty())
            {
                // 单据ID不能为空
                return;
            }
            if (args.BusinessInfo == null)
            {
                // 业务对象不能为空
                return;
            }
            var businessInfo = args.BusinessInfo;
            var fid = businessInfo.GetForm().Id;
            var keyValues = args.KeyValues;

            var option = args.OperateOption;
            if (option == null)
            {
                option = OperateOption.Create();
            }
        }

        /// <summary>
        /// 提交流程
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="args"></param>
        internal void Submit(Context ctx, ProcessInstance args)
        {
            var saveService = ServiceHelper.GetService<ISaveService>();
            var saveResult = saveService.Save(ctx, new[]
            {
                args.DataEntity
            });
            // An empty save result means the instance was not stored, so an IBPMException stops
            // the start before any message record is created.
            if (saveResult.IsEmpty())
            {
                // 创建流程实例失败
                throw new IBPMException("创建流程实例失败");
            }
            // The instance is rebuilt from the saved object so that the message record and the
            // sent message carry the values as they were stored.
            args = new ProcessInstance(saveResult.FirstOrDefault());
            var mqStore = MQUtils.GetStartProcMqStore(ctx, args.CreateDate, args);
            saveService.Save(ctx, new[]
            {
                mqStore.DataEntity
            });
            // The message record is saved before the start message is sent, so the stored record
            // already exists when sending begins.
            MQUtils.SendStartProc(ctx, args);
        }


        /// <summary>
        /// 检测流程实例是否已经完成
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="procInstId">流程实例ID</param>
        /// <param name="actInstId">当前节点实例ID</param>
        /// <returns></returns>
        internal bool ProcInstIsCompleted(Context ctx, string procInstId, string actInstId)
        {
            // The current activity instance is excluded because it may still be in Processing
            // status when this check runs; the process counts as completed when no other instance
            // is Processing, e.g. instances A (current, Processing), B (Completed) and C
            // (Processing) give a count of 1 and so false.
            var sql = @"SELECT COUNT(1) FROM T_IBPM_ACTINST WHERE FPROCINSTID=@FPROCINSTID AND FACTINSTID<>@FACTINSTID AND FSTATUS=@FSTATUS ";
            var param = new[]
            {
                new SqlParam("@FPROCINSTID", KDDbType.AnsiString, procInstId),
                new SqlParam("@FACTINSTID", KDDbType.AnsiString, actInstId),
                new SqlParam("@FSTATUS", KDDbType.AnsiString, (int) ActInstStatus.Processing)
            };
            return DBUtils.ExecuteScalar(ctx, sql, 0L, param) == 0;
        }

        internal void SetProcInstCompleted(Context ctx, string procInstId)
        {
            var sql = @"UPDATE T_IBPM_PROCINST SET FSTATUS=@FSTATUS WHERE FPROCINSTID=@FPROCINSTID";
            var parameters = new[]
            {
                new SqlParam("@FSTATUS", KDDbType.AnsiString, (int) ActInstStatus.Completed),
                new SqlParam("@FPROCINSTID", KDDbType.AnsiString, procInstId)
            };
            DBUtils.Execute(ctx, sql, parameters);
        }

        #endregion

        /// <summary>
        /// 获取流程实例
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="procInstId"></param>
        /// <returns></returns>
        internal ProcessInstance GetProcInst(Context ctx, string procInstId)
        {
            var lstView = ServiceHelper.GetService<IViewService>().Load(ctx, new[] { procInstId },
                ProcessInstance.ProcessInstanceType);
            if (!lstView.IsEmpty())
            {
                return new ProcessInstance(lstView[0]);
            }
            return null;
        }
    }
}
