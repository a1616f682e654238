// 平台替身（stand-in for the ERP platform）：短信服务。短信按手机号逐行追加到宿主短信设置（T_SEC_SMSSETTING）指定的文件。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Contracts;

namespace Kingdee.BOS.BusinessEntity
{
    /// <summary>
    /// 短信类型
    /// </summary>
    public enum SMSMessageType
    {
        /// <summary>普通短信</summary>
        NormalSMS = 0,

        /// <summary>报警短信</summary>
        AlarmSMS = 1
    }

    /// <summary>
    /// 接收短信的手机
    /// </summary>
    public class PhoneInfo
    {
        public PhoneInfo(long userId, string phoneNumber)
        {
            UserId = userId;
            PhoneNumber = phoneNumber;
        }

        public long UserId { get; set; }

        public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// 短信
    /// </summary>
    public class SMSMessageInfo
    {
        public SMSMessageType MessageType { get; set; }

        public List<PhoneInfo> PhoneInfos { get; set; } = new List<PhoneInfo>();

        /// <summary>短信标题</summary>
        public string SMSMessage { get; set; }

        /// <summary>短信内容</summary>
        public string MessgeDetail { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface ISMSService
    {
        bool SendSMS(Context ctx, SMSMessageInfo info);
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 短信服务：每个手机号一行（时间、号码、标题、内容，以制表符分隔，换行改为空格），追加到短信文件；
    /// 未配置短信文件或没有号码时返回 false。
    /// </summary>
    public class SMSService : ISMSService
    {
        private static readonly object FileLock = new object();

        public bool SendSMS(Context ctx, SMSMessageInfo info)
        {
            if (info == null)
            {
                return false;
            }
            List<string> phones = (info.PhoneInfos ?? new List<PhoneInfo>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.PhoneNumber))
                .Select(p => p.PhoneNumber.Trim()).ToList();
            if (phones.Count == 0)
            {
                return false;
            }
            string path = DBUtils.ExecuteScalar<string>(ctx,
                "SELECT FFILEPATH FROM T_SEC_SMSSETTING WHERE TRIM(IFNULL(FFILEPATH, '')) <> '' ORDER BY FID LIMIT 1", null);
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            string file = Path.GetFullPath(path.Trim(), AppContext.BaseDirectory);
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            StringBuilder sb = new StringBuilder();
            foreach (string phone in phones)
            {
                sb.Append(time).Append('\t').Append(OneLine(phone)).Append('\t').Append(OneLine(info.SMSMessage))
                    .Append('\t').Append(OneLine(info.MessgeDetail)).Append(Environment.NewLine);
            }
            lock (FileLock)
            {
                File.AppendAllText(file, sb.ToString(), new UTF8Encoding(false));
            }
            return true;
        }

        private static string OneLine(string text)
        {
            return (text ?? string.Empty).Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        }
    }
}
