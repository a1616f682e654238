/*
 * Describes the variables that flow-designer expressions may reference and gives access to the
 * expression function library. GetVariableForLine returns six text variables: two system-scoped,
 * three process-scoped and the activity-scoped current node id. GetVariableForLaunch returns the
 * same set without the activity-scoped entry. Both build a new case-insensitive dictionary on each
 * call, so a caller can change the result without touching later results. GetFuncDefs reads
 * element classes from the metadata tables and then adds one built-in function mapping.
 */
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.IBPM.App.Core.Common
{
    public class VariableService : IVariableService
    {
        public Dictionary<string, Variable> GetVariableForLine(Context ctx)
        {
            // OrdinalIgnoreCase lets a lookup for "ibpm.formid" find "IBPM.FormId"; assigning
            // through the indexer means a repeated name overwrites instead of throwing.
            Dictionary<string, Variable> _dicVariables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            // _var is reassigned for each entry, and each object is stored in the dictionary
            // before the next assignment replaces the reference.
            Variable _var = null;
            _var = new TextVariable() { 
                VariableScope = VariableScope.System
                , Name = "SYS.CurrentLongDate"
                , Description = new LocaleValue( ResManager.LoadKDString( "当前日期", "00222898030035362", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            _var = new TextVariable() { 
                VariableScope = VariableScope.System
                , Name = "SYS.UserId"
                , Description = new LocaleValue( ResManager.LoadKDString( "当前用户Id", "00222898030035363", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            // The part after "IBPM." matches a member name served by IBPMVariables.
            _var = new TextVariable() { 
                VariableScope = VariableScope.Process
                , Name = "IBPM.FormId"
                , Description = new LocaleValue( ResManager.LoadKDString( "入口单据标识", "00222898030035364", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            _var = new TextVariable() { 
                VariableScope = VariableScope.Process
                , Name = "IBPM.KeyValue"
                , Description = new LocaleValue( ResManager.LoadKDString( "入口单据内码", "00222898030035365", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            _var = new TextVariable() { 
                VariableScope = VariableScope.Process
                , Name = "IBPM.OriginatorId"
                , Description = new LocaleValue( ResManager.LoadKDString( "发起人", "00222898030035366", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            // Only the line list carries this activity-scoped entry; the launch list stops at the
            // process-scoped ones.
            _var = new TextVariable() { 
                VariableScope = VariableScope.Activity
                , Name = "IBPM.CurrentActivityId"
                , Description = new LocaleValue( ResManager.LoadKDString( "当前节点Id", "00222898030035367", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;

            return _dicVariables;
        }

        public Dictionary<string, Variable> GetVariableForLaunch(Context ctx)
        {
            // Built the same way as GetVariableForLine but without IBPM.CurrentActivityId, so it
            // holds five entries.
            Dictionary<string, Variable> _dicVariables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            Variable _var = null;
            _var = new TextVariable() { 
                VariableScope = VariableScope.System
                , Name = "SYS.CurrentLongDate"
                , Description = new LocaleValue( ResManager.LoadKDString( "当前日期", "00222898030035362", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            _var = new TextVariable() { 
                VariableScope = VariableScope.System
                , Name = "SYS.UserId"
                , Description = new LocaleValue( ResManager.LoadKDString( "当前用户Id", "00222898030035363", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            _var = new TextVariable() { 
                VariableScope = VariableScope.Process
                , Name = "IBPM.FormId"
                , Description = new LocaleValue( ResManager.LoadKDString( "入口单据标识", "00222898030035364", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            _var = new TextVariable() { 
                VariableScope = VariableScope.Process
                , Name = "IBPM.KeyValue"
                , Description = new LocaleValue( ResManager.LoadKDString( "入口单据内码", "00222898030035365", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            _var = new TextVariable() { 
                VariableScope = VariableScope.Process
                , Name = "IBPM.OriginatorId"
                , Description = new LocaleValue( ResManager.LoadKDString( "发起人", "00222898030035366", SubSystemType.BOS ) )
            };
            _dicVariables[_var.Name] = _var;
            return _dicVariables;
        }

        internal static FunctionManage GetFunctionLib(Context ctx)
        {
            // A new FunctionService is created on every call, so nothing is cached here.
            return new FunctionService().GetFunctionLib(ctx);
        }

        private Dictionary<string, string> GetFuncDefs(Context ctx)
        {
            // Rows are limited to element group 24, type id 1 and a non-null element class; all
            // three tables are inner-joined, so an element type with no localized row is dropped.
            string sql = string.Format(@"select FELEMENTCLASS,FAPPEARANCECLASS from T_MDL_DOMAINMODELELEMENTMAP a
 join T_MDL_ELEMENTTYPE b on  a.FELEMENTTYPEID = b.FID
 join T_MDL_ELEMENTTYPE_L l on l.FID = b.FID
 where a.FELEMENTGROUPID=24 and FELEMENTCLASS is not null and FTYPEID = 1");
            var dataSet = DBUtils.ExecuteDataSet(ctx, sql);

            Dictionary<string, string> dics = new Dictionary<string, string>();

            dataSet.Tables[0].Rows.Cast<DataRow>().ToList().ForEach(dr => {
                // Keyed by appearance class, so a later row with the same appearance class
                // replaces an earlier one instead of throwing.
                dics[dr["FAPPEARANCECLASS"].ToString()] = dr["FELEMENTCLASS"].ToString();
            });

            // Written after the query rows, so this mapping wins over any row that has the same
            // key.
            dics["IBPM_GetUserInfo"]  = "Kingdee.BOS.IBPM.App.Core.FuncDefine.GetUserInfoFuncDefine,Kingdee.BOS.IBPM.App.Core";

            return dics;
        }
    }
}
