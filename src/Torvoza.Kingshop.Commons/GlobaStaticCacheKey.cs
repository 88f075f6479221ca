namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 全局缓存所用的 SQL (其 MD5 为缓存键)
    /// </summary>
    public static class GlobaStaticCacheKey
    {
        /// <summary>全部地区: Type 3/4/5 为省/市/区, ParentID 为上级</summary>
        public const string SqlArea = "SELECT ID, Name, Type, ParentID FROM KS2_Area WITH(NOLOCK)";
    }
}
