/*
 * Reads and writes electronic waybill data for retail orders by sending SQL text over a connection
 * obtained from DatabaseService. Lookups that take a DataSet of order IDs copy its first table
 * into a generated table on the open connection, index it on RetailOrderID, and filter with EXISTS
 * against it; single-key lookups bind a parameter instead. The save methods copy the branch and
 * address tables the same way, then send one batch that deletes the customer's stored rows and
 * inserts the incoming ones. GetExpressEBillData first builds a per-user rights table through
 * GetRightCustAndWare on the same open connection and then reads it. Failures are logged with the
 * SQL text held at that moment and rethrown.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using System.Text;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 数据访问类:KS2_ExpressEBill
    /// </summary>
    public partial class KS2_ExpressEBill
    {
        /// <summary>
        /// 根据订单ID获取物流单信息
        /// </summary>
        /// <param name="dsRetailOrderID">DataSet(KSCustomer_ID|RetailOrderID)</param>
        /// <returns></returns>
        public DataSet GetExpressEBillByRetailOrderID(DataSet dsRetailOrderID)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    #region 策略处理
                    conn.Open();
                    // Copies the caller's first table into a table on this open connection and
                    // returns that table's name. The name is spliced in brackets into the index
                    // statement and the select, so both must run on conn while it is still open.
                    string sRetailOrderID = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRetailOrderID.Tables[0]);
                    strSql.Length = 0;
                    // Builds a clustered index on RetailOrderID so the EXISTS probe below can seek
                    // rather than scan. The index name is derived from the table name, so a table
                    // named T1 gets index IX_T1.
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + sRetailOrderID + " ON [" + sRetailOrderID + "](RetailOrderID)");
                    using (dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // The index is created before the select is built and run, so the select
                        // can use it.
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }
                    #endregion

                    // Setting Length to zero empties the builder for reuse; without it the index
                    // statement would be sent again ahead of the select.
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.RetailOrderID, A.WaybillCode");
                    // WITH(NOLOCK) reads without shared locks, so rows from uncommitted
                    // transactions may be returned.
                    strSql.AppendLine(" FROM KS2_ExpressEBill A WITH(NOLOCK)");
                    // EXISTS returns each waybill row at most once, even when an order ID appears
                    // twice in the input table; orders without a waybill simply have no row.
                    strSql.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + sRetailOrderID + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");

                    using (dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        ds = db.ExecuteDataSet(dbCommand);
                        // Renames the default first table so callers can find it by the name
                        // KS2_ExpressEBill.
                        ds.Tables[0].TableName = "KS2_ExpressEBill";
                    }
                    // Returning inside the using block disposes the connection after the DataSet
                    // has been filled.
                    return ds;
                }
            }
            catch (Exception ex)
            {
                // The logged SQL is whatever the builder held when the error occurred; it is empty
                // if opening the connection or copying the input table failed.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill.GetExpressEBillByRetailOrderID(DataSet dsRetailOrderID)", ex, strSql.ToString());
                throw ex;
            }

        }
        /// <summary>
        /// 菜鸟2.0打印参数
        /// </summary>
        /// <param name="dsRetailOrderID"></param>
        /// <returns></returns>
        public DataSet GetCaiNiaoPrintParameter(DataSet dsRetailOrderID)
        {
            // Empty arguments make GetPrintParameterCommon fall back to platform "1" and channel
            // option "KS2_EExpressNo".
            return GetPrintParameterCommon(dsRetailOrderID, string.Empty, string.Empty);
        }
        public DataSet GetPrintParameterCommon(DataSet dsRetailOrderID, string sPlatformID, string sChannelOptionsName)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DataSet ds = new DataSet();
            // Blank or whitespace arguments are replaced, so the credential lookup further down
            // always receives a platform ID and a channel option name.
            if (string.IsNullOrWhiteSpace(sPlatformID)) sPlatformID = "1";
            if (string.IsNullOrWhiteSpace(sChannelOptionsName)) sChannelOptionsName = "KS2_EExpressNo";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    #region 策略处理
                    conn.Open();
                    // Same preparation as GetExpressEBillByRetailOrderID: the ID table is copied
                    // to the connection and indexed before the main query runs.
                    string sRetailOrderID = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRetailOrderID.Tables[0]);
                    // Clear has the same effect as setting Length to zero in the other methods.
                    strSql.Clear();
                    strSql.AppendLine("CREATE CLUSTERED INDEX IX_" + sRetailOrderID + " ON [" + sRetailOrderID + "](RetailOrderID)");
                    using (dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }
                    #endregion

                    strSql.Clear();
                    strSql.AppendLine("SELECT A.RetailOrderID ");
                    // The scalar function is evaluated once for each returned row.
                    strSql.AppendLine("    , dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID");
                    // A code from KS2_LogisticsEExpressAdd for this logistics company and type
                    // takes precedence. When the LEFT JOIN finds no match, the code stored on the
                    // waybill row is used.
                    strSql.AppendLine("    , ISNULL(CE.CpCode,C.CpCode) CpCode");
                    // AppKey and RealUserId are replaced after the query by values from the
                    // per-customer credential lookup, so the values selected here do not reach the
                    // caller when rows exist.
                    strSql.AppendLine("    , B.AppKey, B.AppSecret, B.SessionKey");
                    strSql.AppendLine("    , B.RealUserId"); // 授权人
                    strSql.AppendLine("    , C.ShortAddress");
                    strSql.AppendLine("    , C.WaybillCode");
                    strSql.AppendLine("    , C.PrintConfig");
                    strSql.AppendLine("    , C.ShippingBranchCode"); // 网点编码
                    strSql.AppendLine("    , C.ShippingBranchName"); // 网点简称
                    strSql.AppendLine("    , C.PackageCenterCode"); // 集包地代码
                    strSql.AppendLine("    , C.PackageCenterName"); // 集包地别名
                    // The customer ID on the waybill row takes precedence over the order's; this
                    // column drives the per-customer credential loop below.
                    strSql.AppendLine("    , ISNULL(C.KSCustomer_ID, A.KSCustomer_ID) KSCustomer_ID");
                    strSql.AppendLine("    , E.SettingJson");
                    strSql.AppendLine("    , C.PrintData");
                    strSql.AppendLine("    , E.CustomAreaTemplateID"); // 自定义内容区域的模板ID
                    // MAX picks one URL when several templates match and yields NULL when none
                    // match. This subquery compares the raw EExpressType with NULL treated as 0,
                    // while the joins below map NULL or 0 to 1. An order with type NULL therefore
                    // looks for templates of type 0 but print settings of type 1.
                    strSql.AppendLine("    , (SELECT MAX(CA.TemplateUrl) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = Isnull(CE.CpCode,C.CpCode) AND CA.EExpressType=ISNULL(A.EExpressType,0) AND ISNULL(CE.TemplateType,0)=ISNULL(CA.TemplateType,0)) TemplateUrl");
                    strSql.AppendLine("    , ISNULL(A.IsManual, 0) IsManual"); // 是否淘宝手工单标记
                    // The three inner joins drop any order that lacks a customer row, a waybill
                    // row or a logistics row, so the result can have fewer rows than the input
                    // IDs.
                    strSql.AppendLine(" FROM KS2_RetailOrder A WITH(NOLOCK)");
                    strSql.AppendLine(" INNER JOIN KS2_Customer B WITH(NOLOCK) ON A.KSCustomer_ID = B.KSCustomer_ID");
                    strSql.AppendLine(" INNER JOIN KS2_ExpressEBill C WITH(NOLOCK) ON A.RetailOrderID = C.RetailOrderID");
                    strSql.AppendLine(" INNER JOIN KS2_Logistics D WITH(NOLOCK) ON A.LogisticsID = D.LogisticsID");
                    // The CASE maps a NULL or 0 type to 1, so type NULL joins CE.EExpressType = 1
                    // and type 3 joins 3. This join carries no NOLOCK hint.
                    strSql.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON D.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END=CE.EExpressType");
                    // A print setting must match the logistics ID, the same mapped type, and CE's
                    // template type with NULL counted as 0. When CE has no match its TemplateType
                    // is NULL, so only settings whose TemplateType is NULL or 0 join.
                    strSql.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting E WITH(NOLOCK) ON A.LogisticsID = E.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END=E.EExpressType AND ISNULL(CE.TemplateType,0)=ISNULL(E.TemplateType,0)");
                    strSql.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + sRetailOrderID + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");

                    using (dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        ds = db.ExecuteDataSet(dbCommand);
                        ds.Tables[0].TableName = "KS2_ExpressEBill";
                    }

                    // With no rows, no credential lookups are made and the empty table is
                    // returned.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        // One KS2_Customer instance serves every lookup in the loop.
                        KS2_Customer ctm= new KS2_Customer();
                        DataView _dvCustomer = new DataView(ds.Tables[0]);
                        // ToTable(true, ...) returns distinct KSCustomer_ID values, so the lookup
                        // runs once per customer rather than once per order. Five orders from two
                        // customers make two calls.
                        DataTable _dtCustomer = _dvCustomer.ToTable(true, new string[] { "KSCustomer_ID" });
                        foreach (DataRow dr in _dtCustomer.Rows)
                        {
                            string KSCustomer_ID = dr["KSCustomer_ID"].ToString().Trim();
                            string sSessionKey = string.Empty;
                            string sAppKey = string.Empty;
                            // Both strings start empty and are filled through ref. Whatever the
                            // lookup leaves in them, including empty strings, is written into the
                            // rows below.
                            ctm.GetWaybillAppKeyCommon(KSCustomer_ID, ref sSessionKey, ref sAppKey, sPlatformID, sChannelOptionsName);
                            // The filter compares the column with the trimmed ID as a quoted
                            // literal. This finds every row of that customer whose stored value
                            // equals the trimmed text.
                            DataRow[] rows = ds.Tables[0].Select(string.Format("KSCustomer_ID='{0}'", KSCustomer_ID));
                            foreach (DataRow r in rows)
                            {
                                // The session key goes into the RealUserId column, and AppKey is
                                // overwritten. Callers therefore see the looked-up values, not the
                                // KS2_Customer columns selected in SQL.
                                r["RealUserId"] = sSessionKey;
                                r["AppKey"] = sAppKey;
                            }
                        }
                    }

                    return ds;
                }
            }
            catch (Exception ex)
            {
                // The log label names both the public entry point and the shared method, because
                // either call can reach this handler.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill.GetCaiNiaoPrintParameter -> GetPrintParameterCommon(DataSet dsRetailOrderID, string sPlatformID, string sChannelOptionsName)", ex, strSql.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public DataSet GetExpressEBill(string RetailOrderID)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.RetailOrderID ");
                    strSql.AppendLine("    , A.ShortAddress");
                    strSql.AppendLine("    , A.WaybillCode");
                    strSql.AppendLine("    , A.PrintConfig");
                    strSql.AppendLine("    , A.ShippingBranchCode"); // 网点编码
                    strSql.AppendLine("    , A.ShippingBranchName"); // 网点简称
                    strSql.AppendLine("    , A.PackageCenterCode"); // 集包地代码
                    strSql.AppendLine("    , A.PackageCenterName"); // 集包地别名
                    strSql.AppendLine(" FROM KS2_ExpressEBill A WITH(NOLOCK)");
                    // The single order ID is bound as a parameter, so no generated table or index
                    // is needed here.
                    strSql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");

                    using (dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // DbType.AnsiString sends the value as a non-Unicode string.
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        ds = db.ExecuteDataSet(dbCommand);
                        ds.Tables[0].TableName = "KS2_ExpressEBill";
                    }

                    // An order without a waybill row gives an empty KS2_ExpressEBill table, not
                    // null.
                    return ds;
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill.GetExpressEBill(string RetailOrderID)", ex, strSql.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// 得到一个对象实体
        /// </summary>
        public DataSet GetExpressEBillByExpressNo(string ExpressNo)
        {
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            DataSet ds = new DataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    strSql.Length = 0;
                    strSql.AppendLine("SELECT A.RetailOrderID ");
                    strSql.AppendLine("    , A.ShortAddress");
                    strSql.AppendLine("    , A.WaybillCode");
                    strSql.AppendLine("    , A.PrintConfig");
                    strSql.AppendLine("    , A.ShippingBranchCode"); // 网点编码
                    strSql.AppendLine("    , A.ShippingBranchName"); // 网点简称
                    strSql.AppendLine("    , A.PackageCenterCode"); // 集包地代码
                    strSql.AppendLine("    , A.PackageCenterName"); // 集包地别名
                    strSql.AppendLine(" FROM KS2_ExpressEBill A WITH(NOLOCK)");
                    // Returns the same columns as GetExpressEBill, keyed on the waybill code. If
                    // the code is stored on several rows, all of them are returned.
                    strSql.AppendLine(" WHERE A.WaybillCode = @WaybillCode");

                    using (dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // The ExpressNo argument is bound to the @WaybillCode parameter.
                        db.AddInParameter(dbCommand, "WaybillCode", DbType.AnsiString, ExpressNo);
                        ds = db.ExecuteDataSet(dbCommand);
                        ds.Tables[0].TableName = "KS2_ExpressEBill";
                    }

                    return ds;
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill.GetExpressEBillByExpressNo(string ExpressNo)", ex, strSql.ToString());
                throw ex;
            }

        }


        /// <summary>
        /// 获取网点设置和地址库数据
        /// </summary>
        public DataSet GetWaybillBranchAndAddress()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                strSql.Length = 0;
                // TOP 0 returns only the column schema, so both tables come back empty. Their
                // names match the tables that the save methods read by name.
                strSql.AppendLine("SELECT TOP 0 *");
                strSql.AppendLine("FROM KS2_WaybillBranch A ");
                strSql.AppendLine("");
                strSql.AppendLine("SELECT  TOP 0 *");
                strSql.AppendLine("FROM KS2_WaybillAddress A");

                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        DataSet dsRet = DatabaseService.ExecuteDataSetWithKey(dbCommand);
                        // Names are assigned by position, following the order of the two SELECT
                        // statements in the batch.
                        dsRet.Tables[0].TableName = "KS2_WaybillBranch";
                        dsRet.Tables[1].TableName = "KS2_WaybillAddress";

                        return dsRet;
                    }
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(GetWaybillBranchAndAddress)", ex, strSql.ToString());
                throw ex;
            }

        }


        /// <summary>
        /// 保存网点数据
        /// </summary>
        /// <param name="dsWayBillData"></param>
        /// <returns></returns>
        public DataSet SaveWaybillBranchAndAddress(DataSet dsWayBillData)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Customer ID and CpCode are read from the first branch row only. An empty
                    // branch table fails here with an index error, which is logged and rethrown.
                    string sSellerID = dsWayBillData.Tables["KS2_WaybillBranch"].Rows[0]["KSCustomer_ID"].ToString();
                    string sCpCode = dsWayBillData.Tables["KS2_WaybillBranch"].Rows[0]["CpCode"].ToString();
                    // Counts the distinct CpCode values. Rows with codes A, A and B give 2, so
                    // isMutile is true.
                    bool isMutile = dsWayBillData.Tables["KS2_WaybillBranch"].DefaultView.ToTable(true, new string[] { "CpCode" }).Rows.Count > 1;
                    // Both incoming tables are copied on the same open connection that later runs
                    // the delete-and-insert batch which reads them.
                    string sTmpBranch = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWayBillData.Tables["KS2_WaybillBranch"]);
                    string sTmpAddress = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWayBillData.Tables["KS2_WaybillAddress"]);

                    strSql.Length = 0;
                    // With a single CpCode, only that code's rows for the customer are deleted.
                    // With several codes, all of the customer's rows are deleted, including codes
                    // absent from the input.
                    strSql.AppendLine("DELETE FROM KS2_WaybillBranch WHERE KSCustomer_ID = @KSCustomer_ID  ");
                    if (!isMutile)
                        strSql.AppendLine("     AND CpCode = @CpCode ");
                    // Every temp-table row is inserted, including any row whose KSCustomer_ID
                    // differs from the first row's.
                    strSql.AppendLine("INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode, BranchName, Quantity, AllocatedQty, EExpressType,BrandCode, ShopID, AccountID,OriginalBranchCode)");
                    strSql.AppendLine("SELECT T.KSCustomer_ID, T.CpCode, T.BranchCode, T.BranchName, T.Quantity, T.AllocatedQty, T.EExpressType,T.BrandCode, T.ShopID, T.AccountID,T.OriginalBranchCode");
                    strSql.AppendLine("FROM [" + sTmpBranch + "] T");

                    strSql.AppendLine("");
                    // Addresses follow the same delete rule as branches, so the two tables stay
                    // scoped to the same customer and codes.
                    strSql.AppendLine("DELETE FROM KS2_WaybillAddress WHERE KSCustomer_ID = @KSCustomer_ID ");
                    if (!isMutile)
                        strSql.AppendLine("     AND CpCode = @CpCode ");
                    strSql.AppendLine("INSERT INTO KS2_WaybillAddress (KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, [Address])");
                    strSql.AppendLine("SELECT T.KSCustomer_ID, T.CpCode, T.BranchCode, T.WaybillAddressID, T.Provice, T.City, T.Area, T.Town, T.[Address] ");
                    strSql.AppendLine("FROM [" + sTmpAddress + "] T");

                    // Both DELETE and INSERT pairs are sent as one command over the connection
                    // that holds the temp tables.
                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "KSCustomer_ID", System.Data.DbType.AnsiString, sSellerID);
                        // CpCode is always bound, even when isMutile removed its uses from the
                        // SQL.
                        db.AddInParameter(dbCommand, "CpCode", System.Data.DbType.AnsiString, sCpCode);
                        return DatabaseService.ExecuteDataSetWithKey(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(SaveWaybillBranchAndAddress)", ex, strSql.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// 保存网点数据
        /// </summary>
        /// <param name="dsWayBillData"></param>
        /// <returns></returns>
        public DataSet SaveWaybillBranchAndAddressForNotBranchCode(DataSet dsWayBillData)
        {
            // Works like SaveWaybillBranchAndAddress, but first tries to reuse branch codes
            // already stored for matching addresses before replacing the rows.
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string sSellerID = dsWayBillData.Tables["KS2_WaybillBranch"].Rows[0]["KSCustomer_ID"].ToString();
                    string sCpCode = dsWayBillData.Tables["KS2_WaybillBranch"].Rows[0]["CpCode"].ToString();
                    bool isMutile = dsWayBillData.Tables["KS2_WaybillBranch"].DefaultView.ToTable(true, new string[] { "CpCode" }).Rows.Count > 1;
                    string sTmpBranch = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWayBillData.Tables["KS2_WaybillBranch"]);
                    string sTmpAddress = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWayBillData.Tables["KS2_WaybillAddress"]);

                    // A fresh name for the mapping table that the SELECT INTO below creates.
                    string sTmpUpdateAddressBranchCode = DatabaseService.NewTempTableName();
                    strSql.Clear();
                    // Builds one mapping row per incoming branch row, pairing its old code with a
                    // new one. The new code is the non-empty BranchCode of a stored address with
                    // the same customer and CpCode whose province, city, area, town and address
                    // text match an incoming address of that branch. That address's stored branch
                    // must also share the incoming OriginalBranchCode, with NULL counted as empty.
                    // If nothing matches, the incoming code is kept.
                    strSql.AppendLine("SELECT B.BranchCode OLD_BranchCode");
                    strSql.AppendLine(",ISNULL((");
                    // TOP 1 has no ORDER BY, so when several stored addresses match, an
                    // unspecified one supplies the code.
                    strSql.AppendLine("    SELECT TOP 1 CA.BranchCode");
                    strSql.AppendLine("    FROM KS2_WaybillAddress CA");
                    strSql.AppendLine("    INNER JOIN KS2_WaybillBranch CB ON CA.BranchCode = CB.BranchCode AND CA.KSCustomer_ID = CB.KSCustomer_ID AND CA.CpCode = CB.CpCode");
                    strSql.AppendLine("    INNER JOIN [" + sTmpAddress + "] A ON A.BranchCode = B.BranchCode AND A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode");
                    strSql.AppendLine("      AND CA.KSCustomer_ID = A.KSCustomer_ID AND CA.CpCode = A.CpCode");
                    strSql.AppendLine("      AND ISNULL(A.Provice,'') = ISNULL(CA.Provice,'')");
                    strSql.AppendLine("      AND ISNULL(A.City,'') = ISNULL(CA.City,'')");
                    strSql.AppendLine("      AND ISNULL(A.Area,'') = ISNULL(CA.Area,'')");
                    strSql.AppendLine("      AND ISNULL(A.Town,'') = ISNULL(CA.Town,'')");
                    strSql.AppendLine("      AND ISNULL(A.Address,'') = ISNULL(CA.Address,'')");
                    strSql.AppendLine("    WHERE 1=1");
                    strSql.AppendLine("      AND ISNULL(B.OriginalBranchCode,'') = ISNULL(CB.OriginalBranchCode,'')");
                    strSql.AppendLine("      AND CA.BranchCode <> ''");
                    strSql.AppendLine("      AND CB.BranchCode <> ''");
                    // For example, an incoming branch with code '' and address X gives OLD '' and
                    // NEW 'B1' when a stored branch 'B1' with the same original code already holds
                    // address X.
                    strSql.AppendLine("),B.BranchCode) NEW_BranchCode");
                    strSql.AppendLine(",B.KSCustomer_ID,B.CpCode");
                    strSql.AppendLine("INTO [" + sTmpUpdateAddressBranchCode + "]");
                    strSql.AppendLine("FROM [" + sTmpBranch + "] B ");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // Runs directly with ExecuteNonQuery rather than through
                        // Tool.ExecuteNonQueryForLog, on the same connection that holds the temp
                        // tables.
                        dbCommand.ExecuteNonQuery();
                    }

                    strSql.Clear();
                    // Both temp tables are remapped from the separate mapping table, which these
                    // updates do not change. Address rows therefore still point to their branch
                    // after its code changes.
                    strSql.AppendLine("UPDATE A");
                    strSql.AppendLine("SET A.BranchCode = B.NEW_BranchCode");
                    strSql.AppendLine("FROM [" + sTmpAddress + "] A");
                    strSql.AppendLine("INNER JOIN [" + sTmpUpdateAddressBranchCode + "] B ON A.BranchCode = B.OLD_BranchCode AND A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode");

                    strSql.AppendLine("UPDATE A");
                    strSql.AppendLine("SET A.BranchCode = B.NEW_BranchCode");
                    strSql.AppendLine("FROM [" + sTmpBranch + "] A");
                    strSql.AppendLine("INNER JOIN [" + sTmpUpdateAddressBranchCode + "] B ON A.BranchCode = B.OLD_BranchCode AND A.KSCustomer_ID = B.KSCustomer_ID AND A.CpCode = B.CpCode");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.ExecuteNonQuery();
                    }

                    // From here the batch matches SaveWaybillBranchAndAddress, but it inserts the
                    // remapped branch codes.
                    strSql.Length = 0;
                    strSql.AppendLine("DELETE FROM KS2_WaybillBranch WHERE KSCustomer_ID = @KSCustomer_ID  ");
                    if (!isMutile)
                        strSql.AppendLine("     AND CpCode = @CpCode ");
                    strSql.AppendLine("INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode, BranchName, Quantity, AllocatedQty, EExpressType,BrandCode, ShopID, AccountID,OriginalBranchCode)");
                    strSql.AppendLine("SELECT T.KSCustomer_ID, T.CpCode, T.BranchCode, T.BranchName, T.Quantity, T.AllocatedQty, T.EExpressType,T.BrandCode, T.ShopID, T.AccountID,T.OriginalBranchCode");
                    strSql.AppendLine("FROM [" + sTmpBranch + "] T");

                    strSql.AppendLine("");
                    strSql.AppendLine("DELETE FROM KS2_WaybillAddress WHERE KSCustomer_ID = @KSCustomer_ID ");
                    if (!isMutile)
                        strSql.AppendLine("     AND CpCode = @CpCode ");
                    strSql.AppendLine("INSERT INTO KS2_WaybillAddress (KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, [Address])");
                    strSql.AppendLine("SELECT T.KSCustomer_ID, T.CpCode, T.BranchCode, T.WaybillAddressID, T.Provice, T.City, T.Area, T.Town, T.[Address] ");
                    strSql.AppendLine("FROM [" + sTmpAddress + "] T");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "KSCustomer_ID", System.Data.DbType.AnsiString, sSellerID);
                        db.AddInParameter(dbCommand, "CpCode", System.Data.DbType.AnsiString, sCpCode);
                        return DatabaseService.ExecuteDataSetWithKey(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses the same log label as SaveWaybillBranchAndAddress, so only the logged SQL
                // text shows which save failed.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(SaveWaybillBranchAndAddress)", ex, strSql.ToString());
                throw ex;
            }

        }


        /// <summary>
        /// 保存网点数据
        /// </summary>
        /// <param name="dsWayBillData"></param>
        /// <returns></returns>
        public DataSet SaveWaybillBranchAndAddressByKSCustomer_ID(DataSet dsWayBillData)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Only the customer ID is taken from the first branch row; CpCode plays no
                    // part in what is deleted.
                    string sSellerID = dsWayBillData.Tables["KS2_WaybillBranch"].Rows[0]["KSCustomer_ID"].ToString();
                    string sTmpBranch = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWayBillData.Tables["KS2_WaybillBranch"]);
                    string sTmpAddress = DatabaseService.DataTableToSqlTmpTable(db, conn, dsWayBillData.Tables["KS2_WaybillAddress"]);

                    strSql.Length = 0;
                    // Deletes every branch and address row of that customer regardless of CpCode,
                    // then inserts the incoming rows.
                    strSql.AppendLine("DELETE FROM KS2_WaybillBranch WHERE KSCustomer_ID = @KSCustomer_ID ");
                    // Inserts fewer columns than the other saves. ShopID, AccountID and
                    // OriginalBranchCode are not copied, so they receive the column defaults or
                    // NULL.
                    strSql.AppendLine("INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode, BranchName, Quantity, AllocatedQty, EExpressType,BrandCode)");
                    strSql.AppendLine("SELECT T.KSCustomer_ID, T.CpCode, T.BranchCode, T.BranchName, T.Quantity, T.AllocatedQty, T.EExpressType,T.BrandCode");
                    strSql.AppendLine("FROM [" + sTmpBranch + "] T");

                    strSql.AppendLine("");
                    strSql.AppendLine("DELETE FROM KS2_WaybillAddress WHERE KSCustomer_ID = @KSCustomer_ID ");
                    strSql.AppendLine("INSERT INTO KS2_WaybillAddress (KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, [Address])");
                    strSql.AppendLine("SELECT T.KSCustomer_ID, T.CpCode, T.BranchCode, T.WaybillAddressID, T.Provice, T.City, T.Area, T.Town, T.[Address] ");
                    strSql.AppendLine("FROM [" + sTmpAddress + "] T");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "KSCustomer_ID", System.Data.DbType.AnsiString, sSellerID);
                        return DatabaseService.ExecuteDataSetWithKey(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(SaveWaybillBranchAndAddress)", ex, strSql.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// 组成权限的临时表
        /// </summary>
        /// <param name="userNo"></param>
        /// <param name="conn">连接</param>
        public string GetRightCustAndWare(string userNo, DbConnection conn)
        {
            // Fills a new table with the stores and warehouses the user may access and returns its
            // name. It uses the caller's connection and neither opens nor closes it, so the caller
            // must open it first and read the table on it.
            DbCommand dbCommand;
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();

            try
            {
                string sTmpRight = DatabaseService.NewTempTableName();
                strSql.Length = 0;
                // TOP 0 with CAST creates an empty table with fixed column types: StockID
                // varchar(50), StockName varchar(100) and StockType int.
                strSql.AppendLine("SELECT Top 0 CAST('' AS VARCHAR(50)) StockID, CAST('' AS VARCHAR(100)) StockName, CAST('' AS INT) StockType");
                strSql.AppendLine("INTO " + sTmpRight);
                strSql.AppendLine("");
                strSql.AppendLine("DECLARE @CNTCust INT");
                strSql.AppendLine("SET @CNTCust = 0");
                // A RIGHTCUST row for the user with CUSTOMER_ID '全部' grants every customer.
                // Otherwise only the customers listed for that user are inserted.
                strSql.AppendLine("SELECT @CNTCust = COUNT(*) FROM RIGHTCUST WHERE USERNO=@UserNo AND CUSTOMER_ID='全部' ");
                strSql.AppendLine("IF @CNTCust > 0");
                strSql.AppendLine("BEGIN");
                strSql.AppendLine("	INSERT INTO [" + sTmpRight + "] ");
                // Customers are stored with StockType 1, which GetExpressEBillData reads.
                strSql.AppendLine("	SELECT Customer_id, Abbrev, 1 FROM CUSTOMER");
                strSql.AppendLine("END");
                strSql.AppendLine("ELSE");
                strSql.AppendLine("BEGIN");
                strSql.AppendLine("	INSERT INTO [" + sTmpRight + "] ");
                strSql.AppendLine("	SELECT a.Customer_id, Abbrev, 1 FROM CUSTOMER A INNER JOIN RIGHTCUST B ON A.CUSTOMER_ID=B.CUSTOMER_ID");
                strSql.AppendLine("	WHERE B.USERNO=@UserNo ");
                strSql.AppendLine("END");
                strSql.AppendLine("");
                strSql.AppendLine("DECLARE @CNTWare INT");
                strSql.AppendLine("SET @CNTWare = 0");
                // Warehouses follow the same rule through RightWare and Warehouse_No '全部' and are
                // stored with StockType 2.
                strSql.AppendLine("SELECT @CNTWare = COUNT(*) FROM RightWare WHERE USERNO=@UserNo AND Warehouse_No='全部' ");
                strSql.AppendLine("IF @CNTWare > 0");
                strSql.AppendLine("BEGIN");
                strSql.AppendLine("	INSERT INTO [" + sTmpRight + "] ");
                strSql.AppendLine("	SELECT Warehouse_No, Warehouse_Na, 2 FROM Warehouse");
                strSql.AppendLine("END");
                strSql.AppendLine("ELSE");
                strSql.AppendLine("BEGIN");
                strSql.AppendLine("	INSERT INTO [" + sTmpRight + "] ");
                strSql.AppendLine("	SELECT A.Warehouse_No, Warehouse_Na, 2 FROM Warehouse A INNER JOIN RightWare B ON A.Warehouse_No = B.Warehouse_No");
                strSql.AppendLine("	WHERE B.USERNO=@UserNo ");
                strSql.AppendLine("END");

                using (dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                {
                    dbCommand.Connection = conn;
                    // A single @UserNo parameter serves all four references in the batch.
                    db.AddInParameter(dbCommand, "UserNo", DbType.AnsiString, userNo);
                    Tool.ExecuteNonQueryForLog(dbCommand);
                }

                return sTmpRight;
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(GetRightCustAndWare-conn)", ex, strSql.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// 获取电子面单需要的一些数据包含下面三块
        /// 1、店铺和仓库数据
        /// 2、物流公司数据
        /// 3、面单数据
        /// </summary>
        /// <param name="userNo">操作员编号</param>
        /// <returns>ResultDataSet(DataSet 包含 4张表:0- KS2_StockAll; 1- KS2_Logistics ; 2- KS2_Customer; 3- KS2_WaybillData)</returns>
        public Torvoza.Core.ResultDataSet GetExpressEBillData(string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            Torvoza.Core.ResultDataSet result = new ResultDataSet();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Must receive this same open connection so the rights table it fills can be
                    // read by the first SELECT below.
                    string sRightID = GetRightCustAndWare(userNo, conn);

                    strSql.Length = 0;
                    // StockType 1 is labelled '店铺'; every other value is labelled '仓库'.
                    strSql.AppendLine(" SELECT StockID, StockName, StockType, CASE WHEN StockType = 1 THEN '店铺' ELSE '仓库' END StockTypeC");
                    strSql.AppendLine(" FROM " + sRightID);

                    strSql.AppendLine("");
                    // The logistics and customer lists are not filtered by the user's rights.
                    strSql.AppendLine(" SELECT KL.LogisticsID, KL.LogisticsName FROM KS2_Logistics KL");

                    strSql.AppendLine("");
                    strSql.AppendLine(" SELECT KSCustomer_ID, SellerNo ,PlatformID FROM KS2_Customer ");

                    strSql.AppendLine("");
                    // Returns only branches that have at least one matching address row, one row
                    // per address, so a branch with three addresses gives three rows.
                    strSql.AppendLine(" SELECT B.KSCustomer_ID, B.CpCode, B.BranchCode, B.BranchName, B.Quantity, B.AllocatedQty");
                    strSql.AppendLine("	  , A.WaybillAddressID, A.Provice, A.City, A.Area, A.Town, A.[Address] ");
                    // Joins the five address parts with NULL counted as empty, so parts P, C,
                    // NULL, T and X give PCTX.
                    strSql.AppendLine("	  , ISNULL(A.Provice,'') + ISNULL(A.City, '') + ISNULL(A.Area, '') + ISNULL(A.Town, '') + ISNULL(A.[Address], '') AddressDetail ");
                    strSql.AppendLine("   , B.EExpressType ,C.EExpressType EExpressTypeName");
                    strSql.AppendLine(" FROM KS2_WaybillBranch B");
                    strSql.AppendLine(" INNER JOIN KS2_WaybillAddress A ON B.KSCustomer_ID = A.KSCustomer_ID AND B.CpCode = A.CpCode AND B.BranchCode = A.BranchCode ");
                    // A NULL branch type looks up type ID 1. EExpressTypeName takes the
                    // EExpressType column of KS2_ExpressEBillType.
                    strSql.AppendLine(" LEFT JOIN KS2_ExpressEBillType C ON C.ID = ISNULL(B.EExpressType,1)");

                    using (DbCommand dbCommand = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        dbCommand.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(dbCommand);
                        // Table names are assigned by position, so any change to the order of the
                        // four SELECTs must be matched here.
                        ds.Tables[0].TableName = "KS2_StockAll";
                        ds.Tables[1].TableName = "KS2_Logistics";
                        ds.Tables[2].TableName = "KS2_Customer";
                        ds.Tables[3].TableName = "KS2_WaybillData";
                        // Only the Result property of the ResultDataSet is set here.
                        result.Result = ds;

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(GetExpressEBillData)", ex, strSql.ToString());
                throw ex;
            }
        }
    }
}
