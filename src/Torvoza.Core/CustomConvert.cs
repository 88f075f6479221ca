/*
 * Parses any value as an int from its trimmed string form, and returns the given default when
 * int.TryParse fails.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 自定义转换
    /// </summary>
    public static class CustomConvert
    {
        /// <summary>
        /// 转成整数, 转不了时得默认值
        /// </summary>
        public static int ToInt32<T>(T value, int defaultValue)
        {
            string text = ConvertService.ConvertToString(value).Trim();
            return int.TryParse(text, out int number) ? number : defaultValue;
        }
    }
}
