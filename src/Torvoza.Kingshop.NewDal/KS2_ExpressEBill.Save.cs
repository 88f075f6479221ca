/*
 * Reads and writes electronic waybill rows in KS2_ExpressEBill, plus the order, sender, receiver
 * and goods data needed to print or cancel them, through Enterprise Library Database objects. Each
 * method creates its own Database and connection, builds its SQL in a StringBuilder or string, and
 * runs it. On any exception it logs the error with the SQL text built so far and rethrows. Methods
 * that take a DataSet or DataTable first copy it into a temporary table with
 * DatabaseService.DataTableToSqlTmpTable, passing the connection, and then join the temporary
 * table by its returned name. The Save overloads are independent single-row inserts that differ
 * only in which columns they fill, except for a few that forward to a longer overload.
 */
using System;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Data.Common;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_ExpressEBill
    {
        #region 方法
        /// <summary>
        /// Returns a DataSet with two tables from one batch of two SELECTs: table 0 holds one
        /// header row per matched order with sender, receiver and warehouse data, and table 1 holds
        /// that order's goods lines. orderTable must contain a RetailOrderID column, because both
        /// SELECTs join on it through the temporary table.
        /// </summary>
        public DataSet DHLSelectByOrderID(DataTable orderTable)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The temporary table name is spliced into both SELECTs below, so it must
                    // exist on this connection before the command runs.
                    string retailOrderTable = DatabaseService.DataTableToSqlTmpTable(db, conn, orderTable);
                    commandText.Length = 0;
                    // ISNULL keeps SendMobile when it is not NULL and falls back to SendPhone
                    // otherwise. An empty-string mobile is not NULL, so it is kept as it is.
                    commandText.AppendLine("SELECT c.SendPerson,c.SellerNo,ISNULL(c.SendMobile,c.SendPhone) SendMobile,c.SendAddress,c.SendZip");
                    commandText.AppendLine(",a.BuyerNo,a.ReceiverMobile,a.ReceiverAddress,a.ReceiverCity,a.ReceiverZip,a.ReceiverCountry,D.CountryZip,a.BuyerEmail");
                    commandText.AppendLine(",A.RetailOrderID,A.KSCustomer_ID");
                    // Looks up this customer's option row with the key
                    // KS2_ExpressEBillPickUpSenderNameAndPhone in KS2_Options. When no such row
                    // exists, the column reads '0', so callers always get a value.
                    commandText.AppendLine(",ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_ExpressEBillPickUpSenderNameAndPhone'),'0') KS2_ExpressEBillPickUpSenderNameAndPhone");
                    commandText.AppendLine(",Cust.Customer_ID SendCustomer_ID,Ware.Warehouse_No SendWarehouse_No");
                    commandText.AppendLine(", Ware.Keyman WarePerson, Ware.Tele WareMobile, Cust.Keyman CustPerson, Cust.Mobile CustMobile");
                    //发货人信息
                    commandText.AppendLine(" FROM KS2_RetailOrder A INNER JOIN " + retailOrderTable + " K ON A.RetailOrderID = K.RetailOrderID ");
                    commandText.AppendLine(" INNER JOIN KS2_Platform B ON B.ID = A.PlatformID");
                    commandText.AppendLine(" INNER JOIN KS2_Customer C ON C.KSCustomer_ID = A.KSCustomer_ID");
                    // LEFT JOIN matches on both the logistics ID and the receiver country name.
                    // When no row matches, CountryZip is NULL but the order row is still returned.
                    commandText.AppendLine(" LEFT JOIN CountryBaseInfo D ON A.LogisticsID=D.LogisticsID AND A.ReceiverCountry=D.CountryName");
                    // Warehouse data is reached only through Sorting. An order with no Sorting row
                    // keeps its header row, but SendWarehouse_No, WarePerson and WareMobile come
                    // back NULL.
                    commandText.AppendLine(" LEFT JOIN Sorting Sor ON Sor.RetailOrderID = A.RetailOrderID");
                    commandText.AppendLine(" LEFT JOIN Customer Cust ON A.Customer_id = Cust.Customer_ID");
                    commandText.AppendLine(" LEFT JOIN Warehouse Ware ON Sor.Warehouse_No = Ware.Warehouse_No");

                    // Second statement of the same batch, so its rows land in ds.Tables[1].
                    // DiscountPrice is exposed under the name UnitPrice, and B.* adds every Goods
                    // column.
                    commandText.AppendLine("SELECT a.DiscountPrice AS UnitPrice,a.WebGoodsName,a.Quantity ,A.RetailOrderID ,B.* ");
                    commandText.AppendLine(" FROM KS2_RetailOrderGoods A INNER JOIN " + retailOrderTable + " K ON A.RetailOrderID = K.RetailOrderID ");
                    commandText.AppendLine("INNER JOIN  Goods B ON A.Goods_No=B.Goods_No ");

                    DataSet ds;
                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        ds = db.ExecuteDataSet(cmd);
                    }

                    // Only the header table is passed to ReplaceSendInfo, after the query and
                    // before returning. The goods table is returned as read.
                    ReplaceSendInfo(ds.Tables[0]);

                    return ds;
                }
            }
            catch (Exception ex)
            {
                // The log tag reads SelectByOrderID. The logged text is the full two-statement
                // batch, because it is built before execution.
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectByOrderID)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取电子面单信息
        /// </summary>
        /// <param name="orderID"></param>
        /// <returns></returns>
        public DataTable GetExpressEBillByOrderID(string orderID)
        {
            // Kept outside the try block so the catch can log whatever SQL text was assigned
            // before the failure.
            string commandText = string.Empty;
            Database db = DatabaseService.NewDatabase();

            try
            {
                // The table name is a fixed literal inserted by Format. The order ID travels only
                // as a parameter.
                commandText = string.Format("SELECT * FROM {0} WHERE RetailOrderID=@RetailOrderID ",
                    "KS2_ExpressEBill");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, orderID);

                        // Returns every KS2_ExpressEBill row for the order. If the order has no
                        // waybill yet, the table is empty rather than null.
                        DataSet ds = DatabaseService.ExecuteDataSetWithKey(cmd);
                        // Renames the result table so callers can find it by the name
                        // KS2_ExpressEBill.
                        ds.Tables[0].TableName = "KS2_ExpressEBill";
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(GetExpressEBillByOrderID)", ex, commandText);
                throw ex;
            }
        }

        /// <summary>
        /// 保存电子面单信息
        /// </summary>
        [Obsolete]
        public void Save(string OrderID, string WaybillCode, string ShortAddress, string Feature)
        {
            // Inserts one row with only RetailOrderID, WaybillCode, ShortAddress and Feature.
            // InputTime comes from the server's getdate(), not the client clock.
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                // Running this twice for the same order inserts a second row, because no existence
                // check is made here.
                commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,ShortAddress,Feature,InputTime)");
                commandText.AppendLine("VALUES (@RetailOrderID,@WaybillCode,@ShortAddress,@Feature,getdate())");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", System.Data.DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "ShortAddress", System.Data.DbType.AnsiString, ShortAddress);
                        db.AddInParameter(cmd, "Feature", System.Data.DbType.AnsiString, Feature);
                        
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存电子面单信息
        /// </summary>
        [Obsolete]
        public void Save(string OrderID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName)
        {
            // Same insert as the four-column overload, plus PrintConfig, ShippingBranchCode and
            // ShippingBranchName.
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,InputTime)");
                commandText.AppendLine("VALUES (@RetailOrderID,@WaybillCode,@ShortAddress,@Feature,@PrintConfig,@ShippingBranchCode,@ShippingBranchName,getdate())");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", System.Data.DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "ShortAddress", System.Data.DbType.AnsiString, ShortAddress);
                        db.AddInParameter(cmd, "Feature", System.Data.DbType.AnsiString, Feature);
                        db.AddInParameter(cmd, "PrintConfig", System.Data.DbType.AnsiString, PrintConfig);
                        db.AddInParameter(cmd, "ShippingBranchCode", System.Data.DbType.AnsiString, ShippingBranchCode);
                        db.AddInParameter(cmd, "ShippingBranchName", System.Data.DbType.AnsiString, ShippingBranchName);

                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存电子面单信息
        /// </summary>
        [Obsolete]
        public void Save(string OrderID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName, string PackageCenterCode, string PackageCenterName, string PrintData)
        {
            // Extends the seven-column insert with PackageCenterCode, PackageCenterName and
            // PrintData.
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,PackageCenterCode,PackageCenterName,PrintData,InputTime)");
                commandText.AppendLine("VALUES (@RetailOrderID,@WaybillCode,@ShortAddress,@Feature,@PrintConfig,@ShippingBranchCode,@ShippingBranchName,@PackageCenterCode,@PackageCenterName,@PrintData,getdate())");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", System.Data.DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "ShortAddress", System.Data.DbType.AnsiString, ShortAddress);
                        db.AddInParameter(cmd, "Feature", System.Data.DbType.AnsiString, Feature);
                        db.AddInParameter(cmd, "PrintConfig", System.Data.DbType.AnsiString, PrintConfig);
                        db.AddInParameter(cmd, "ShippingBranchCode", System.Data.DbType.AnsiString, ShippingBranchCode);
                        db.AddInParameter(cmd, "ShippingBranchName", System.Data.DbType.AnsiString, ShippingBranchName);
                        db.AddInParameter(cmd, "PackageCenterCode", System.Data.DbType.AnsiString, PackageCenterCode);
                        db.AddInParameter(cmd, "PackageCenterName", System.Data.DbType.AnsiString, PackageCenterName);
                        db.AddInParameter(cmd, "PrintData", System.Data.DbType.AnsiString, PrintData);

                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Insert variant that fills CpCode and KSCustomer_ID but not ShortAddress, PrintConfig or
        /// the branch and package-center columns.
        /// </summary>
        [Obsolete]
        public void Save(string OrderID, string WaybillCode, string Feature, string PrintData, string CpCode, string KSCustomer_ID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,Feature,PrintData,InputTime,CpCode,KSCustomer_ID)");
                commandText.AppendLine("VALUES (@RetailOrderID,@WaybillCode,@Feature,@PrintData,getdate(),@CpCode,@KSCustomer_ID)");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", System.Data.DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "Feature", System.Data.DbType.AnsiString, Feature);
                        db.AddInParameter(cmd, "PrintData", System.Data.DbType.AnsiString, PrintData);
                        db.AddInParameter(cmd, "CpCode", System.Data.DbType.AnsiString, CpCode);
                        db.AddInParameter(cmd, "KSCustomer_ID", System.Data.DbType.AnsiString, KSCustomer_ID);

                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Forwards with an empty string for CpCode and null for ProductCode. Overload resolution
        /// picks the 13-argument Save, which in turn adds an empty EWayBillOrderId, so the row is
        /// written by the 14-argument insert.
        /// </summary>
        [Obsolete]
        public void Save(string OrderID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName, string PackageCenterCode, string PackageCenterName, string PrintData, string KSCustomer_ID)
        {
            Save(OrderID, WaybillCode, ShortAddress, Feature, PrintConfig, ShippingBranchCode, ShippingBranchName, PackageCenterCode, PackageCenterName, PrintData, KSCustomer_ID, "", null);
        }

        /// <summary>
        /// Twelve-argument insert that does not chain. It writes CpCode but leaves ProductCode and
        /// EWayBillOrderId out of the column list.
        /// </summary>
        [Obsolete]
        public void Save(string OrderID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName, string PackageCenterCode, string PackageCenterName, string PrintData, string KSCustomer_ID, string sCpCode)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,PackageCenterCode,PackageCenterName,PrintData,KSCustomer_ID,InputTime, CpCode)");
                commandText.AppendLine("VALUES (@RetailOrderID,@WaybillCode,@ShortAddress,@Feature,@PrintConfig,@ShippingBranchCode,@ShippingBranchName,@PackageCenterCode,@PackageCenterName,@PrintData,@KSCustomer_ID,getdate(), @CpCode)");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", System.Data.DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "ShortAddress", System.Data.DbType.AnsiString, ShortAddress);
                        db.AddInParameter(cmd, "Feature", System.Data.DbType.AnsiString, Feature);
                        db.AddInParameter(cmd, "PrintConfig", System.Data.DbType.AnsiString, PrintConfig);
                        db.AddInParameter(cmd, "ShippingBranchCode", System.Data.DbType.AnsiString, ShippingBranchCode);
                        db.AddInParameter(cmd, "ShippingBranchName", System.Data.DbType.AnsiString, ShippingBranchName);
                        db.AddInParameter(cmd, "PackageCenterCode", System.Data.DbType.AnsiString, PackageCenterCode);
                        db.AddInParameter(cmd, "PackageCenterName", System.Data.DbType.AnsiString, PackageCenterName);
                        db.AddInParameter(cmd, "PrintData", System.Data.DbType.AnsiString, PrintData);
                        db.AddInParameter(cmd, "KSCustomer_ID", System.Data.DbType.AnsiString, KSCustomer_ID);
                        db.AddInParameter(cmd, "CpCode", System.Data.DbType.AnsiString, sCpCode);

                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Same columns as the six-argument Save plus ShippingBranchCode. Its log entries use the
        /// tag KS2_ExpressEBill(Save), like the Save overloads.
        /// </summary>
        [Obsolete]
        public void SaveExpressEBill(string OrderID, string WaybillCode, string Feature, string PrintData, string CpCode, string KSCustomer_ID, string ShippingBranchCode)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,Feature,PrintData,InputTime,CpCode,KSCustomer_ID,ShippingBranchCode)");
                commandText.AppendLine("VALUES (@RetailOrderID,@WaybillCode,@Feature,@PrintData,getdate(),@CpCode,@KSCustomer_ID,@ShippingBranchCode)");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", System.Data.DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "Feature", System.Data.DbType.AnsiString, Feature);
                        db.AddInParameter(cmd, "PrintData", System.Data.DbType.AnsiString, PrintData);
                        db.AddInParameter(cmd, "CpCode", System.Data.DbType.AnsiString, CpCode);
                        db.AddInParameter(cmd, "KSCustomer_ID", System.Data.DbType.AnsiString, KSCustomer_ID);
                        db.AddInParameter(cmd, "ShippingBranchCode", System.Data.DbType.AnsiString, ShippingBranchCode);

                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Passes string.Empty as EWayBillOrderId, so rows saved through here carry an empty value
        /// in that column.
        /// </summary>
        public void Save(string OrderID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName, string PackageCenterCode, string PackageCenterName, string PrintData, string KSCustomer_ID, string sCpCode, string sProductCode)
        {
            Save(OrderID, WaybillCode, ShortAddress, Feature, PrintConfig, ShippingBranchCode, ShippingBranchName, PackageCenterCode, PackageCenterName, PrintData, KSCustomer_ID, sCpCode, sProductCode, string.Empty);
        }

        /// <summary>
        /// Widest insert: fifteen columns, all sent as AnsiString parameters except InputTime,
        /// which is set by getdate() on the server.
        /// </summary>
        public void Save(string OrderID, string WaybillCode, string ShortAddress, string Feature, string PrintConfig, string ShippingBranchCode, string ShippingBranchName, string PackageCenterCode, string PackageCenterName, string PrintData, string KSCustomer_ID, string sCpCode, string sProductCode, string sEWayBillOrderId)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,PackageCenterCode,PackageCenterName,PrintData,KSCustomer_ID,InputTime, CpCode, ProductCode, EWayBillOrderId)");
                commandText.AppendLine("VALUES (@RetailOrderID,@WaybillCode,@ShortAddress,@Feature,@PrintConfig,@ShippingBranchCode,@ShippingBranchName,@PackageCenterCode,@PackageCenterName,@PrintData,@KSCustomer_ID,getdate(), @CpCode, @ProductCode, @EWayBillOrderId)");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, OrderID);
                        db.AddInParameter(cmd, "WaybillCode", System.Data.DbType.AnsiString, WaybillCode);
                        db.AddInParameter(cmd, "ShortAddress", System.Data.DbType.AnsiString, ShortAddress);
                        db.AddInParameter(cmd, "Feature", System.Data.DbType.AnsiString, Feature);
                        db.AddInParameter(cmd, "PrintConfig", System.Data.DbType.AnsiString, PrintConfig);
                        db.AddInParameter(cmd, "ShippingBranchCode", System.Data.DbType.AnsiString, ShippingBranchCode);
                        db.AddInParameter(cmd, "ShippingBranchName", System.Data.DbType.AnsiString, ShippingBranchName);
                        db.AddInParameter(cmd, "PackageCenterCode", System.Data.DbType.AnsiString, PackageCenterCode);
                        db.AddInParameter(cmd, "PackageCenterName", System.Data.DbType.AnsiString, PackageCenterName);
                        db.AddInParameter(cmd, "PrintData", System.Data.DbType.AnsiString, PrintData);
                        db.AddInParameter(cmd, "KSCustomer_ID", System.Data.DbType.AnsiString, KSCustomer_ID);
                        db.AddInParameter(cmd, "CpCode", System.Data.DbType.AnsiString, sCpCode);
                        db.AddInParameter(cmd, "ProductCode", System.Data.DbType.AnsiString, sProductCode);
                        db.AddInParameter(cmd, "EWayBillOrderId", System.Data.DbType.AnsiString, sEWayBillOrderId);

                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, commandText.ToString());
                throw ex;
            }
        }
        #endregion

        #region SaveBatch

        /// <summary>
        /// Batch insert keyed by SortingID. Tables[0] must have SortingID and ExpressNo columns,
        /// and each SortingID is mapped to its order through the Sorting table.
        /// </summary>
        public void SaveBatch(DataSet dsKS2_RetailOrder)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The connection is opened before the temporary table is created. The INSERT
                    // reuses the same connection, so the temporary table is still visible to it.
                    conn.Open();
                    string retailOrderTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsKS2_RetailOrder.Tables[0]);

                    commandText.Length = 0;
                    commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID, WaybillCode, Feature)");
                    // Every inserted row gets Feature 'JD'. CancelByOrderID later filters out rows
                    // with that Feature.
                    commandText.AppendLine("SELECT B.RetailOrderID, A.ExpressNo, 'JD' Feature");
                    commandText.AppendLine(" FROM [" + retailOrderTable + "] A");
                    // An input row whose SortingID has no Sorting row is dropped by the INNER JOIN
                    // and inserts nothing.
                    commandText.AppendLine(" INNER JOIN Sorting B ON A.SortingID = B.SortingID");
                    // Skips orders that already have any KS2_ExpressEBill row. Example: for
                    // SortingIDs 1 (order R1, already saved) and 2 (order R2, not saved), only R2
                    // is inserted.
                    commandText.AppendLine(" WHERE NOT EXISTS (SELECT 1 FROM KS2_ExpressEBill CA WHERE CA.RetailOrderID = B.RetailOrderID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SaveBatch)", ex, commandText.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Same batch insert as SaveBatch, but Tables[0] supplies RetailOrderID and ExpressNo
        /// directly, with no join to Sorting.
        /// </summary>
        public void SaveBatchByRetailOrderID(DataSet dsKS2_RetailOrder)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string retailOrderTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsKS2_RetailOrder.Tables[0]);

                    commandText.Length = 0;
                    commandText.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID, WaybillCode, Feature)");
                    commandText.AppendLine("SELECT A.RetailOrderID, A.ExpressNo, 'JD' Feature");
                    commandText.AppendLine(" FROM [" + retailOrderTable + "] A");
                    // As in SaveBatch, orders that already have a waybill row are left alone, and
                    // new rows get Feature 'JD'.
                    commandText.AppendLine(" WHERE NOT EXISTS (SELECT 1 FROM KS2_ExpressEBill CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill.SaveBatchByRetailOrderID(DataSet dsKS2_RetailOrder)", ex, commandText.ToString());
                throw ex;
            }
        }

        #endregion

        #region UpdateExpressTypebyRetailOrderId
        /// <summary>
        /// 更新面单类型
        /// </summary>
        /// <param name="RetailOrderId"></param>
        /// <param name="ExpressType"></param>
        public void UpdateExpressTypebyRetailOrderId(string RetailOrderId, string ExpressType)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                commandText.Length = 0;
                commandText.AppendLine("UPDATE KS2_RetailOrder SET [ExpressType]=@ExpressType");
                commandText.AppendLine("WHERE RetailOrderID = @RetailOrderID");
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, RetailOrderId);
                        db.AddInParameter(cmd, "ExpressType", System.Data.DbType.AnsiString, ExpressType);
                        Tool.ExecuteNonQueryForLog(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(UpdateExpressTypebyRetailOrderId)", ex, commandText.ToString());
                throw ex;
            }
        }
        #endregion

        #region CancelByOrderID
        /// <summary>
        /// Returns the data needed to cancel an order's waybill: the order's IDs, the carrier code,
        /// the stored waybill number and print data, and the shop's RealUserId.
        /// </summary>
        public DataTable CancelByOrderID(string RetailOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    commandText.Length = 0;
                    // CpCode prefers the code from KS2_LogisticsEExpressAdd for the order's
                    // EExpressType and falls back to the KS2_Logistics code when no such row
                    // exists. ExpressEBillCpCode is the code stored on the waybill row itself.
                    commandText.AppendLine("SELECT A.RetailOrderID,A.EOrderID,A.KSCustomer_id,Isnull(CE.CpCode,C.CpCode) CpCode,B.WaybillCode ExpressNo,B.KSCustomer_ID ApplyKSCustomer_ID,B.PrintData PrintData,B.CpCode ExpressEBillCpCode, B.ShippingBranchCode, B.PrintConfig");
                    // RealUserId is '' rather than NULL when the customer row is missing or has no
                    // value.
                    commandText.AppendLine(",ISNULL(D.RealUserId,'') RealUserId");
                    commandText.AppendLine(", A.Warehouse_No, A.Customer_id, B.EWayBillOrderId");
                    commandText.AppendLine(" FROM KS2_RetailOrder A");
                    // INNER JOIN means an order without any waybill row yields an empty table. An
                    // order with several waybill rows yields one row per waybill.
                    commandText.AppendLine(" INNER JOIN KS2_ExpressEBill B ON A.RetailOrderID = B.RetailOrderID");
                    commandText.AppendLine(" LEFT JOIN KS2_Logistics C ON C.LogisticsID = A.LogisticsID");
                    // An EExpressType that is NULL or 0 is treated as 1. Example: NULL matches the
                    // CE row with EExpressType 1, while 2 matches the row with 2.
                    commandText.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON C.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END=CE.EExpressType");
                    commandText.AppendLine(" LEFT JOIN KS2_Customer D ON D.KSCustomer_ID = A.KSCustomer_ID");
                    // Rows with Feature 'JD' (as written by the batch inserts) or 'SFAPI' are
                    // excluded. A NULL Feature becomes '' and is kept.
                    commandText.AppendLine("WHERE A.RetailOrderID=@RetailOrderID AND ISNULL(B.Feature,'') <> 'JD' AND ISNULL(B.Feature,'') <> 'SFAPI'");

                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, RetailOrderID);

                        // The order ID is bound as a parameter. The result is returned as the
                        // first table of the DataSet.
                        DataSet ds = DatabaseService.ExecuteDataSetWithKey(cmd);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // The log tag is the same string DHLSelectByOrderID uses, so log entries from the
                // two methods carry the same label.
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectByOrderID)", ex, commandText.ToString());
                throw ex;
            }
        }
        #endregion

        #region GetExpressEBill

        /// <summary>
        /// 根据拣货ID，取得面单
        /// </summary>
        /// <param name="dsSortingID"></param>
        /// <returns></returns>
        public DataSet GetExpressEBill(DataSet dsSortingID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder commandText = new StringBuilder();
            // This empty DataSet is replaced by the query result before it is returned. It is
            // never returned empty from this line.
            DataSet dsResult = new DataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // Index creation and the SELECT both run on this opened connection, because
                    // the temporary table exists only there.
                    conn.Open();
                    string sortingTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsSortingID.Tables[0]);
                    commandText.Length = 0;
                    // Adds a clustered index on SortingID to the temporary table before the EXISTS
                    // lookup. The index name is built from the temporary table name.
                    commandText.AppendLine("CREATE CLUSTERED INDEX IX_" + sortingTable + " ON [" + sortingTable + "](SortingID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;
                        Tool.ExecuteNonQueryForLog(cmd);
                    }

                    commandText.Length = 0;
                    commandText.AppendLine("SELECT B.SortingID, A.WaybillCode");
                    commandText.AppendLine(" FROM KS2_ExpressEBill A");
                    commandText.AppendLine(" INNER JOIN Sorting B ON A.RetailOrderID = B.RetailOrderID");
                    // EXISTS acts as a filter, so a SortingID listed twice in the input does not
                    // duplicate output rows. A SortingID whose order has no waybill row is simply
                    // absent from the result.
                    commandText.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + sortingTable + "] CA WHERE CA.SortingID = B.SortingID)");
                    using (DbCommand cmd = db.GetSqlStringCommand(commandText.ToString()))
                    {
                        cmd.Connection = conn;
                        dsResult = db.ExecuteDataSet(cmd);

                        // Renamed so callers read the result as the KS2_ExpressEBill table.
                        dsResult.Tables[0].TableName = "KS2_ExpressEBill";
                    }

                    return dsResult;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(GetExpressEBill)", ex, commandText.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
