/*
 * Reads a named system option by passing straight to Generic.GetOptions, so a missing option gives
 * an empty string.
 */
namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 系统选项设置
    /// </summary>
    public static class OptionsSetNet
    {
        /// <summary>按名称取系统选项的值</summary>
        public static string GetOptionDataByName(string name)
        {
            return Generic.GetOptions(name);
        }
    }
}
