/*
 * Data access for electronic waybills: it saves templates synchronized from logistics companies,
 * reads a per-company flag for using the local delivery address, resolves the sender contact and
 * address for a retail order, and finds the original order behind an exchange refund. Each method
 * creates its own Database through DatabaseService.NewDatabase, so no state is shared between
 * calls and they can run in any order. The SQL is built in a StringBuilder declared before the
 * try, so the catch can log the method tag with whatever SQL text exists and then rethrow to the
 * caller.
 */
using System;
using System.Text;
using System.Web;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 电子面单对象
    /// </summary>
    public partial class KS2_ExpressEBill
    {
        #region 快递鸟电子面单

        #region 电子面单模板处理
        /// <summary>
        /// 保存要物流公司同步过来的快递鸟电子面单模板信息
        /// </summary>
        /// <param name="dtTemplate">物流公司快递鸟电子面单模板数据</param>
        public void SaveExpressEBillTemplate(DataTable dtTemplate)
        {
            Database db = DatabaseService.NewDatabase();

            // If the failure happens before any SQL is appended, such as during the temp table
            // upload, the logged SQL text is empty.
            StringBuilder strSql = new StringBuilder();
            try
            {
                // The temp table is created through this connection, and the INSERT is bound to
                // the same connection, so both steps run on one open session.
                using (DbConnection conn = db.CreateConnection())
                {
                    //打开连接
                    conn.Open();
                    //保存电子面单模板数据到临时表里
                    string sTmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtTemplate);

                    strSql.Length = 0;
                    strSql.AppendLine("INSERT INTO KS2_ExpressEBillTemplate (CpCode, TemplateID, TemplateName, TemplateUrl, UpdateTime, EExpressType, TemplateType, KSCustomer_ID)");
                    strSql.AppendLine("SELECT A.CpCode, A.TemplateID, A.TemplateName, A.TemplateUrl, GETDATE(), A.EExpressType, A.TemplateType, A.KSCustomer_ID ");
                    // Table names cannot be passed as parameters, so the generated name is
                    // concatenated inside brackets.
                    strSql.AppendLine("FROM [" + sTmpTableName + "] A");
                    // A row is skipped if a stored template already has the same TemplateID, or
                    // the same CpCode, EExpressType and customer, where ISNULL makes a NULL
                    // customer equal to ''. For example, an incoming row (CpCode X, type 1,
                    // customer NULL) is skipped when a stored row (X, 1, '') exists. Existing
                    // templates are never updated; only new ones are inserted.
                    strSql.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM KS2_ExpressEBillTemplate CA WHERE (A.CpCode = CA.CpCode AND A.EExpressType = CA.EExpressType AND ISNULL(A.KSCustomer_ID,'') = ISNULL(CA.KSCustomer_ID,'')) OR A.TemplateID = CA.TemplateID)");

                    // The connection is set explicitly so the command runs on the session that
                    // created the temp table.
                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        //绑定连接
                        cmd.Connection = conn;
                        //执行
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the method tag and SQL text and then rethrown, so
                // callers still see the failure.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(SaveExpressEBillTemplate)", ex, strSql.ToString());
                throw ex;
            }

            return;
        }
        #endregion

        #region 查询处理
        /// <summary>
        /// 获取物流公司对应电子面单是否需要使用本地发货地址模式
        /// </summary>
        /// <param name="LogisticsID">物流公司ID</param>
        /// <param name="CpCode">物流公司code</param>
        /// <param name="EExpressType">电子面单类型</param>
        /// <returns></returns>
        public bool GetLogisticsFieldUseLocalDeliveryAddressSetting(string LogisticsID, string CpCode, int EExpressType)
        {
            bool bResult = false;

            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    strSql.Clear();
                    // ISNULL turns a stored NULL flag into 0, which reads as false.
                    strSql.AppendLine(" SELECT ISNULL(a.UseLocalDeliveryAddress, 0) ");
                    strSql.AppendLine(" FROM KS2_LogisticsEExpressAdd a ");
                    strSql.AppendLine(" WHERE 1=1 ");
                    strSql.AppendLine("    AND a.LogisticsID = @LogisticsID");
                    strSql.AppendLine("    AND a.EExpressType = @EExpressType");
                    // CpCode is compared after ISNULL, so passing "" matches rows whose CpCode is
                    // NULL or empty.
                    strSql.AppendLine("    AND ISNULL(a.CpCode, '') = @CpCode");

                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        db.AddInParameter(cmd, "LogisticsID", DbType.AnsiString, LogisticsID);
                        db.AddInParameter(cmd, "EExpressType", DbType.AnsiString, EExpressType);
                        db.AddInParameter(cmd, "CpCode", DbType.AnsiString, CpCode);

                        // ExecuteScalar reads the first column of the first row, so if several
                        // rows match only the first one decides the result.
                        bResult = ConvertService.ConvertToBool(db.ExecuteScalar(cmd));
                        return bResult;
                    }
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(GetLogisticsFieldUseLocalDeliveryAddressSetting)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据订单号获取发货地址
        /// </summary>
        /// <param name="sRetailOrderID"></param>
        /// <returns></returns>
        public DataSet GetRetailOrderSenderAddress(string sRetailOrderID)
        {
            System.Data.DataSet dsResult = null;
            Database db = DatabaseService.NewDatabase();

            StringBuilder strSql = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    strSql.Clear();
                    // TOP 1 keeps a single row even when the Sorting join yields several rows for
                    // the order.
                    strSql.AppendLine(" SELECT TOP 1 a.Warehouse_No, a.Customer_id");
                    // When the order has a non-empty Warehouse_No, the contact comes from the
                    // warehouse; otherwise it comes from the customer. For example, 'W01' gives
                    // Ware.Keyman, while NULL or '' gives Cust.Keyman.
                    strSql.AppendLine("    , (CASE WHEN ISNULL(a.Warehouse_No, '') <> '' THEN Ware.Keyman ELSE Cust.Keyman END) Keyman");
                    strSql.AppendLine("    , (CASE WHEN ISNULL(a.Warehouse_No, '') <> '' THEN Ware.Tele ELSE Cust.Tel1 END) Tele");
                    strSql.AppendLine("    , (CASE WHEN ISNULL(a.Warehouse_No, '') <> '' THEN Ware.Tele ELSE Cust.Mobile END) Mobile");
                    strSql.AppendLine("    , (CASE WHEN ISNULL(a.Warehouse_No, '') <> '' THEN Ware.Address ELSE Cust.Address END) Address");
                    // These region columns start blank so the parsed address parts can be written
                    // into them below.
                    strSql.AppendLine("    , '' Province, '' City, '' District, '' Town ");
                    strSql.AppendLine(" FROM KS2_RetailOrder a ");
                    strSql.AppendLine("    LEFT JOIN Customer Cust ON a.Customer_id = Cust.Customer_ID");
                    strSql.AppendLine("    LEFT JOIN Sorting s ON s.RetailOrderID = a.RetailOrderID");
                    strSql.AppendLine("    LEFT JOIN Warehouse Ware ON s.Warehouse_No = Ware.Warehouse_No");
                    strSql.AppendLine(" WHERE 1=1");
                    strSql.AppendLine("     AND a.RetailOrderID = @RetailOrderID");

                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, sRetailOrderID);

                        dsResult = db.ExecuteDataSet(cmd);

                        //当获取到数据时，将详细地址通过智能匹配进行匹配处理后再传入界面
                        if (dsResult != null && dsResult.Tables[0].Rows.Count > 0)
                        {
                            //获取全地区
                            DataTable dtArea = (DataTable)CacheHelper.GetCache(Extension.ToMD5(GlobaStaticCacheKey.SqlArea), delegate { return Torvoza.Common.Dal.Commons.GetTableData("KS2_Area", "").Tables[0]; });

                            //解析店铺自定义发货地址
                            Torvoza.Kingshop.Commons.Common.AddressInfo retailOrderAddress = Torvoza.Kingshop.Commons.Common.AddressDetailParse(ConvertService.ConvertToString(dsResult.Tables[0].Rows[0]["Address"]).Trim(), dtArea, false, false);
                            //将智能匹配后的地址信息赋值到返回的数据行中
                            DataTable dtSerder = dsResult.Tables[0];
                            dtSerder.Rows[0]["Province"] = retailOrderAddress.State;
                            dtSerder.Rows[0]["City"] = retailOrderAddress.City;
                            dtSerder.Rows[0]["District"] = retailOrderAddress.District;
                            // Town is always left blank, whatever the parse finds.
                            dtSerder.Rows[0]["Town"] = "";
                            // AcceptChanges commits the edits, so callers see the row as
                            // unmodified rather than changed.
                            dtSerder.AcceptChanges();
                        }

                        return dsResult;
                    }
                }
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(GetRetailOrderSenderAddress)", ex, strSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据售后单号获取换货原始单信息
        /// </summary>
        /// <param name="RefundID"></param>
        /// <param name="BarCode">为空时不按条码过滤</param>
        /// <returns></returns>
        public DataSet GetOriginalRetailOrderForExchange(string RefundID, string BarCode)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    // The connection is opened here and bound to the command below, so the query
                    // runs on it.
                    conn.Open();
                    strSql.Clear();

                    strSql.AppendLine("SELECT a.*");
                    strSql.AppendLine("FROM KS2_OnlineExchange x ");
                    // The exchange links to orders through MergeRetailOrderID, so each order in a
                    // merged group can match. The goods join keeps only orders that contain the
                    // bought barcode, and a.* repeats once for each matching goods line.
                    strSql.AppendLine("     INNER JOIN KS2_RetailOrder a ON x.OldRetailOrderID = a.MergeRetailOrderID");
                    strSql.AppendLine("     INNER JOIN KS2_RetailOrderGoods b ON a.RetailOrderID = b.RetailOrderID AND x.BoughtBarcode = b.BarCode");
                    strSql.AppendLine("WHERE 1=1");
                    strSql.AppendLine("     AND x.RefundID = @RefundID");
                    // The barcode filter and its parameter are added under the same condition,
                    // which keeps the SQL text and its parameters in step.
                    if (!string.IsNullOrWhiteSpace(BarCode)) strSql.AppendLine(" AND b.BarCode = @BarCode");

                    using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                    {
                        //绑定连接
                        cmd.Connection = conn;

                        db.AddInParameter(cmd, "RefundID", DbType.AnsiString, RefundID);
                        if (!string.IsNullOrWhiteSpace(BarCode)) db.AddInParameter(cmd, "BarCode", DbType.AnsiString, BarCode);
                        //执行
                        return db.ExecuteDataSet(cmd);
                    }
                }

            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_ExpressEBill(GetOriginalRetailOrderForExchange)", ex, strSql.ToString());
                // The error is logged with the SQL that was built, including any barcode filter,
                // and then rethrown.
                throw ex;
            }
        }
        #endregion
        #endregion
    }
}
