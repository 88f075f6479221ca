using System.Data;

namespace Torvoza.Kingshop.Dal.Interface
{
    /// <summary>
    /// 插件接口: 获取启用播种批次货品 (由插件实现; 没有插件时 KS2_ExpressEBill 用自己的 SQL)
    /// </summary>
    public interface IKS2_ExpressEBillGetSortingGoods
    {
        DataSet GetSortingGoods(DataTable dtSortingID);
    }
}
