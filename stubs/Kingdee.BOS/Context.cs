// 平台替身（stand-in for the ERP platform）：上下文、宿主配置、异常与多语言文本。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Kingdee.BOS
{
    /// <summary>
    /// 用户登录上下文
    /// </summary>
    public class Context
    {
        public long UserId { get; set; } = 100;
        public string UserName { get; set; } = "administrator";
        public string DBId { get; set; }
        public string DataCenterName { get; set; }
        public string GDCID { get; set; }
        public string KDPassportId { get; set; }
        public KDLocale UserLocale { get; set; } = new KDLocale();
        public KDTimeZone CurrentUserTimeZone { get; set; } = new KDTimeZone();
        public ClientInformation ClientInfo { get; set; }
        public bool IsMultiOrg { get; set; }
        public OrganizationInfo CurrentOrganizationInfo { get; set; }

        /// <summary>
        /// 缓存分区（按数据中心）
        /// </summary>
        public string GetAreaCacheKey()
        {
            return DBId;
        }
    }

    public class KDLocale
    {
        public int LCID { get; set; } = 2052;
    }

    public class KDTimeZone
    {
        public TimeSpan UtcOffset { get; set; } = TimeSpan.FromHours(8);
    }

    public class ClientInformation
    {
        public string IpAddress { get; set; }
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    /// <summary>
    /// 宿主配置：数据中心文件、元数据目录、插件程序集、安装脚本。
    /// </summary>
    public static class KDConfiguration
    {
        /// <summary>数据中心标识 → SQLite 文件</summary>
        public static ConcurrentDictionary<string, string> DataCenters { get; } = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>表单元数据（每个表单一个 JSON 文件）所在目录</summary>
        public static List<string> MetadataFolders { get; } = new List<string>();

        /// <summary>宿主加载的插件程序集</summary>
        public static List<string> PlugInAssemblies { get; } = new List<string> { "Kingdee.BOS.IBPM.App.Core" };

        /// <summary>数据库初始化脚本（宿主的表之后执行）</summary>
        public static List<string> InstallScripts { get; } = new List<string>();

        public static string GetDatabaseFile(string dbId)
        {
            if (dbId != null && DataCenters.TryGetValue(dbId, out string file))
            {
                return file;
            }
            throw new KDException("BOS", "数据中心未配置：" + dbId);
        }

        /// <summary>
        /// 按程序目录下的约定目录补充元数据目录与脚本（src/Metadata、stubs/Metadata 等由构建复制到输出目录）。
        /// </summary>
        public static void UseDefaults(string baseDir = null)
        {
            baseDir = baseDir ?? AppContext.BaseDirectory;
            foreach (string dir in new[] { "HostMetadata", "IBPMMetadata" })
            {
                string path = Path.Combine(baseDir, dir);
                if (Directory.Exists(path) && !MetadataFolders.Contains(path))
                {
                    MetadataFolders.Add(path);
                }
            }
            string script = Path.Combine(baseDir, "IBPMMetadata", "IBPM.sql");
            if (File.Exists(script) && !InstallScripts.Contains(script))
            {
                InstallScripts.Add(script);
            }
        }
    }

    /// <summary>
    /// 业务异常
    /// </summary>
    public class KDException : Exception
    {
        public string Code { get; }

        public KDException(string code, string message) : base(message)
        {
            Code = code;
        }

        public KDException(string code, string message, Exception inner) : base(message, inner)
        {
            Code = code;
        }
    }

    /// <summary>
    /// 多语言文本（替身只保存一种语言）
    /// </summary>
    public class LocaleValue
    {
        public LocaleValue()
        {
        }

        public LocaleValue(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public override string ToString()
        {
            return Value ?? string.Empty;
        }
    }
}
