/*
 * Rewrites designer placeholders {Key::Name} to runtime {Key}, leaves other text unchanged, and
 * turns null or empty input into an empty string.
 */
using System.Text.RegularExpressions;

namespace Kingdee.BOS.IBPM.Utils
{
    /// <summary>
    /// 动态文本解析工具
    /// </summary>
    public static class DynamicParsingUtils
    {
        /// <summary>
        /// Example: "{ Amount :: Total }" becomes "{Amount}"; a key that contains ':' or braces
        /// does not match and is left as it is.
        /// </summary>
        private static readonly Regex DesignerParameter = new Regex(@"\{\s*([^{}:]+?)\s*::[^{}]*\}");

        /// <summary>
        /// 把设计器保存的参数 {Key::Name} 转为运行时的 {Key}；其余文本不变，null 返回空串
        /// </summary>
        /// <param name="text">参数文本</param>
        /// <returns>运行时参数文本</returns>
        public static string ResolveParameterText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return DesignerParameter.Replace(text, "{$1}");
        }
    }
}
