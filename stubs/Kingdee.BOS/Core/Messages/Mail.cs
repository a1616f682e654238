// 平台替身（stand-in for the ERP platform）：邮件服务与邮件发送。“邮件服务器”是一个目录，每封邮件写成其中的一个 .eml 文件。
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Msg;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.BusinessEntity
{
    /// <summary>
    /// 用户的联系方式
    /// </summary>
    public class UserContact
    {
        public long UserId { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }
    }
}

namespace Kingdee.BOS.Msg
{
    /// <summary>
    /// 邮件：发件设置（SmtpHost 为替身邮件服务器目录）与内容
    /// </summary>
    public class EmailMessageInfo
    {
        /// <summary>邮件服务器：替身中为存放 .eml 文件的目录</summary>
        public string SmtpHost { get; set; }

        /// <summary>发件地址</summary>
        public string From { get; set; }

        /// <summary>发件账号</summary>
        public string UserName { get; set; }

        public string Subject { get; set; }

        /// <summary>正文（HTML）</summary>
        public string Body { get; set; }

        /// <summary>收件地址</summary>
        public List<string> To { get; set; } = new List<string>();
    }

    /// <summary>
    /// 邮件发送
    /// </summary>
    public static class MailUtils
    {
        /// <summary>
        /// 发送邮件：写成 SmtpHost 目录中的一个 .eml 文件（RFC 822 头、HTML 正文、UTF-8）
        /// </summary>
        public static void Sendmail(EmailMessageInfo info)
        {
            if (info == null || string.IsNullOrWhiteSpace(info.SmtpHost))
            {
                throw new KDException("BOS", "未配置邮件服务器。");
            }
            List<string> to = (info.To ?? new List<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).ToList();
            if (to.Count == 0)
            {
                throw new KDException("BOS", "收件人为空。");
            }
            string folder = Path.GetFullPath(info.SmtpHost, AppContext.BaseDirectory);
            Directory.CreateDirectory(folder);

            StringBuilder sb = new StringBuilder();
            sb.Append("From: ").Append(info.From ?? string.Empty).Append("\r\n");
            sb.Append("To: ").Append(string.Join(", ", to)).Append("\r\n");
            sb.Append("Subject: ").Append(EncodeWord(info.Subject ?? string.Empty)).Append("\r\n");
            sb.Append("Date: ").Append(DateTimeOffset.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture))
                .Append(DateTimeOffset.Now.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture).Replace(":", string.Empty)).Append("\r\n");
            sb.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append("@stand-in>").Append("\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: text/html; charset=utf-8\r\n");
            sb.Append("Content-Transfer-Encoding: 8bit\r\n");
            sb.Append("\r\n");
            sb.Append(info.Body ?? string.Empty).Append("\r\n");

            string file = Path.Combine(folder, string.Format("{0:yyyyMMddHHmmssfff}_{1}.eml", DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 8)));
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// RFC 2047 编码字：=?UTF-8?B?...?=
        /// </summary>
        private static string EncodeWord(string text)
        {
            return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    /// <summary>
    /// 邮件服务：收件人联系方式、发件人的邮件服务器设置、单据行
    /// </summary>
    public interface ISendMailService
    {
        List<UserContact> GetUserContacts(Context ctx, List<long> userIds);

        EmailMessageInfo GetEmailMessageInfoByBosVirtual(Context ctx, long userId);

        BOSDynamicRow[] GetBOSDynamicRow(Context ctx, string formId, object[] ids);
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 邮件服务：读宿主的用户表与邮件设置表（T_SEC_MAILSETTING，FUSERID = 0 为默认设置）
    /// </summary>
    public class SendMailService : ISendMailService
    {
        public List<UserContact> GetUserContacts(Context ctx, List<long> userIds)
        {
            List<UserContact> result = new List<UserContact>();
            if (userIds == null || userIds.Count == 0)
            {
                return result;
            }
            long[] ids = userIds.Distinct().ToArray();
            string sql = "SELECT A.FUSERID, A.FNAME, A.FEMAIL, A.FPHONE FROM T_SEC_USER A INNER JOIN "
                + StringUtils.GetSqlWithCardinality(ids.Length, "@FUSERID", 1, true) + " X ON X.FID = A.FUSERID ORDER BY A.FUSERID";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@FUSERID", KDDbType.Int64Array, ids));
            foreach (DynamicObject row in rows)
            {
                result.Add(new UserContact
                {
                    UserId = ObjectUtils.Object2Int64(row["FUSERID"]),
                    Name = ObjectUtils.GetString(row["FNAME"]),
                    Email = ObjectUtils.GetString(row["FEMAIL"]).Trim(),
                    Phone = ObjectUtils.GetString(row["FPHONE"]).Trim()
                });
            }
            return result;
        }

        /// <summary>
        /// 发件人的邮件服务器设置：用户自己的一行，没有则取默认行（FUSERID = 0）；都没有返回 null。
        /// 设置未填发件地址时用用户的邮箱。
        /// </summary>
        public EmailMessageInfo GetEmailMessageInfoByBosVirtual(Context ctx, long userId)
        {
            string sql = "SELECT FUSERID, FSMTPHOST, FSENDER, FACCOUNT FROM T_SEC_MAILSETTING WHERE FUSERID IN (@FUSERID, 0) ORDER BY FUSERID DESC";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, new SqlParam("@FUSERID", KDDbType.Int64, userId));
            if (rows.Count == 0)
            {
                return null;
            }
            DynamicObject row = rows[0];
            string from = ObjectUtils.GetString(row["FSENDER"]).Trim();
            if (from.Length == 0)
            {
                from = DBUtils.ExecuteScalar<string>(ctx, "SELECT FEMAIL FROM T_SEC_USER WHERE FUSERID = @FUSERID", string.Empty,
                    new SqlParam("@FUSERID", KDDbType.Int64, userId)) ?? string.Empty;
            }
            return new EmailMessageInfo
            {
                SmtpHost = ObjectUtils.GetString(row["FSMTPHOST"]).Trim(),
                From = from.Trim(),
                UserName = ObjectUtils.GetString(row["FACCOUNT"]).Trim()
            };
        }

        /// <summary>
        /// 按主键加载单据，每张单据一个单据行（表头实体）
        /// </summary>
        public BOSDynamicRow[] GetBOSDynamicRow(Context ctx, string formId, object[] ids)
        {
            FormMetadata metadata = ServiceHelper.GetService<IMetaDataService>().Load(ctx, formId, true) as FormMetadata;
            if (metadata == null)
            {
                throw new KDException("BOS", string.Format("表单“{0}”不存在。", formId));
            }
            BusinessInfo info = metadata.BusinessInfo;
            DynamicObject[] objs = ServiceHelper.GetService<IViewService>().Load(ctx, ids ?? new object[0], info.GetDynamicObjectType());
            return objs.Select(o => new BOSDynamicRow(o, info.Entrys[0].Key, info)).ToArray();
        }
    }
}
