/*
 * Tests the InvokeHttpService step against a real HttpListener on the loopback address. Each test
 * starts an Endpoint whose answer function picks the reply, saves an action whose step parameters
 * are the text dictionary the designer stores, and saves one or two orders. It then checks the
 * recorded requests and the instance tables. The endpoint records each hit before writing its
 * reply, so a caller that waited for the reply already finds the request in the list.
 * StopHttpPlugIn is attached through the PluginClass parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model.Args;
using Kingdee.BOS.IBPM.Model.Designer;
using Kingdee.BOS.IBPM.Model.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 测试用HTTP服务插件：客户为 STOP 时取消调用，否则加一个请求头
    /// </summary>
    public class StopHttpPlugIn : IIBPMHttpService
    {
        /// <summary>
        /// Sets Cancel only for customer STOP. It always overwrites HeadParams with a single
        /// X-PlugIn header, replacing any headers the action configured; the outcome test checks
        /// that every request carries it.
        /// </summary>
        public void BeforeExecute(BeforeExecuteEventArgs e)
        {
            e.Cancel = Convert.ToString(e.BillData["Customer"]) == "STOP";
            e.ServiceParas["HeadParams"] = "[{\"HeadKey\":\"X-PlugIn\",\"HeadValue\":\"yes\"}]";
        }
    }

    /// <summary>
    /// 调用HTTP服务：单据字段值填入请求、令牌认证、状态路径（本机 127.0.0.1 上的测试端点）
    /// </summary>
    public class HttpServiceTests
    {
        /// <summary>
        /// 收到的请求
        /// </summary>
        private class Hit
        {
            public string Method, Path, Body;
            public System.Collections.Specialized.NameValueCollection Query, Headers;
        }

        /// <summary>
        /// 本机测试端点：记下每个请求，按路径作答
        /// </summary>
        private sealed class Endpoint : IDisposable
        {
            private HttpListener _listener;
            public readonly List<Hit> Hits = new List<Hit>();
            public string Url;

            /// <summary>
            /// answer maps each received request to a status code and a response body.
            /// </summary>
            public Endpoint(Func<Hit, Tuple<int, string>> answer)
            {
                // HttpListener 不能绑定端口 0：取一个空闲端口，在启动前被占用时另取一个
                for (int attempt = 1; ; attempt++)
                {
                    // Port 0 makes the OS pick a free port. The probe is stopped so HttpListener
                    // can bind that port. If something takes the port in between, Start throws and
                    // the loop tries again; on the fifth attempt the exception is no longer caught
                    // and escapes the constructor.
                    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                    probe.Stop();
                    _listener = new HttpListener();
                    _listener.Prefixes.Add(Url);
                    try
                    {
                        _listener.Start();
                        break;
                    }
                    catch (HttpListenerException) when (attempt < 5)
                    {
                        _listener.Close();
                    }
                }
                // Serves requests one at a time while the listener is open. Once Dispose closes
                // the listener, GetContext throws and the task returns.
                Task.Run(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = _listener.GetContext(); } catch (Exception) { return; }
                        // The body is read in full before answering, so tests can inspect it after
                        // the call has finished.
                        Hit hit = new Hit { Method = c.Request.HttpMethod, Path = c.Request.Url.AbsolutePath, Query = c.Request.QueryString, Headers = c.Request.Headers, Body = new StreamReader(c.Request.InputStream).ReadToEnd() };
                        lock (Hits) { Hits.Add(hit); }
                        Tuple<int, string> reply = answer(hit);
                        c.Response.StatusCode = reply.Item1;
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reply.Item2);
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Returns a copy taken under the lock, so the caller can enumerate it while the
            /// listener task keeps adding hits.
            /// </summary>
            public List<Hit> To(string path)
            {
                lock (Hits) { return Hits.Where(h => h.Path == path).ToList(); }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        /// <summary>
        /// Turns flat key/value arguments into the designer's list form. For example, Pairs("Url",
        /// "billNo", "{FBillNo}") gives [{"UrlKey":"billNo","UrlValue":"{FBillNo}"}]. Because of
        /// the integer division, an unpaired last argument is dropped.
        /// </summary>
        private static string Pairs(string kind, params string[] keyValues)
        {
            return JsonConvert.SerializeObject(Enumerable.Range(0, keyValues.Length / 2).Select(i => new Dictionary<string, string> { { kind + "Key", keyValues[2 * i] }, { kind + "Value", keyValues[2 * i + 1] } }));
        }

        /// <summary>
        /// 保存订单时调用HTTP服务的动作；参数按设计器保存的样子，均为文本
        /// </summary>
        private static void Action(Context ctx, Dictionary<string, string> paras, ErrorPolicy errorPolicy = ErrorPolicy.ForbidAndSkip)
        {
            // Defaults for every parameter the step reads; entries in paras override them, so a
            // test only names what it changes. The merged dictionary is serialized again as the
            // FServicePara text.
            Dictionary<string, string> all = new Dictionary<string, string> { { "UrlParams", "" }, { "HeadParams", "" }, { "BodyParams", "" }, { "AuthType", "0" }, { "TokenPosition", "0" }, { "StatePath", "" }, { "SuccessCode", "" } };
            foreach (KeyValuePair<string, string> p in paras)
            {
                all[p.Key] = p.Value;
            }
            TestData.SaveOk(ctx, "IBPM_Action", JsonConvert.SerializeObject(new
            {
                FNumber = "H1",
                FFormId = "DEMO_Order",
                FOperationCode = "Save",
                FActionEntry = new[] { new { FServiceId = "InvokeHttpService", FServicePara = JsonConvert.SerializeObject(all), FErrorPolicy = (int)errorPolicy } }
            }));
        }

        private static Dictionary<string, string> Paras(Endpoint endpoint, params string[] keyValues)
        {
            // Requests go to the endpoint's /orders path unless a test passes its own URL. The
            // remaining arguments are taken as key/value pairs.
            Dictionary<string, string> paras = new Dictionary<string, string> { { "URL", endpoint.Url + "orders" } };
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                paras[keyValues[i]] = keyValues[i + 1];
            }
            return paras;
        }

        private static string Status(Context ctx, string table)
        {
            // Reads the first status row, so it is used only for tables holding one row.
            return TestHost.Scalar<string>(ctx, "SELECT FSTATUS FROM " + table);
        }

        [Fact]
        public void TheBillsFieldsFillTheRequestAndTheStatePathMarksTheServiceSucceeded()
        {
            Context ctx = TestHost.NewDataCenter();
            // The reply always carries data.code 0, which matches the StatePath and SuccessCode
            // set below, so the service is marked successful.
            using (Endpoint endpoint = new Endpoint(h => Tuple.Create(200, "{\"data\":{\"code\":\"0\"}}")))
            {
                // Braces name bill fields, and the part before :: is the field key. The asserts
                // trace the values: billNo in the query becomes SO-7, X-Customer becomes C1, and
                // amount becomes 100. The creator resolves to the current user's name inside the
                // literal "by " text, while a plain value is sent as written.
                Action(ctx, Paras(endpoint,
                    "UrlParams", Pairs("Url", "billNo", "{FBillNo}"),
                    "HeadParams", Pairs("Head", "X-Customer", "{FCustomer::客户}"),
                    "BodyParams", Pairs("Body", "amount", "{FAmount}", "creator", "by {FCreatorId::创建人}", "fixed", "1"),
                    "StatePath", "data.code", "SuccessCode", "0"));

                TestData.Order(ctx, "SO-7", 100, "C1");

                Hit hit = endpoint.To("/orders").Single();
                Assert.Equal("POST", hit.Method);
                Assert.Equal("SO-7", hit.Query["billNo"]);
                Assert.Equal("C1", hit.Headers["X-Customer"]);
                JObject body = JObject.Parse(hit.Body);
                // The amount is parsed as a decimal, so the exact text form of 100 does not
                // matter.
                Assert.Equal(100m, decimal.Parse((string)body["amount"], System.Globalization.CultureInfo.InvariantCulture));
                Assert.Equal("by administrator", (string)body["creator"]);
                Assert.Equal("1", (string)body["fixed"]);
            }
            Assert.Equal(((int)ServiceInstStatus.Success).ToString(), Status(ctx, "T_IBPM_SERVICEINST"));
            Assert.Equal(((int)ActInstStatus.Completion).ToString(), Status(ctx, "T_IBPM_ACTINST"));
            Assert.Equal("服务执行成功！", TestHost.Scalar<string>(ctx, "SELECT FFAILEDMSG FROM T_IBPM_SERVICEITEM"));
        }
    

        /// <summary>
        /// 中断执行且回滚事务：失败时（状态路径的值不是成功码、状态码不成功、插件取消）动作中止，
        /// 实例停在运行中、没有“服务执行成功！”，原因只写入宿主日志；
        /// 其余错误策略下处理器返回的失败不会到达记录（见 README）
        /// </summary>
        [Theory]
        [InlineData("C1", 200, "{\"data\":{\"code\":\"0\"}}", true)]
        [InlineData("C1", 200, "{\"data\":{\"code\":\"9\"}}", false)]
        [InlineData("C1", 500, "boom", false)]
        [InlineData("STOP", 200, "{}", false)]
        public void TheEndpointsAnswerOrThePlugInDecidesTheOutcome(string customer, int status, string answer, bool succeeds)
        {
            // Cases: data.code 0 matches SuccessCode 0; code 9 does not match; status 500 is a
            // failing HTTP status; customer STOP is cancelled by the plug-in, so no request is
            // sent at all.
            Context ctx = TestHost.NewDataCenter();
            using (Endpoint endpoint = new Endpoint(h => Tuple.Create(status, answer)))
            {
                Action(ctx, Paras(endpoint, "StatePath", "data.code", "SuccessCode", "0", "PluginClass", "Kingdee.BOS.IBPM.Tests.StopHttpPlugIn,Kingdee.BOS.IBPM.Tests"), ErrorPolicy.中断执行且回滚事务);

                TestData.Order(ctx, "SO-1", 1, customer);

                List<Hit> hits = endpoint.To("/orders");
                // Only the STOP case sends no request; the other three reach the endpoint exactly
                // once.
                Assert.Equal(customer == "STOP" ? 0 : 1, hits.Count);
                Assert.All(hits, h => Assert.Equal("yes", h.Headers["X-PlugIn"]));
            }
            Assert.Equal(((int)(succeeds ? ActInstStatus.Completion : ActInstStatus.Running)).ToString(), Status(ctx, "T_IBPM_ACTINST"));
            Assert.Equal(((int)(succeeds ? ServiceInstStatus.Success : ServiceInstStatus.Running)).ToString(), Status(ctx, "T_IBPM_SERVICEINST"));
            // Counting rows with the success message covers both outcomes: one row on success,
            // none on any failure.
            Assert.Equal(succeeds ? 1 : 0, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_SERVICEITEM WHERE FFAILEDMSG='服务执行成功！'"));
        }
    

        /// <summary>
        /// 令牌：OAuth2（客户端凭证，加 "Bearer "）或自定义认证；按 TokenPosition 放入请求头、请求体或URL；ExpireTime 分钟内复用
        /// </summary>
        [Theory]
        [InlineData("1", "0", 30, 1)]
        [InlineData("1", "1", 30, 1)]
        [InlineData("1", "2", 30, 1)]
        [InlineData("2", "0", 0, 2)]
        public void TheTokenIsFetchedPlacedAndReusedWhileCached(string authType, string position, int expireMinutes, int tokenRequests)
        {
            // Cases: AuthType 1 with each TokenPosition and a 30-minute ExpireTime fetches one
            // token for both orders. AuthType 2 with ExpireTime 0 fetches a token per order, so
            // the second order sends tok-2.
            Context ctx = TestHost.NewDataCenter();
            int issued = 0;
            // The token path numbers its tokens with Interlocked.Increment, so the suffixes show
            // how many were issued. Any other path gets a plain ok.
            using (Endpoint endpoint = new Endpoint(h => Tuple.Create(200, h.Path == "/token" ? "{\"data\":{\"token\":\"tok-" + System.Threading.Interlocked.Increment(ref issued) + "\"}}" : "ok")))
            {
                // AuthSetting is itself JSON text. TokenPath points into the token reply, Params
                // adds scope=all, and the client id and secret appear in the AuthType 1 request
                // body checked below.
                string setting = JsonConvert.SerializeObject(new { TokenURL = endpoint.Url + "token", TokenPath = "data.token", ExpireTime = expireMinutes, Params = new[] { new { Key = "scope", Value = "all" } }, clientId = "id1", clientSecret = "s1" });
                Action(ctx, Paras(endpoint, "AuthType", authType, "AuthSetting", setting, "TokenKey", "Authorization", "TokenPosition", position));

                TestData.Order(ctx, "SO-1", 1);
                TestData.Order(ctx, "SO-2", 2);

                List<Hit> tokenHits = endpoint.To("/token");
                Assert.Equal(tokenRequests, tokenHits.Count);
                if (authType == "1")
                {
                    // AuthType 1 posts a form-encoded client-credentials body with the extra
                    // params appended; the other type sends only the params, as JSON.
                    Assert.Equal("grant_type=client_credentials&client_id=id1&client_secret=s1&scope=all", tokenHits[0].Body);
                }
                else
                {
                    Assert.Equal("{\"scope\":\"all\"}", tokenHits[0].Body);
                }
                // Reads the token from where TokenPosition placed it under the TokenKey name: 0 a
                // header, 1 a field of the JSON body, 2 the query string.
                string[] sent = endpoint.To("/orders").Select(h => position == "0" ? h.Headers["Authorization"] : position == "1" ? (string)JObject.Parse(h.Body)["Authorization"] : h.Query["Authorization"]).ToArray();
                string prefix = authType == "1" ? "Bearer " : "";
                // With a cached token both orders send tok-1; without caching the second order
                // sends tok-2. Only AuthType 1 adds the Bearer prefix.
                Assert.Equal(new[] { prefix + "tok-1", prefix + "tok-" + tokenRequests }, sent);
            }
            // Each of the two orders leaves its own service-instance row, and both are expected at
            // status '1'.
            Assert.Equal(2, TestHost.Scalar<long>(ctx, "SELECT COUNT(1) FROM T_IBPM_SERVICEINST WHERE FSTATUS='1'"));
        }
    }
}
