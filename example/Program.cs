// 示例宿主：像平台那样调用 IBPM（初始化数据中心、保存单据、执行操作、运行计划任务）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.IBPM.Example
{
    /// <summary>
    /// A console host that maps each command to a platform call against a SQLite data center and
    /// turns the outcome into an exit code.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"用法: ibpm-example <file.db> <命令>
  init                                  建立宿主与 IBPM 的表和预置数据
  save <FormId> <file.json>             保存 JSON 描述的单据（按字段标识或属性名）
  op <FormId> <Operation> <id>[,<id>]   对已保存的单据执行操作
  schedule                              执行一次启用的计划任务";

        /// <summary>
        /// Returns 0 on success, 1 when the form is missing or an operation fails, and 2 for a
        /// usage error.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            // The context, and with it the global configuration, is set up before the command is
            // checked, so an unknown command still changes the configuration.
            Context ctx = CreateContext(args[0]);
            try
            {
                // Commands are matched case-insensitively, and an unknown one leaves the switch
                // and falls through to the usage text.
                switch (args[1].ToLowerInvariant())
                {
                    case "init":
                        HostDatabase.Initialize(ctx);
                        Console.WriteLine("已初始化：" + Path.GetFullPath(args[0]));
                        return 0;
                    case "save":
                        // Missing file arguments for save or op throw IndexOutOfRangeException,
                        // which the catch below turns into the usage text.
                        return Save(ctx, args[2], args[3]);
                    case "op":
                        return Operate(ctx, args[2], args[3], args[4]);
                    case "schedule":
                        // Prints the name of each schedule returned by RunDue, and prints nothing
                        // when none is due.
                        foreach (Schedule schedule in ScheduleRunner.RunDue(ctx))
                        {
                            Console.WriteLine("已执行计划任务：" + schedule.Name);
                        }
                        return 0;
                }
            }
            catch (IndexOutOfRangeException)
            {
            }
            Console.WriteLine(Usage);
            return 2;
        }

        /// <summary>
        /// 数据中心（SQLite 文件）与元数据目录
        /// </summary>
        public static Context CreateContext(string dbFile)
        {
            // The data center key "example" is the same value that the returned context uses for
            // DBId and DataCenterName, so the two must stay in step.
            KDConfiguration.DataCenters["example"] = Path.GetFullPath(dbFile);
            KDConfiguration.UseDefaults();
            string exampleForms = Path.Combine(AppContext.BaseDirectory, "ExampleMetadata");
            // The Contains check keeps the metadata folder from being added twice when
            // CreateContext runs more than once in a process.
            if (!KDConfiguration.MetadataFolders.Contains(exampleForms))
            {
                KDConfiguration.MetadataFolders.Add(exampleForms);
            }
            return new Context { DBId = "example", DataCenterName = "example" };
        }

        private static int Save(Context ctx, string formId, string file)
        {
            FormMetadata metadata = (FormMetadata)ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId);
            if (metadata == null)
            {
                Console.WriteLine("表单不存在：" + formId);
                return 1;
            }
            // The whole file is read into bill entities and saved in one Save call with a fresh
            // OperateOption.
            DynamicObject[] objs = JsonBillReader.Read(ctx, metadata.BusinessInfo, File.ReadAllText(file));
            IOperationResult result = ServiceHelper.GetService<ISaveService>().Save(ctx, metadata.BusinessInfo, objs, OperateOption.Create());
            return Print(result);
        }

        private static int Operate(Context ctx, string formId, string operation, string ids)
        {
            FormMetadata metadata = (FormMetadata)ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId);
            if (metadata == null)
            {
                Console.WriteLine("表单不存在：" + formId);
                return 1;
            }
            // Empty pieces are dropped and each key is trimmed. For example, "1001,,1002 " gives
            // the string keys "1001" and "1002".
            object[] keys = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (object)k.Trim()).ToArray();
            IOperationResult result = OperationPipeline.Run(ctx, metadata.BusinessInfo, operation, keys, OperateOption.Create());
            return Print(result);
        }

        /// <summary>
        /// Prints the ids of successful bills when the result succeeds, then prints the message of
        /// each failed entry in either case. On failure it also prints any ids that succeeded, and
        /// it returns 0 or 1 to match IsSuccess.
        /// </summary>
        private static int Print(IOperationResult result)
        {
            if (result.IsSuccess)
            {
                Console.WriteLine("成功：" + string.Join(",", result.SuccessDataEnity.Select(o => Convert.ToString(o["Id"]))));
            }
            else
            {
                Console.WriteLine("失败：");
            }
            foreach (OperateResult item in result.OperateResult.Where(r => !r.SuccessStatus))
            {
                Console.WriteLine("  " + item.Message);
            }
            if (!result.IsSuccess && result.SuccessDataEnity != null && result.SuccessDataEnity.Any())
            {
                Console.WriteLine("部分成功：" + string.Join(",", result.SuccessDataEnity.Select(o => Convert.ToString(o["Id"]))));
            }
            return result.IsSuccess ? 0 : 1;
        }
    }
}
