// 平台替身（stand-in for the ERP platform）：加载时的字段选择与表头过滤。
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>
    /// 选择的字段
    /// </summary>
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public static List<SelectorItemInfo> CreateItems(string keys)
        {
            return (keys ?? string.Empty).Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).Select(k => new SelectorItemInfo(k)).ToList();
        }
    }

    /// <summary>
    /// 加载过滤：替身只支持表头实体上的 SQL 条件（列名）
    /// </summary>
    public class OQLFilter
    {
        private string _headFilter;

        public static OQLFilter CreateHeadEntityFilter(string filter)
        {
            return new OQLFilter { _headFilter = filter };
        }

        public string GetHeadFilter()
        {
            return _headFilter;
        }
    }
}
