// 平台替身（stand-in for the ERP platform）：表达式函数的定义、函数库与从函数注册表构建函数库的服务。
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core.Metadata.Expression.FuncDefine
{
    /// <summary>
    /// 表达式函数定义
    /// </summary>
    public interface IFuncDefine
    {
        /// <summary>按上下文与当前行创建可执行的函数定义</summary>
        IFuncDefine GetFunctionDefine(Context ctx, object obj);

        /// <summary>函数实现（委托）</summary>
        object GetFuncDefine();
    }

    /// <summary>
    /// 表达式函数定义基类
    /// </summary>
    public abstract class AbstractFuncDefine : IFuncDefine
    {
        /// <summary>上下文</summary>
        protected Context m_ctx;

        /// <summary>当前行（表达式上下文的单据行）</summary>
        protected object m_obj;

        /// <summary>
        /// 默认：创建同类实例并带上上下文与当前行。
        /// </summary>
        public virtual IFuncDefine GetFunctionDefine(Context ctx, object obj)
        {
            AbstractFuncDefine define = (AbstractFuncDefine)Activator.CreateInstance(GetType());
            define.m_ctx = ctx;
            define.m_obj = obj;
            return define;
        }

        public abstract object GetFuncDefine();
    }

    /// <summary>
    /// 函数库：函数名（不区分大小写）→ 函数定义
    /// </summary>
    public class FunctionManage
    {
        private readonly Dictionary<string, IFuncDefine> _functions = new Dictionary<string, IFuncDefine>(StringComparer.OrdinalIgnoreCase);

        public void Register(string name, IFuncDefine define)
        {
            _functions[name] = define;
        }

        public bool TryGetFunction(string name, out IFuncDefine define)
        {
            return _functions.TryGetValue(name, out define);
        }
    }
}


namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 函数服务：按函数注册表（T_MDL_DOMAINMODELELEMENTMAP 元素组 24、T_MDL_ELEMENTTYPE 类别 1）构建函数库。
    /// </summary>
    public class FunctionService
    {
        public FunctionManage GetFunctionLib(Context ctx)
        {
            FunctionManage functions = new FunctionManage();
            string sql = @"select b.FAPPEARANCECLASS, b.FELEMENTCLASS from T_MDL_DOMAINMODELELEMENTMAP a
 join T_MDL_ELEMENTTYPE b on a.FELEMENTTYPEID = b.FID
 join T_MDL_ELEMENTTYPE_L l on l.FID = b.FID
 where a.FELEMENTGROUPID = 24 and b.FELEMENTCLASS is not null and b.FTYPEID = 1";
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    string name = Convert.ToString(reader["FAPPEARANCECLASS"]);
                    string className = Convert.ToString(reader["FELEMENTCLASS"]);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }
                    Type type = TypesContainer.GetOrRegister(className);
                    IFuncDefine define = null;
                    if (type != null && typeof(IFuncDefine).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                    {
                        define = (IFuncDefine)Activator.CreateInstance(type);
                    }
                    if (define == null)
                    {
                        Logger.Error("BOS.FunctionService", string.Format("函数“{0}”的定义类“{1}”无法加载。", name, className));
                        continue;
                    }
                    functions.Register(name.Trim(), define);
                }
            }
            return functions;
        }
    }
}
