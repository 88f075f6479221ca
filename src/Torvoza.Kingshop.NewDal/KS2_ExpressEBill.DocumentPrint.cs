/*
 * Gathers the data needed to print electronic waybills for several bill types and writes the
 * resulting express details back. Four methods each read one bill (outbound delivery, purchase
 * return, shop transfer or dealer return) with its sending and receiving party, then fill empty
 * province, city and district columns by parsing the free-text addresses against an area table
 * cached under the MD5 of the area SQL. UpdateExpressInfo copies the express number and logistics
 * ID from DocumentPrintingLog onto the bill's own table. The last three methods stage a list of
 * order IDs in a temporary table on one open connection and join it against print logs, logistics
 * and print settings. Staging and querying must share that connection, because the temporary table
 * is only reachable through it.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_ExpressEBill
    {
        /// <summary>
        /// 获取出库单数据用于电子面单打印
        /// </summary>
        /// <param name="deliveryNo"></param>
        /// <returns></returns>
        public DataSet GetWareLoadOutPrintingBaseData(string deliveryNo)
        {
            // A new Database object is built on every call, so nothing here is shared between
            // calls except the area cache read below.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                // The connection is opened here and assigned to each command, so the area lookup
                // and the bill query both run on this same connection.
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    // The area table is cached under the MD5 of its own SQL text, and all four
                    // address-parsing methods use that same key. A miss, or a cached object that
                    // is not a DataTable, leaves dtArea null and triggers a reload.
                    DataTable dtArea = CacheHelper.GetCache(GlobaStaticCacheKey.SqlArea.ToMD5()) as DataTable;
                    if (dtArea == null)
                    {                        
                        using (DbCommand dbCommand = db.GetSqlStringCommand(GlobaStaticCacheKey.SqlArea))
                        {
                            dbCommand.Connection = connection;
                            // Only the first result table is kept. Storing it means later calls to
                            // any of the four methods skip this query until the cache entry is
                            // gone.
                            dtArea = db.ExecuteDataSet(dbCommand).Tables[0];
                            CacheHelper.SetCache(GlobaStaticCacheKey.SqlArea.ToMD5(), dtArea);
                        }
                    }

                    strSql.Length = 0;
                    // The empty-string State, City and District columns are placeholders. They
                    // exist only so the loop below has columns to write into, and without them the
                    // row assignments would throw. Customer_id is left empty for a
                    // warehouse-to-warehouse delivery.
                    strSql.AppendLine("SELECT A.DeliveryID BillID, A.Warehouse_No Warehouse_No, '' Customer_id");
                    // The receiver is the destination warehouse (ToWarehouse_No), and its single
                    // Tele value fills both ReceiverMobile and ReceiverPhone.
                    strSql.AppendLine("       , '' ReceiverState, '' ReceiverCity, '' ReceiverDistrict, B.Address ReceiverAddress, B.Keyman ReceiverName, B.Tele ReceiverMobile, B.Tele ReceiverPhone");
                    strSql.AppendLine("       , '' SendState, '' SendCity, '' SendDistrict, C.Address SendAddress, C.Keyman SendName, C.Tele SendMobile, C.Tele SendPhone");
                    // These are per-bill totals over DeliveryGoods. For example, lines of quantity
                    // 3 at 10 and quantity 2 at 5 give GoodsQuantity 5 and PaymentAmount 40. A
                    // bill with no goods lines gets NULL for both, not 0.
                    strSql.AppendLine("       , (SELECT SUM(Quantity)FROM DeliveryGoods WHERE DeliveryID = A.DeliveryID) AS GoodsQuantity");
                    strSql.AppendLine("       , (SELECT SUM(BalancePrice * Quantity)FROM DeliveryGoods WHERE DeliveryID = A.DeliveryID) AS PaymentAmount");
                    strSql.AppendLine("     , C.Warehouse_No SendUnitID, C.Warehouse_Na SendUnitName");
                    strSql.AppendLine("     , B.Warehouse_No ReceiverUnitID, B.Warehouse_Na ReceiverUnitName");
                    // BoxCount counts BoxBill rows whose AccBillType is 'WareLoadOut' for this
                    // delivery. It is 0 when no boxes exist.
                    strSql.AppendLine("     , (SELECT COUNT(1) FROM BoxBill bb WHERE bb.AccBillType = 'WareLoadOut' AND bb.AccBillNo = a.DeliveryID) AS BoxCount");
                    strSql.AppendLine("FROM Delivery A");
                    // LEFT JOINs keep the delivery even when a warehouse row is missing. The
                    // matching address, name and phone columns then come back NULL.
                    strSql.AppendLine("LEFT JOIN Warehouse B ON A.ToWarehouse_No = B.Warehouse_No");
                    strSql.AppendLine("LEFT JOIN Warehouse C ON A.Warehouse_No = C.Warehouse_No");
                    strSql.AppendLine("WHERE A.DeliveryID = @DeliveryID;");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        // DbType.AnsiString sends the ID as a non-Unicode string parameter,
                        // matching how it is bound in the WHERE clause.
                        db.AddInParameter(dbCommand, "DeliveryID", DbType.AnsiString, deliveryNo);
                        DataSet dsOrder = db.ExecuteDataSet(dbCommand);
                        // An unknown ID yields an empty table, so the loop does nothing and an
                        // empty DataSet is returned rather than null.
                        foreach (DataRow drOrder in dsOrder.Tables[0].Rows)
                        {
                            // A NULL address column arrives as DBNull, which the ?. operator does
                            // not catch. Its ToString() yields an empty string that is then handed
                            // to the parser together with the cached area table.
                            Commons.Common.AddressInfo sendaddressInfo = Commons.Common.AddressDetailParse(drOrder["SendAddress"]?.ToString(), dtArea);
                            drOrder["SendState"] = sendaddressInfo.State;
                            drOrder["SendCity"] = sendaddressInfo.City;
                            drOrder["SendDistrict"] = sendaddressInfo.District;

                            // The receiver address is parsed the same way. Only the State, City
                            // and District parts of the result are copied onto the row, and the
                            // full address column is left as read.
                            Commons.Common.AddressInfo receiveraddressInfo = Commons.Common.AddressDetailParse(drOrder["ReceiverAddress"]?.ToString(), dtArea);
                            drOrder["ReceiverState"] = receiveraddressInfo.State;
                            drOrder["ReceiverCity"] = receiveraddressInfo.City;
                            drOrder["ReceiverDistrict"] = receiveraddressInfo.District;
                        }
                        return dsOrder;
                    }
                }
            }
            catch (Exception)
            {
                // The exception is rethrown as is. Unlike the methods further down, nothing is
                // logged here.
                throw;
            }
        }
        /// <summary>
        /// 获取采购退货数据用于电子面单打印
        /// </summary>
        /// <param name="puReturnID"></param>
        /// <returns></returns>
        public DataSet GetPuReturnPrintingBaseData(string puReturnID)
        {
            // This method follows the same connection, area-cache and parse sequence as
            // GetWareLoadOutPrintingBaseData. Only the bill query differs.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    DataTable dtArea = CacheHelper.GetCache(GlobaStaticCacheKey.SqlArea.ToMD5()) as DataTable;
                    if (dtArea == null)
                    {
                        using (DbCommand dbCommand = db.GetSqlStringCommand(GlobaStaticCacheKey.SqlArea))
                        {
                            dbCommand.Connection = connection;
                            dtArea = db.ExecuteDataSet(dbCommand).Tables[0];
                            CacheHelper.SetCache(GlobaStaticCacheKey.SqlArea.ToMD5(), dtArea);
                        }
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.PuReturnID BillID, A.Warehouse_No Warehouse_No, '' Customer_id");
                    // The receiver is the supplier address row (SA) chosen by both the supplier
                    // and the bill's AddressID. Its Mobile fills both receiver phone columns.
                    strSql.AppendLine("       , '' ReceiverState, '' ReceiverCity, '' ReceiverDistrict, SA.Address ReceiverAddress, SA.Consigner ReceiverName, SA.Mobile ReceiverMobile, SA.Mobile ReceiverPhone");
                    strSql.AppendLine("       , '' SendState, '' SendCity, '' SendDistrict, C.Address SendAddress, C.Keyman SendName, C.Tele SendMobile, C.Tele SendPhone");
                    // Quantity and amount are summed over PuReturnGoods for this return. A return
                    // with no goods lines gets NULL for both.
                    strSql.AppendLine("       , (SELECT SUM(Quantity)FROM PuReturnGoods WHERE PuReturnID = A.PuReturnID) AS GoodsQuantity");
                    strSql.AppendLine("       , (SELECT SUM(BalancePrice * Quantity)FROM PuReturnGoods WHERE PuReturnID = A.PuReturnID) AS PaymentAmount");
                    strSql.AppendLine("     , C.Warehouse_No SendUnitID, C.Warehouse_Na SendUnitName");
                    // The receiving unit's ID and name come from the Supply row, while the
                    // receiving address and contact come from SupplyAddress.
                    strSql.AppendLine("     , B.Supply_No ReceiverUnitID, B.Supply_Abv ReceiverUnitName");
                    // Boxes are counted under AccBillType 'WarePureturn' for this return.
                    strSql.AppendLine("     , (SELECT COUNT(1) FROM BoxBill bb WHERE bb.AccBillType = 'WarePureturn' AND bb.AccBillNo = a.PuReturnID) AS BoxCount");
                    strSql.AppendLine("FROM PuReturn A");
                    strSql.AppendLine("LEFT JOIN Supply B ON A.Supply_No = B.Supply_No");
                    strSql.AppendLine("LEFT JOIN Warehouse C ON A.Warehouse_No = C.Warehouse_No");
                    // A missing SupplyAddress match keeps the return row but leaves
                    // ReceiverAddress NULL, so the parsed receiver area parts depend on what the
                    // parser returns for an empty string.
                    strSql.AppendLine("LEFT JOIN [SupplyAddress] SA ON SA.Supply_No = A.Supply_No AND SA.AddressID = A.AddressID");
                    strSql.AppendLine("WHERE A.PuReturnID = @PuReturnID;");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        db.AddInParameter(dbCommand, "PuReturnID", DbType.AnsiString, puReturnID);
                        DataSet dsOrder = db.ExecuteDataSet(dbCommand);
                        foreach (DataRow drOrder in dsOrder.Tables[0].Rows)
                        {
                            Commons.Common.AddressInfo sendaddressInfo = Commons.Common.AddressDetailParse(drOrder["SendAddress"]?.ToString(), dtArea);
                            drOrder["SendState"] = sendaddressInfo.State;
                            drOrder["SendCity"] = sendaddressInfo.City;
                            drOrder["SendDistrict"] = sendaddressInfo.District;

                            Commons.Common.AddressInfo receiveraddressInfo = Commons.Common.AddressDetailParse(drOrder["ReceiverAddress"]?.ToString(), dtArea);
                            drOrder["ReceiverState"] = receiveraddressInfo.State;
                            drOrder["ReceiverCity"] = receiveraddressInfo.City;
                            drOrder["ReceiverDistrict"] = receiveraddressInfo.District;
                        }
                        return dsOrder;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 获取店间调拨数据用于电子面单打印
        /// </summary>
        /// <param name="shopToutID"></param>
        /// <returns></returns>
        public DataSet GetShopToutPrintingBaseData(string shopToutID)
        {
            // This method follows the same connection, area-cache and parse sequence as the two
            // methods above, here for a shop-to-shop transfer.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    DataTable dtArea = CacheHelper.GetCache(GlobaStaticCacheKey.SqlArea.ToMD5()) as DataTable;
                    if (dtArea == null)
                    {
                        using (DbCommand dbCommand = db.GetSqlStringCommand(GlobaStaticCacheKey.SqlArea))
                        {
                            dbCommand.Connection = connection;
                            dtArea = db.ExecuteDataSet(dbCommand).Tables[0];
                            CacheHelper.SetCache(GlobaStaticCacheKey.SqlArea.ToMD5(), dtArea);
                        }
                    }

                    strSql.Length = 0;
                    // Warehouse_No is left empty, and Customer_id is the sending shop (ToutShop),
                    // because both parties are customers rather than warehouses.
                    strSql.AppendLine("SELECT A.ShopToutID BillID, '' Warehouse_No, A.ToutShop Customer_id");
                    // Both parties come from Customer rows, which supply separate Mobile and Tel1
                    // values instead of one phone reused twice.
                    strSql.AppendLine("       , '' ReceiverState, '' ReceiverCity, '' ReceiverDistrict, B.Address ReceiverAddress, B.Keyman ReceiverName, B.Mobile ReceiverMobile, B.Tel1 ReceiverPhone");
                    strSql.AppendLine("       , '' SendState, '' SendCity, '' SendDistrict, C.Address SendAddress, C.Keyman SendName, C.Mobile SendMobile, C.Tel1 SendPhone");
                    // Goods totals are taken from ShopApplyOutGoods, linked through the transfer's
                    // ShopApplyoutID rather than its ShopToutID. The figures therefore reflect the
                    // application lines behind the transfer.
                    strSql.AppendLine("       , (SELECT SUM(Quantity)FROM ShopApplyOutGoods WHERE ShopApplyoutID = A.ShopApplyoutID) AS GoodsQuantity");
                    strSql.AppendLine("       , (SELECT SUM(BalancePrice * Quantity)FROM ShopApplyOutGoods WHERE ShopApplyoutID = A.ShopApplyoutID) AS PaymentAmount");
                    // This query selects no BoxCount column, so callers reading BoxCount must
                    // handle its absence for this bill type.
                    strSql.AppendLine("     , A.ToutShop SendUnitID, C.Abbrev SendUnitName");
                    strSql.AppendLine("     , A.TinShop ReceiverUnitID, B.Abbrev ReceiverUnitName");
                    strSql.AppendLine("FROM ShopTOut A");
                    strSql.AppendLine("LEFT JOIN Customer B ON A.TinShop = B.Customer_ID");//收货方
                    strSql.AppendLine("LEFT JOIN Customer C ON A.ToutShop = C.Customer_ID");//发货方
                    strSql.AppendLine("WHERE A.ShopToutID = @ShopToutID;");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        db.AddInParameter(dbCommand, "ShopToutID", DbType.AnsiString, shopToutID);
                        DataSet dsOrder = db.ExecuteDataSet(dbCommand);
                        foreach (DataRow drOrder in dsOrder.Tables[0].Rows)
                        {
                            Commons.Common.AddressInfo sendaddressInfo = Commons.Common.AddressDetailParse(drOrder["SendAddress"]?.ToString(), dtArea);
                            drOrder["SendState"] = sendaddressInfo.State;
                            drOrder["SendCity"] = sendaddressInfo.City;
                            drOrder["SendDistrict"] = sendaddressInfo.District;

                            Commons.Common.AddressInfo receiveraddressInfo = Commons.Common.AddressDetailParse(drOrder["ReceiverAddress"]?.ToString(), dtArea);
                            drOrder["ReceiverState"] = receiveraddressInfo.State;
                            drOrder["ReceiverCity"] = receiveraddressInfo.City;
                            drOrder["ReceiverDistrict"] = receiveraddressInfo.District;
                        }

                        return dsOrder;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 获取店铺退货数据用于电子面单打印
        /// </summary>
        /// <param name="dealereturnID"></param>
        /// <returns></returns>
        public DataSet GetShopDealeReturnPrintingBaseData(string dealereturnID)
        {
            // This method follows the same connection, area-cache and parse sequence as the
            // methods above, here for a dealer return.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    DataTable dtArea = CacheHelper.GetCache(GlobaStaticCacheKey.SqlArea.ToMD5()) as DataTable;
                    if (dtArea == null)
                    {
                        using (DbCommand dbCommand = db.GetSqlStringCommand(GlobaStaticCacheKey.SqlArea))
                        {
                            dbCommand.Connection = connection;
                            dtArea = db.ExecuteDataSet(dbCommand).Tables[0];
                            CacheHelper.SetCache(GlobaStaticCacheKey.SqlArea.ToMD5(), dtArea);
                        }
                    }

                    strSql.Length = 0;
                    // The sending customer is carried in Customer_id, and Warehouse_No is left
                    // empty.
                    strSql.AppendLine("SELECT A.DealereturnID BillID, '' Warehouse_No, A.Customer_id Customer_id");
                    // The receiver is the warehouse named on the return, and its Tele value fills
                    // both receiver phone columns.
                    strSql.AppendLine("       , '' ReceiverState, '' ReceiverCity, '' ReceiverDistrict, B.Address ReceiverAddress, B.Keyman ReceiverName, B.Tele ReceiverMobile, B.Tele ReceiverPhone");
                    // The sender is the returning customer, with separate Mobile and Tel1 numbers.
                    strSql.AppendLine("       , '' SendState, '' SendCity, '' SendDistrict, C.Address SendAddress, C.Keyman SendName, C.Mobile SendMobile, C.Tel1 SendPhone");
                    strSql.AppendLine("       , (SELECT SUM(Quantity)FROM DealeReturnGoods WHERE DealereturnID = A.DealereturnID) AS GoodsQuantity");
                    strSql.AppendLine("       , (SELECT SUM(BalancePrice * Quantity)FROM DealeReturnGoods WHERE DealereturnID = A.DealereturnID) AS PaymentAmount");
                    // As with shop transfers, no BoxCount column is produced for dealer returns.
                    strSql.AppendLine("     , C.Customer_id SendUnitID, C.Abbrev SendUnitName");
                    strSql.AppendLine("     , B.Warehouse_No ReceiverUnitID, B.Warehouse_Na ReceiverUnitName");
                    strSql.AppendLine("FROM DealeReturn A");
                    strSql.AppendLine("LEFT JOIN Warehouse B ON A.Warehouse_No = B.Warehouse_No");
                    strSql.AppendLine("LEFT JOIN Customer C ON A.Customer_id = C.Customer_ID");
                    strSql.AppendLine("WHERE A.DealereturnID = @DealereturnID;");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        db.AddInParameter(dbCommand, "DealereturnID", DbType.AnsiString, dealereturnID);
                        DataSet dsOrder = db.ExecuteDataSet(dbCommand);
                        foreach (DataRow drOrder in dsOrder.Tables[0].Rows)
                        {
                            Commons.Common.AddressInfo sendaddressInfo = Commons.Common.AddressDetailParse(drOrder["SendAddress"]?.ToString(), dtArea);
                            drOrder["SendState"] = sendaddressInfo.State;
                            drOrder["SendCity"] = sendaddressInfo.City;
                            drOrder["SendDistrict"] = sendaddressInfo.District;

                            Commons.Common.AddressInfo receiveraddressInfo = Commons.Common.AddressDetailParse(drOrder["ReceiverAddress"]?.ToString(), dtArea);
                            drOrder["ReceiverState"] = receiveraddressInfo.State;
                            drOrder["ReceiverCity"] = receiveraddressInfo.City;
                            drOrder["ReceiverDistrict"] = receiveraddressInfo.District;
                        }
                        return dsOrder;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 电子面单打印后，更新物流单号和物流编码等
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="orderType"></param>
        /// <param name="postFee"></param>
        /// <param name="heavy"></param>
        public void UpdateExpressInfo(string orderNo, int orderType, decimal postFee, decimal heavy)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            string tableName = string.Empty;
            string idName = string.Empty;
            // This switch maps a document type to the table and key column updated below. Delivery
            // and ShippingOrder both update the Delivery table, and OthersBill updates Sorting.
            switch (orderType)
            {
                case (int)EConst.DocumentTypeVal.Delivery:
                    tableName = "Delivery";
                    idName = "DeliveryID";
                    break;
                case (int)EConst.DocumentTypeVal.ShippingOrder:
                    tableName = "Delivery";
                    idName = "DeliveryID";
                    break;
                case (int)EConst.DocumentTypeVal.OthersBill:
                    tableName = "Sorting";
                    idName = "SortingID";
                    break;
                case (int)EConst.DocumentTypeVal.PuReturn:
                    tableName = "PuReturn";
                    idName = "PuReturnID";
                    break;
                case (int)EConst.DocumentTypeVal.ShopToutUnReceive:
                    tableName = "ShopTOut";
                    idName = "ShopToutID";
                    break;
                case (int)EConst.DocumentTypeVal.DealeReturn:
                    tableName = "DealeReturn";
                    idName = "DealereturnID";
                    break;
            }

            // Any orderType not listed in the switch leaves both names empty. The method then
            // returns without touching the database and without an error.
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(idName))
            {
                return;
            }

            try
            {
                using (DbConnection connection = db.CreateConnection())
                {

                    strSql.Length = 0;
                    // Each row of the bill is updated from its DocumentPrintingLog row with the
                    // same order number and type. PostFee and Heavy come from the caller, and
                    // IsPrintExpress is set to 1. If no log row exists, the INNER JOIN matches
                    // nothing and zero rows change.
                    strSql.AppendLine("UPDATE A SET A.ExpressNo = B.ExpressNo, A.LogisticsID = B.LogisticsID, A.PostFee = @PostFee, A.Heavy = @Heavy, A.IsPrintExpress = 1  ");
                    // Table and column names cannot be passed as parameters, so they are spliced
                    // into the text in brackets. They only ever come from the literals in the
                    // switch above.
                    strSql.AppendLine($"FROM [{tableName}] A INNER JOIN DocumentPrintingLog B ON B.OrderNO=A.[{idName}] AND OrderType = @OrderType");
                    strSql.AppendLine("WHERE A.[" + idName + "] = @BillID");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        db.AddInParameter(dbCommand, "BillID", DbType.AnsiString, orderNo);
                        db.AddInParameter(dbCommand, "PostFee", DbType.Decimal, postFee);
                        db.AddInParameter(dbCommand, "Heavy", DbType.Decimal, heavy);
                        // OrderType is also bound as a parameter, so a Delivery bill's log rows
                        // are told apart from ShippingOrder rows even though both types update the
                        // same table.
                        db.AddInParameter(dbCommand, "OrderType", DbType.Int32, orderType);
                        dbCommand.Connection = connection;
                        db.ExecuteNonQuery(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            { 
                // The failure is logged together with the SQL text that was built, then rethrown
                // to the caller.
                Torvoza.Common.Dal.Log.Instance.SaveLog("NewDal.KS2_ExpressEBill.UpdateExpressInfo", ex, strSql.ToString());
                throw ex;
            }
        }

        #region 芝麻开门

        #region "物流宝链路"

        /// <summary>
        /// The caller supplies tableName and idName, and the first table of dsOrderID must contain
        /// a column named idName. The EXISTS filter below joins on that column in the staged copy.
        /// </summary>
        public DataSet GetCaiNiaoPrintParameterByOrderType(int orderType, string tableName, string idName, DataSet dsOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DataSet dsData = new DataSet();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    // The caller's IDs are copied into a temporary table whose generated name is
                    // returned. Because that table is only visible through this connection, the
                    // query below must be run on this same connection.
                    string tempOrderNo = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, connection, dsOrderID.Tables[0]);
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.[" + idName + "] ");
                    // CpCode prefers the logistics-specific entry (CE) and falls back to the code
                    // recorded in the print log.
                    strSql.AppendLine("     , ISNULL(CE.CpCode,DPL.CpCode) CpCode");
                    strSql.AppendLine("    , B.AppKey");
                    strSql.AppendLine("    , B.RealUserId");
                    // The empty columns are placeholders that keep the result shape consistent
                    // with the other print-parameter queries. IsManual is always 0 here.
                    strSql.AppendLine("    , '' ShortAddress");
                    strSql.AppendLine("    , DPL.ExpressNo WaybillCode");
                    strSql.AppendLine("    , '' PrintConfig");
                    strSql.AppendLine("    , '' ShippingBranchCode");
                    strSql.AppendLine("    , '' ShippingBranchName");
                    strSql.AppendLine("    , '' PackageCenterCode");
                    strSql.AppendLine("    , '' PackageCenterName");
                    strSql.AppendLine("    , DPL.KSCustomer_ID");
                    strSql.AppendLine("    , E.SettingJson");
                    strSql.AppendLine("    , DPL.PrintingData PrintData");
                    strSql.AppendLine("    , E.CustomAreaTemplateID");
                    strSql.AppendLine("    , 0 IsManual");
                    strSql.AppendLine(" FROM [" + tableName + "] A");
                    // orderType is an int, so interpolating it puts only digits into the SQL text.
                    // Only bills with a print-log row of this type are returned.
                    strSql.AppendLine($" INNER JOIN DocumentPrintingLog DPL ON A.[{idName}]=DPL.OrderNO and DPL.OrderType={orderType}");
                    strSql.AppendLine(" LEFT JOIN KS2_Customer B  ON DPL.KSCustomer_ID = B.KSCustomer_ID");
                    // The INNER JOIN to KS2_Logistics drops any bill whose logged LogisticsID has
                    // no logistics row.
                    strSql.AppendLine(" INNER JOIN KS2_Logistics D  ON DPL.LogisticsID = D.LogisticsID");
                    // A NULL or 0 EBillType is treated as type 1 when matching the express add-on
                    // and print settings. Settings must also match the add-on's TemplateType,
                    // where NULL counts as 0.
                    strSql.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON D.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType,0)=0 THEN 1 ELSE DPL.EBillType END=CE.EExpressType");
                    strSql.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting E  ON DPL.LogisticsID = E.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType,0)=0 THEN 1 ELSE DPL.EBillType END=E.EExpressType AND ISNULL(CE.TemplateType,0)=ISNULL(E.TemplateType,0)");
                    strSql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tempOrderNo + "] CA WHERE CA.[" + idName + "] = A.[" + idName + "])");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        dsData = db.ExecuteDataSet(dbCommand);
                        // The result table is renamed from the default name Fill gives it to
                        // "KS2_ExpressEBill".
                        dsData.Tables[0].TableName = "KS2_ExpressEBill";
                    }
                    
                    //获取KSCustomerID对应的快递面单账号AppKey
                    if (dsData.Tables[0].Rows.Count > 0)
                    {
                        // RealUserId and AppKey from the KS2_Customer join are replaced by the
                        // waybill account values that GetWaybillAppKey returns for each customer.
                        KS2_Customer kS2_Customer = new KS2_Customer();
                        DataView dataView = new DataView(dsData.Tables[0]);
                        // ToTable(true, ...) yields each distinct KSCustomer_ID once, so
                        // GetWaybillAppKey is called once per customer rather than once per row.
                        DataTable dtKSCustomerID = dataView.ToTable(true, "KSCustomer_ID");
                        foreach (DataRow dr in dtKSCustomerID.Rows)
                        {
                            string ksCustomerID = dr["KSCustomer_ID"].ToString().Trim();
                            // Rows with a blank customer ID are skipped and keep whatever
                            // RealUserId and AppKey the query returned.
                            if (string.IsNullOrWhiteSpace(ksCustomerID))
                                continue;
                            string realUserID;//快递面单账号授权编号
                            string appKey;//快递面单账号授权码                   
                            kS2_Customer.GetWaybillAppKey(ksCustomerID, out realUserID, out appKey);
                            // The filter quotes the trimmed ID. For example, ID K01 becomes
                            // KSCustomer_ID='K01', and every matching row gets the same pair of
                            // values.
                            DataRow[] drKSCustomer = dsData.Tables[0].Select(string.Format("KSCustomer_ID='{0}'", ksCustomerID));
                            foreach (DataRow drCustomer in drKSCustomer)
                            {
                                drCustomer["RealUserId"] = realUserID;
                                drCustomer["AppKey"] = appKey;
                            }
                        }

                    }

                    return dsData;
                }
            }
            catch (Exception ex)
            { 
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill.GetCaiNiaoPrintParameterByOrderType", ex, strSql.ToString());
                throw ex;
            }
        }

        #endregion

        //获取电子面单打印数据
        public DataSet GetEBillPrintDataByOrderType(int orderType, string tableName, string idName, DataTable dtOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    // Only a name is generated here. The table itself is created by the SELECT
                    // INTO below, on this connection.
                    string tempOrderNo = DatabaseService.NewTempTableName();
                    strSql.Length = 0;
                    // SELECT TOP 0 ... INTO creates an empty table with a single VARCHAR(50)
                    // column named idName, ready to receive the bulk copy.
                    strSql.AppendLine("SELECT TOP 0 CONVERT(VARCHAR(50),'') [" + idName + "] INTO [" + tempOrderNo + "]");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        dbCommand.ExecuteNonQuery();
                    }
                    // SqlBulkCopy needs the underlying SqlConnection. With no column mappings it
                    // maps by position, so the first column of dtOrderID lands in the idName
                    // column.
                    using (SqlBulkCopy bulk = new SqlBulkCopy(connection as SqlConnection))
                    {
                        // When dtOrderID is null, nothing is copied. The temporary table stays
                        // empty, and the EXISTS filter then returns no rows.
                        if (dtOrderID != null)
                        {
                            bulk.DestinationTableName = tempOrderNo;
                            bulk.WriteToServer(dtOrderID);
                        }
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("  SELECT A.[" + idName + "], A.[" + idName + "] AS EOrderID, DPL.KSCustomer_ID, 0 AS PlatformID, 0 AS IsManual");
                    // JDCpCode is CE.CpCode when that value is set and non-empty, and the literal
                    // 'JD' otherwise.
                    strSql.AppendLine("    , ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) AS JDCpCode ");
                    // An express number already stored on the bill wins over the one in the print
                    // log.
                    strSql.AppendLine("     , COALESCE(A.ExpressNo, DPL.ExpressNo) AS ExpressNo  ");
                    strSql.AppendLine("     , DPL.LogisticsID, DPL.PrintingData AS PrintData, F.SettingJson, F.CustomAreaTemplateID");
                    strSql.AppendLine("     , (SELECT TOP 1 CA.TemplateUrl FROM KS2_ExpressEBillTemplate CA ");
                    strSql.AppendLine("         WHERE CA.CpCode = ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) ");
                    // Here a NULL or 0 EBillType is treated as type 2, where
                    // GetCaiNiaoPrintParameterByOrderType uses 1. The same mapping is repeated in
                    // both joins below.
                    strSql.AppendLine("              AND CA.EExpressType = CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END  ");
                    strSql.AppendLine("             AND ISNULL(CE.TemplateType, 0) = ISNULL(CA.TemplateType, 0) AND ISNULL(CA.TemplateUrl, '') <> ''  ");
                    // Among templates with a non-empty URL, TOP 1 takes the first by this ranking.
                    // When the print setting has a CustomAreaTemplateID, templates whose name
                    // matches the LIKE pattern rank 1. Without a CustomAreaTemplateID those
                    // templates rank 2, so other templates come first.
                    strSql.AppendLine("                 ORDER BY CASE WHEN ISNULL(F.CustomAreaTemplateID, '') <> '' THEN CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 1 ELSE 2 END ELSE CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 2 ELSE 1 END END ) AS TemplateUrl ");
                    strSql.AppendLine(" FROM [" + tableName + "] A ");
                    strSql.AppendLine($" INNER JOIN DocumentPrintingLog DPL ON A.[{idName}]=DPL.OrderNO and DPL.OrderType={orderType}");
                    strSql.AppendLine(" LEFT JOIN KS2_Customer B ON DPL.KSCustomer_ID = B.KSCustomer_ID ");
                    strSql.AppendLine(" LEFT JOIN KS2_Logistics E ON DPL.LogisticsID = E.LogisticsID ");
                    strSql.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON E.LogisticsID = CE.LogisticsID AND CE.EExpressType = CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END ");
                    // WITH (NOLOCK) reads the print settings without waiting on locks held by
                    // other sessions.
                    strSql.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting F WITH (NOLOCK) ON DPL.LogisticsID = F.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END = F.EExpressType AND ISNULL(CE.TemplateType, 0) = ISNULL(F.TemplateType, 0)  ");
                    strSql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tempOrderNo + "] CA WHERE CA.[" + idName + "] = A.[" + idName + "]) ");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        // The command timeout is raised to 600 seconds for this query only.
                        dbCommand.CommandTimeout = 600;
                        return db.ExecuteDataSet(dbCommand);
                    }

                }
            }
            catch (Exception ex)
            {
                // The error is logged under this label with the SQL text built so far, then
                // rethrown.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_RetailOrderExpressPrint(GetEBillPrintDataByOrderType)", ex, strSql.ToString());
                throw ex;
            }
        }

        //获取微店小店订单打印数据
        public DataSet GetWeixinVideoShopPrintParameter(DataSet dsRetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DataSet dsData = new DataSet();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    // The caller's first table must contain a RetailOrderID column. It is staged
                    // into a temporary table visible only through this connection.
                    string tempOrderNo = Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(db, connection, dsRetailOrderID.Tables[0]);
                    strSql.Length = 0;
                    // The index name is derived from the temporary table name, which keeps it
                    // distinct per staged table. It clusters the staged IDs on RetailOrderID for
                    // the EXISTS lookup below.
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + tempOrderNo + " ON [" + tempOrderNo + "](RetailOrderID)");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }

                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.RetailOrderID ");
                    // CpCode prefers the logistics add-on entry (CE) over the code stored on the
                    // KS2_ExpressEBill row.
                    strSql.AppendLine("    , ISNULL(CE.CpCode,C.CpCode) CpCode");
                    strSql.AppendLine("    , B.AppKey");
                    strSql.AppendLine("    , B.SellerNo");
                    strSql.AppendLine("    , B.RealUserId");
                    strSql.AppendLine("    , B.SessionKey");
                    strSql.AppendLine("    , C.ShortAddress");
                    strSql.AppendLine("    , C.WaybillCode");
                    strSql.AppendLine("    , C.PrintConfig");
                    strSql.AppendLine("    , C.ShippingBranchCode");
                    strSql.AppendLine("    , C.ShippingBranchName");
                    strSql.AppendLine("    , C.PackageCenterCode");
                    strSql.AppendLine("    , C.PackageCenterName");
                    // The customer recorded on the waybill row is used first, falling back to the
                    // retail order's customer.
                    strSql.AppendLine("    , ISNULL(C.KSCustomer_ID, A.KSCustomer_ID) KSCustomer_ID");
                    strSql.AppendLine("    , C.PrintData");
                    strSql.AppendLine("    , C.EWayBillOrderId");
                    // KSCustTemplateUrl is the largest TemplateUrl among templates for this
                    // order's customer with a matching CpCode and TemplateType. The express type
                    // must match the order's EExpressType exactly, with NULL counted as 0.
                    strSql.AppendLine("    , (SELECT MAX(CA.TemplateUrl) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = Isnull(CE.CpCode,C.CpCode) AND CA.EExpressType=ISNULL(A.EExpressType,0) AND ISNULL(CE.TemplateType,0)=ISNULL(CA.TemplateType,0) AND A.KSCustomer_ID=CA.KSCustomer_ID) KSCustTemplateUrl");
                    strSql.AppendLine(" FROM KS2_RetailOrder A WITH(NOLOCK)");
                    // All three INNER JOINs require a customer, a waybill row and a logistics row.
                    // An order missing any of them is absent from the result.
                    strSql.AppendLine(" INNER JOIN KS2_Customer B WITH(NOLOCK) ON A.KSCustomer_ID = B.KSCustomer_ID");
                    strSql.AppendLine(" INNER JOIN KS2_ExpressEBill C WITH(NOLOCK) ON A.RetailOrderID = C.RetailOrderID");
                    strSql.AppendLine(" INNER JOIN KS2_Logistics D WITH(NOLOCK) ON A.LogisticsID = D.LogisticsID");
                    // For this add-on match, a NULL or 0 EExpressType on the order counts as type
                    // 1.
                    strSql.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON D.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END=CE.EExpressType");
                    strSql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tempOrderNo + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = connection;
                        dsData = db.ExecuteDataSet(dbCommand);
                        // The result table is renamed to "KS2_ExpressEBill". Unlike
                        // GetCaiNiaoPrintParameterByOrderType, AppKey and RealUserId are returned
                        // exactly as stored on KS2_Customer.
                        dsData.Tables[0].TableName = "KS2_ExpressEBill";
                    }
                    return dsData;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the SQL text of the failing step, which may be the
                // index statement or the select, and then rethrown.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill.GetWeixinVideoShopPrintParameter(DataSet dsRetailOrderID)", ex, strSql.ToString());
                throw ex;
            }
        }

        #endregion
    }

}
