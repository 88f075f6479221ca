/*
 * Builds and runs SQL Server text commands that supply data for express waybill printing of
 * sorting documents and retail orders, and that reset or maintain express numbers and print-log
 * rows. Each instance method gets a fresh Database from DatabaseService and runs its commands on
 * one connection it creates. Most of them log the SQL text and rethrow if something fails. Several
 * methods stage a caller-supplied list of IDs into a temporary table and then filter on it, so the
 * staging step and the query must share that connection. DocumentPrintingLog rows, keyed by
 * OrderNO and OrderType, link each document to its waybill number and print data.
 * DeleteDocumentPrintingLog and CopyDocumentPrintingLog rename, remove or duplicate those rows.
 * The two static helpers create and fill a small result table used to report waybill outcomes per
 * order.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Torvoza.Fgs.DAL;
using System.Data.SqlClient;
using System.Data.Common;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 物流
    /// </summary>
    public partial class KS2_ExpressEBill
    {
        /// <summary>
        /// 获取取件站点打印所需基本数据
        /// 主要返回 BillID, Warehouse_No, Customer_id, ReceiverState, ReceiverCity
        ///     , ReceiverDistrict, ReceiverAddress, ReceiverName, ReceiverMobile
        ///     , ReceiverPhone, SendState, SendCity, SendDistrict, SendAddress
        ///     , SendMobile, SendName
        /// 主要用于批量分拣-子箱根据子箱号，拣货单号进行查出来的基础数据
        /// </summary>
        /// <param name="sortingID"></param>
        /// <param name="boxNo"></param>
        /// <returns></returns>
        public DataSet GetSortingBoxesPrintingBaseData(string sortingID, string boxNo)
        {
            // A new Database object is created on each call, so nothing is shared between calls
            // except the area cache below.
            var db = DatabaseService.NewDatabase();
           
            StringBuilder sql = new StringBuilder();

            // Size-column count, passed with the prefix "CB." so the generated expression refers
            // to the BoxDetail alias inside the PaymentAmount subquery.
            var maxSize = Generic.GetMaxSizeCount();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // The area table is cached under the MD5 of its SQL text. It is queried and
                    // stored only when the cache has no entry, and AddressDetailParse needs it to
                    // split addresses.
                    var dtArea = (DataTable)CacheHelper.GetCache(Extension.ToMD5(GlobaStaticCacheKey.SqlArea));
                    if (dtArea == null)
                    {
                        using (DbCommand areaCmd = db.GetSqlStringCommand(GlobaStaticCacheKey.SqlArea))
                        {
                            areaCmd.Connection = conn;
                            dtArea = db.ExecuteDataSet(areaCmd).Tables[0];
                            CacheHelper.SetCache(Extension.ToMD5(GlobaStaticCacheKey.SqlArea), dtArea);
                        }
                    }
                    // Builds the size expression that the PaymentAmount subquery multiplies by
                    // unit price.
                    var sizeAdd = SizeField.GetSizeAddField(maxSize, "CB.");

                    sql.Length = 0;
                    // 拼接基础数据返回用于获取取件站点.
                    sql.AppendLine("SELECT BL.BoxNo BillID, C.Warehouse_No Warehouse_No, B.Customer_ID Customer_id, '' ReceiverState, '' ReceiverCity");
                    sql.AppendLine("     , '' ReceiverDistrict, CA.Address ReceiverAddress, CA.Consignee ReceiverName, CA.Mobile ReceiverMobile");
                    sql.AppendLine("     , CA.Mobile ReceiverPhone, '' SendState, '' SendCity, '' SendDistrict, C.Address SendAddress, C.Tele SendMobile");
                    sql.AppendLine("     , C.Keyman SendName, CA.PostCode ReceiverPostCode");
                    // PaymentAmount sums UnitPrice times the box's size-quantity expression over
                    // goods of this sorting that sit in this box. For example, a unit price of 10
                    // with a quantity of 3 adds 30. The result is NULL when no goods match.
                    sql.AppendLine("     , (SELECT SUM(CA.UnitPrice * " + sizeAdd + ") FROM SortingGoods CA INNER JOIN BoxDetail CB ON CA.Goods_No = CB.Goods_No WHERE CA.SortingID = A.SortingID AND CB.BoxNo = BL.BoxNo) AS PaymentAmount");
                    sql.AppendLine("     , C.Warehouse_No SendUnitID, C.Warehouse_Na SendUnitName");
                    sql.AppendLine("     , B.Customer_id ReceiverUnitID, B.Abbrev ReceiverUnitName");
                    sql.AppendLine("FROM Sorting A");
                    // A box belongs to a sorting through BoxBill, where AccBillNo holds the
                    // SortingID and AccBillType is 'WareSorting'. Because this is an INNER JOIN,
                    // no row is returned unless both the sorting and the box match.
                    sql.AppendLine("INNER JOIN BoxBill BL ON A.SortingID = BL.AccBillNo AND BL.AccBillType = 'WareSorting'");
                    // The LEFT JOINs keep the row when customer, warehouse or address data is
                    // missing; those columns come back NULL.
                    sql.AppendLine("LEFT JOIN Customer B ON A.Customer_id = B.Customer_ID");
                    sql.AppendLine("LEFT JOIN Warehouse C ON A.Warehouse_No = C.Warehouse_No");
                    // The address is matched on both the customer and the sorting's AddressID, so
                    // only the address chosen on the sorting is used.
                    sql.AppendLine("LEFT JOIN CustomerAddress CA ON A.Customer_id = CA.Customer_ID AND A.AddressID = CA.AddressID");
                    sql.AppendLine("WHERE A.SortingID = @SortingID AND BL.BoxNo = @BoxNo");

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "SortingID", DbType.AnsiString, sortingID);
                        db.AddInParameter(cmd, "BoxNo", DbType.AnsiString, boxNo);

                        DataSet dataSet = db.ExecuteDataSet(cmd);

                        // 处理好后这两个地址数据,用于脚本获取取件站点
                        foreach (DataRow item in dataSet.Tables[0].Rows)
                        {
                            // A DBNull address turns into an empty string through ToString(). The
                            // parsed parts overwrite the placeholder columns selected above.
                            var addressInfo = Torvoza.Kingshop.Commons.Common.AddressDetailParse(item["SendAddress"]?.ToString(), dtArea);
                            item["SendState"] = addressInfo.State;
                            item["SendCity"] = addressInfo.City;
                            item["SendDistrict"] = addressInfo.District; // 增加地址解析.

                            // The same area table is reused for the receiver address, so both
                            // addresses are resolved against the same region data.
                            addressInfo = Torvoza.Kingshop.Commons.Common.AddressDetailParse(item["ReceiverAddress"]?.ToString(), dtArea);
                            item["ReceiverState"] = addressInfo.State;
                            item["ReceiverCity"] = addressInfo.City;
                            item["ReceiverDistrict"] = addressInfo.District;
                        }

                        // The returned DataSet has at most the rows matching this sorting and box
                        // pair, with addresses already split.
                        return dataSet;
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged and keeps the original stack. Unlike the other methods, this
                // one writes no log entry.
                throw;
            }
        }
        /// <summary>
        /// 获取菜鸟参数-拣选单打印
        /// </summary>
        /// <param name="dsSortingID"></param>
        /// <returns></returns>
        public DataSet GetCaiNiaoSortingPrintParameter(DataSet dsSortingID)
        {
            // The DataSet is replaced by the query result. It is only returned after the query has
            // run.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataSet ds = new DataSet();

            DbCommand cmd;
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Stages the first table of dsSortingID into a temporary table on this open
                    // connection and returns its name. The query below reads it by that name, so
                    // it must run on the same connection.
                    string sTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsSortingID.Tables[0]);


                    // 获取打印数据
                    sb.Length = 0;
                    // Columns selected as '' or 0 are placeholders that keep the result shape
                    // expected by callers. RealUserId and AppKey are overwritten below for rows
                    // with a customer ID.
                    sb.AppendLine("SELECT A.SortingID ");
                    // The carrier code configured for the logistics entry and e-bill type wins;
                    // the code stored in the print log is the fallback.
                    sb.AppendLine("     , ISNULL(CE.CpCode,DPL.CpCode) CpCode");
                    sb.AppendLine("    , B.AppKey");
                    sb.AppendLine("    , B.RealUserId");
                    sb.AppendLine("    , '' ShortAddress");
                    sb.AppendLine("    , DPL.ExpressNo WaybillCode");
                    sb.AppendLine("    , '' PrintConfig");
                    sb.AppendLine("    , '' ShippingBranchCode");
                    sb.AppendLine("    , '' ShippingBranchName");
                    sb.AppendLine("    , '' PackageCenterCode");
                    sb.AppendLine("    , '' PackageCenterName");
                    sb.AppendLine("    , DPL.KSCustomer_ID");
                    sb.AppendLine("    , E.SettingJson");
                    sb.AppendLine("    , DPL.PrintingData PrintData");
                    sb.AppendLine("    , E.CustomAreaTemplateID");
                    sb.AppendLine("    , 0 IsManual");
                    sb.AppendLine(" FROM Sorting A");
                    // 改为物流单日志表
                   
                    sb.AppendLine(" INNER JOIN DocumentPrintingLog DPL ON A.SortingID=DPL.OrderNO and DPL.OrderType=3");
                    
                    sb.AppendLine(" LEFT JOIN KS2_Customer B  ON DPL.KSCustomer_ID = B.KSCustomer_ID");
                    // An INNER JOIN, so a log row whose LogisticsID has no KS2_Logistics entry is
                    // left out.
                    sb.AppendLine(" INNER JOIN KS2_Logistics D  ON DPL.LogisticsID = D.LogisticsID");
                    // A NULL or 0 EBillType is treated as type 1 here. For example, NULL matches
                    // CE.EExpressType 1 and 2 matches 2. GetSortingEBillPrintData uses 2 as its
                    // default instead.
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON D.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType,0)=0 THEN 1 ELSE DPL.EBillType END=CE.EExpressType");
                    // The print setting must match the same logistics entry and e-bill type, and
                    // also the config's TemplateType, with NULL on either side counted as 0.
                    sb.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting E  ON DPL.LogisticsID = E.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType,0)=0 THEN 1 ELSE DPL.EBillType END=E.EExpressType AND ISNULL(CE.TemplateType,0)=ISNULL(E.TemplateType,0)");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + sTable + "] CA WHERE CA.SortingID = A.SortingID)");

                    using (cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        ds = db.ExecuteDataSet(cmd);
                        // The table is renamed so callers can look it up as "KS2_ExpressEBill".
                        ds.Tables[0].TableName = "KS2_ExpressEBill";
                    }
                    // 拼接真实ID用于菜鸟的真实userId
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        KS2_Customer kc = new KS2_Customer();
                        DataView dataView = new DataView(ds.Tables[0]);
                        // Distinct customer IDs, so GetWaybillAppKey is called once per customer
                        // rather than once per row.
                        DataTable dtKsCustomerID = dataView.ToTable(true, new string[] { "KSCustomer_ID" });
                        foreach (DataRow item in dtKsCustomerID.Rows)
                        {
                            string ksCustomerID = item["KSCustomer_ID"].ToString().Trim();
                            // Rows with a blank customer ID keep the AppKey and RealUserId values
                            // from the join.
                            if (string.IsNullOrWhiteSpace(ksCustomerID))
                            {
                                continue;
                            }
                            string realUserId = string.Empty;
                            string appKey = string.Empty;
                            // Both out values start empty and hold whatever GetWaybillAppKey
                            // returns for this customer.
                            kc.GetWaybillAppKey(ksCustomerID, out realUserId, out appKey);
                            // DataTable.Select with a filter expression; the ID is placed inside
                            // quotes in that expression.
                            DataRow[] drs = ds.Tables[0].Select(string.Format("KSCustomer_ID='{0}'", ksCustomerID));
                            foreach (var d in drs)
                            {
                                // Every row of the same customer gets the same pair, replacing the
                                // values from the query.
                                d["RealUserId"] = realUserId;
                                d["AppKey"] = appKey;
                            }
                        }

                    }

                    return ds;
                }
            }
            catch (Exception ex)
            {
                // The SQL text is logged with the exception before it is rethrown.
                Log.Instance.SaveLog("KS2_ExpressEBill.GetCaiNiaoSortingPrintParameter(DataSet dsRetailOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 获取拣货单打印所需数据
        /// </summary>
        /// <returns></returns>
        public DataSet GetSortingEBillPrintData(DataTable dsSortingID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                     // Generates a name for the staging table that the bulk copy fills.
                     var sTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    // SELECT TOP 0 ... INTO creates an empty table with one VARCHAR(50) SortingID
                    // column, so the bulk copy has a target.
                    sb.AppendLine("SELECT TOP 0 CONVERT(VARCHAR(50),'') SortingID INTO " + sTable);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        cmd.ExecuteNonQuery();
                    }
                    // SqlBulkCopy takes the connection as a SqlConnection, so this step depends on
                    // the provider being SQL Server.
                    using (SqlBulkCopy bulk = new SqlBulkCopy(conn as SqlConnection))
                    {
                        // With a null table nothing is copied, the staging table stays empty and
                        // the query returns no rows.
                        if (dsSortingID != null)
                        {
                            bulk.DestinationTableName = sTable;
                            // No column mappings are set, so SqlBulkCopy maps by ordinal and the
                            // first column of dsSortingID goes into SortingID.
                            bulk.WriteToServer(dsSortingID);
                        }
                    }

                    // 获取打印数据
                    sb.Length = 0;
                    // EOrderID repeats SortingID. PlatformID and IsManual are constant 0 so the
                    // shape matches other print-data queries.
                    sb.AppendLine("  SELECT A.SortingID, A.SortingID AS EOrderID, DPL.KSCustomer_ID, 0 AS PlatformID, 0 AS IsManual");
                    // A missing or blank CE.CpCode yields 'JD'. For example, CE.CpCode 'SF' gives
                    // 'SF', and no CE row gives 'JD'.
                    sb.AppendLine("    , ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) AS JDCpCode ");
                    // The express number stored on the sorting wins, and the print log's number is
                    // used only when it is NULL.
                    sb.AppendLine("     , COALESCE(A.ExpressNo, DPL.ExpressNo) AS ExpressNo  ");
                    sb.AppendLine("     , DPL.LogisticsID, DPL.PrintingData AS PrintData, F.SettingJson, F.CustomAreaTemplateID");
                    // TemplateUrl takes the first template with a non-empty URL that matches the
                    // carrier code, the e-bill type (default 2) and the config's TemplateType.
                    sb.AppendLine("     , (SELECT TOP 1 CA.TemplateUrl FROM KS2_ExpressEBillTemplate CA ");
                    sb.AppendLine("         WHERE CA.CpCode = ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) ");
                    sb.AppendLine("              AND CA.EExpressType = CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END  ");
                    sb.AppendLine("             AND ISNULL(CE.TemplateType, 0) = ISNULL(CA.TemplateType, 0) AND ISNULL(CA.TemplateUrl, '') <> ''  ");
                    // When the print setting has a CustomAreaTemplateID, templates whose name
                    // contains 自定义 sort first. Otherwise templates without it sort first. The
                    // result is NULL when nothing matches.
                    sb.AppendLine("                 ORDER BY CASE WHEN ISNULL(F.CustomAreaTemplateID, '') <> '' THEN CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 1 ELSE 2 END ELSE CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 2 ELSE 1 END END ) AS TemplateUrl ");
                    sb.AppendLine(" FROM Sorting A ");
                    sb.AppendLine(" INNER JOIN DocumentPrintingLog DPL ON A.SortingID=DPL.OrderNO and DPL.OrderType=3");
                    sb.AppendLine(" LEFT JOIN KS2_Customer B ON DPL.KSCustomer_ID = B.KSCustomer_ID ");
                    sb.AppendLine(" LEFT JOIN KS2_Logistics E ON DPL.LogisticsID = E.LogisticsID ");
                    // Here a NULL or 0 EBillType defaults to 2, and the same default is used in
                    // the template and print-setting matches.
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON E.LogisticsID = CE.LogisticsID AND CE.EExpressType = CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END ");
                    // NOLOCK reads print settings without taking shared locks, so it may see
                    // uncommitted changes.
                    sb.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting F WITH (NOLOCK) ON DPL.LogisticsID = F.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END = F.EExpressType AND ISNULL(CE.TemplateType, 0) = ISNULL(F.TemplateType, 0)  ");
                    sb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + sTable + "] CA WHERE CA.SortingID = A.SortingID) ");

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        // The timeout is 600 seconds, raised for large sorting lists.
                        cmd.CommandTimeout = 600; //在cmd上增加数据库连接对于读取时间的限制
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log label names a different class, but the SQL text logged is this query's.
                Log.Instance.SaveLog("KS2_RetailOrderExpressPrint(GetSortingEBillPrintData)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 删除打印日记表(首先删除自己的OrderNo=[OrderNO]OrderType=[OrderType]的记录
        /// 然后将其他OrderNo='DEL-"+FRowNum+"-"+[OrderNO]且OrderType=@OrderType更新为OrderNo=[OrderNO]
        /// ) isThoroughDel :彻底删除 为true 时该单号不能再用, 默认false 不彻底删除,可以继续使用
        /// </summary>
        public DataTable DeleteDocumentPrintingLog(string OrderNO, int OrderType, bool isThoroughDel = false)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // RowNum stays 0 for a thorough delete. It then only appears in the DELOrderNO
                    // column of the snapshot.
                    int RowNum = 0;

                    if (!isThoroughDel)
                    {
                        //获取该单号删除次数
                        sb.Length = 0;
                        // Counts earlier renamed copies of this order number, which carry
                        // OrderType 0. Adding 1 gives the next sequence. For example, existing
                        // DEL-1-X and DEL-2-X give RowNum 3, so the next name is DEL-3-X. A NULL
                        // scalar converts to 0, so the first rename is DEL-1-X.
                        sb.AppendLine("SELECT COUNT(*) FROM DocumentPrintingLog WHERE OrderNO like 'DEL-%-' + @OrderNO AND OrderType=0");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "OrderNO", DbType.AnsiString, OrderNO);
                            RowNum = CustomConvert.ToInt32<object>(Tool.ExecuteScalarForLog(cmd), 0) + 1;

                        }
                    }

                    //获取旧记录
                    DataTable dtOld = null;
                    sb.Length = 0;
                    // Reads the rows before they change. DELOrderNO shows the name each row will
                    // get if it is renamed.
                    sb.AppendLine(string.Format("SELECT *,'DEL-{0}-'+OrderNO AS DELOrderNO FROM  DocumentPrintingLog WHERE OrderNO=@OrderNO AND OrderType=@OrderType", RowNum));
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "OrderNO", DbType.AnsiString, OrderNO);
                        // OrderType is sent as an AnsiString parameter and compared with the
                        // column by SQL Server.
                        db.AddInParameter(cmd, "OrderType", DbType.AnsiString, OrderType);
                        dtOld = Tool.ExecuteQueryForLog(db, cmd, null).Tables[0];
                    }

                    //删除记录
                    sb.Length = 0;
                    // A thorough delete removes the rows. Otherwise they are renamed to
                    // DEL-n-OrderNO with OrderType 0, which frees the original OrderNO and
                    // OrderType pair for a new log row while keeping the old one.
                    if (isThoroughDel)
                    {
                        sb.AppendLine("DELETE DocumentPrintingLog WHERE OrderNO=@OrderNO AND OrderType=@OrderType");
                    }
                    else
                    {
                        sb.AppendLine(string.Format("UPDATE DocumentPrintingLog SET OrderNO='DEL-{0}-'+OrderNO,OrderType=0 WHERE OrderNO=@OrderNO AND OrderType=@OrderType", RowNum));
                    }

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "OrderNO", DbType.AnsiString, OrderNO);
                        db.AddInParameter(cmd, "OrderType", DbType.AnsiString, OrderType);
                        Tool.ExecuteNonQueryForLog(cmd);
                        // Returns the snapshot read before the change, not an affected-row count.
                        return dtOld;
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(DeleteDocumentPrintingLog)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 复制记录 复制日记表记录(从原来的[CopyOrderNo]记录复制一份出来
        /// 替换掉新的OrderNo=[OrderNO] 重新插入到日志表)
        /// </summary>
        public int CopyDocumentPrintingLog(string OrderNO, int OrderType, string copyExpressNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                // A null or empty express number returns 0 without opening a connection.
                if (string.IsNullOrEmpty(copyExpressNo))
                {
                    return 0;
                }
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    string sTempTableName = DatabaseService.NewTempTableName();
                    // SELECT INTO copies every log row of this OrderType carrying the given
                    // express number into a new table with the same columns.
                    sb.AppendLine("SELECT * INTO " + sTempTableName + " FROM DocumentPrintingLog WHERE OrderType=@OrderType AND ExpressNo=@CopyExpressNo");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "CopyExpressNo", DbType.AnsiString, copyExpressNo);
                        db.AddInParameter(cmd, "OrderType", DbType.AnsiString, OrderType);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    sb.Length = 0;
                    // Every copied row gets the new OrderNO; all other columns keep their source
                    // values.
                    sb.AppendLine("UPDATE " + sTempTableName + " SET OrderNO=@OrderNO ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "OrderNO", DbType.AnsiString, OrderNO);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    sb.Length = 0;
                    // INSERT ... SELECT * depends on the staging table having
                    // DocumentPrintingLog's column order, which holds because it was created from
                    // that table.
                    sb.AppendLine("INSERT INTO DocumentPrintingLog SELECT * FROM " + sTempTableName);
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "OrderNO", DbType.AnsiString, OrderNO);
                        // Returns what Tool.ExecuteNonQueryForLog reports for the insert.
                        return Tool.ExecuteNonQueryForLog(cmd);
                    }

                }
            }
            catch (Exception ex)
            {
                // Reuses the DeleteDocumentPrintingLog label, so log entries from both methods
                // look the same.
                Log.Instance.SaveLog("KS2_ExpressEBill(DeleteDocumentPrintingLog)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 创建获取电子面单的返回dt
        /// </summary>
        /// <returns></returns>
        public static DataTable CreateReturnEBill()
        {
            // Each row reports one order's result. Code defaults to 0 when a row is added without
            // setting it.
            DataTable returned = new DataTable();
            returned.Columns.Add(new DataColumn("RetailOrderID", typeof(string)));
            returned.Columns.Add(new DataColumn("ExpressNO", typeof(string)));
            returned.Columns.Add(new DataColumn("Code", typeof(Int32)));
            returned.Columns.Add(new DataColumn("Msg", typeof(string)));
            returned.Columns["Code"].DefaultValue = 0;
            return returned;
        }

        /// <summary>
        /// 追加单据号和单号到返回表格
        /// </summary>
        /// <param name="dt">需要追加的datatable</param>
        /// <param name="orderID">单据号</param>
        /// <param name="expressNO">物流单号</param>
        /// <param name="code">错误代码</param>
        /// <param name="msg">返回主题</param>
        public static void AppendExpressEBill(DataTable dt, string orderID, string expressNO, Int32 code = 0, string msg = "")
        {
            // Locks on the table itself because DataTable is not safe for concurrent writes. This
            // only guards against callers that also add rows through this method.
            lock (dt)
            {
                var newRow = dt.NewRow();
                newRow["RetailOrderID"] = orderID;
                newRow["ExpressNO"] = expressNO;
                newRow["Code"] = code;
                newRow["Msg"] = msg;
                dt.Rows.Add(newRow);
            }
        }

        /// <summary>
        /// 根据零售ID更新订单号和物流ID
        /// </summary>
        /// <param name="RetailOrderId">零售单ID</param>
        /// <param name="LogisticsID">物流ID</param>
        /// <param name="ExpressNo">物流单号</param>
        public void UpdateExpressInfoByRetailOrderId(string RetailOrderId, string LogisticsID, string ExpressNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Length = 0;
                // The stored LogisticsID comes from KS2_LogisticsAdd when a row exists for the
                // order's platform whose PlatformCode equals the passed value. Otherwise the
                // passed value is stored as it is. For example, a platform code that maps to a
                // known entry is translated, and an unknown one is written directly.
                sb.AppendLine(" UPDATE A SET A.ExpressNo = @ExpressNo, A.LogisticsID = ISNULL(C.LogisticsID, @LogisticsID) ");
                sb.AppendLine(" FROM KS2_RetailOrder A ");
                sb.AppendLine(" LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID ");
                sb.AppendLine(" LEFT JOIN KS2_LogisticsAdd C ON A.PlatformID = C.PlatformID AND C.PlatformCode = @LogisticsID ");
                // Only the order with this RetailOrderID is updated; no error is raised if none
                // matches.
                sb.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID ");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderId);
                        db.AddInParameter(cmd, "LogisticsID", DbType.AnsiString, LogisticsID);
                        db.AddInParameter(cmd, "ExpressNo", DbType.AnsiString, ExpressNo);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(UpdateExpressInfoByRetailOrderId)", ex, sb.ToString());
                throw ex;
            }
        }
        #region 还原记录

        /// <summary>
        /// 删除订单物流单号数据
        /// </summary>
        /// <param name="sRetailOrderID"></param>
        /// <param name="sUserNo"></param>
        public string DeleteRetailOrderExpressData(string sRetailOrderID, string sUserNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            // The success message is returned only when the delete and the audit log both
            // complete.
            string sMsg = "删除订单物流单号数据成功";

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Clear();
                    // Removes every KS2_ExpressEBill row of this retail order, not just the latest
                    // one.
                    sb.AppendLine("DELETE a");
                    sb.AppendLine("     FROM KS2_ExpressEBill a");
                    sb.AppendLine("     WHERE a.RetailOrderID = @RetailOrderID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, sRetailOrderID);
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    // Writes an audit entry with the order ID and user number after the delete.
                    Log.Instance.SaveLog("还原订单用户确认删除订单物流单号数据",
                        string.Format("还原订单删除订单物流单号数据[" + sRetailOrderID + "],[" + sUserNo + "]"));
                    return sMsg;

                }
            }
            catch (Exception ex)
            {
                sMsg = ex.ToString();
                Log.Instance.SaveLog("KS2_ExpressEBill(DeleteRetailOrderExpressData)", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion

        #region 获取三个同步ET接口列表

        /// <summary>
        /// 获取批量零售单打印“物流单号通道”和“指定URL”两组参数
        /// </summary>
        /// <param name="dsRetailOrderID"></param>
        public DataSet GetOtherETypeOptionInfo(DataSet dsRetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // Stages the first table of dsRetailOrderID, whose RetailOrderID column is
                    // used in the join below.
                    string sTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRetailOrderID.Tables[0]);

                    sb.Length = 0;
                    #region 获取三个接口返回结果
                    // StockType is 1 when the order has no warehouse (customer stock) and 2
                    // otherwise. StockID then holds the customer ID or the warehouse number to
                    // match.
                    sb.AppendLine("SELECT A.RetailOrderID, CASE WHEN A.Warehouse_No IS NULL THEN 1 ELSE 2 END StockType");
                    sb.AppendLine("       , CASE WHEN A.Warehouse_No IS NULL THEN A.Customer_id ELSE A.Warehouse_No END StockID");
                    // Each IsUseAlone flag is the Data value of the customer-level or
                    // warehouse-level ChannelOptions row, chosen the same way as StockType. It is
                    // NULL when no option row exists.
                    sb.AppendLine("       , CASE WHEN A.Warehouse_No IS NULL THEN CTOY.[Data] ELSE WOY.[Data] END IsUseAloneYunda");
                    sb.AppendLine("       , CASE WHEN A.Warehouse_No IS NULL THEN CTOZ.[Data] ELSE WOZ.[Data] END IsUseAloneZTO");
                    sb.AppendLine("       , CASE WHEN A.Warehouse_No IS NULL THEN CTOK.[Data] ELSE WOK.[Data] END IsUseAloneKuaYue");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    // The INNER JOIN limits the result to orders listed in the staged table.
                    sb.AppendLine("INNER JOIN " + sTable + " K ON A.RetailOrderID = K.RetailOrderID ");
                    sb.AppendLine("LEFT JOIN Customer CT ON A.Customer_id = CT.Warehouse_No ");
                    sb.AppendLine("LEFT JOIN Warehouse W ON A.Warehouse_No = W.Warehouse_No ");
                    sb.AppendLine("LEFT JOIN ChannelOptions CTOY ON CTOY.OptionType = 'Customer' AND CTOY.[Name] = 'Cust_IsUseAloneYundaConfig' AND A.Customer_id = CTOY.ChannelID ");
                    sb.AppendLine("LEFT JOIN ChannelOptions CTOZ ON CTOZ.OptionType = 'Customer' AND CTOZ.[Name] = 'Cust_IsUseAloneZTOConfig' AND A.Customer_id = CTOZ.ChannelID ");
                    sb.AppendLine("LEFT JOIN ChannelOptions CTOK ON CTOK.OptionType = 'Customer' AND CTOK.[Name] = 'Cust_IsUseAloneKuaYueConfig' AND A.Customer_id = CTOK.ChannelID ");
                    sb.AppendLine("LEFT JOIN ChannelOptions WOY ON WOY.OptionType = 'Warehouse' AND WOY.[Name] = 'Ware_IsUseAloneYundaConfig' AND A.Warehouse_No = WOY.ChannelID ");
                    sb.AppendLine("LEFT JOIN ChannelOptions WOZ ON WOZ.OptionType = 'Warehouse' AND WOZ.[Name] = 'Ware_IsUseAloneZTOConfig' AND A.Warehouse_No = WOZ.ChannelID ");
                    sb.AppendLine("LEFT JOIN ChannelOptions WOK ON WOK.OptionType = 'Warehouse' AND WOK.[Name] = 'Ware_IsUseAloneKuaYueConfig' AND A.Warehouse_No = WOK.ChannelID ");
                    #endregion
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {

                        DataSet dataSet = db.ExecuteDataSet(cmd);

                        return dataSet;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill.GetOtherETypeOptionInfo", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion
        #region 取消单据相关的物流单号
        /// <summary>
        /// 取消单据相关的物流单号
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="whereFieldName"></param>
        /// <param name="orderNo"></param>
        public void CancelOrderExpressNo(string tableName, string whereFieldName, string orderNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string addbrushFieldName = string.Empty;
                    // For any table except Sorting (compared case-insensitively), the
                    // IsPrintExpress flag is also reset.
                    if (!tableName.Equals("Sorting", StringComparison.OrdinalIgnoreCase))
                        addbrushFieldName = ", A.IsPrintExpress = 0 ";

                    sb.Clear();
                    sb.AppendLine("UPDATE A SET A.ExpressNo = '' " + addbrushFieldName);
                    // Closing brackets are doubled so the table and column names stay inside their
                    // bracket quoting.
                    sb.AppendLine("FROM [" + tableName.Replace("]", "]]") + "] a");
                    // A null field name becomes an empty bracketed name.
                    sb.AppendLine("WHERE A.[" + (whereFieldName ?? string.Empty).Replace("]", "]]") + "] = @OrderNo");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {

                        db.AddInParameter(cmd, "OrderNo", DbType.AnsiString, orderNo);
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    // For any table except Sorting, Delivery rows whose SortingID equals the order
                    // number also have their express number and print flag cleared.
                    if (!tableName.Equals("Sorting", StringComparison.OrdinalIgnoreCase))
                    {
                        //删除发货物流单号
                        sb.Clear();
                        sb.AppendLine("UPDATE a SET a.ExpressNo = '', a.IsPrintExpress = 0 ");
                        sb.AppendLine("FROM Delivery a");
                        sb.AppendLine("WHERE a.SortingID = @OrderNo");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {

                            db.AddInParameter(cmd, "OrderNo", DbType.AnsiString, orderNo);
                            cmd.Connection = conn;
                            Tool.ExecuteNonQueryForLog(cmd);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The order number is added to the log label so a failure can be traced to one
                // document.
                Log.Instance.SaveLog("KS2_ExpressEBill(CancelOrderExpressNo)-" + orderNo, ex, sb.ToString());
                throw ex;
            }
        }
        #endregion 取消单据相关的物流单号
    }
}
