/*
 * Stores courier waybill data in the express e-bill tables and reads back the data used to print
 * shipping labels and to pick goods for sorting batches. Each method builds its SQL in a
 * StringBuilder, opens its own connection from DatabaseService.NewDatabase, and runs the SQL on
 * that connection. Several methods first copy a caller's DataTable into a newly named table on the
 * open connection and then join against it, so every later statement must use that same
 * connection. GetSortingGoods hands the work to a plugin when one answers. Otherwise it builds a
 * goods table and calls GetPosition on the same connection for storage locations. Most methods log
 * the exception with the SQL built so far before rethrowing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Interface;
using System.Data.Common;
using Torvoza.Fgs.DAL;


namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_ExpressEBill
    {
        /// <summary>
        /// 保存京东电子面单
        /// </summary>
        /// <param name="dt"></param>
        public void SaveJD(DataTable dt)
        {
            // Only row 0 of dt is saved below; any further rows are ignored. Both a null and an
            // empty table throw before any database work.
            if (dt == null || dt.Rows.Count == 0)
            {
                throw new Exception("SaveJD(DataTable dt),dt为null");
            }
            Database db = DatabaseService.NewDatabase();
            // Declared outside the try so the catch block can log whatever SQL had been built when
            // the failure happened.
            StringBuilder stb = new StringBuilder();
            try
            {
                DataRow dr = dt.Rows[0];
                
                stb.Length = 0;
                // The column list and the VALUES list both hold 20 entries in the same order.
                // Adding a column means adding it to both lists and binding a matching parameter
                // below.
                stb.AppendLine("INSERT INTO KS2_ExpressEBillJD (RetailOrderID, WaybillCode, SiteId, SiteName, Road, SlideNo, SourceSortCenterId, SourceSortCenterName, SourceCrossCode, SourceTabletrolleyCode");
                stb.AppendLine(", TargetSortCenterId, TargetSortCenterName, TargetTabletrolleyCode, Aging, AgingName, SiteType, IsHideName, IsHideContractNumbers, KSCustomer_ID,Should_pay)");
                stb.AppendLine("VALUES (@RetailOrderID, @WaybillCode, @SiteId, @SiteName, @Road, @SlideNo, @SourceSortCenterId, @SourceSortCenterName, @SourceCrossCode, @SourceTabletrolleyCode");
                stb.AppendLine(", @TargetSortCenterId, @TargetSortCenterName, @TargetTabletrolleyCode, @Aging, @AgingName, @SiteType, @IsHideName, @IsHideContractNumbers, @KSCustomer_ID,@Should_pay)");
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand dbCommand = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // Every value is bound as AnsiString after ConvertService.ConvertToString.
                        // Indexing a DataRow by a column name the table lacks throws, so dt must
                        // contain each of these columns except Should_pay.
                        db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, ConvertService.ConvertToString(dr["RetailOrderID"]));
                        db.AddInParameter(dbCommand, "WaybillCode", DbType.AnsiString, ConvertService.ConvertToString(dr["WaybillCode"]));
                        db.AddInParameter(dbCommand, "SiteId", DbType.AnsiString, ConvertService.ConvertToString(dr["SiteId"]));
                        db.AddInParameter(dbCommand, "SiteName", DbType.AnsiString, ConvertService.ConvertToString(dr["SiteName"]));
                        db.AddInParameter(dbCommand, "Road", DbType.AnsiString, ConvertService.ConvertToString(dr["Road"]));
                        db.AddInParameter(dbCommand, "SlideNo", DbType.AnsiString, ConvertService.ConvertToString(dr["SlideNo"]));
                        db.AddInParameter(dbCommand, "SourceSortCenterId", DbType.AnsiString, ConvertService.ConvertToString(dr["SourceSortCenterId"]));
                        db.AddInParameter(dbCommand, "SourceSortCenterName", DbType.AnsiString, ConvertService.ConvertToString(dr["SourceSortCenterName"]));
                        db.AddInParameter(dbCommand, "SourceCrossCode", DbType.AnsiString, ConvertService.ConvertToString(dr["SourceCrossCode"]));
                        db.AddInParameter(dbCommand, "SourceTabletrolleyCode", DbType.AnsiString, ConvertService.ConvertToString(dr["SourceTabletrolleyCode"]));
                        db.AddInParameter(dbCommand, "TargetSortCenterId", DbType.AnsiString, ConvertService.ConvertToString(dr["TargetSortCenterId"]));
                        db.AddInParameter(dbCommand, "TargetSortCenterName", DbType.AnsiString, ConvertService.ConvertToString(dr["TargetSortCenterName"]));
                        db.AddInParameter(dbCommand, "TargetTabletrolleyCode", DbType.AnsiString, ConvertService.ConvertToString(dr["TargetTabletrolleyCode"]));
                        db.AddInParameter(dbCommand, "Aging", DbType.AnsiString, ConvertService.ConvertToString(dr["Aging"]));
                        db.AddInParameter(dbCommand, "AgingName", DbType.AnsiString, ConvertService.ConvertToString(dr["AgingName"]));
                        db.AddInParameter(dbCommand, "SiteType", DbType.AnsiString, ConvertService.ConvertToString(dr["SiteType"]));
                        db.AddInParameter(dbCommand, "IsHideName", DbType.AnsiString, ConvertService.ConvertToString(dr["IsHideName"]));
                        db.AddInParameter(dbCommand, "IsHideContractNumbers", DbType.AnsiString, ConvertService.ConvertToString(dr["IsHideContractNumbers"]));
                        db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ConvertService.ConvertToString(dr["KSCustomer_ID"]));
                        // Should_pay is the only optional column. When the table lacks it, an
                        // empty string is bound so that @Should_pay in the statement still has a
                        // value.
                        if (dt.Columns.Contains("Should_pay"))
                        {
                            db.AddInParameter(dbCommand, "Should_pay", DbType.AnsiString, ConvertService.ConvertToString(dr["Should_pay"]));
                        }
                        else
                        {
                            db.AddInParameter(dbCommand, "Should_pay", DbType.AnsiString, "");
                        }
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log entry carries the method label and the SQL text, then the exception is
                // rethrown so the caller still sees the failure.
                Log.Instance.SaveLog("KS2_ExpressEBill(SaveJD)", ex, stb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取启用播种批次货品 20230203
        /// </summary>
        /// <param name="dtSortingID"></param>
        /// <returns></returns>
        public DataSet GetSortingGoods(DataTable dtSortingID)
        {
            // The plugin folder is bin\Enhancement under the web application's physical path. This
            // line reads System.Web.HttpContext.Current, so it needs a current HTTP request.
            PluginManager.PluginManager manager = new PluginManager.PluginManager();
            manager.PluginPath = System.Web.HttpContext.Current.Request.PhysicalApplicationPath + "bin\\" + "Enhancement";
            IKS2_ExpressEBillGetSortingGoods plugin = (IKS2_ExpressEBillGetSortingGoods)manager.GetPluginFunction(typeof(IKS2_ExpressEBillGetSortingGoods).Name);
            // A found plugin that returns a non-null DataSet replaces the built-in query entirely.
            // A null result or a NotImplementedException falls through to the SQL below. Any other
            // exception from the plugin is not caught here and is not logged, because this part
            // sits outside the try.
            if (plugin != null)
            {
                try
                {
                    DataSet ds = plugin.GetSortingGoods(dtSortingID);
                    if (ds != null)
                        return ds;
                }
                catch (NotImplementedException)
                {
                }
            }
            int lenth = Fgs.DAL.Generic.GetMaxSizeCount();
            Database db = DatabaseService.NewDatabase();
            StringBuilder stb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Copies dtSortingID into a new table and returns its name. The EXISTS filter
                    // below reads CA.RetailOrderID, so the caller's table must have a
                    // RetailOrderID column.
                    string dtSortingIDTempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSortingID);
                    string retailOrderGoodsTempTable = DatabaseService.NewTempTableName();
                    stb.Clear();
                    // Step one copies every goods line of the requested orders into a new table,
                    // adding Warehouse_No and SortingID from Sorting and the colour name from
                    // vGoodsColor. Sorting is joined on RetailOrderID alone, so an order with two
                    // Sorting rows yields two copies of each of its goods lines.
                    stb.AppendLine("SELECT A.*,B.Warehouse_No,B.SortingID,C.Color");
                    stb.AppendLine("INTO [" + retailOrderGoodsTempTable + "]");
                    stb.AppendLine(" FROM KS2_RetailOrderGoods A");
                    stb.AppendLine(" LEFT JOIN  Sorting B ON A.RetailOrderID=B.RetailOrderID");
                    stb.AppendLine(" LEFT JOIN vGoodsColor C ON A.Goods_No=C.Goods_No AND A.ColorID=C.ColorID");
                    // "WHERE 1=1" lets each further condition be appended with a leading AND.
                    stb.AppendLine(" WHERE 1=1");
                    stb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + dtSortingIDTempTable + "] CA WHERE A.RetailOrderID=CA.RetailOrderID)");
                    using (DbCommand dbCommandTemp = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommandTemp.Connection = conn;
                        Tool.ExecuteNonQueryForLog(dbCommandTemp);
                    }
                    // GetPosition reads the goods table just built, on this same connection, and
                    // returns the name of a table holding one computed location per order and
                    // goods, with colour and size keys added according to LocationUseMode.
                    string tempPosition = GetPosition(retailOrderGoodsTempTable, conn);
                    // The join to GetPosition's table below adds ColorID or Size only when
                    // GetPosition selected those columns. For that reason this value and the one
                    // GetPosition reads must agree. "1" adds colour, "2" adds colour and size, and
                    // any other value keys on order and goods only.
                    var locMode = Fgs.DAL.OptionsSetNet.GetOptionDataByName("LocationUseMode");//01.检查系统启用方式
                    // Decides where the location columns come from. With a Location2 table,
                    // L2.Location is returned as Location3 together with L2.Location2. Without
                    // one, Location comes from GetPosition's table.
                    var existLocation2 = Fgs.DAL.Generic.ExistsTable("Location2");
                    //考虑播种单拆分到一品牌一箱的情况，数据行会重复，需要去重 2023/11/01 
                    stb.Clear();
                    // RowNum numbers repeated lines within each RetailOrderID, BarCode and
                    // DiscountPrice group. Two identical copies of barcode B at price 10 in one
                    // order get RowNum 1 and 2. This query returns every row, so dropping rows
                    // with RowNum above 1 is left to the reader of the result.
                    stb.AppendLine("SELECT  ROW_NUMBER() OVER(PARTITION BY A.RetailOrderID,A.BarCode,A.DiscountPrice ORDER BY A.DiscountPrice) AS RowNum");
                    stb.AppendLine("\t\t, A.RetailOrderID , A.SortingID , A.Goods_No , g.Goods_Name ");
                    stb.AppendLine("\t\t, A.BarCode , A.Quantity , A.Long , A.ColorID , A.Color , A.Size ");
                    stb.AppendLine("     , A.WebGoodsName, A.SkuPropertiesName ");
                    // The location columns differ by branch, so consumers must expect either
                    // Location3 and Location2 or a single Location.
                    if (existLocation2)
                        stb.AppendLine("       ,L2.Location  Location3, L2.Location2 ");
                    else
                        stb.AppendLine("       ,L.Location ");
                    stb.AppendLine("       ,g.Year ,g.Range ,g.Season ,g.Unit ,g.Category ,g.Brand ,g.Pattern ");
                    stb.AppendLine("       ,g.Material ,g.Authorisation ,g.NewOld ,g.Sex ,g.Size_class ,g.Input_Date ,g.UnitPrice ");
                    stb.AppendLine("       ,g.Material1 ,g.Material2 ,g.Material3 ,g.ProducingArea ,g.ExecuteStandard ,g.InsideMaterial ,g.FillMaterial ");
                    stb.AppendLine("       ,g.Reserve1 ,g.Reserve2 ,g.Reserve3 ,g.Reserve4 ");
                    stb.AppendLine("       ,g.helpremember ,g.manufacturer ,g.supply_no ,g.goodsremark ");
                    stb.AppendLine("       ,g.wholesaleprice ,g.dpprice2 ,g.dpprice3 ,g.dpprice4 ");
                    stb.AppendLine("       ,g.dpprice5 ,g.dpprice6 ,g.dpprice7 ,g.dpprice8 ");
                    stb.AppendLine("       ,g.dpprice9 ,g.dpprice10 ,g.dpprice11 ,g.dpprice12 ");
                    stb.AppendLine("       ,g.TaxRate ,g.Property ,g.XingZhi ,g.Definition1");
                    stb.AppendLine("       ,g.Definition2 ,g.Definition3 ,g.Definition4 ,g.Definition5 ");
                    stb.AppendLine("       ,g.Definition6 ,g.Definition7 ,g.Definition8,g.Category2 ");
                    stb.AppendLine("       ,g.GoodsDate ,g.Designer ,g.SafeCategory ,g.DpPart ");
                    stb.AppendLine("       ,g.SizeTypeID ");
                    stb.AppendLine("FROM [" + retailOrderGoodsTempTable + "] a ");
                    // An INNER JOIN, so a goods line whose Goods_No has no Goods row is dropped
                    // from the result.
                    stb.AppendLine("INNER JOIN Goods g ON a.Goods_No=g.Goods_No");
                    stb.AppendLine("LEFT JOIN [" + tempPosition + "] L ON A.Goods_No=L.Goods_No AND a.RetailOrderID=L.RetailOrderID");
                    // The two checks are independent, so mode "2" appends both the colour and the
                    // size conditions. These keys mirror the DISTINCT columns in GetPosition.
                    if (locMode == "1" || locMode == "2")
                    {
                        stb.AppendLine(" AND L.ColorID=A.ColorID");
                    }
                    if (locMode == "2")
                    {
                        stb.AppendLine(" AND L.[Size]=A.[Size]");
                    }
                    if (existLocation2)
                    {
                        // Location2 is matched on warehouse, goods, colour and size. The result is
                        // then sorted by Location ascending and by Location2 descending.
                        stb.AppendLine("LEFT JOIN Location2 L2 ON A.Warehouse_No = L2.Warehouse_No AND A.Goods_No = L2.Goods_No AND A.ColorID = L2.ColorId AND A.Size = L2.Size ");
                        stb.AppendLine("ORDER BY L2.Location, L2.Location2 DESC");
                    }
                    else
                    {
                        stb.AppendLine("ORDER BY L.Location");
                    }
                    using (DbCommand dbCommand = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // ADO.NET reads CommandTimeout in seconds.
                        dbCommand.CommandTimeout = 60000;
                        // Returning from inside the using blocks still disposes the command and
                        // the connection.
                        return db.ExecuteDataSet(dbCommand);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(GetSortingGoods)", ex, stb.ToString());
                throw ex;
            }
        }

        #region 功能-获取启用批次货品时，用播种号关联订单号并获取订单商品对应的库位

        /// <summary>
        /// Builds a table of distinct order and goods keys, with ColorID and Size added by
        /// LocationUseMode, each with a location computed by dbo.f_GetLocationBySKU, and returns
        /// the new table's name. It runs on the caller's already open connection so that it can
        /// read tbData, which was created there.
        /// </summary>
        private string GetPosition(string tbData, DbConnection conn)
        {
            // The Database object only builds the command here. Execution uses the conn passed in,
            // not a new connection.
            var db = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            var stb = new StringBuilder();
            try
            {
                var tempPosition = DatabaseService.NewTempTableName();
                var locMode = Fgs.DAL.OptionsSetNet.GetOptionDataByName("LocationUseMode");//01.检查系统启用方式
                stb.Length = 0;
                // Warehouse_No and Long, and also ColorID and Size in the lower modes, feed the
                // function but are not selected. Lines that differ only in those values therefore
                // give one row per distinct computed location.
                stb.AppendLine("SELECT DISTINCT A.RetailOrderID, A.Goods_No");
                if (locMode == "1" || locMode == "2")
                {
                    stb.AppendLine(" , A.ColorID");
                }
                if (locMode == "2")
                {
                    stb.AppendLine(" , A.[Size]");
                }
                // In mode "2" the new table's columns are RetailOrderID, Goods_No, ColorID, Size
                // and Location. In mode "0" they are RetailOrderID, Goods_No and Location.
                stb.AppendLine("     , dbo.f_GetLocationBySKU(A.Warehouse_No, A.Goods_No, A.ColorID, A.Long, A.[Size]) as Location");
                stb.AppendLine("INTO [" + tempPosition + "] ");
                stb.AppendLine("FROM [" + tbData + "] A");
                using (dbCommand = db.GetSqlStringCommand(stb.ToString()))
                {
                    dbCommand.Connection = conn;
                    // Runs with ExecuteNonQuery directly instead of Tool.ExecuteNonQueryForLog.
                    dbCommand.ExecuteNonQuery();
                }
                return tempPosition;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(GetPosition)", ex, stb.ToString());
                throw ex;
            }
        }

        #endregion

        #region 功能-获取物流公司对应的菜鸟code

        /// <summary>
        /// 获取物流公司对应的菜鸟code
        /// 1.面对面电子面单接口时，请传入：JD 2022-06-30
        /// 2.海南审核京东电子面单时，请传入：JD  2022-06-30
        /// 3.JD模考电子面单时，请传入：JD  2022-06-30
        /// </summary>
        /// <param name="eExpressType">审单的eExpress</param>
        /// <returns></returns>
        public ResultDataTable GetLogisticsCpCode(string eExpressType)
        {
            // The resolved table is handed back in the Result property of this wrapper.
            var res = new ResultDataTable();
            var db = DatabaseService.NewDatabase();
            var stb = new StringBuilder();
            try
            {
                using (var conn = db.CreateConnection())
                {
                    conn.Open();
                    stb.Clear();
                    // Resolves one CpCode per logistics company. A non-empty override in
                    // KS2_LogisticsEExpressAdd for the given EExpressType wins over the base code
                    // in KS2_Logistics. With base 'ABC' and no override the result is 'ABC'; with
                    // override 'DEF' it is 'DEF'.
                    stb.AppendLine("SELECT A.LogisticsID, A.LogisticsName,CASE WHEN ISNULL(b.CpCode,'')='' THEN A.CpCode ELSE B.CpCode END  CpCode");
                    stb.AppendLine(" FROM KS2_Logistics A");
                    // The EExpressType filter sits in the ON clause rather than in WHERE, so
                    // companies without an override row are kept and fall back to their base code.
                    stb.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd B ON A.LogisticsID=B.LogisticsID AND B.EExpressType=@EExpressType");
                    stb.AppendLine(" WHERE 1=1");
                    // Drops companies whose resolved code is empty. When the base code is NULL and
                    // there is no override, the CASE yields NULL and the comparison is not true,
                    // so those companies are dropped as well.
                    stb.AppendLine("   AND CASE WHEN ISNULL(b.CpCode,'')='' THEN A.CpCode ELSE B.CpCode END <>''");
                    using (var dbCommand = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "EExpressType", DbType.AnsiString, eExpressType);
                        // The query produces a single result set, and only its first table is
                        // used.
                        var dt = db.ExecuteDataSet(dbCommand).Tables[0];
                        res.Result = dt;
                        return res;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(GetLogisticsCpCode)", ex, stb.ToString());
                throw ex;
            }
        }

        #endregion

        #region 功能-保存物流的电子面单

        /// <summary>
        /// 保存物流的电子面单
        /// </summary>
        /// <param name="dtSave"></param>
        public void SaveEWayBillFromDataTable(DataTable dtSave)
        {
            Database db = DatabaseService.NewDatabase();
            var stb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Every row of dtSave is copied into a new table at once, so the table must
                    // carry every column named in the SELECT below.
                    string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSave);
                    stb.Length = 0;
                    // A single INSERT ... SELECT moves all rows. InputTime is the server's
                    // getdate() for every row, not a value from dtSave.
                    stb.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,PackageCenterCode,PackageCenterName,PrintData,KSCustomer_ID,InputTime)");
                    stb.AppendLine("SELECT RetailOrderID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,PackageCenterCode,PackageCenterName,PrintData,KSCustomer_ID,getdate()");
                    stb.AppendLine(" FROM [" + tempTable + "]");
                    stb.AppendLine(" WHERE 1=1");
                    using (DbCommand dbCommand = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        Tool.ExecuteNonQueryForLog(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SaveEWayBillFromDataTable)", ex, stb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存物流的电子面单
        /// </summary>
        /// <param name="dtSave"></param>
        public void SaveEWayBillFromDataTableNoTempTable(DataTable dtSave)
        {
            // Writes to the same table as SaveEWayBillFromDataTable, but issues one parameterized
            // INSERT per row over one connection. This method opens no transaction, so when a row
            // fails, the rows before it have already been sent.
            Database db = DatabaseService.NewDatabase();
            var stb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    stb.Length = 0;
                    stb.AppendLine("INSERT INTO KS2_ExpressEBill (RetailOrderID,WaybillCode,ShortAddress,Feature,PrintConfig,ShippingBranchCode,ShippingBranchName,PackageCenterCode,PackageCenterName,PrintData,KSCustomer_ID,InputTime)");
                    stb.AppendLine("VALUES(@RetailOrderID,@WaybillCode,@ShortAddress,@Feature,@PrintConfig,@ShippingBranchCode,@ShippingBranchName,@PackageCenterCode,@PackageCenterName,@PrintData,@KSCustomer_ID,@InputTime)");
                    // A new command is built for each row because the parameters are added per
                    // command. An empty dtSave runs no statement at all.
                    foreach (DataRow dr in dtSave.Rows)
                    {
                        using (DbCommand dbCommand = db.GetSqlStringCommand(stb.ToString()))
                        {
                            dbCommand.Connection = conn;
                            db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, ConvertService.ConvertToString(dr["RetailOrderID"]));
                            db.AddInParameter(dbCommand, "WaybillCode", DbType.AnsiString, ConvertService.ConvertToString(dr["WaybillCode"]));
                            db.AddInParameter(dbCommand, "ShortAddress", DbType.AnsiString, ConvertService.ConvertToString(dr["ShortAddress"]));
                            db.AddInParameter(dbCommand, "Feature", DbType.AnsiString, ConvertService.ConvertToString(dr["Feature"]));
                            db.AddInParameter(dbCommand, "PrintConfig", DbType.AnsiString, ConvertService.ConvertToString(dr["PrintConfig"]));
                            db.AddInParameter(dbCommand, "ShippingBranchCode", DbType.AnsiString, ConvertService.ConvertToString(dr["ShippingBranchCode"]));
                            db.AddInParameter(dbCommand, "ShippingBranchName", DbType.AnsiString, ConvertService.ConvertToString(dr["ShippingBranchName"]));
                            db.AddInParameter(dbCommand, "PackageCenterCode", DbType.AnsiString, ConvertService.ConvertToString(dr["PackageCenterCode"]));
                            db.AddInParameter(dbCommand, "PackageCenterName", DbType.AnsiString, ConvertService.ConvertToString(dr["PackageCenterName"]));
                            // PrintData is the only Unicode (DbType.String) parameter here, which
                            // keeps characters outside the ANSI code page. InputTime is the client
                            // clock at each row, unlike the getdate() used in the temp-table
                            // variant.
                            db.AddInParameter(dbCommand, "PrintData", DbType.String, ConvertService.ConvertToString(dr["PrintData"]));
                            db.AddInParameter(dbCommand, "KSCustomer_ID", DbType.AnsiString, ConvertService.ConvertToString(dr["KSCustomer_ID"]));
                            db.AddInParameter(dbCommand, "InputTime", DbType.DateTime, DateTime.Now);
                            Tool.ExecuteNonQueryForLog(dbCommand);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SaveEWayBillFromDataTableNoTempTable)", ex, stb.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 保存EBillSubDetail
        /// </summary>
        /// <param name="dtSave"></param>
        public void SaveExpressEBillSubDetail(DataTable dtSave)
        {
            // Inserts one row per DataRow into KS2_ExpressEBillSubDetail over one connection.
            // Htmldom and HtmlTemplate are bound as Unicode, and InputTime is taken from the row's
            // own InputTime column rather than the clock.
            Database db = DatabaseService.NewDatabase();
            var stb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    stb.Length = 0;
                    stb.AppendLine("INSERT INTO KS2_ExpressEBillSubDetail (RetailOrderID,EOrderID,Htmldom,HtmlTemplate,InputTime)");
                    stb.AppendLine("VALUES (@RetailOrderID,@EOrderID,@Htmldom,@HtmlTemplate,@InputTime)");
                    foreach (DataRow dr in dtSave.Rows)
                    {
                        using (DbCommand dbCommand = db.GetSqlStringCommand(stb.ToString()))
                        {
                            dbCommand.Connection = conn;
                            db.AddInParameter(dbCommand, "RetailOrderID", DbType.AnsiString, ConvertService.ConvertToString(dr["RetailOrderID"]));
                            db.AddInParameter(dbCommand, "EOrderID", DbType.AnsiString, ConvertService.ConvertToString(dr["EOrderID"]));
                            db.AddInParameter(dbCommand, "Htmldom", DbType.String, ConvertService.ConvertToString(dr["Htmldom"]));
                            db.AddInParameter(dbCommand, "HtmlTemplate", DbType.String, ConvertService.ConvertToString(dr["HtmlTemplate"]));
                            db.AddInParameter(dbCommand, "InputTime", DbType.DateTime, ConvertService.ConvertToString(dr["InputTime"]));
                            Tool.ExecuteNonQueryForLog(dbCommand);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SaveExpressEBillSubDetail)", ex, stb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 功能-传入零售订单ID获取打印电子面单的数据集

        /// <summary>
        /// For each requested retail order, returns the e-order ID, the effective customer and
        /// waybill number, the courier code, the stored print data, the print settings and one
        /// template URL. The order IDs are first bulk-copied into a new one-column table.
        /// </summary>
        public DataSet GetExpressEBillPrintData(DataTable dtRetailOrderID)
        {
            var db = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            var stb = new StringBuilder();
            try
            {
                using (var conn = db.CreateConnection())
                {
                    conn.Open();
                    var tableName = DatabaseService.NewTempTableName();
                    stb.Length = 0;
                    // SELECT TOP 0 ... INTO creates an empty table with a single VARCHAR(50)
                    // RetailOrderID column for the bulk copy to fill.
                    stb.AppendLine("SELECT TOP 0 CONVERT(VARCHAR(50),'') RetailOrderID INTO " + tableName);
                    using (dbCommand = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        dbCommand.ExecuteNonQuery();
                    }
                    // SqlBulkCopy needs a SqlConnection, and the as cast yields null for any other
                    // connection type. With no column mappings set, columns are matched by
                    // position, so the first column of dtRetailOrderID supplies RetailOrderID. If
                    // dtRetailOrderID is null, nothing is copied and the final query returns no
                    // rows.
                    using (SqlBulkCopy bc = new SqlBulkCopy(conn as SqlConnection))
                    {
                        if (dtRetailOrderID != null)
                        {
                            bc.DestinationTableName = tableName;
                            bc.WriteToServer(dtRetailOrderID);
                        }
                    }
                    stb.Length = 0;
                    // The customer and the waybill number are taken from KS2_ExpressEBillJD first,
                    // then from KS2_ExpressEBill, then from the order itself. With no JD row, an
                    // e-bill WaybillCode 'W1' and an order ExpressNo 'E1', ExpressNo becomes 'W1'.
                    stb.AppendLine(" SELECT A.RetailOrderID, dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) AS EOrderID, COALESCE(C.KSCustomer_ID, D.KSCustomer_ID, A.KSCustomer_ID) KSCustomer_ID, A.PlatformID ");
                    // The inner CASE gives CE.CpCode when it is non-empty and 'JD' otherwise,
                    // including when no CE row matched.
                    stb.AppendLine("     , ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) AS JDCpCode ");
                    stb.AppendLine("     , COALESCE(C.WaybillCode, D.WaybillCode, A.ExpressNo) AS ExpressNo ");
                    stb.AppendLine("     , A.LogisticsID, CAST(D.PrintData AS VARCHAR(MAX)) AS PrintData, F.SettingJson, F.CustomAreaTemplateID");
                    // TemplateUrl is the first template whose CpCode, effective EExpressType and
                    // TemplateType match and whose URL is non-empty. When the print setting has a
                    // CustomAreaTemplateID, templates whose name matches the LIKE pattern sort
                    // first; otherwise they sort last.
                    stb.AppendLine("     , (SELECT TOP 1 CA.TemplateUrl FROM KS2_ExpressEBillTemplate CA ");
                    stb.AppendLine("         WHERE CA.CpCode = ISNULL(CASE WHEN ISNULL(CE.CpCode, '') = '' THEN 'JD' ELSE CE.CpCode END, E.JDCpCode) ");
                    // A NULL or 0 EExpressType is treated as 2, and any other value is used as is,
                    // so NULL becomes 2 and 3 stays 3. The same mapping appears in the CE and F
                    // joins below, and all three must stay identical for the rows to line up.
                    stb.AppendLine("             AND CA.EExpressType = CASE WHEN ISNULL(A.EExpressType, 0) = 0 THEN 2 ELSE A.EExpressType END ");
                    stb.AppendLine("             AND ISNULL(CE.TemplateType, 0) = ISNULL(CA.TemplateType, 0) AND ISNULL(CA.TemplateUrl, '') <> '' ");
                    stb.AppendLine("         ORDER BY CASE WHEN ISNULL(F.CustomAreaTemplateID, '') <> '' THEN CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 1 ELSE 2 END ELSE CASE WHEN CA.TemplateName LIKE '%自定义%' THEN 2 ELSE 1 END END ) AS TemplateUrl ");
                    stb.AppendLine("     , ISNULL(A.IsManual, 0) IsManual");
                    stb.AppendLine(" FROM KS2_RetailOrder A ");
                    stb.AppendLine(" LEFT JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID ");
                    // Both e-bill tables are joined on RetailOrderID alone, so an order with
                    // several rows in either table appears several times in the result.
                    stb.AppendLine(" LEFT JOIN KS2_ExpressEBillJD C ON C.RetailOrderID = A.RetailOrderID ");
                    stb.AppendLine(" LEFT JOIN KS2_ExpressEBill D ON D.RetailOrderID = A.RetailOrderID ");
                    stb.AppendLine(" LEFT JOIN KS2_Logistics E ON A.LogisticsID = E.LogisticsID ");
                    stb.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON E.LogisticsID = CE.LogisticsID AND CE.EExpressType = CASE WHEN ISNULL(A.EExpressType, 0) = 0 THEN 2 ELSE A.EExpressType END ");
                    // NOLOCK reads the print settings without taking shared locks.
                    stb.AppendLine(" LEFT JOIN KS2_ExpressPrintSetting F WITH (NOLOCK) ON A.LogisticsID = F.LogisticsID AND CASE WHEN ISNULL(A.EExpressType, 0) = 0 THEN 2 ELSE A.EExpressType END = F.EExpressType AND ISNULL(CE.TemplateType, 0) = ISNULL(F.TemplateType, 0) ");
                    stb.AppendLine(" WHERE EXISTS(SELECT 1 FROM [" + tableName + "] CA WHERE CA.RetailOrderID = A.RetailOrderID) ");
                    using (dbCommand = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        // 600 seconds, since ADO.NET reads CommandTimeout in seconds.
                        dbCommand.CommandTimeout = 600;
                        return db.ExecuteDataSet(dbCommand);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderExpressPrint(GetExpressPrintBillBySortingID)", ex, stb.ToString());
                throw ex;
            }
        }

        #endregion

        #region 功能-根据配送单号获取配送物流面单打印数据

        /// <summary>
        /// 根据配送单号获取配送物流面单打印数据
        /// </summary>
        /// <param name="deliveryNo"></param>
        /// <returns></returns>
        public DataSet GetWareDeliveryPrintingBaseData(string deliveryNo)
        {
            var db = DatabaseService.NewDatabase();
            DbCommand dbCommand;
            var stb = new StringBuilder();
            try
            {
                using (var conn = db.CreateConnection())
                {
                    conn.Open();
                    // The area table is cached under the MD5 of its SQL text. The first call runs
                    // GlobaStaticCacheKey.SqlArea on this connection and stores the result, and
                    // later calls reuse the cached table until CacheHelper no longer returns it.
                    DataTable dtAreaCache = (DataTable)CacheHelper.GetCache(GlobaStaticCacheKey.SqlArea.ToMD5());
                    if (dtAreaCache == null)
                    {
                        using (dbCommand = db.GetSqlStringCommand(GlobaStaticCacheKey.SqlArea))
                        {
                            dbCommand.Connection = conn;
                            dtAreaCache = db.ExecuteDataSet(dbCommand).Tables[0];
                            CacheHelper.SetCache(GlobaStaticCacheKey.SqlArea.ToMD5(), dtAreaCache);
                        }
                    }
                    stb.Length = 0;
                    // The state, city and district columns are selected as empty strings so that
                    // the result table already has them for the C# loop below to fill. The
                    // receiver's mobile number fills both ReceiverMobile and ReceiverPhone.
                    stb.AppendLine("select a.DeliveryID BillID,C.Warehouse_No Warehouse_No,B.Customer_id Customer_id,");
                    stb.AppendLine("'' ReceiverState,'' ReceiverCity,'' ReceiverDistrict,CA.Address ReceiverAddress,CA.Consignee ReceiverName,CA.Mobile ReceiverMobile,CA.Mobile ReceiverPhone,");
                    stb.AppendLine("'' SendState,'' SendCity ,'' SendDistrict,C.Address SendAddress,C.Tele SendMobile,C.Keyman SendName,");
                    // Both totals come from DeliveryGoods for this delivery. SUM over no rows
                    // returns NULL, whereas the COUNT used for BoxCount returns 0.
                    stb.AppendLine("(select SUM(Quantity) FROM DeliveryGoods where DeliveryID=a.DeliveryID) AS GoodsQuantity,");
                    stb.AppendLine("(select SUM(BalancePrice*Quantity) FROM DeliveryGoods where DeliveryID=a.DeliveryID) AS PaymentAmount");
                    stb.AppendLine(" , C.Warehouse_No SendUnitID, C.Warehouse_Na SendUnitName");
                    stb.AppendLine(" , B.Customer_id ReceiverUnitID, B.Abbrev ReceiverUnitName");
                    stb.AppendLine(" , (SELECT COUNT(1) FROM BoxBill bb WHERE bb.AccBillType = 'WareDelivery' AND bb.AccBillNo = a.DeliveryID) AS BoxCount");
                    stb.AppendLine(" from Delivery A");
                    stb.AppendLine("LEFT JOIN Customer B ON A.Customer_id=b.Customer_ID");
                    stb.AppendLine("LEFT JOIN Warehouse C ON A.Warehouse_No=C.Warehouse_No");
                    // The address is matched on both the customer and the delivery's AddressID.
                    // When there is no match, the receiver name, address and phone come back NULL.
                    stb.AppendLine("LEFT JOIN CustomerAddress CA on A.Customer_ID = CA.Customer_ID and A.AddressID = CA.AddressID");
                    stb.AppendLine("WHERE a.DeliveryID=@DeliveryID");
                    using (dbCommand = db.GetSqlStringCommand(stb.ToString()))
                    {
                        dbCommand.Connection = conn;
                        db.AddInParameter(dbCommand, "DeliveryID", DbType.AnsiString, deliveryNo);
                        var dsRecords = db.ExecuteDataSet(dbCommand);
                        #region 处理省市区
                        // Parses each row's sender and receiver address against the cached area
                        // table and writes the parsed state, city and district back into that row.
                        // A DBNull address is not null, so ?. passes it on and its ToString gives
                        // an empty string.
                        foreach (DataRow row in dsRecords.Tables[0].Rows)
                        {
                            var add = Commons.Common.AddressDetailParse(row["SendAddress"]?.ToString(), dtAreaCache);
                            row["SendState"] = add.State;
                            row["SendCity"] = add.City;
                            row["SendDistrict"] = add.District;
                            add = Commons.Common.AddressDetailParse(row["ReceiverAddress"]?.ToString(), dtAreaCache);
                            row["ReceiverState"] = add.State;
                            row["ReceiverCity"] = add.City;
                            row["ReceiverDistrict"] = add.District;
                        }
                        #endregion
                        return dsRecords;
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows with throw, which keeps the original stack trace. Unlike the other
                // methods, this one writes no log entry.
                throw;
            }
        }
        #endregion

    }
}
