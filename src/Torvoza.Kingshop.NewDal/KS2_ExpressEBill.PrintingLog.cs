/*
 * Reads and writes express waybill print records for retail orders, warehouse deliveries, pickings
 * and sortings. Each method creates its own database connection and builds one SQL text in a
 * StringBuilder. Print-data snapshots go in through SaveDocumentPrintingLog (into
 * DocumentPrintingLog) and SavePickingPrintingLog (into KS2_ExpressEBill). The Get methods read
 * them back, joined with logistics, customer, print-setting and template rows. The delivery
 * readers first load the requested ids into a temporary table on the same connection, then filter
 * with EXISTS. Every catch block either rethrows unchanged or logs the exception with the SQL text
 * and rethrows.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using PluginManager;
using System.Data.Common;
using Torvoza.Kingshop.Commons;
using System.Web;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_ExpressEBill
    {
        /// <summary>
        /// Appends one row to DocumentPrintingLog and returns true when the insert reports at least
        /// one affected row. The PrintData argument is only a fallback: print data already stored
        /// in KS2_ExpressEBill for the same order takes precedence.
        /// </summary>
        public bool SaveDocumentPrintingLog(string OrderNO, int OrderType, string KsCustomerID, string CpCode, string ExpressNo, string EBillType,
            string LogisticsId, string RequestData, string ResultData, string PrintData)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    query.AppendLine("");
                    // Single quotes in the order number are doubled so the value can sit inside
                    // the SQL literal. Example: O'1 becomes O''1. A missing row or a NULL column
                    // makes ToString through the null-conditional yield null, so the check below
                    // keeps the caller's PrintData.
                    string oldPrintData = Torvoza.Common.Dal.Commons.GetScalar(string.Format("SELECT PrintData FROM KS2_ExpressEBill WHERE RetailOrderID='{0}'", OrderNO?.Replace("'", "''")), null)?.ToString();
                    if (!string.IsNullOrEmpty(oldPrintData))
                    {
                        // Any non-empty stored snapshot replaces the argument. Example: the caller
                        // passes "new" and the table holds "old", so "old" is written to
                        // PrintingData.
                        PrintData = oldPrintData;
                    }
                    
                    query.AppendLine("INSERT INTO  DocumentPrintingLog (OrderNO,OrderType,KSCustomer_ID,CpCode,ExpressNo,EBillType,LogisticsId,RequestData,ResultData,PrintingData,CreationTime)");
                    // CreationTime comes from the database clock through GETDATE, not from the
                    // calling process.
                    query.AppendLine("VALUES(@OrderNO,@OrderType,@KSCustomer_ID,@CpCode,@ExpressNo,@EBillType,@LogisticsId,@RequestData,@ResultData,@PrintingData,GETDATE())");
                    
                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        dbCommand.Connection = connection;
                        // Parameters are bound by name, so their order here need not match the
                        // column order in the INSERT text.
                        db.AddInParameter(dbCommand, "OrderNO", DbType.AnsiString, OrderNO);
                        db.AddInParameter(dbCommand, "OrderType", DbType.AnsiString, OrderType);
                        db.AddInParameter(dbCommand, "ExpressNo", DbType.AnsiString, ExpressNo);
                        db.AddInParameter(dbCommand, "EBillType", DbType.AnsiString, EBillType);
                        db.AddInParameter(dbCommand, "LogisticsId", DbType.AnsiString, LogisticsId);
                        db.AddInParameter(dbCommand, "RequestData", DbType.String, RequestData);
                        db.AddInParameter(dbCommand, "ResultData", DbType.String, ResultData);
                        db.AddInParameter(dbCommand, "PrintingData", DbType.String, PrintData);
                        db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, KsCustomerID);
                        db.AddInParameter(dbCommand, "CpCode", DbType.AnsiString, CpCode);
                        return db.ExecuteNonQuery(dbCommand) > 0;
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace; the method adds no handling of its
                // own.
                throw;
            }
        }

        /// <summary>
        /// Returns every DocumentPrintingLog row for one order type, matched by express number when
        /// NoType is 1. Any other NoType value, including the default 0, matches by order number.
        /// </summary>
        public DataSet GetDocumentPrintingLog(string NO, int OrderType, short NoType = 0)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    query.AppendLine("SELECT A.* FROM DocumentPrintingLog A");
                    query.AppendLine("WHERE A.OrderType=@OrderType ");
                    // The SQL clause and the parameter added below come from the same NoType test.
                    // If one branch changes, the other must change with it, or the command will
                    // reference a parameter that was never bound.
                    if (NoType == 1)
                    {
                        query.AppendLine(" AND A.ExpressNo=@ExpressNo  ");
                    }
                    else
                    {
                        query.AppendLine(" AND A.OrderNO=@OrderNO  ");
                    }

                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        dbCommand.Connection = connection;
                        if (NoType == 1)
                        {
                            db.AddInParameter(dbCommand, "ExpressNo", DbType.AnsiString, NO);
                        }
                        else
                        {
                            db.AddInParameter(dbCommand, "OrderNO", DbType.AnsiString, NO);
                        }

                        db.AddInParameter(dbCommand, "OrderType", DbType.Int32, OrderType);
                        return db.ExecuteDataSet(dbCommand);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds print rows for a batch of delivery ids that already have a DocumentPrintingLog
        /// entry with OrderType 1. The ids are bulk-copied into a one-column work table and then
        /// joined.
        /// </summary>
        public DataSet GetWareDeliveryEBillPrintData(DataTable dtDeliveryID)
        {
            var tmpTableName = DatabaseService.NewTempTableName();
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();

                    query.Length = 0;
                    // SELECT TOP 0 INTO creates the work table with a single VARCHAR(50)
                    // DeliveryID column and no rows. Table creation, bulk copy and the final query
                    // all run on this one open connection, so each step sees the table made by the
                    // first.
                    query.AppendLine("SELECT TOP 0 CONVERT(VARCHAR(50),'') DeliveryID INTO " + tmpTableName);
                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        dbCommand.Connection = connection;
                        dbCommand.ExecuteNonQuery();
                    }

                    // The cast requires the database to be a SQL Server provider; any other
                    // DbConnection type throws InvalidCastException here. SqlBulkCopy maps columns
                    // by position by default, so the first column of dtDeliveryID fills
                    // DeliveryID.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy((SqlConnection)connection))
                    {
                        // With a null table nothing is copied, the work table stays empty, and the
                        // final query returns an empty result.
                        if (dtDeliveryID != null)
                        {
                            bulkCopy.DestinationTableName = tmpTableName;
                            bulkCopy.WriteToServer(dtDeliveryID);
                        }
                    }


                    query.Length = 0;
                    // EOrderID repeats DeliveryID, and PlatformID and IsManual are fixed at 0, so
                    // the rows carry the same columns as other print sources.
                    query.AppendLine("  SELECT A.DeliveryID, A.DeliveryID AS EOrderID, DPL.KSCustomer_ID, 0 AS PlatformID, 0 AS IsManual");
                    // The carrier code is the extra-settings CpCode when it is non-empty,
                    // otherwise the literal JD. Example: CE.CpCode NULL or '' gives JD; 'SF' stays
                    // SF.
                    query.AppendLine("    , ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) AS JDCpCode ");
                    query.AppendLine("     , COALESCE(A.ExpressNo, DPL.ExpressNo) AS ExpressNo  ");
                    query.AppendLine("     , DPL.LogisticsID, DPL.PrintingData AS PrintData, F.SettingJson, F.CustomAreaTemplateID");
                    // The correlated subquery picks one template URL for the carrier code, the
                    // bill type and the template type, ignoring templates with an empty URL.
                    query.AppendLine("     , (SELECT TOP 1 CA.TemplateUrl FROM KS2_ExpressEBillTemplate CA ");
                    query.AppendLine("         WHERE CA.CpCode = ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) ");
                    // A NULL or 0 EBillType counts as type 2 in this method. The same mapping is
                    // repeated in the CE and F joins below, so all three must stay in step.
                    query.AppendLine("              AND CA.EExpressType = CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END  ");
                    query.AppendLine("             AND ISNULL(CE.TemplateType, 0) = ISNULL(CA.TemplateType, 0) AND ISNULL(CA.TemplateUrl, '') <> ''  ");
                    // The ORDER BY ranks templates by whether their name matches the LIKE pattern.
                    // When the print setting has a CustomAreaTemplateID, matching names sort
                    // first. Without one, non-matching names sort first. Example:
                    // F.CustomAreaTemplateID '12' and two candidates, one matching: the matching
                    // one is returned.
                    query.AppendLine("                 ORDER BY CASE WHEN ISNULL(F.CustomAreaTemplateID, '') <> '' THEN CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 1 ELSE 2 END ELSE CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 2 ELSE 1 END END ) AS TemplateUrl ");
                    query.AppendLine(" FROM Delivery A ");
                    // The inner join drops deliveries that have no log row of OrderType 1. A
                    // delivery with several such log rows appears once per log row.
                    query.AppendLine(" INNER JOIN DocumentPrintingLog DPL ON A.DeliveryID=DPL.OrderNO and DPL.OrderType=1");
                    query.AppendLine(" LEFT JOIN KS2_Customer B ON DPL.KSCustomer_ID = B.KSCustomer_ID ");
                    query.AppendLine(" LEFT JOIN KS2_Logistics E ON DPL.LogisticsID = E.LogisticsID ");
                    query.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON E.LogisticsID = CE.LogisticsID AND CE.EExpressType = CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END ");
                    // The print setting must match logistics, bill type (with the same 0-to-2
                    // default) and template type, where NULL template types count as 0 on both
                    // sides.
                    query.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting F WITH (NOLOCK) ON DPL.LogisticsID = F.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType, 0) = 0 THEN 2 ELSE DPL.EBillType END = F.EExpressType AND ISNULL(CE.TemplateType, 0) = ISNULL(F.TemplateType, 0)  ");
                    // EXISTS filters without joining, so an id loaded twice into the work table
                    // still yields each delivery only once per log row. The table name is spliced
                    // into the text, not bound as a parameter.
                    query.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tmpTableName + "] CA WHERE CA.DeliveryID = A.DeliveryID) ");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        dbCommand.Connection = connection;
                        // The timeout is raised to 600 seconds because the batch query can cover
                        // many deliveries.
                        dbCommand.CommandTimeout = 600;
                        return db.ExecuteDataSet(dbCommand);
                    }
                }
            }
            catch (Exception err)
            {
                // The full SQL text is logged with the exception before it propagates to the
                // caller.
                Log.Instance.SaveLog("KS2_RetailOrderExpressPrint(GetExpressPrintBillBySortingID)", err, query.ToString());
                throw err;
            }
        }
        /// <summary>
        /// Returns print parameters for delivery ids taken from the first table of dsDeliveryID.
        /// Each row is then filled with the waybill AppKey and RealUserId looked up once per
        /// distinct customer.
        /// </summary>
        public DataSet GetCaiNiaoWareDeliveryPrintParameter(DataSet dsDeliveryID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            DataSet dsInfo = new DataSet();

            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    // The helper turns the id table into a work table on this connection and
                    // returns its name. The query below must run on the same connection to see it.
                    // A null dsDeliveryID fails here, and the catch block logs and rethrows the
                    // error.
                    var tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, connection, dsDeliveryID.Tables[0]);

                    query.Length = 0;
                    query.AppendLine("SELECT A.DeliveryID ");
                    // The carrier code prefers the logistics extra-settings value and falls back
                    // to the CpCode recorded in the print log.
                    query.AppendLine("     , ISNULL(CE.CpCode,DPL.CpCode) CpCode");
                    query.AppendLine("    , B.AppKey");
                    query.AppendLine("    , B.RealUserId");
                    // The empty literal columns give callers writable slots for branch and
                    // package-centre fields that this query does not fill.
                    query.AppendLine("    , '' ShortAddress");
                    query.AppendLine("    , DPL.ExpressNo WaybillCode");
                    query.AppendLine("    , '' PrintConfig");
                    query.AppendLine("    , '' ShippingBranchCode");
                    query.AppendLine("    , '' ShippingBranchName");
                    query.AppendLine("    , '' PackageCenterCode");
                    query.AppendLine("    , '' PackageCenterName");
                    query.AppendLine("    , DPL.KSCustomer_ID");
                    query.AppendLine("    , E.SettingJson");
                    query.AppendLine("    , DPL.PrintingData PrintData");
                    query.AppendLine("    , E.CustomAreaTemplateID");
                    query.AppendLine("    , 0 IsManual");
                    query.AppendLine(" FROM Delivery A");
                    query.AppendLine(" INNER JOIN DocumentPrintingLog DPL ON A.DeliveryID=DPL.OrderNO and DPL.OrderType=1");
                    query.AppendLine(" LEFT JOIN KS2_Customer B  ON DPL.KSCustomer_ID = B.KSCustomer_ID");
                    // Unlike the left joins, this inner join drops log rows whose LogisticsID has
                    // no KS2_Logistics record.
                    query.AppendLine(" INNER JOIN KS2_Logistics D  ON DPL.LogisticsID = D.LogisticsID");
                    // Here a NULL or 0 EBillType defaults to type 1, not type 2 as in
                    // GetWareDeliveryEBillPrintData.
                    query.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON D.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType,0)=0 THEN 1 ELSE DPL.EBillType END=CE.EExpressType");
                    query.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting E  ON DPL.LogisticsID = E.LogisticsID AND CASE WHEN ISNULL(DPL.EBillType,0)=0 THEN 1 ELSE DPL.EBillType END=E.EExpressType AND ISNULL(CE.TemplateType,0)=ISNULL(E.TemplateType,0)");
                    query.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tmpTableName + "] CA WHERE CA.DeliveryID = A.DeliveryID)");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        dbCommand.Connection = connection; dsInfo = db.ExecuteDataSet(dbCommand);
                        // The result table is renamed so the returned set holds it under this
                        // name, not the default Table.
                        dsInfo.Tables[0].TableName = "KS2_ExpressEBill";
                    }

                    if (dsInfo.Tables[0].Rows.Count > 0)
                    {
                        KS2_Customer customer = new KS2_Customer();
                        DataView dataView = new DataView(dsInfo.Tables[0]);
                        // ToTable with distinct true yields one row per customer id, so each
                        // customer is looked up once. Example: rows for customers A, A and B give
                        // two lookups.
                        DataTable dtCustomer = dataView.ToTable(true, "KSCustomer_ID");
                        string realUserId = null;
                        string appKey = null;
                        foreach (DataRow drCustomer in dtCustomer.Rows)
                        {
                            // A DBNull id becomes an empty string through ToString, so rows
                            // without a customer are skipped and keep the AppKey and RealUserId
                            // from the join.
                            var ksCustomer_ID = drCustomer["KSCustomer_ID"].ToString().Trim();
                            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
                            {
                                continue;
                            }

                            // The out values are reassigned on every pass, so each customer's rows
                            // receive only that customer's lookup result.
                            customer.GetWaybillAppKey(ksCustomer_ID, out realUserId, out appKey);
                            // The filter expression matches rows by the trimmed id. Every matching
                            // row is overwritten with the values just looked up.
                            DataRow[] drs = dsInfo.Tables[0].Select(string.Format("KSCustomer_ID='{0}'", ksCustomer_ID));
                            foreach (DataRow dr in drs)
                            {
                                dr["RealUserId"] = realUserId;
                                dr["AppKey"] = appKey;
                            }
                        }
                    }

                    return dsInfo;
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill.GetCaiNiaoPrintParameter(DataSet dsRetailOrderID)", err, query.ToString());
                throw err;
            }
        }
        /// <summary>
        /// Returns at most one row of shipping data for a picking id: receiver address codes,
        /// carrier and customer credentials, template URL, insurance flag and goods quantity. An
        /// unknown picking id gives an empty table.
        /// </summary>
        public DataTable SelectByPickingID(string pickingID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    query.Length = 0;
                    query.AppendLine("SELECT TOP 1 K.PickingID AS BillID, A.RetailOrderID,A.OAID,A.EOrderID,ISNULL(GT.OrderChannelsType,G.OrderChannelsType) OrderChannelsType,A.ReceiverName,A.ReceiverAddress,A.ReceiverMobile,A.ReceiverPhone,");
                    // Each area code is the largest KS2_Area id whose name matches, with Type 3, 4
                    // and 5 for state, city and district, and defaults to '0' when nothing
                    // matches.
                    query.AppendLine("A.ReceiverState,Isnull((SELECT max(ID) FROM KS2_Area k1 WHERE k1.Name = a.ReceiverState AND K1.Type = 3), '0') StateCode,");
                    query.AppendLine("A.ReceiverCity,Isnull((SELECT max(ID) FROM KS2_Area k2 WHERE k2.Name = a.ReceiverCity AND K2.Type = 4), '0') CityCode,");
                    // District and street lookups are limited to children of a city with the
                    // receiver's city name, so a district name shared by several cities resolves
                    // inside the right one.
                    query.AppendLine("A.ReceiverDistrict,Isnull((SELECT max(ID) FROM KS2_Area k3 WHERE k3.Name = a.ReceiverDistrict AND K3.Type = 5 AND k3.ParentID IN (SELECT k4.ID FROM KS2_Area k4 WHERE k4.Name = a.ReceiverCity AND k4.Type = 4)), '0') DistrictCode,");
                    query.AppendLine("A.ReceiverStreet,Isnull((SELECT max(k6.ID) FROM KS2_Area k5 INNER JOIN KS2_AreaStreet k6 ON k5.ID = k6.ParentID WHERE k5.Name = a.ReceiverDistrict AND K5.Type = 5 AND k5.ParentID IN (SELECT k4.ID FROM KS2_Area k4 WHERE k4.Name = a.ReceiverCity AND k4.Type = 4)), '0') StreetCode,");
                    // The carrier code falls back from extra settings to the logistics CpCode and
                    // then to its JDCpCode.
                    query.AppendLine("Isnull(B.Warehouse_No,'') Warehouse_No,Isnull(a.Customer_id,'') Customer_id,COALESCE(CE.CpCode,C.CpCode,C.JDCpCode) CpCode, D.AppKey, D.AppSecret, D.SellerNo, D.SessionKey, Isnull(E.BranchCode, '') BranchCode");
                    query.AppendLine(",ISNULL(A.ExpressType,C.ExpressType) ExpressType, D.SendPerson AS SendName, D.SendPhone, D.SendMobile, D.SendAddress");
                    query.AppendLine(",ISNULL(D.RealUserId,'') RealUserId,D.MarketID,A.LogisticsID");
                    query.AppendLine(", (SELECT MAX(CA.TemplateUrl) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = Isnull(CE.CpCode,C.CpCode) AND CA.EExpressType=ISNULL(A.EExpressType,0) AND ISNULL(CE.TemplateType,0)=ISNULL(CA.TemplateType,0)) TemplateUrl");
                    query.AppendLine(",A.PaymentTypeID,A.CodPaymentAmount,A.PaymentAmount,B.SortingID,A.KSCustomer_ID AS KsCustomerID,D.PlatformID,A.ExpressNo");

                    int columnCount;
                    // Checks whether KS2_RetailOrder has an IsInsurance column. The query then
                    // reads it only where it exists and otherwise returns a constant bit 0, so the
                    // result keeps the same column on both schemas.
                    using (DbCommand dbCommand = db.GetSqlStringCommand("SELECT Count(*) FROM sysColumns WHERE ID=Object_ID('KS2_RetailOrder') AND Name='IsInsurance'"))
                    {
                        // COUNT(*) returns an int, so the direct cast of the scalar holds.
                        columnCount = (int)db.ExecuteScalar(dbCommand);
                    }
                    if (columnCount > 0)
                    {
                        query.AppendLine(",ISNULL(A.IsInsurance,0) IsInsurance");
                    }
                    else
                    {
                        query.AppendLine(",CAST(0 AS bit) IsInsurance");
                    }

                    // When OperatorStatusID is 1, the quantity is summed from the order's own
                    // goods lines; otherwise it is summed from its sorting goods. Example: status
                    // 1 with lines of 2 and 3 gives 5.
                    query.AppendLine(" , CASE WHEN ISNULL(A.OperatorStatusID, 0) = 1 THEN");
                    query.AppendLine("         (SELECT SUM(ISNULL(ROG.Quantity, 0))FROM KS2_RetailOrderGoods ROG WHERE ROG.RetailOrderID = A.RetailOrderID) ELSE");
                    query.AppendLine("         (SELECT SUM(CB.Quantity) FROM Sorting CA INNER JOIN SortingGoods CB ON CA.SortingID = CB.SortingID");
                    query.AppendLine("         WHERE CA.RetailOrderID = A.RetailOrderID) END GoodsQuantity");
                    query.AppendLine("     , B.Warehouse_No SendUnitID, wh.Warehouse_Na SendUnitName");
                    query.AppendLine("     , B.Customer_id ReceiverUnitID, ct.Abbrev ReceiverUnitName");
                    query.AppendLine(" FROM KS2_RetailOrder A  ");
                    query.AppendLine(" INNER JOIN KS2_PickingOrders K ON A.RetailOrderID = K.RetailOrderID");
                    query.AppendLine(" INNER JOIN KS2_Platform G ON G.ID = A.PlatformID");
                    // The channel type prefers the per-bill-type platform mapping and falls back
                    // to the platform's own OrderChannelsType.
                    query.AppendLine(" LEFT JOIN KS2_PlatformChannelsType GT ON G.ID=GT.PlatformID AND ISNULL(A.EExpressType,0)=GT.EExpressType");
                    query.AppendLine(" LEFT JOIN Sorting B ON B.RetailOrderID = A.RetailOrderID");
                    query.AppendLine(" LEFT JOIN KS2_Logistics C ON C.LogisticsID = A.LogisticsID");
                    // A NULL or 0 EExpressType counts as type 1 when matching extra settings.
                    query.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON C.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END =CE.EExpressType");
                    query.AppendLine(" LEFT JOIN KS2_Customer D ON D.KSCustomer_ID = A.KSCustomer_ID");
                    query.AppendLine(" LEFT JOIN KS2_DeliveryWarehouseInfo E ON E.Warehouse_No = B.Warehouse_No ");
                    query.AppendLine(" LEFT JOIN Customer ct ON b.Customer_id = ct.Customer_ID");
                    query.AppendLine(" LEFT JOIN Warehouse wh ON b.Warehouse_No = wh.Warehouse_No");
                    query.AppendLine("  WHERE 1 = 1 ");
                    query.AppendLine("  AND K.PickingID=@PickingID");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        db.AddInParameter(dbCommand, "PickingID", DbType.AnsiString, pickingID);
                        var ds = DatabaseService.ExecuteDataSetWithKey(dbCommand);

                        // Only the first table is returned.
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectByOrderID)", err, query.ToString());
                throw err;
            }
        }

        /// <summary>
        /// Reads the stored waybill for a picking from KS2_ExpressEBill. Its columns are aliased as
        /// OrderNO, ExpressNo, ResultData and PrintingData, the same names as the matching
        /// DocumentPrintingLog columns, and ResultData is always empty. The OrderNO argument is
        /// bound as the picking id.
        /// </summary>
        public DataSet GetPickingPrintingLog(string OrderNO)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    query.AppendLine(" SELECT TOP 1 B.PickingID AS OrderNO, A.WaybillCode AS ExpressNo, '' AS ResultData, A.PrintData AS PrintingData");
                    query.AppendLine(" FROM KS2_ExpressEBill A ");
                    query.AppendLine(" INNER JOIN KS2_PickingOrders B ON A.RetailOrderID = B.RetailOrderID ");
                    query.AppendLine(" WHERE B.PickingID = @PickingID ");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        dbCommand.Connection = connection;
                        db.AddInParameter(dbCommand, "PickingID", DbType.AnsiString, OrderNO);
                        return db.ExecuteDataSet(dbCommand);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Inserts one KS2_ExpressEBill row for each retail order linked to the picking id passed
        /// as OrderID. If no order is linked, INSERT ... SELECT inserts nothing and raises no
        /// error.
        /// </summary>
        public void SavePickingPrintingLog(string OrderID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName, string PackageCenterCode, string PackageCenterName, string PrintData, string CpCode, string KSCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            try
            {
                query.Length = 0;
                // The query is built before the connection opens, so the catch block can log the
                // full text even when opening fails.
                query.AppendLine(" INSERT INTO KS2_ExpressEBill (RetailOrderID, WaybillCode, ShortAddress, Feature, PrintConfig, ShippingBranchCode, ShippingBranchName, PackageCenterCode, PackageCenterName, PrintData, CpCode, KSCustomer_ID, InputTime)");
                query.AppendLine(" SELECT A.RetailOrderID, @WaybillCode, @ShortAddress, @Feature, @PrintConfig, @ShippingBranchCode, @ShippingBranchName, @PackageCenterCode, @PackageCenterName, @PrintData, @CpCode, @KSCustomer_ID, GETDATE()");
                query.AppendLine(" FROM KS2_PickingOrders A");
                query.AppendLine(" WHERE A.PickingID = @PickingID");

                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(query.ToString()))
                    {
                        cmd.Connection = connection;
                        // OrderID is the picking id; the stored RetailOrderID comes from
                        // KS2_PickingOrders, not from the caller.
                        db.AddInParameter(cmd, "PickingID", DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "ShortAddress", DbType.AnsiString, ShortAddress);
                        db.AddInParameter(cmd, "Feature", DbType.AnsiString, Feature);
                        db.AddInParameter(cmd, "PrintConfig", DbType.AnsiString, PrintConfig);
                        db.AddInParameter(cmd, "ShippingBranchCode", DbType.AnsiString, ShippingBranchCode);
                        db.AddInParameter(cmd, "ShippingBranchName", DbType.AnsiString, ShippingBranchName);
                        db.AddInParameter(cmd, "PackageCenterCode", DbType.AnsiString, PackageCenterCode);
                        db.AddInParameter(cmd, "PackageCenterName", DbType.AnsiString, PackageCenterName);
                        db.AddInParameter(cmd, "PrintData", DbType.AnsiString, PrintData);
                        db.AddInParameter(cmd, "CpCode", DbType.AnsiString, CpCode);
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception err)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", err, query.ToString());
                throw err;
            }
        }

        /// <summary>
        /// Returns print base data for one sorting, with sender details from the warehouse and
        /// receiver details from the customer address. State, city and district for both sides are
        /// filled afterwards by parsing the address text against the cached area table.
        /// </summary>
        public DataSet GetSortingPrintingBaseData(string sortingID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder query = new StringBuilder();
            try
            {
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                    // The area table is cached under the MD5 of its SQL text. On a miss it is
                    // loaded on this connection and stored, so later calls skip the query.
                    DataTable dtArea = (DataTable)CacheHelper.GetCache(GlobaStaticCacheKey.SqlArea.ToMD5());
                    if (dtArea == null)
                    {
                        using (DbCommand cmd = db.GetSqlStringCommand(GlobaStaticCacheKey.SqlArea))
                        {
                            cmd.Connection = connection;
                            dtArea = db.ExecuteDataSet(cmd).Tables[0];
                            CacheHelper.SetCache(GlobaStaticCacheKey.SqlArea.ToMD5(), dtArea);
                        }
                    }

                    query.Length = 0;
                    query.AppendLine("select a.SortingID BillID,C.Warehouse_No Warehouse_No,B.Customer_id Customer_id,");
                    // The empty state, city and district columns exist only so the loop below has
                    // writable columns to fill. ReceiverPhone repeats the mobile number.
                    query.AppendLine("'' ReceiverState,'' ReceiverCity,'' ReceiverDistrict,CA.Address ReceiverAddress,CA.Consignee ReceiverName,CA.Mobile ReceiverMobile,CA.Mobile ReceiverPhone,");
                    //发件人信息全部取仓库信息 SendAddress=>C.Address,SendMobile=>C.Tele,SendName=>C.Keyman,
                    query.AppendLine("'' SendState,'' SendCity ,'' SendDistrict,C.Address SendAddress,C.Tele SendMobile,C.Keyman SendName,CA.PostCode ReceiverPostCode,");
                    // PaymentAmount is the sum of unit price times quantity over the sorting's
                    // goods. Example: 2 × 10 plus 1 × 5 gives 25. It is NULL when the sorting has
                    // no goods.
                    query.AppendLine("(select SUM(UnitPrice*Quantity) FROM SortingGoods where SortingID=a.SortingID) AS PaymentAmount");
                    query.AppendLine(" , C.Warehouse_No SendUnitID, C.Warehouse_Na SendUnitName");
                    query.AppendLine(" , B.Customer_id ReceiverUnitID, B.Abbrev ReceiverUnitName");
                    // BoxCount counts BoxBill rows of type WareSorting that reference this
                    // sorting.
                    query.AppendLine("     , (SELECT COUNT(1) FROM BoxBill bb WHERE bb.AccBillType = 'WareSorting' AND bb.AccBillNo = a.SortingID) AS BoxCount");
                    query.AppendLine(" from Sorting A");
                    query.AppendLine("LEFT JOIN Customer B ON A.Customer_id=b.Customer_ID");
                    query.AppendLine("LEFT JOIN Warehouse C ON A.Warehouse_No=C.Warehouse_No");
                    query.AppendLine("LEFT JOIN CustomerAddress CA on A.Customer_ID = CA.Customer_ID and A.AddressID = CA.AddressID");
                    query.AppendLine("WHERE a.SortingID=@SortingID");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(query.ToString()))
                    {
                        dbCommand.Connection = connection;
                        db.AddInParameter(dbCommand, "SortingID", DbType.AnsiString, sortingID);
                        var ds = db.ExecuteDataSet(dbCommand);
                        //根据地址进行省市区解析
                        foreach (DataRow row in ds.Tables[0].Rows)
                        {
                            // A DBNull address becomes an empty string through ToString before it
                            // is parsed. Sender and receiver addresses are parsed separately, and
                            // the second parse reuses the same variable.
                            var channelAddressInfo = Commons.Common.AddressDetailParse(row["SendAddress"]?.ToString(), dtArea);
                            row["SendState"] = channelAddressInfo.State;
                            row["SendCity"] = channelAddressInfo.City;
                            row["SendDistrict"] = channelAddressInfo.District;
                            channelAddressInfo = Commons.Common.AddressDetailParse(row["ReceiverAddress"]?.ToString(), dtArea);
                            row["ReceiverState"] = channelAddressInfo.State;
                            row["ReceiverCity"] = channelAddressInfo.City;
                            row["ReceiverDistrict"] = channelAddressInfo.District;
                        }
                        // Rows are changed in memory only; nothing is written back to the
                        // database.
                        return ds;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
