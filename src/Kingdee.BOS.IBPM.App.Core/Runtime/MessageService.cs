/*
 * Sends the notification defined by a stored message-definition record, over email, SMS or a
 * system reminder. SendMessage first calls GetMessageDefInfo, which loads the record's JSON,
 * checks the title and receivers, and renders title and content against the current bill when a
 * form is named. It then turns the receivers into active users and looks up their email addresses
 * and phone numbers. Each enabled channel then sends from that MessageDefInfo. Results from all
 * channels are merged into one ExecuteJobResult, so one channel failing does not stop the others.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Core;
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.IBPM.ServiceHandler;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.IBPM.App.Core.Runtime
{
    /// <summary>
    /// 消息节点服务类，用于服务消息节点发送消息
    /// </summary>
    public class MessageService
    {
        /// <summary>
        /// 表单作业执行上下文
        /// </summary>
        public OperateOption JobContext { get; set; }

        /// <summary>
        /// 上下文信息
        /// </summary>
        public Context BOSContext { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="jobContext">表单作业执行上下文</param>
        public MessageService(Context ctx, OperateOption jobContext)
        {
            // The context is passed to every service and database call below; the job option is
            // read only when the definition names a form, to find the bill whose values fill the
            // dynamic text.
            this.BOSContext = ctx;
            this.JobContext = jobContext;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="msgDefId">消息定义ID</param>
        public ExecuteJobResult SendMessage(string msgDefId)
        {
            MessageDefInfo msgDefInfo;
            // Preparation failures end the call before any channel runs, so no partial send
            // happens when the definition is invalid.
            ExecuteJobResult result = this.GetMessageDefInfo(msgDefId, out msgDefInfo);

            if (!result.IsSuccess)
            {
                return result;
            }

            // The flag starts true and only turns false when a channel fails. If no channel flag
            // is set, the call succeeds with an empty message.
            bool isSuccess = true;
            StringBuilder sbMessage = new StringBuilder();

            // 发送邮件
            if (msgDefInfo.ChkEmail)
            {
                // `result` is reused for each channel; only failures are collected. For example,
                // if email fails and SMS succeeds, the final result is unsuccessful and its
                // message holds the email error followed by a line break.
                result = this.SendEmail(msgDefInfo);

                if (!result.IsSuccess)
                {
                    isSuccess = false;
                    sbMessage.AppendLine(result.Message);
                }
            }

            // 发送短信
            if (msgDefInfo.ChkSMS)
            {
                result = this.SendSMS(msgDefInfo);

                if (!result.IsSuccess)
                {
                    isSuccess = false;
                    sbMessage.AppendLine(result.Message);
                }
            }

            // 发送系统提醒
            if (msgDefInfo.ChkMobile)
            {
                result = this.SendMobile(msgDefInfo);

                if (!result.IsSuccess)
                {
                    isSuccess = false;
                    sbMessage.AppendLine(result.Message);
                }
            }

            // A new result is built here rather than returning `result`, which holds only the last
            // channel's outcome.
            return new ExecuteJobResult() { IsSuccess = isSuccess, Message = sbMessage.ToString() };
        }

        /// <summary>
        /// 获取消息定义信息
        /// </summary>
        /// <param name="msgDefId">消息定义ID</param>
        /// <param name="info">消息定义信息</param>
        private ExecuteJobResult GetMessageDefInfo(string msgDefId, out MessageDefInfo info)
        {
            // `info` stays null on every early return, so callers must check the returned result
            // before using it.
            info = null;
            // Early returns below set only Message. IsSuccess is set to true explicitly only at
            // the end of the method.
            ExecuteJobResult result = new ExecuteJobResult();

            // Blank or whitespace-only ids are rejected before any load is attempted.
            if (string.IsNullOrWhiteSpace(msgDefId))
            {
                result.Message = ResManager.LoadKDString("未定义发送消息参数。", "00222898030038780", SubSystemType.BOS);
                return result;
            }

            IViewService viewService = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
            // Single quotes in the id are doubled before it is placed in the filter text. For
            // example, `ab'c` becomes `fid='ab''c'`.
            DynamicObject[] objs = viewService.Load(this.BOSContext, "IBPM_MESSAGEDEF",
                SelectorItemInfo.CreateItems("FMESSAGEDEF"),
                OQLFilter.CreateHeadEntityFilter(string.Format("fid='{0}'", msgDefId.Replace("'", "''"))));

            if (ListUtils.IsEmpty(objs))
            {
                result.Message = ResManager.LoadKDString("获取发送消息参数失败。", "00222898030038781", SubSystemType.BOS);
                return result;
            }

            // Only the first matching row is used; the MessageDef field holds the whole definition
            // as a JSON string.
            string strJson = ObjectUtils.Object2String(objs[0]["MessageDef"]);

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(strJson))
            {
                result.Message = ResManager.LoadKDString("消息体为空。", "00222898030038782", SubSystemType.BOS);
                return result;
            }

            JSONObject jsonValue = JSONObject.Parse(strJson);

            string title;
            jsonValue.TryGetValue("Title", string.Empty, out title);

            // An empty title is rejected here, but an empty Content is allowed and defaults to an
            // empty string.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(title))
            {
                result.Message = ResManager.LoadKDString("消息标题为空。", "00222898030038783", SubSystemType.BOS);
                return result;
            }

            string strReceivers;
            jsonValue.TryGetValue("Receivers", string.Empty, out strReceivers);

            // Receivers are stored as a Base64-encoded serialized MemberCollection. A missing
            // value gives null, which the next check rejects together with an empty member list.
            MemberCollection receivers = ObjectUtils.IsNullOrEmptyOrWhiteSpace(strReceivers) ? null :
                new IBPMSerializer().DeserializeFromBase64<MemberCollection>(strReceivers);

            if (receivers == null || ListUtils.IsEmpty(receivers.Members))
            {
                result.Message = ResManager.LoadKDString("消息接收人为空。", "00222898030038784", SubSystemType.BOS);
                return result;
            }

            string formId;
            string content;
            bool chkEmail, chkSms, chkMobile;

            jsonValue.TryGetValue("FormId", string.Empty, out formId);
            jsonValue.TryGetValue("Content", string.Empty, out content);
            jsonValue.TryGetValue("ChkEmail", false, out chkEmail);
            jsonValue.TryGetValue("ChkSMS", false, out chkSms);
            jsonValue.TryGetValue("ChkMobile", false, out chkMobile);
            jsonValue.TryGetValue("Receivers", string.Empty, out strReceivers);

            // Title and Content are left unset here because they depend on whether form metadata
            // can be loaded below.
            info = new MessageDefInfo()
            {
                FormId = formId,
                ChkEmail = chkEmail,
                ChkSMS = chkSms,
                ChkMobile = chkMobile,
                Receivers = receivers.Members
            };

            // With no FormId, or metadata that does not load as FormMetadata, the raw title and
            // content are used unchanged.
            FormMetadata metadata = null;
            if (!string.IsNullOrWhiteSpace(formId))
            {
                metadata = Kingdee.BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(
                    this.BOSContext, formId, true) as FormMetadata;
            }

            if (metadata == null)
            {
                info.Title = title;
                info.Content = content;
            }
            else
            {
                IDynamicTextService srv = Kingdee.BOS.App.ServiceHelper.GetService<IDynamicTextService>();

                // The available variables come from the form's business info, so placeholders in
                // the text are resolved against that form's fields.
                DynamicTextVar[] vars = srv.GetDynamicTextVars(this.BOSContext, metadata.BusinessInfo);

                // 提取数据请求参数
                DynamicObject actionBillData = OperateContextUtil.GetActionBillData(this.JobContext);
                // The first value of the action bill data is taken as the bill key and is the
                // single key value passed to the text service.
                string billId = ObjectUtils.Object2String(actionBillData[0]);

                // One parameter object serves both renderings; only DynamicTextStr is swapped
                // between the title call and the content call.
                DynamicTextParam param = new DynamicTextParam()
                {
                    BillMetadata = metadata,
                    KeyValues = new string[] { billId },
                    DynamicTextVars = vars
                };

                // 提取标题
                param.DynamicTextStr = title;
                // A failed rendering returns the service's own message and stops preparation, so
                // no channel is tried.
                var rst = srv.GetContent(this.BOSContext, param);
                if (rst.Successful)
                {
                    // A null result becomes an empty string, and surrounding whitespace is
                    // trimmed.
                    info.Title = (rst.Result ?? "").Trim();
                }
                else
                {
                    result.Message = rst.Message;
                    return result;
                }

                // 提取内容
                param.DynamicTextStr = content;
                rst = srv.GetContent(this.BOSContext, param);
                if (rst.Successful)
                {
                    info.Content = (rst.Result ?? "").Trim();
                }
                else
                {
                    result.Message = rst.Message;
                    return result;
                }
            }

            // Only receivers that resolve to active user rows survive this step. Their ids,
            // converted with a fallback of 0, form ReceiverUserIds.
            List<UserMember> userList = this.GetUserList(this.BOSContext, receivers.Members);

            // 填充接收人用户ID列表
            info.ReceiverUserIds = userList.Select(m => ObjectUtils.Object2Int64(m.Id, 0)).ToList();

            // With no resolved users, ReceiverEmails and ReceiverPhones remain unset. The email
            // and SMS senders then report empty receiver lists instead of sending.
            if (!ListUtils.IsEmpty(info.ReceiverUserIds))
            {
                // Contacts with blank email or phone are dropped independently, so a user may
                // appear in one list and not the other.
                var lstReceiver = Kingdee.BOS.App.ServiceHelper.GetService<ISendMailService>().GetUserContacts(this.BOSContext,
                    info.ReceiverUserIds);

                // 填充接收人邮箱列表
                info.ReceiverEmails = lstReceiver.Where(m => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(m.Email)).Select(m => m.Email).ToList();

                // 填充接收人手机号列表
                info.ReceiverPhones = lstReceiver.Where(m => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(m.Phone)).Select(m => m.Phone).ToList();
            }

            result.IsSuccess = true;
            result.Message = string.Empty;
            return result;
        }

        /// <summary>
        ///  Wrapper成员（Member）列表为用户（UserMember）列表
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="memberList">成员（Member）列表</param>
        /// <returns>用户（UserMember）列表</returns>
        public List<UserMember> GetUserList(Context ctx, IEnumerable<IMember> memberList)
        {
            //根据wrapper工具将流程设计时用户成员转为运行时候用户成员
            MemberWrapperUtils memberWrapper = new MemberWrapperUtils(ctx);
            // The wrapper turns design-time member definitions, which may be more than single
            // users, into a runtime user list. Names are then filled and inactive users filtered
            // out.
            var userList = memberWrapper.Wrapper(ctx, memberList);
            return this.SetUserName(ctx, userList);
        }

        /// <summary>
        /// 设置用户成员（UserMember）名称
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="userMemberList">用户（UserMember）列表</param>
        /// <returns>用户（UserMember）列表</returns>
        public List<UserMember> SetUserName(Context ctx, List<UserMember> userMemberList)
        {
            List<UserMember> resultList = new List<UserMember>();
            // Ids are de-duplicated for the query only; the loop below still walks the full input
            // list.
            string[] arrMemberId = userMemberList.Select(t => t.Id).Distinct().ToArray();
            if (arrMemberId.Length > 0)
            {
                // The SQL fragment is sized to the distinct id count and joins against a
                // table-valued parameter, so any number of ids goes into one query.
                string cardinalitySql = StringUtils.GetSqlWithCardinality(arrMemberId.Distinct().Count(), "@FUserId", 1, true);
                // Beyond the join, rows are kept only if they differ from one fixed user id and
                // match the fixed forbid-status and user-type values. Any other id is treated as
                // not found.
                string sql = "select a.FUserId, a.FName from t_sec_User a inner join " + cardinalitySql + " t on a.FUserId = t.FID where a.FUserID <> 16394  AND a.FFORBIDSTATUS = 'A' AND a.FUserType = '1'";
                DynamicObjectCollection dycObjUsers = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam("@FUserId", KDDbType.udt_varchartable, arrMemberId));
                var userNameDict = dycObjUsers.ToDictionary(t => ObjectUtils.Object2String(t["FUserId"]), v => ObjectUtils.Object2String(v["FName"]));
                // Input order and duplicates are kept for ids that matched. For example, ids [5,
                // 5, 7] with 7 filtered out by the query yield two entries for 5, each given its
                // name.
                foreach (var user in userMemberList)
                {
                    if (userNameDict.TryGetValue(user.Id, out string name))
                    {
                        user.Name = name;
                        resultList.Add(user);
                    }
                }
            }
            // An empty input list, or one where nothing matches, returns an empty list rather than
            // null.
            return resultList;
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="info">消息定义信息</param>
        private ExecuteJobResult SendEmail(MessageDefInfo info)
        {
            ExecuteJobResult result = new ExecuteJobResult();

            // This channel fails without contacting a server when no receiver email was found.
            if (ListUtils.IsEmpty(info.ReceiverEmails))
            {
                result.Message = ResManager.LoadKDString("接收人邮箱为空。", "00222898030038785", SubSystemType.BOS);
                return result;
            }

            // 新创建邮箱服务器设置
            var emailServerInfo = Kingdee.BOS.App.ServiceHelper.GetService<ISendMailService>().
                GetEmailMessageInfoByBosVirtual(this.BOSContext, this.BOSContext.UserId);

            // Without an SMTP host the email cannot be sent, so this counts as a failure for the
            // channel.
            if (emailServerInfo == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(emailServerInfo.SmtpHost))
            {
                result.Message = ResManager.LoadKDString("发送人未配置邮件服务器信息。", "00222898030038786", SubSystemType.BOS);
                return result;
            }

            try
            {
                // Line breaks become HTML breaks. The `\r\n` pair is replaced first so that it
                // yields one break, not two: "a\r\nb" becomes "a<br/>b".
                emailServerInfo.Subject = info.Title.Replace("\r\n", "<br/>").Replace("\r", "<br/>").Replace("\n", "<br/>");
                emailServerInfo.Body = info.Content.Replace("\r\n", "<br/>").Replace("\r", "<br/>").Replace("\n", "<br/>");
                emailServerInfo.To = info.ReceiverEmails;
                // Any exception during sending is caught below, and its message is appended to the
                // localized failure text.
                MailUtils.Sendmail(emailServerInfo);

                result.IsSuccess = true;
                result.Message = string.Empty;
                return result;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Message = ResManager.LoadKDString("发送邮件失败。", "00222898030038787", SubSystemType.BOS) + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 发送短信
        /// </summary>
        /// <param name="info">消息定义信息</param>
        private ExecuteJobResult SendSMS(MessageDefInfo info)
        {
            ExecuteJobResult result = new ExecuteJobResult();

            // As with email, an empty phone list fails the channel before the SMS service is
            // called.
            if (ListUtils.IsEmpty(info.ReceiverPhones))
            {
                result.Message = ResManager.LoadKDString("接收人手机号为空。", "00222898030038788", SubSystemType.BOS);
                return result;
            }

            // 将字符串列表转为电话信息列表
            List<PhoneInfo> phoneInfoList = info.ReceiverPhones.ConvertAll(m => new PhoneInfo(0, m));

            // 发送短信
            ISMSService srv = Kingdee.BOS.App.ServiceHelper.GetService<ISMSService>();
            // The title goes out as the SMS message text and the content as the message detail,
            // typed as an alarm SMS.
            bool sendOk = srv.SendSMS(this.BOSContext, new SMSMessageInfo()
            {
                // 报警短信
                MessageType = SMSMessageType.AlarmSMS,
                PhoneInfos = phoneInfoList,
                SMSMessage = info.Title,
                MessgeDetail = info.Content
            });

            // The service reports only a boolean, so the failure message is built here from the
            // user ids and phone numbers that were tried.
            if (!sendOk)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(ResManager.LoadKDString("短信发送失败。", "00222898030038789", SubSystemType.BOS));
                sb.AppendFormat(ResManager.LoadKDString("用户列表:{0};", "00222898030038790", SubSystemType.BOS),
                    ListUtils.IsEmpty(info.ReceiverUserIds) ? ResManager.LoadKDString("无", "00222898030038791", SubSystemType.BOS) : string.Join(",", info.ReceiverUserIds)).AppendLine();
                sb.AppendFormat(ResManager.LoadKDString("手机号列表:{0};", "00222898030038792", SubSystemType.BOS), string.Join(",", info.ReceiverPhones));

                result.Message = sb.ToString();
                return result;
            }

            result.IsSuccess = true;
            result.Message = string.Empty;
            return result;
        }

        /// <summary>
        /// 系统提醒
        /// </summary>
        /// <param name="info">消息定义信息</param>
        private ExecuteJobResult SendMobile(MessageDefInfo info)
        {
            // The reminder channel reports success without sending anything, so setting ChkMobile
            // never adds an error to the combined result.
            ExecuteJobResult result = new ExecuteJobResult();
            result.IsSuccess = true;
            result.Message = string.Empty;
            return result;
        }
    }

    /// <summary>
    /// 消息定义信息
    /// </summary>
    internal class MessageDefInfo
    {
        /// <summary>
        /// 表单ID
        /// </summary>
        public string FormId { get; set; }

        /// <summary>
        /// 消息标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 发送邮件
        /// </summary>
        public bool ChkEmail { get; set; }

        /// <summary>
        /// 发送短信
        /// </summary>
        public bool ChkSMS { get; set; }

        /// <summary>
        /// 发送系统提醒
        /// </summary>
        public bool ChkMobile { get; set; }

        /// <summary>
        /// 接收人列表(不包含扩展)
        /// </summary>
        public List<IMember> Receivers { get; set; }

        /// <summary>
        /// 接收人用户ID列表
        /// </summary>
        public List<long> ReceiverUserIds { get; set; }

        /// <summary>
        /// 接收人邮箱列表
        /// </summary>
        public List<string> ReceiverEmails { get; set; }

        /// <summary>
        /// 接收人手机号列表
        /// </summary>
        public List<string> ReceiverPhones { get; set; }
    }
}
