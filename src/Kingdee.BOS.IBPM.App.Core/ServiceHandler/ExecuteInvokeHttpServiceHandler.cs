/*
 * Runs an HTTP call as one service job step, using the bill data and the service parameters from
 * the job context. It first fills brace placeholders in the header, body and URL parameter lists
 * from the bill's fields. An optional plugin may then inspect, replace or cancel the parameters.
 * For auth types "1" and "2" it fetches or reuses a cached token and appends it to one list, then
 * serializes the whole parameter dictionary and sends it. ServiceParas is the shared state: each
 * step rewrites its JSON-string entries in place, so later steps see earlier changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.IBPM;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Args;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.IBPM.Utils;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.Text.RegularExpressions;
using System.Net;

namespace Kingdee.BOS.IBPM.App.Core.ServiceHandler
{
    /// <summary>
    /// HTTP服务调用
    /// </summary>
    public class ExecuteInvokeHttpServiceHandler : AbstractServiceJobHandler
    {
        /// <summary>
        /// Every failure returns through SetErrorResult, so the first check that fails ends the
        /// step and reports only its own message.
        /// </summary>
        public override ExecuteJobResult Execute()
        {
            var billData = OperateContextUtil.GetActionBillData(JobContext);
            if (billData == null)
            {
                return SetErrorResult(ResManager.LoadKDString("获取单据数据包失败，直接跳过...", "00222898030037040", SubSystemType.IBPM));
            }

            if (ServiceParas == null)
            {
                return SetErrorResult(ResManager.LoadKDString("服务参数为空，直接跳过...", "00222898030038753", SubSystemType.IBPM));
            }
            var actionData = OperateContextUtil.GetActionOperationData(JobContext);
            var bizInfo = OperateContextUtil.GetActionBusinessInfo(JobContext);
            // When the job context carries no business info, the form metadata is loaded by the
            // operation's FormId and its business info is used for field lookup and the plugin
            // arguments.
            if (bizInfo == null)
            {
                var doc = ServiceHelper.GetService<IMetaDataService>().Load(this.BOSContext, actionData.FormId) as FormMetadata;
                bizInfo = doc.BusinessInfo;
            }
            string url = ServiceParas["URL"];
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(url))
            {
                return SetErrorResult(ResManager.LoadKDString("URL为空，直接跳过...", "00222898030038755", SubSystemType.IBPM));
            }
            // Placeholders are filled before the plugin runs, so BeforeExecute sees values already
            // taken from the bill; the last argument names the test-value key removed from each
            // element, and the URL list uses the literal value key "UrlValue".
            SetDynamicTextValue(billData, bizInfo, HEADPARAMS, HEADVALUE, "HeadTestValue");
            SetDynamicTextValue(billData, bizInfo, BODYPARAMS, BODYVALUE, "BodyTestValue");
            SetDynamicTextValue(billData, bizInfo, URLPARAMS, "UrlValue", "UrlTestValue");
            var pluginClass = string.Empty;
            // PluginClass is optional; an absent or blank entry skips the plugin step entirely.
            if (ServiceParas.ContainsKey("PluginClass"))
            {
                pluginClass = ServiceParas["PluginClass"];
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(pluginClass))
            {
                string errMsgCreateService = string.Empty;
                var service = this.GetPluginService(pluginClass, ref errMsgCreateService);
                if (service != null)
                {
                    var args = new BeforeExecuteEventArgs(OperateContextUtil.GetBOSContext(JobContext), bizInfo, ServiceParas, actionData, billData);
                    service.BeforeExecute(args);
                    if (args.Cancel)
                    {
                        return SetErrorResult(ResManager.LoadKDString("操作已被插件取消，直接跳过...", "00222898030038702", SubSystemType.IBPM));
                    }
                    // The plugin's parameter dictionary replaces the handler's own, so token
                    // insertion and sending work on whatever the plugin returned.
                    ServiceParas = args.ServiceParas;
                }
                else
                {
                    return SetErrorResult(errMsgCreateService);
                }
            }
            // Only auth types "1" and "2" need a token; any other value sends the request as
            // configured, and GetToken reports failure only by setting errorMsg.
            var authType = ServiceParas["AuthType"];
            if (authType == AUTHTYPE_OAUTH || authType == AUTHTYPE_CUSTOM)
            {
                string errorMsg = string.Empty;
                GetToken(authType, ref errorMsg);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(errorMsg))
                {
                    return SetErrorResult(errorMsg);
                }
            }
            // The entire ServiceParas dictionary, including the rewritten parameter lists, is
            // serialized and passed as one JSON object.
            HttpResult httpResult = HttpServiceHelper.SendData(JSONObject.Parse(KDObjectConverter.SerializeObject(ServiceParas)), false);
            if (httpResult.IsException)
            {
                return SetErrorResult(httpResult.StatusDescription);
            }
            // Any status other than OK falls through to the last line, which reports the status
            // code and the raw response body.
            if (httpResult.StatusCode == HttpStatusCode.OK)
            {
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(httpResult.ResultString))
                {
                    return SetErrorResult(ResManager.LoadKDString("返回结果为空！", "00225941000021036", SubSystemType.IBPM));
                }
                // Without StatePath, an OK response with a non-empty body counts as success and
                // the body itself becomes the message.
                var statePath = ServiceParas["StatePath"];
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(statePath))
                {
                    return new ExecuteJobResult
                    {
                        IsSuccess = true,
                        Message = string.Format(ResManager.LoadKDString("返回结果：{0}", "00225941000021037", SubSystemType.IBPM), httpResult.ResultString)
                    };
                }
                var successCode = ServiceParas["SuccessCode"];
                var value = HttpServiceHelper.GetJsonTagByKey(httpResult.ResultString, statePath);
                // The comparison ignores case: with SuccessCode "true", a returned "True"
                // succeeds, while "false" gives the failure message naming StatePath and the
                // value.
                if (StringUtils.EqualsIgnoreCase(successCode, value))
                {
                    return new ExecuteJobResult
                    {
                        IsSuccess = true,
                        Message = string.Format(ResManager.LoadKDString("执行成功，返回结果{0}={1}", "00225941000021038", SubSystemType.IBPM), statePath, value)
                    };
                }
                return SetErrorResult(string.Format(ResManager.LoadKDString("执行失败，返回结果{0}={1}", "00225941000021039", SubSystemType.IBPM), statePath, value));
            }
            return SetErrorResult(string.Format(ResManager.LoadKDString("返回状态码：{0}；返回结果：{1}", "00225941000021040", SubSystemType.IBPM), httpResult.StatusCode, httpResult.ResultString));
        }

        /// <summary>
        /// 获取认证
        /// </summary>
        /// <param name="authType"></param>
        /// <param name="errorMsg"></param>
        private void GetToken(string authType, ref string errorMsg)
        {
            // Looks up a token cached under the database id, a fixed area and an entry-based key.
            // On a miss it reads the AuthSetting JSON, calls the token URL, reads the token at
            // TokenPath and caches it. It then appends the token to the list chosen by
            // TokenPosition. Each early return sets errorMsg and leaves ServiceParas unchanged.
            string tokenKey = ServiceParas["TokenKey"];
            var paraKey = this.GetTokenCacheKey();
            var cacheArea = "BOS_IBMP_Token";
            // The cache holds the raw token; the OAuth "Bearer " prefix is added afresh below on
            // every call, whether the token came from the cache or not.
            string token = CacheUtil.GetCache(this.BOSContext.DBId, cacheArea, paraKey) as string;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(token))
            {
                string authSetting = ServiceParas["AuthSetting"];
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(authSetting))
                {
                    errorMsg = ResManager.LoadKDString("未设置授权配置，直接跳过...", "00225941000021029", SubSystemType.IBPM);
                    return;
                }
                JSONObject setParams = JSONObject.Parse(authSetting);
                var url = setParams.ContainsKey("TokenURL") ? ObjectUtils.GetString(setParams["TokenURL"]) : "";
                var path = setParams.ContainsKey("TokenPath") ? ObjectUtils.GetString(setParams["TokenPath"]) : "";
                // ExpireTime is in minutes: 30 caches the fetched token for thirty minutes, while
                // 0 or a missing value means a new token is requested on every run.
                int expireTime = setParams.ContainsKey("ExpireTime") ? ObjectUtils.Object2Int(setParams["ExpireTime"]) : 0;
                var paramsArray = setParams.ContainsKey("Params") ? setParams["Params"] as JSONArray : null;
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(url))
                {
                    errorMsg = ResManager.LoadKDString("授权配置错误：令牌URL不能为空!", "00225941000021030", SubSystemType.IBPM);
                    return;
                }
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(path))
                {
                    errorMsg = ResManager.LoadKDString("授权配置错误：令牌路径不能为空!", "00225941000021031", SubSystemType.IBPM);
                    return;
                }
                // TokenKey becomes the key of the header, body or URL entry that carries the
                // token.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(tokenKey))
                {
                    errorMsg = ResManager.LoadKDString("授权配置错误：令牌标识不能为空!", "00225941030041175", SubSystemType.IBPM);
                    return;
                }

                HttpResult httpResult = null;
                if (authType == AUTHTYPE_OAUTH)
                {//oauth2.0
                    string clientId = setParams.ContainsKey("clientId") ? ObjectUtils.GetString(setParams["clientId"]) : "";
                    string clientSecret = setParams.ContainsKey("clientSecret") ? ObjectUtils.GetString(setParams["clientSecret"]) : "";
                    // The OAuth 2.0 request also passes clientId and clientSecret from AuthSetting
                    // with the extra Params array; the custom request sends only the Params array.
                    httpResult = HttpServiceHelper.SendHttpForOAuth2(url, paramsArray, clientId, clientSecret, false);
                }
                else
                {
                    httpResult = HttpServiceHelper.SendHttpForCustomAuth(url, paramsArray, false);
                }
                // Each failure below is also written to the log together with the token URL,
                // because the returned message alone does not name the endpoint.
                if (httpResult.IsException)
                {
                    errorMsg = httpResult.StatusDescription;
                    Logger.Info("IBPM", " ExecuteInvokeHttpService GetToken error \r\n " + errorMsg + "\r\n tokenUrl" + url);
                    return;
                }
                if (httpResult.StatusCode == HttpStatusCode.OK)
                {
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(httpResult.ResultString))
                    {
                        errorMsg = ResManager.LoadKDString("认证结果返回为空！", "00225941000021033", SubSystemType.IBPM);
                        Logger.Info("IBPM", " ExecuteInvokeHttpService GetToken error \r\n " + errorMsg + "\r\n tokenUrl" + url);
                        return;
                    }
                    // The token is read from the response at TokenPath; a blank value is treated
                    // as failure and the response body is put in the message.
                    token = HttpServiceHelper.GetJsonTagByKey(httpResult.ResultString, path);
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(token))
                    {
                        errorMsg = string.Format(ResManager.LoadKDString("根据令牌路径获取令牌信息为空，返回结果:{0}", "00225941000021034", SubSystemType.IBPM), httpResult.ResultString);
                        Logger.Info("IBPM", " ExecuteInvokeHttpService GetToken error \r\n " + errorMsg + "\r\n tokenUrl" + url);
                        return;
                    }
                }
                else
                {
                    errorMsg = string.Format(ResManager.LoadKDString("认证出错，返回状态码：{0}；返回结果：{1}", "00225941000021035", SubSystemType.IBPM), httpResult.StatusCode, httpResult.ResultString);
                    Logger.Info("IBPM", " ExecuteInvokeHttpService GetToken error \r\n " + errorMsg + "\r\n tokenUrl" + url);
                    return;
                }

                //缓存token
                if (expireTime > 0)
                {
                    //过期时间单位为分钟
                    CacheUtil.SetCache(this.BOSContext.DBId, cacheArea, paraKey, token, TimeSpan.FromMinutes(expireTime));
                }
            }

            if (authType == AUTHTYPE_OAUTH)
            {
                // The prefix applies to cached and fresh tokens alike, since only the bare token
                // is ever cached.
                token = "Bearer " + token;
            }
            JSONArray paraArray = null;
            // "0" appends a HeadKey/HeadValue entry, "1" a BodyKey/BodyValue entry, and "2" a
            // UrlKey/UrlValue entry after any existing entries. Any other value changes no list,
            // so the token is not sent.
            switch (ServiceParas["TokenPosition"])
            {
                case "0":
                    {
                        var headParam = new JSONObject();
                        headParam.Put("HeadKey", tokenKey);
                        headParam.Put(HEADVALUE, token);
                        // A null parse result is replaced by a new list, so the token entry can
                        // still be added when no parameters of that kind were configured.
                        paraArray = JSONArray.Parse(ServiceParas[HEADPARAMS]) ?? new JSONArray();
                        paraArray.Add(headParam);
                        ServiceParas[HEADPARAMS] = paraArray.ToJSONString();
                        break;
                    }
                case "1":
                    {
                        var bodyParam = new JSONObject();
                        bodyParam.Put("BodyKey", tokenKey);
                        bodyParam.Put(BODYVALUE, token);
                        paraArray = JSONArray.Parse(ServiceParas[BODYPARAMS]) ?? new JSONArray();
                        paraArray.Add(bodyParam);
                        ServiceParas[BODYPARAMS] = paraArray.ToJSONString();
                        break;
                    }
                case "2":
                    {
                        var urlParam = new JSONObject();
                        urlParam.Put("UrlKey", tokenKey);
                        urlParam.Put("UrlValue", token);
                        paraArray = JSONArray.Parse(ServiceParas[URLPARAMS]) ?? new JSONArray();
                        paraArray.Add(urlParam);
                        ServiceParas[URLPARAMS] = paraArray.ToJSONString();
                        break;
                    }
            }
        }

        /// <summary>
        /// 发送后删除测试数据
        /// </summary>
        /// <param name="paramsKey"></param>
        /// <param name="valueKey"></param>
        private void DelTestInfo(string paramsKey, string valueKey)
        {
            // Removes the given value key from every element of the JSON list stored under
            // paramsKey and writes the list back; a blank entry is left as it is.
            var param = ServiceParas[paramsKey];
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(param))
            {
                var paraArray = JSONArray.Parse(param);
                foreach (Dictionary<string, object> elem in paraArray)
                {
                    elem.Remove(valueKey);
                }
                ServiceParas[paramsKey] = paraArray.ToJSONString();
            }
        }

        /// <summary>
        /// 设置动态值
        /// </summary>
        /// <param name="dyObj"></param>
        /// <param name="info"></param>
        /// <param name="paramsKey"></param>
        /// <param name="valueKey"></param>
        /// <param name="delTestKey"></param>
        private void SetDynamicTextValue(DynamicObject dyObj, BusinessInfo info, string paramsKey, string valueKey, string delTestKey)
        {
            // For each element of the JSON list under paramsKey, drops the test-value key, runs
            // general parameter resolution on the value, then substitutes bill-field placeholders
            // in its output. The list is written back as a JSON string; a blank entry is left
            // untouched.
            var param = ServiceParas[paramsKey];
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(param))
            {
                var paraArray = JSONArray.Parse(param);
                foreach (Dictionary<string, object> elem in paraArray)
                {
                    if (elem.ContainsKey(delTestKey))
                    {
                        elem.Remove(delTestKey);
                    }
                    var value = ObjectUtils.GetString(elem[valueKey]);
                    value = DynamicParsingUtils.ResolveParameterText(value);
                    var list = GetDynamicTextList(value);
                    // A value with no placeholders still gets the output of the general resolution
                    // written back.
                    if (list != null && list.Count > 0)
                    {
                        elem[valueKey] = ResolveDynamicText(dyObj, info, list, value);
                    }
                    else
                    {
                        elem[valueKey] = value;
                    }
                }
                ServiceParas[paramsKey] = paraArray.ToJSONString();
            }
        }

        /// <summary>
        /// 获取动态文本
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static List<string> GetDynamicTextList(string str)
        {
            // For example, "a={FNumber}&b={FNumber}&c={FDate}" yields ["{FNumber}", "{FDate}"];
            // text with braces nested inside braces is not matched as one token.
            var reg = new Regex("{[^{}]+}", RegexOptions.IgnoreCase);
            var matches = reg.Matches(str);
            return matches.Cast<Match>().Select(m => m.Value).Distinct().ToList();
        }

        /// <summary>
        /// 解析动态文本
        /// </summary>
        /// <param name="dyObj"></param>
        /// <param name="info"></param>
        /// <param name="list"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        private string ResolveDynamicText(DynamicObject dyObj, BusinessInfo info, List<string> list, string str)
        {
            foreach (var item in list)
            {
                // The braces are stripped to get the field key; a placeholder that names no field
                // of the form stays in the text unchanged.
                var field = info.GetField(item.TrimStart('{').TrimEnd('}'));
                if (field != null)
                {
                    var value = field.GetFieldValue(dyObj);
                    // A reference field returns a DynamicObject, and its Name property is
                    // substituted only when its type has one. A blank plain value also leaves the
                    // placeholder, and Replace changes every occurrence of it.
                    if (value is DynamicObject)
                    {
                        DynamicObject valueDyObj = (DynamicObject)value;
                        DynamicProperty nameProp;
                        if (valueDyObj.DynamicObjectType.Properties.TryGetValue("Name", out nameProp))
                        {
                            str = str.Replace(item, ObjectUtils.GetString(valueDyObj["Name"]));
                        }
                    }
                    else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
                    {
                        str = str.Replace(item, value.ToString());
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// 获取插件服务（缓存）
        /// </summary>
        /// <param name="pluginClass"></param>
        /// <param name="errMsgCreateService"></param>
        /// <returns></returns>
        private IIBPMHttpService GetPluginService(string pluginClass, ref string errMsgCreateService)
        {
            // Plugin instances are kept in a static dictionary, one per class name, shared by all
            // handlers and threads, so any state a plugin holds carries over between jobs.
            if (!_dicService.ContainsKey(pluginClass))
            {
                var type = TypesContainer.GetOrRegister(pluginClass);
                if (type == null)
                {
                    // The message records the machine name and physical path; nothing is cached on
                    // failure, so the next job tries the type lookup again.
                    errMsgCreateService = string.Format(
                        "Machine Name: {0} ; Dirtionary: {1} ; Class does not exist : {2}",
                        Environment.MachineName, PathUtils.GetPhysicalPath(""), pluginClass);
                    Logger.Error("IBPM.ExecuteInvokeHttpServiceHandler", errMsgCreateService);
                    return null;
                }
                // If two threads race here, both may create an instance, but GetOrAdd keeps only
                // one, and the indexer below returns that stored instance.
                _dicService.GetOrAdd(pluginClass, (IIBPMHttpService)Activator.CreateInstance(type));
            }
            return _dicService[pluginClass];
        }

        /// <summary>
        /// 设置返回结果
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private ExecuteJobResult SetErrorResult(string msg)
        {
            // Only Message is set; IsSuccess is not assigned here, unlike the success results in
            // Execute.
            return new ExecuteJobResult
            {
                Message = msg
            };
        }

        /// <summary>
        /// HTTP请求返回：缓存KEY
        /// </summary>
        /// <returns></returns>
        private string GetTokenCacheKey()
        {
            // Keying by the action entry id lets later runs of the same entry reuse its cached
            // token.
            var actionEntry = OperateContextUtil.GetActionEntryModel(JobContext);
            if (actionEntry != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(actionEntry.EntryId))
            {
                return "BOS_IBPMHttp_" + actionEntry.EntryId;
            }

            // Without an entry id, the key comes from the current time down to hundredths of a
            // second, so such a key is rarely looked up again.
            return "BOS_IBPMHttp_" + DateTime.Now.ToString("yyMMddHHmmssff");
        }

        /// <summary>
        /// Cache of plugin instances keyed by class name; see GetPluginService.
        /// </summary>
        private static ConcurrentDictionary<string, IIBPMHttpService> _dicService = new ConcurrentDictionary<string, IIBPMHttpService>();

        /// <summary>
        /// ServiceParas keys whose values are JSON arrays of parameter elements, followed by the
        /// value keys used inside those elements.
        /// </summary>
        private const string HEADPARAMS = "HeadParams";
        private const string BODYPARAMS = "BodyParams";
        private const string URLPARAMS = "UrlParams";
        private const string HEADVALUE = "HeadValue";
        private const string BODYVALUE = "BodyValue";
        /// <summary>
        /// AuthType values that need a token: "1" takes the OAuth 2.0 path with a Bearer prefix,
        /// and "2" takes the custom auth path.
        /// </summary>
        private const string AUTHTYPE_OAUTH = "1";
        private const string AUTHTYPE_CUSTOM = "2";
    }
}
