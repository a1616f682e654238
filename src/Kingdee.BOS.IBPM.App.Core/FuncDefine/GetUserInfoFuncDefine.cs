/*
 * Provides an expression function that returns a user's data object by user id. GetFunctionDefine
 * creates an instance bound to the calling context. GetFuncDefine exposes GetUserInfo to the
 * expression engine as a Func<long, object>.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Util;
using System;

namespace Kingdee.BOS.IBPM.App.Core.FuncDefine
{
    /// <summary>
    /// 用户信息
    /// </summary>
    public class GetUserInfoFuncDefine : AbstractFuncDefine
	{
		public GetUserInfoFuncDefine()
		{
		}

		/// <summary>
		/// The parameterless constructor leaves m_ctx unset, so GetUserInfo relies on an instance
		/// built here.
		/// </summary>
		public GetUserInfoFuncDefine(Context ctx, object obj)
		{
			this.m_ctx = ctx;
			this.m_obj = obj;
		}

		public override IFuncDefine GetFunctionDefine(Context ctx, object obj)
		{
			return new GetUserInfoFuncDefine(ctx, obj);
		}

		public object GetUserInfo(long userId)
		{
			IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
			//取到表单元数据
			FormMetadata formMetadata = (FormMetadata)metaDataService.Load(m_ctx, "SEC_USER"/*用户*/, true);
			//装载数据包
			IViewService viewService = ServiceHelper.GetService<IViewService>();
			var objs = viewService.Load(m_ctx, new object[] { userId }, formMetadata.BusinessInfo.GetDynamicObjectType());
			// An unknown user id yields null instead of throwing.
			if (ListUtils.IsEmpty(objs))
			{
				return null;
			}
			return objs.FirstOrDefault();
		}

		public override object GetFuncDefine()
		{
			return new Func<long, object>(this.GetUserInfo);
		}
	}
}
