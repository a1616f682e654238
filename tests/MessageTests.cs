/*
 * Tests message sending and dynamic text. Host builds a data center with users, a role, and mail
 * and SMS settings that point at a temporary directory and file. Sent mail therefore lands as .eml
 * files and texts as tab-separated lines, which the tests read back. Messages come either from an
 * action step saved before an order, or from calling MessageService directly with bill data placed
 * in an OperateOption. DynamicTextService is also checked for per-entry repetition between ##
 * marks and for its variable list, along with the user and role member wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.App.Core.Common;
using Kingdee.BOS.IBPM.App.Core.Runtime;
using Kingdee.BOS.IBPM.App.Core.ParticipantMember;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Core;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.IBPM.ServiceHandler;
using Newtonsoft.Json;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    /// <summary>
    /// 发送消息服务与步骤通知（邮件 .eml、短信行）、动态文本、参与人
    /// </summary>
    public class MessageTests
    {
        /// <summary>
        /// 用户 101（成员）、102 与禁用的 104（角色 1）、103（变量成员）；邮件目录与短信文件
        /// </summary>
        private static Context Host(out string mailDir, out string smsFile, bool settings = true)
        {
            // Both paths include the data center id, so each test gets its own mail directory and
            // SMS file.
            Context ctx = TestHost.NewDataCenter();
            mailDir = Path.Combine(Path.GetTempPath(), "ibpm-tests", ctx.DBId + "-mail");
            smsFile = Path.Combine(Path.GetTempPath(), "ibpm-tests", ctx.DBId + "-sms.txt");
            TestHost.Exec(ctx, "INSERT INTO T_SEC_USER (FUSERID, FNAME, FFORBIDSTATUS, FEMAIL, FPHONE) VALUES "
                + "(101, '张三', 'A', 'zs@x.com', '13800000001'), (102, '李四', 'A', 'ls@x.com', '13800000002'), "
                + "(103, '王五', 'A', 'ww@x.com', '13800000003'), (104, '赵六', 'B', 'zl@x.com', '13800000004')");
            TestHost.Exec(ctx, "INSERT INTO T_SEC_ROLE (FROLEID, FNUMBER) VALUES (1, 'SALES'); INSERT INTO T_SEC_ROLE_L (FROLEID, FNAME) VALUES (1, '销售'); "
                + "INSERT INTO T_SEC_ROLEUSER (FROLEID, FUSERID) VALUES (1, 102), (1, 104)");
            // With settings off there are no mail or SMS setting rows, which the missing-settings
            // cases and the wrapper test rely on.
            if (settings)
            {
                // FSMTPHOST is given the mail directory path, and that directory is where Mails
                // later looks for .eml files.
                TestHost.Exec(ctx, "INSERT INTO T_SEC_MAILSETTING (FUSERID, FSMTPHOST, FSENDER) VALUES (0, '" + mailDir + "', 'erp@x.com'); "
                    + "INSERT INTO T_SEC_SMSSETTING (FID, FFILEPATH) VALUES (1, '" + smsFile + "')");
            }
            return ctx;
        }

        /// <summary>
        /// Serializes members the way receivers are stored: a MemberCollection in IBPMSerializer's
        /// base64 form.
        /// </summary>
        private static string Receivers(params IMember[] members)
        {
            return IBPMSerializer.Default.SerializeToBase64(new MemberCollection { Members = members.ToList() });
        }

        /// <summary>
        /// One member of each kind: user 101, role 1 (users 102 and the disabled 104), and a
        /// variable member whose IdWarpper 103 is the user it resolves to in the send test.
        /// </summary>
        private static IMember[] Everyone()
        {
            return new IMember[]
            {
                new UserMember { Id = "101", Name = "张三" },
                new RoleMember { Id = "1", Name = "销售" },
                new VariableMember { Id = "FCreatorId", Name = "创建人", IdWarpper = "103", ParticipantType = ParticipantType.User, RefBDFormId = "SEC_USER" }
            };
        }

        private static string MessageDef(Context ctx, object def)
        {
            // Stores the definition as JSON text inside FMessageDef and returns its id. The random
            // number suffix keeps several definitions apart in one data center.
            return TestData.SaveOk(ctx, "IBPM_MESSAGEDEF", JsonConvert.SerializeObject(new { FNumber = "M" + Guid.NewGuid().ToString("N").Substring(0, 6), FMessageDef = JsonConvert.SerializeObject(def) }));
        }

        private static object Def(string receivers, bool email = true, bool sms = true, string title = "订单{FBillNo::单据编号}已保存")
        {
            // The content's newline is expected to come out as <br/> in the mail body.
            return new { FormId = "DEMO_Order", Title = title, Content = "客户：{FCustomer::客户}\n金额：{FAmount::金额}", ChkEmail = email, ChkSMS = sms, Receivers = receivers };
        }

        private static void Action(Context ctx, object entry)
        {
            TestData.SaveOk(ctx, "IBPM_Action", JsonConvert.SerializeObject(new { FNumber = "A1", FFormId = "DEMO_Order", FOperationCode = "Save", FActionEntry = new[] { entry } }));
        }

        private static object SendEntry(string defId)
        {
            return new { FServiceId = "SendMessage", FServicePara = JsonConvert.SerializeObject(new { MessageDefId = defId }) };
        }

        private static string[] Mails(string mailDir)
        {
            // Returns an empty array when the directory was never created, so failure cases can
            // assert that no mail was sent.
            return Directory.Exists(mailDir) ? Directory.GetFiles(mailDir, "*.eml").Select(File.ReadAllText).ToArray() : new string[0];
        }

        private static string Subject(string eml)
        {
            // Finds the UTF-8 B-encoded subject header, then cuts the 19-character "Subject:
            // =?UTF-8?B?" prefix and the 2-character "?=" suffix before base64-decoding what
            // remains.
            string line = eml.Split("\r\n").First(l => l.StartsWith("Subject: =?UTF-8?B?"));
            return Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(19, line.Length - 21)));
        }

        [Fact]
        public void SendMessageEntryMailsAndTextsUsersOfUserRoleAndVariableMembers()
        {
            Context ctx = Host(out string mailDir, out string smsFile);
            Action(ctx, SendEntry(MessageDef(ctx, Def(Receivers(Everyone())))));

            TestData.Order(ctx, "SO-7", 100);

            string mail = Assert.Single(Mails(mailDir));
            // The disabled role member 104 is left out. That leaves three addresses in member
            // order: the user, the active role member, and the variable member.
            Assert.Contains("To: zs@x.com, ls@x.com, ww@x.com\r\n", mail);
            Assert.Contains("From: erp@x.com\r\n", mail);
            Assert.Equal("订单SO-7已保存", Subject(mail));
            Assert.Contains("客户：C1<br/>", mail);
            Assert.Contains("金额：100", mail);
            string[] sms = File.ReadAllLines(smsFile);
            // SMS lines are tab-separated, with the phone number as the second field and the title
            // as the third.
            Assert.Equal(new[] { "13800000001", "13800000002", "13800000003" }, sms.Select(l => l.Split('\t')[1]));
            Assert.All(sms, l => Assert.Equal("订单SO-7已保存", l.Split('\t')[2]));
            Assert.Equal("服务执行成功！", TestHost.Scalar<string>(ctx, "SELECT FFAILEDMSG FROM T_IBPM_SERVICEITEM"));
        }

        [Fact]
        public void AFailingStepSendsItsFailedNoticeOnly()
        {
            Context ctx = Host(out string mailDir, out string smsFile);
            // The step calls operation code Nope, which the test expects to fail. Only the failed
            // notice, with its own title and addressed to user 101, is mailed.
            string failed = MessageDef(ctx, Def(Receivers(new UserMember { Id = "101" }), sms: false, title: "{FBillNo::单据编号}关闭失败"));
            string success = MessageDef(ctx, Def(Receivers(new UserMember { Id = "102" }), sms: false));
            Action(ctx, new { FServiceId = "InvokeOperation", FServicePara = "{\"OperationCode\":\"Nope\"}", FSuccessNotice = success, FFailedNotice = failed });

            TestData.Order(ctx, "SO-8", 100);

            string mail = Assert.Single(Mails(mailDir));
            Assert.Equal("SO-8关闭失败", Subject(mail));
            Assert.Contains("To: zs@x.com\r\n", mail);
        }

        [Theory]
        [InlineData("no parameter", "未定义发送消息参数。")]
        [InlineData("unknown definition", "获取发送消息参数失败。")]
        [InlineData("no title", "消息标题为空。")]
        [InlineData("no receivers", "消息接收人为空。")]
        [InlineData("no e-mail address", "接收人邮箱为空。")]
        [InlineData("no phone number", "接收人手机号为空。")]
        [InlineData("no mail settings", "发送人未配置邮件服务器信息。")]
        [InlineData("no SMS file", "短信发送失败。")]
        public void AMissingPieceEndsInTheCodesMessage(string missing, string message)
        {
            // Mail and SMS settings are left out only for the two settings cases.
            Context ctx = Host(out string mailDir, out string smsFile, settings: !missing.StartsWith("no mail") && !missing.StartsWith("no SMS"));
            string zhang = Receivers(new UserMember { Id = "101" });
            // Receiver 100 is not among the users Host inserts; the cases using it expect the
            // missing-address and missing-phone messages.
            string admin = Receivers(new UserMember { Id = "100" });
            // Each case removes one piece: a blank id, an id with no definition, a blank title, an
            // empty receiver list, a receiver without contact data, or the settings rows.
            string defId = missing switch
            {
                "no parameter" => " ",
                "unknown definition" => "NOPE",
                "no title" => MessageDef(ctx, Def(zhang, title: " ")),
                "no receivers" => MessageDef(ctx, Def(Receivers())),
                "no e-mail address" => MessageDef(ctx, Def(admin, sms: false)),
                "no phone number" => MessageDef(ctx, Def(admin, email: false)),
                "no mail settings" => MessageDef(ctx, Def(zhang, sms: false)),
                _ => MessageDef(ctx, Def(zhang, email: false))
            };
            Kingdee.BOS.Orm.OperateOption option = Kingdee.BOS.Orm.OperateOption.Create();
            // Only bill data is put in the option. MessageService is called directly so its result
            // can be checked instead of the step record.
            OperateContextUtil.SetActionBillData(option, TestData.Load(ctx, "DEMO_Order", TestData.Order(ctx, "SO-9", 100)));

            ExecuteJobResult result = new MessageService(ctx, option).SendMessage(defId);

            Assert.False(result.IsSuccess);
            Assert.StartsWith(message, result.Message);
            // Neither a mail nor the SMS file may appear on any failure.
            Assert.Empty(Mails(mailDir));
            Assert.False(File.Exists(smsFile));
        }

        /// <summary>
        /// Loads the form metadata, builds the variable list from its BusinessInfo, and renders the
        /// template for the single bill id through GetContent.
        /// </summary>
        private static ResultInfo<string> Content(Context ctx, string formId, string id, string template)
        {
            FormMetadata metadata = (FormMetadata)Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IMetaDataService>().Load(ctx, formId);
            IDynamicTextService service = new DynamicTextService();
            return service.GetContent(ctx, new DynamicTextParam
            {
                BillMetadata = metadata,
                KeyValues = new[] { id },
                DynamicTextVars = service.GetDynamicTextVars(ctx, metadata.BusinessInfo),
                DynamicTextStr = template
            });
        }

        [Fact]
        public void ContentRepeatsTheLinesBetweenMarksPerEntryRow()
        {
            Context ctx = TestHost.NewDataCenter();
            string id = TestData.Order(ctx, "SO-1", 100);

            ResultInfo<string> result = Content(ctx, "DEMO_Order", id,
                "订单{FBillNo::单据编号}\n##\n{FMaterial::物料} × {FQty::数量}\n##\n{FCustomer::客户}，{FCreatorId.FName::创建人}");

            Assert.True(result.Successful, result.Message);
            // The lines between the ## marks repeat once per entry row, here M1 and M2. The exact
            // blank lines the renderer leaves around the marks and at the end are part of the
            // expected text.
            Assert.Equal("订单SO-1\n\n\nM1 × 2\nM2 × 10\n\n\nC1，administrator\n\n\n", result.Result);
        }

        [Theory]
        [InlineData("{FMaterial::物料} {FPayAmount::收款金额}", 1)]
        [InlineData("{FBillNo::单据编号}\n##\n{FMaterial::物料} {FPayAmount::收款金额}\n##", 3)]
        [InlineData("{FBillNo::单据编号}\n##\n{FMaterial::物料}\n##\n{FMaterial::物料} {FPayAmount::收款金额}", 5)]
        public void ContentRefusesALineWithFieldsOfTwoEntries(string template, int line)
        {
            Context ctx = TestHost.NewDataCenter();

            ResultInfo<string> result = Content(ctx, "TEST_TwoEntry", "1", template);

            Assert.False(result.Successful);
            Assert.Equal("变量不是同一个单据体的字段！行号：" + line, result.Message.Trim());
        }

        [Fact]
        public void TextVariablesAreTheHeadAndEntryFields()
        {
            Context ctx = TestHost.NewDataCenter();

            DynamicTextVar[] vars = new DynamicTextService().GetDynamicTextVars(ctx, TestData.Info(ctx, "DEMO_Order"));

            // Head fields come first, with the creator exposed as FCreatorId.FName, followed by
            // the entry fields. The indexes 6 and 8 used below depend on this order.
            Assert.Equal(new[] { "FBillNo", "FDocumentStatus", "FCloseStatus", "FCustomer", "FAmount", "FDate", "FCreatorId.FName", "FMaterial", "FQty", "FPrice" },
                vars.Select(v => v.Key));
            DynamicTextVar creator = vars[6], qty = vars[8];
            Assert.Equal(("FCreatorId.FName::创建人", "BillHead", "FBillHead", false), (creator.KeyNameText, creator.Type, creator.TypeId, creator.IsNumber));
            // Head variables report BillHead and FBillHead; entry variables report BillEntry with
            // the entry's key and name, and numeric fields set IsNumber.
            Assert.Equal(("FQty::数量", "BillEntry", "FEntity", "明细", true), (qty.KeyNameText, qty.Type, qty.TypeId, qty.TypeName, qty.IsNumber));
        }

        [Fact]
        public void UserWrapperChecksFindsAndPostsFromTheHostsUsersAndStaff()
        {
            Context ctx = Host(out string mailDir, out string smsFile, settings: false);
            // Links user 103 to contact 7, and gives person 7 a staff row with post 55, the post
            // GetVariablePosts should return.
            TestHost.Exec(ctx, "UPDATE T_SEC_USER SET FLINKOBJECT = 7 WHERE FUSERID = 103; INSERT INTO V_BD_CONTACTOBJECT (FID, FNAME) VALUES (7, '王五'); "
                + "INSERT INTO T_BD_STAFF (FSTAFFID, FPERSONID, FPOSTID) VALUES (1, 7, 55)");
            UserMemberWrapper wrapper = new UserMemberWrapper();

            // CheckMember returns one message per member that does not exist (999) or is disabled
            // (104); the valid user 101 yields none.
            List<string> check = wrapper.CheckMember(ctx, new IMember[]
            {
                new UserMember { Id = "101", Name = "张三" }, new UserMember { Id = "999", Name = "无名" }, new UserMember { Id = "104", Name = "赵六" }
            });
            // GetValidMember matches by name only and returns the member with its id filled in:
            // the first name resolves to 102 and the unknown name is dropped.
            List<IMember> valid = wrapper.GetValidMember(ctx, new IMember[] { new UserMember { Name = "李四" }, new UserMember { Name = "无名" } });
            // IdWarpper may hold several comma-separated user ids; only 103 is linked to a staff
            // post, so the result is just 55.
            IEnumerable<long> posts = wrapper.GetVariablePosts(ctx, new IVariableMember[] { new VariableMember { IdWarpper = "103,101" } });

            Assert.Equal(new[] { "用户：无名不存在，或禁用。", "用户：赵六不存在，或禁用。" }, check);
            Assert.Equal("102", Assert.Single(valid).Id);
            Assert.Equal(new long[] { 55 }, posts);
            // Role 2 does not exist, so only its name is reported; the existing role 1 passes.
            Assert.Equal(new[] { "角色：经理不存在，或禁用。" }, new RoleMemberWrapper().CheckMember(ctx, new IMember[]
            {
                new RoleMember { Id = "1", Name = "销售" }, new RoleMember { Id = "2", Name = "经理" }
            }));
        }
    }
}
