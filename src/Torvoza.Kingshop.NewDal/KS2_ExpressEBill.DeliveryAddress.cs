/*
 * Stores and reads the links between a stock location (a shop or a warehouse) and the waybill
 * sender addresses and branches used for electronic waybills, and gathers order data for those
 * waybills. Each method creates its own Database object and connection. Filter and edit rows
 * arrive as DataTables, which DatabaseService.DataTableToSqlTmpTable copies into a server table
 * that the SQL then joins against. Find returns its rows in a table named KS2_StockWaybillAddress,
 * which is the same table name Save and Delete read, so a caller can load, edit and send that data
 * set back. Each method logs any exception before rethrowing it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_ExpressEBill
    {
        /// <summary>
        /// 根据 入参查询
        /// dsFilter.Tables["dtStockID"]     --> StockID, StockType     * 必填      库存；
        /// dsFilter.Tables["dtBranchCode"]  --> BranchCode
        /// </summary>
        /// <param name="dsFilter"></param>
        /// <returns></returns>
        public ResultDataSet Find(DataSet dsFilter)
        {
            // Builds a dynamic query over the stored stock-to-address links. Each filter is
            // applied only when its table is present and has rows, so with neither filter every
            // link is returned.
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            ResultDataSet msgReturn = new ResultDataSet();

            try
            {
                // The connection is opened explicitly and shared by the temp-table copies and the
                // query command, so the filter tables are read on the connection that created
                // them.
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    dbConnection.Open();

                    // An empty name means "no filter", and the Length > 0 checks further down rely
                    // on that; DataTableCollection's indexer returns null for a missing name, so
                    // an absent filter table is skipped rather than throwing.
                    string tmpTableName_StockID = string.Empty;
                    string tmpTableName_BranchCode = string.Empty;

                    // 库存ID
                    if (dsFilter.Tables["dtStockID"] != null && dsFilter.Tables["dtStockID"].Rows.Count > 0)
                    {
                        // The copied table must carry StockID and StockType, because the EXISTS
                        // clause below reads both columns.
                        tmpTableName_StockID = DatabaseService.DataTableToSqlTmpTable(dbEOMS, dbConnection, dsFilter.Tables["dtStockID"]);
                    }
                    // 物流网点ID
                    if (dsFilter.Tables["dtBranchCode"] != null && dsFilter.Tables["dtBranchCode"].Rows.Count > 0)
                    {
                        // The copied table must carry a BranchCode column.
                        tmpTableName_BranchCode = DatabaseService.DataTableToSqlTmpTable(dbEOMS, dbConnection, dsFilter.Tables["dtBranchCode"]);
                    }

                    #region  查询 SQL

                    sbSql.Length = 0;
                    // StockName is the shop abbreviation when StockType is 1 and the warehouse
                    // name otherwise; StockTypeC is the matching shop or warehouse label. For
                    // example, StockType 2 with StockID W01 takes Warehouse_Na of warehouse W01.
                    sbSql.AppendLine(" SELECT S.StockID, CASE WHEN S.StockType = 1 THEN CT.Abbrev ELSE WH.Warehouse_Na END StockName, S.StockType, CASE WHEN S.StockType = 1 THEN '店铺' ELSE '仓库' END StockTypeC, S.LogisticsID, S.KSCustomer_ID, S.CpCode, S.BranchCode, B.BranchName, A.WaybillAddressID");
                    // AddressDetail joins the five address parts and reads NULL as empty text:
                    // Provice "P", City NULL, Area "A", Town NULL and Address "X" give "PAX". Save
                    // later matches addresses on this exact string.
                    sbSql.AppendLine("	  , ISNULL(A.Provice,'') + ISNULL(A.City, '') + ISNULL(A.Area, '') + ISNULL(A.Town, '') + ISNULL(A.[Address], '') AddressDetail, B.EExpressType ,C.EExpressType EExpressTypeName, KL.LogisticsName");
                    sbSql.AppendLine(" FROM KS2_WaybillAddress A ");
                    sbSql.AppendLine(" INNER JOIN KS2_WaybillBranch B ON B.KSCustomer_ID = A.KSCustomer_ID AND B.CpCode = A.CpCode AND B.BranchCode = A.BranchCode");
                    // A link is returned only when its address parts equal a waybill address of
                    // the same customer, carrier code and branch. City, Area and Town compare NULL
                    // as empty, but Provice and Address are compared directly, so a link with a
                    // NULL in either is not returned.
                    sbSql.AppendLine(" INNER JOIN KS2_StockWaybillAddress S ON A.KSCustomer_ID = S.KSCustomer_ID AND A.CpCode = S.CpCode AND A.BranchCode = S.BranchCode AND A.Provice = S.Provice");
                    sbSql.AppendLine("                                      AND ISNULL(A.City,'') = ISNULL(S.City,'') AND ISNULL(A.Area,'') = ISNULL(S.Area,'') AND ISNULL(A.Town,'') = ISNULL(S.Town,'')  AND A.Address = S.Address");
                    // A branch without an express type is labelled as type 1.
                    sbSql.AppendLine(" LEFT JOIN KS2_ExpressEBillType C ON C.ID = ISNULL(B.EExpressType,1)");
                    sbSql.AppendLine(" LEFT JOIN Warehouse WH ON S.StockID = WH.Warehouse_No AND S.StockType = 2");
                    sbSql.AppendLine(" LEFT JOIN Customer CT ON S.StockID = CT.Customer_ID AND S.StockType = 1");
                    sbSql.AppendLine(" LEFT JOIN KS2_Logistics KL ON KL.LogisticsID = S.LogisticsID");
                    // The always-true condition lets each filter below be appended with a leading
                    // AND.
                    sbSql.AppendLine(" WHERE 1 = 1");
                    if (tmpTableName_StockID.Length > 0)
                    {
                        // A link matches only when both StockID and StockType equal one filter
                        // row, so the same ID under the other stock type is excluded.
                        sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tmpTableName_StockID + "] TS WHERE S.StockID = TS.StockID AND S.StockType = TS.StockType)");
                    }
                    if (tmpTableName_BranchCode.Length > 0)
                    {
                        sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tmpTableName_BranchCode + "] TB WHERE S.BranchCode = TB.BranchCode)");
                    }
 
                    #endregion

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);
                        // Naming the result table KS2_StockWaybillAddress lets the same DataSet be
                        // passed to Save or Delete once it has been edited, because both read that
                        // table by name.
                        dsResult.Tables[0].TableName = "KS2_StockWaybillAddress";

                        msgReturn.Result = dsResult;

                        return msgReturn;
                    }
                }
            }
            catch (Exception ex)
            {
                // The log entry keeps the SQL built so far, which is empty if the failure happened
                // before the query text was assembled.
                Log.Instance.SaveLog("KS2_ExpressEBill(Find)", ex, sbSql.ToString());
                throw ex;
            }
        }


        #region 新增/修改/删除

        /// <summary>
        /// Rewrites the whole KS2_StockWaybillAddress table with the incoming rows merged over the
        /// existing ones. An entry's identity is KSCustomer_ID, StockID, StockType, CpCode,
        /// EExpressType (NULL read as 1) and LogisticsID (NULL read as empty). An incoming row
        /// replaces the stored entry with the same identity, and stored entries with no incoming
        /// match are kept.
        /// </summary>
        public Result Save(DataSet dsWaybillData)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            Result msgReturn = new Result();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    dbConnection.Open();

                    // The incoming table must have every column used below, including
                    // AddressDetail, which is the shape Find returns.
                    string tmpTableName_StockWaybillAddress = DatabaseService.DataTableToSqlTmpTable(dbEOMS, dbConnection, dsWaybillData.Tables["KS2_StockWaybillAddress"]);

                    #region  SQL
                    sbSql.Length = 0;
                    // First step: stored entries that no incoming row identifies are copied into
                    // the staging table, with AddressDetail rebuilt from their address parts, so
                    // the staging table then holds the full desired contents. For example, stored
                    // (C1, S1, 1, CP, NULL, NULL) and incoming (C1, S1, 1, CP, 1, '') count as the
                    // same entry, so only the incoming row survives.
                    sbSql.AppendLine("INSERT INTO [" + tmpTableName_StockWaybillAddress + "](StockID, StockType, LogisticsID, KSCustomer_ID, CpCode, BranchCode, WaybillAddressID,AddressDetail, EExpressType)");
                    sbSql.AppendLine("SELECT StockID, StockType, LogisticsID, KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, ISNULL(Provice,'') + ISNULL(City, '') + ISNULL(Area, '') + ISNULL(Town, '') + ISNULL([Address], '') AddressDetail, EExpressType");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress A");
                    sbSql.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM [" + tmpTableName_StockWaybillAddress + "] CA WHERE A.KSCustomer_ID = CA.KSCustomer_ID AND A.StockID = CA.StockID AND A.StockType = CA.StockType AND A.CpCode = CA.CpCode AND ISNULL(A.EExpressType,1) = ISNULL(CA.EExpressType,1) AND ISNULL(A.LogisticsID,'') = ISNULL(CA.LogisticsID,''))");
                    
                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }

                    sbSql.Length = 0;
                    // Second step: every stored row is removed and the staging rows are written
                    // back. The delete must run after the carry-over, or entries the caller did
                    // not send would be lost. Both statements run on the connection that created
                    // the staging table.
                    sbSql.AppendLine("DELETE FROM KS2_StockWaybillAddress");
                    sbSql.AppendLine("");
                    sbSql.AppendLine("INSERT INTO KS2_StockWaybillAddress(StockID, StockType, LogisticsID, KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, [Address], EExpressType)");
                    // The address parts come from the waybill address with the same customer and
                    // branch whose concatenated text equals AddressDetail, not from the staging
                    // row. A staging row with no such address is not written, and a missing
                    // EExpressType is stored as 1.
                    sbSql.AppendLine("SELECT T.StockID, T.StockType, T.LogisticsID, T.KSCustomer_ID, T.CpCode, T.BranchCode, T.WaybillAddressID, A.Provice, A.City, A.Area, A.Town, A.[Address], ISNULL(T.EExpressType,1)");
                    sbSql.AppendLine("FROM [" + tmpTableName_StockWaybillAddress + "] T");
                    sbSql.AppendLine("INNER JOIN KS2_WaybillAddress A ON A.BranchCode = T.BranchCode ");
                    sbSql.AppendLine("                                AND ISNULL(A.Provice,'') + ISNULL(A.City,'') + ISNULL(A.Area,'') + ISNULL(A.Town,'') + ISNULL(A.Address,'') = T.AddressDetail ");
                    sbSql.AppendLine("                                AND A.KSCustomer_ID = T.KSCustomer_ID");
 

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        Tool.ExecuteNonQueryForLog(dbCommand);

                        // Code 0 with this message is the success result; a failure does not
                        // return a Result but rethrows after logging.
                        msgReturn.Code = 0;
                        msgReturn.Message = "保存成功";

                        return msgReturn;
                    }
                    #endregion


                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Save)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Removes every stored entry whose identity matches an incoming row, using the same
        /// identity as Save: customer, stock ID and type, carrier code, EExpressType with NULL as
        /// 1, and LogisticsID with NULL as empty. BranchCode and the address are not compared, so
        /// an incoming row removes the matching entry whatever address that entry points to.
        /// </summary>
        public Result Delete(DataSet dsWaybillData)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            Result msgReturn = new Result();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    dbConnection.Open();

                    // Only the identity columns of the incoming table are read, so a table shaped
                    // like Find's output works here as well.
                    string tmpTableName_StockWaybillAddress = DatabaseService.DataTableToSqlTmpTable(dbEOMS, dbConnection, dsWaybillData.Tables["KS2_StockWaybillAddress"]);

                    #region  SQL
                    sbSql.Length = 0;
                    sbSql.AppendLine("DELETE KS2_StockWaybillAddress ");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress A");
                    sbSql.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + tmpTableName_StockWaybillAddress + "] CA WHERE CA.KSCustomer_ID = A.KSCustomer_ID AND CA.StockID = A.StockID AND CA.StockType = A.StockType AND ISNULL(CA.LogisticsID,'') = ISNULL(A.LogisticsID,'')");
                    sbSql.AppendLine("                 AND CA.CpCode = A.CpCode AND ISNULL(CA.EExpressType,1) = ISNULL(A.EExpressType,1))");

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        Tool.ExecuteNonQueryForLog(dbCommand);

                        msgReturn.Code = 0;
                        msgReturn.Message = "成功";

                        return msgReturn;
                    } 
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(Delete)", ex, sbSql.ToString());
                throw ex;
            }
        }

        #endregion


        #region 选择要生成面单的收货地址

        /// <summary>
        /// Reads the stored links for one stock location and carrier code, with no filter on
        /// express type, logistics or customer. All three values are sent as ANSI strings, so
        /// StockType is compared as text.
        /// </summary>
        public DataTable SelectDeliveryAddress(string stockID, string stockType, string CpCode)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT StockID, StockType, LogisticsID, KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, [Address] ");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress ");
                    sbSql.AppendLine("WHERE StockID = @StockID AND StockType = @StockType AND CpCode = @CpCode");

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbEOMS.AddInParameter(dbCommand, "StockID", DbType.AnsiString, stockID);
                        dbEOMS.AddInParameter(dbCommand, "StockType", DbType.AnsiString, stockType);
                        dbEOMS.AddInParameter(dbCommand, "CpCode", DbType.AnsiString, CpCode);

                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectDeliveryAddress)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Narrows the links to one express type and adds the branch's BrandCode. The LEFT JOIN
        /// keeps a link whose branch row is missing, with BrandCode NULL. A stored NULL express
        /// type would not equal the parameter, but rows written by Save always hold one.
        /// </summary>
        public DataTable SelectDeliveryAddress(string stockID, string stockType, string CpCode, int EExpressType)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.StockID, A.StockType, A.LogisticsID, A.KSCustomer_ID, A.CpCode, A.BranchCode, A.WaybillAddressID, A.Provice, A.City, A.Area, A.Town, A.[Address],B.BrandCode ");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress A");
                    sbSql.AppendLine("LEFT JOIN KS2_WaybillBranch B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode AND A.BranchCode = B.BranchCode");
                    sbSql.AppendLine("WHERE A.StockID = @StockID AND A.StockType = @StockType AND A.CpCode = @CpCode AND A.EExpressType = @EExpressType");

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbEOMS.AddInParameter(dbCommand, "StockID", DbType.AnsiString, stockID);
                        dbEOMS.AddInParameter(dbCommand, "StockType", DbType.AnsiString, stockType);
                        dbEOMS.AddInParameter(dbCommand, "CpCode", DbType.AnsiString, CpCode);
                        // EExpressType is sent as a 16-bit value, so the int has to fit that
                        // range.
                        dbEOMS.AddInParameter(dbCommand, "EExpressType", DbType.Int16, EExpressType);

                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectDeliveryAddress)", ex, sbSql.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 默认先取该物流，再取平台下所有物流（不匹配物流）
        /// </summary>
        /// <param name="stockID"></param>
        /// <param name="stockType"></param>
        /// <param name="CpCode"></param>
        /// <param name="EExpressType"></param>
        /// <param name="logisticsID"></param>
        /// <returns></returns>
        public DataTable SelectDeliveryAddress(string stockID, string stockType,string CpCode, int EExpressType, string logisticsID)
        {
            // Returns the links for the given logistics ID together with the links that have none.
            // Sorting LogisticsID descending, with NULL read as empty, puts the specific links
            // first. For logisticsID "L1", a row with "L1" comes before a row with NULL or empty,
            // so a caller that reads the first row gets the specific link when one exists.
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.StockID, A.StockType, A.LogisticsID, A.KSCustomer_ID, A.CpCode, A.BranchCode, A.WaybillAddressID, A.Provice, A.City, A.Area, A.Town, A.[Address],B.BrandCode ");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress A");
                    sbSql.AppendLine("LEFT JOIN KS2_WaybillBranch B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode AND A.BranchCode = B.BranchCode");
                    sbSql.AppendLine("WHERE A.StockID = @StockID AND A.StockType = @StockType AND A.CpCode = @CpCode AND A.EExpressType = @EExpressType");
                    sbSql.AppendLine("      AND (ISNULL(A.LogisticsID,'') = @LogisticsID OR ISNULL(A.LogisticsID,'') = '')");
                    sbSql.AppendLine("ORDER BY ISNULL(A.LogisticsID,'') DESC");

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbEOMS.AddInParameter(dbCommand, "StockID", DbType.AnsiString, stockID);
                        dbEOMS.AddInParameter(dbCommand, "StockType", DbType.AnsiString, stockType);
                        dbEOMS.AddInParameter(dbCommand, "CpCode", DbType.AnsiString, CpCode);
                        dbEOMS.AddInParameter(dbCommand, "EExpressType", DbType.Int16, EExpressType);
                        dbEOMS.AddInParameter(dbCommand, "LogisticsID", DbType.AnsiString, logisticsID);

                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectDeliveryAddress)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Covers the same scope as the express-type overload, but is limited to one customer and
        /// returns the branch name instead of the brand code.
        /// </summary>
        public DataTable SelectDeliveryAddress(string ksCustomer_ID,string stockID, string stockType, string CpCode, int EExpressType)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.StockID, A.StockType, A.LogisticsID, A.KSCustomer_ID, A.CpCode, A.BranchCode, A.WaybillAddressID, A.Provice, A.City, A.Area, A.Town, A.[Address], B.BranchName ");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress A");
                    sbSql.AppendLine("LEFT JOIN KS2_WaybillBranch B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode AND A.BranchCode = B.BranchCode");
                    sbSql.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.StockID = @StockID AND A.StockType = @StockType AND A.CpCode = @CpCode AND A.EExpressType = @EExpressType");

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbEOMS.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbEOMS.AddInParameter(dbCommand, "StockID", DbType.AnsiString, stockID);
                        dbEOMS.AddInParameter(dbCommand, "StockType", DbType.AnsiString, stockType);
                        dbEOMS.AddInParameter(dbCommand, "CpCode", DbType.AnsiString, CpCode);
                        dbEOMS.AddInParameter(dbCommand, "EExpressType", DbType.Int16, EExpressType);

                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectDeliveryAddress)", ex, sbSql.ToString());
                throw ex;
            }
        }

        public DataTable SelectDeliveryAddress(string ksCustomer_ID, string stockID, string stockType, string CpCode, int EExpressType, string logisticsID)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    sbSql.Length = 0;
                    // The first part returns this customer's links for the stock, carrier code,
                    // express type and logistics ID, or links with no logistics ID. It adds the
                    // branch's account, shop, brand and original branch code.
                    sbSql.AppendLine("SELECT A.StockID, A.StockType, A.LogisticsID, A.KSCustomer_ID, A.CpCode, A.BranchCode, A.WaybillAddressID, A.Provice, A.City, A.Area, A.Town, A.[Address], B.BranchName,B.AccountID,B.ShopID,B.BrandCode,B.OriginalBranchCode");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress A");
                    sbSql.AppendLine("LEFT JOIN KS2_WaybillBranch B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode AND A.BranchCode = B.BranchCode");
                    sbSql.AppendLine("WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.StockID = @StockID AND A.StockType = @StockType AND A.CpCode = @CpCode AND A.EExpressType = @EExpressType AND (ISNULL(A.LogisticsID,'') = @LogisticsID OR ISNULL(A.LogisticsID,'') = '')");

                    sbSql.AppendLine("UNION ALL");
                    // The second part adds one more matching row taken from any customer, so the
                    // result is not empty when only another customer has configured this stock.
                    // The query does not fix which row this is, and it can repeat a row the first
                    // part already returned.
                    sbSql.AppendLine("SELECT TOP 1 A.StockID, A.StockType, A.LogisticsID, A.KSCustomer_ID, A.CpCode, A.BranchCode, A.WaybillAddressID, A.Provice, A.City, A.Area, A.Town, A.[Address], B.BranchName,B.AccountID,B.ShopID,B.BrandCode,B.OriginalBranchCode");
                    sbSql.AppendLine("FROM KS2_StockWaybillAddress A");
                    sbSql.AppendLine("LEFT JOIN KS2_WaybillBranch B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode AND A.BranchCode = B.BranchCode");
                    sbSql.AppendLine("WHERE A.StockID = @StockID AND A.StockType = @StockType AND A.CpCode = @CpCode AND A.EExpressType = @EExpressType");
                    sbSql.AppendLine("      AND (ISNULL(A.LogisticsID,'') = @LogisticsID OR ISNULL(A.LogisticsID,'') = '')");
                    // This ORDER BY sorts the combined result. LogisticsID is compared without
                    // ISNULL, and SQL Server sorts NULL lowest, so descending order puts rows with
                    // a specific logistics ID first and rows with NULL last.
                    sbSql.AppendLine("ORDER BY A.LogisticsID DESC");

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbEOMS.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        dbEOMS.AddInParameter(dbCommand, "StockID", DbType.AnsiString, stockID);
                        dbEOMS.AddInParameter(dbCommand, "StockType", DbType.AnsiString, stockType);
                        dbEOMS.AddInParameter(dbCommand, "CpCode", DbType.AnsiString, CpCode);
                        dbEOMS.AddInParameter(dbCommand, "EExpressType", DbType.Int16, EExpressType);
                        dbEOMS.AddInParameter(dbCommand, "LogisticsID", DbType.AnsiString, logisticsID);

                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectDeliveryAddress)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns every waybill address registered under the branch code, across all customers and
        /// carrier codes, with its branch details. The LEFT JOIN leaves the branch columns NULL
        /// when no branch row matches.
        /// </summary>
        public DataTable GetAddressByBranchCode(string branchCode)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.KSCustomer_ID,A.CpCode,A.BranchCode,A.WaybillAddressID,A.Provice,A.City,A.Area,A.Town,A.[Address], B.BranchName,B.BrandCode,B.AccountID,B.ShopID,B.OriginalBranchCode");
                    sbSql.AppendLine("FROM KS2_WaybillAddress A");
                    sbSql.AppendLine("LEFT JOIN KS2_WaybillBranch B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode AND A.BranchCode = B.BranchCode");
                    sbSql.AppendLine("WHERE A.BranchCode = @BranchCode");

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbEOMS.AddInParameter(dbCommand, "BranchCode", DbType.AnsiString, branchCode);

                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(GetAddressByBranchCode)", ex, sbSql.ToString());
                throw ex;
            }
        }
        #endregion


        #region 查询订单可打印的运单信息

        /// <summary>
        /// 根据订单号查询运单信息
        /// </summary>
        /// <param name="orderTable"></param>
        /// <returns></returns>
        public DataTable SelectExpressInfoByOrderID(DataTable orderTable)
        {
            // Gathers, for each order in orderTable, the data needed to request an electronic
            // waybill: receiver, sender taken from the customer record, payment, carrier codes and
            // order channel. The rows are first written into a new table by SELECT INTO and then
            // read back in full. orderTable must contain RetailOrderID.
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            DbCommand dbCommand;

            // SELECT INTO creates its target table, so the query needs a name not yet in use; a
            // fresh one is requested before the query runs.
            string tmpTableName = DatabaseService.NewTempTableName();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    string tmpTableName_Order = DatabaseService.DataTableToSqlTmpTable(dbEOMS, dbConnection, orderTable);

                    #region  获取电子面单需要的信息
                    sbSql.Length = 0;
                    // DISTINCT collapses duplicate rows produced by the LEFT JOIN to
                    // KS2_ExpressEBill. An order whose waybill rows have different KSCustomer_ID
                    // values still yields one row per distinct value. OrderChannelsType prefers
                    // the platform's setting for the order's express type, with NULL read as 0,
                    // and falls back to the platform default.
                    sbSql.AppendLine("SELECT DISTINCT A.RetailOrderID,A.KSCustomer_ID AS OrderKSCustomer_ID,E.KSCustomer_ID, DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID, A.PlatformID,A.LogisticsID,A.Warehouse_No,A.Customer_id,c.PlatformCode,ISNULL(GT.OrderChannelsType,G.OrderChannelsType) OrderChannelsType,A.ReceiverName,A.ReceiverMobile,A.ReceiverPhone");
                    // JDCpCode takes the carrier code configured for the logistics company under
                    // the order's express type, where NULL or 0 is read as type 1, and otherwise
                    // takes the logistics company's own JDCpCode.
                    sbSql.AppendLine(",ISNULL(CE.CpCode,B.JDCpCode) JDCpCode,B.JDSFType, A.LogisticsProductCode, B.ProductCode");
                    // The region ID columns start as empty VARCHAR(20) text, so they exist in the
                    // result with a fixed type and width.
                    sbSql.AppendLine(",CONVERT(VARCHAR(20),'') ReceiverStateID,CONVERT(VARCHAR(20),'') ReceiverCityID,CONVERT(VARCHAR(20),'') ReceiverDistrictID");
                    sbSql.AppendLine(",A.ReceiverState, A.ReceiverCity,A.ReceiverDistrict,A.ReceiverStreet,A.ReceiverAddress");
                    sbSql.AppendLine(",CONVERT(VARCHAR(20),'') SendStateID,CONVERT(VARCHAR(20),'') SendCityID,CONVERT(VARCHAR(20),'') SendDistrictID,KC.SendPerson,KC.SendMobile,KC.SendPhone,KC.SendZip,KC.SendAddress");
                    sbSql.AppendLine(",A.PaymentTypeID,A.PaymentAmount,A.[IsInsurance],A.CodPaymentAmount");
                    sbSql.AppendLine(" ,A.ReceiverMobileEncrypt,A.ReceiverNameEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                    sbSql.AppendLine(" ,A.OldEOrderID, A.Manual_ID, A.DeliveryToDoor");
                    // AccessThridPartType is the first KS2_Options value under that key for the
                    // order's customer, or '0' when there is none.
                    sbSql.AppendLine(" ,ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                    sbSql.AppendLine(" , A.oaid");
                    sbSql.AppendLine(" , ISNULL(A.IsManual, 0) IsManual");
                    sbSql.AppendLine("INTO " + tmpTableName);
                    // NOLOCK reads the orders without taking shared locks.
                    sbSql.AppendLine("FROM KS2_RetailOrder A WITH(NOLOCK) ");
                    sbSql.AppendLine("INNER JOIN KS2_Platform G ON G.ID = A.PlatformID");
                    sbSql.AppendLine(" LEFT JOIN KS2_PlatformChannelsType GT ON G.ID=GT.PlatformID AND ISNULL(A.EExpressType,0)=GT.EExpressType");
                    // The inner joins keep only orders listed in orderTable whose PlatformID has a
                    // KS2_Platform row.
                    sbSql.AppendLine("INNER JOIN "+tmpTableName_Order+" K ON A.RetailOrderID = K.RetailOrderID ");
                    sbSql.AppendLine("LEFT JOIN KS2_ExpressEBill E ON A.RetailOrderID = E.RetailOrderID");
                    sbSql.AppendLine("LEFT JOIN KS2_Customer KC ON KC.KSCustomer_ID = A.KSCustomer_ID");
                    sbSql.AppendLine("LEFT JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                    sbSql.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON B.LogisticsID = CE.LogisticsID AND CE.EExpressType=CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END");
                    // This join is fixed to platform 2, so PlatformCode is that platform's code
                    // for the logistics company, whatever the order's own platform is.
                    sbSql.AppendLine("LEFT JOIN KS2_LogisticsAdd C ON B.LogisticsID = C.LogisticsID AND C.PlatformID = 2");
                    #endregion

                    using (dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCommand.Connection = dbConnection;
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }

                    sbSql.Clear();
                    sbSql.AppendLine("SELECT * FROM "+tmpTableName);
                    using (dbCommand = dbEOMS.GetSqlStringCommand(sbSql.ToString()))
                    {
                        DataSet dsResult = dbEOMS.ExecuteDataSet(dbCommand);

                        return dsResult.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectExpressInfoByOrderID)", ex, sbSql.ToString());
                throw ex;
            }
        }

        #endregion

        /// <summary>
        /// Runs the given SQL as a non-query on a new connection and returns whatever
        /// Tool.ExecuteNonQueryForLog reports for it.
        /// </summary>
        public int ExecuteSqlString(string sql)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(sql))
                    {
                        dbCommand.Connection = dbConnection;
                        return Tool.ExecuteNonQueryForLog(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(ExecuteSqlString)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Copies area codes from dt into KS2_Area.JDID by matching names. dt must supply areaId,
        /// areaName and level columns. Both UPDATE statements are sent as a single command.
        /// </summary>
        public int UpdateJDID(DataTable dt)
        {
            Database dbEOMS = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            try
            {
                using (DbConnection dbConnection = dbEOMS.CreateConnection())
                {
                    string tmpTableName = DatabaseService.DataTableToSqlTmpTable(dbEOMS, dbConnection, dt);


                    // The first statement maps Type 3 areas to level-1 entries, and the second
                    // maps all other types to level-2 or level-3 entries. Names match when either
                    // one contains the other, so KS2_Area name "Hubei Province" and areaName
                    // "Hubei" match.
                    string Sql = "UPDATE A SET JDID =B.areaId FROM KS2_Area A INNER JOIN " + tmpTableName + " B ON A.Type=3 AND B.level=1 AND (A.name like '%'+ B.areaName +'%' OR B.areaName like '%'+ A.name +'%') "
                        + " UPDATE A SET JDID =B.areaId FROM KS2_Area A INNER JOIN " + tmpTableName + " B ON A.Type<>3 AND B.level IN (2,3) AND (A.name like '%'+ B.areaName +'%' OR B.areaName like '%'+ A.name +'%') ";

                    using (DbCommand dbCommand = dbEOMS.GetSqlStringCommand(Sql))
                    {
                        dbCommand.Connection = dbConnection;
                        return Tool.ExecuteNonQueryForLog(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(ExecuteSqlString)", ex, sbSql.ToString());
                throw ex;
            }
        }

    }
}
