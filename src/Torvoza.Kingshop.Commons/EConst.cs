namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 常量
    /// </summary>
    public static class EConst
    {
        /// <summary>
        /// 单据类型, 即 DocumentPrintingLog.OrderType 的值 (0 为已删除的日志)
        /// </summary>
        public enum DocumentTypeVal
        {
            /// <summary>配送单</summary>
            Delivery = 1,
            /// <summary>发货单 (也记在配送单上)</summary>
            ShippingOrder = 2,
            /// <summary>其他单据: 拣货单</summary>
            OthersBill = 3,
            /// <summary>采购退货</summary>
            PuReturn = 4,
            /// <summary>店间调拨 (未收)</summary>
            ShopToutUnReceive = 5,
            /// <summary>店铺退货</summary>
            DealeReturn = 6,
        }
    }
}
