using System.Linq;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 尺码数量列 (S1..Sn)
    /// </summary>
    public static class SizeField
    {
        /// <summary>
        /// 一行各尺码数量之和, 带括号, 如 (CB.S1+CB.S2+CB.S3)
        /// </summary>
        public static string GetSizeAddField(int maxSize, string prefix)
        {
            if (maxSize < 1) return "(0)";
            return "(" + string.Join("+", Enumerable.Range(1, maxSize).Select(i => prefix + "S" + i)) + ")";
        }
    }
}
