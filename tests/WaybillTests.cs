/*
 * Tests saving, looking up and cancelling electronic waybill records, writing express numbers onto
 * orders and documents, matching JD area IDs, running raw SQL, and the return-table helpers of
 * KS2_ExpressEBill. The constructor seeds seller S01 with RealUserId U1, logistics ZTO and JDL,
 * and a type-2 code ZTO-PDD for ZTO. It also seeds orders R1 to R3 (R2 with e-bill type 2, R3 on
 * JDL), each with its own Sorting row. Saved reads the one e-bill row of an order. Cols joins the
 * named columns with '|' so a whole row can be checked in one string.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// 保存、查找、取消面单, 回写单据, 京东地区, 执行 SQL, 面单请求结果表
    /// </summary>
    public class WaybillTests : DbTest
    {
        public WaybillTests()
        {
            // R1 and R3 have e-bill type 0 and R2 type 2. Every order starts with ExpressType 'A',
            // which the update tests read back.
            Sql(@"INSERT INTO KS2_Customer (KSCustomer_ID, SellerNo, PlatformID, RealUserId) VALUES ('S01', N'一号店', 1, 'U1')
                INSERT INTO KS2_Logistics (LogisticsID, LogisticsName, CpCode) VALUES ('ZTO', N'中通', 'ZTO'), ('JDL', N'京东', 'JD')
                INSERT INTO KS2_LogisticsEExpressAdd (LogisticsID, EExpressType, CpCode) VALUES ('ZTO', 2, 'ZTO-PDD')
                INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, PlatformID, LogisticsID, EExpressType, ExpressType)
                    VALUES ('R1', 'E1', 'S01', 1, 'ZTO', 0, 'A'), ('R2', 'E2', 'S01', 1, 'ZTO', 2, 'A'), ('R3', 'E3', 'S01', 1, 'JDL', 0, 'A')
                INSERT INTO Sorting (SortingID, RetailOrderID, Warehouse_No) VALUES ('SO1', 'R1', 'W01'), ('SO2', 'R2', 'W01'), ('SO3', 'R3', 'W01')");
        }

        /// <summary>
        /// Single throws if the order has no saved e-bill or more than one, so each test stores at
        /// most one record per order.
        /// </summary>
        private DataRow Saved(string orderID)
        {
            return Dal.GetExpressEBillByOrderID(orderID).Rows.Cast<DataRow>().Single();
        }

        [Fact]
        public void SaveThenLookUpByOrderAndExpressNo()
        {
            // The fourteen arguments follow the column order the assertions below read back:
            // waybill code, short address, feature, print config, branch code and name, package
            // center code and name, print data, seller, CpCode, product code and e-waybill order
            // ID.
            Dal.Save("R1", "ZT001", "杭州 西湖", "", "{cfg}", "B01", "西湖网点", "P01", "杭州集包", "{print}", "S01", "ZTO", "PRD", "EW1");

            DataRow row = Dal.GetExpressEBill("R1").Tables["KS2_ExpressEBill"].Rows.Cast<DataRow>().Single();
            Assert.Equal("ZT001", row["WaybillCode"]);
            Assert.Equal("杭州 西湖", row["ShortAddress"]);
            Assert.Equal("B01", row["ShippingBranchCode"]);
            Assert.Equal("杭州集包", row["PackageCenterName"]);
            Assert.Equal("R1", Dal.GetExpressEBillByExpressNo("ZT001").Tables[0].Rows[0]["RetailOrderID"]);
            // An unknown express number gives an empty table, not null.
            Assert.Empty(Dal.GetExpressEBillByExpressNo("ZT999").Tables[0].Rows);

            DataRow all = Saved("R1");
            Assert.Equal("ZTO", all["CpCode"]);
            Assert.Equal("PRD", all["ProductCode"]);
            Assert.Equal("EW1", all["EWayBillOrderId"]);
            // The save sets InputTime itself.
            Assert.IsType<DateTime>(all["InputTime"]);
        }

        /// <summary>
        /// Each assertion ends with a column the overload does not set and which reads back empty,
        /// showing where that overload's arguments stop.
        /// </summary>
        [Fact]
        public void SaveOverloads_StoreTheColumnsTheyName()
        {
            Dal.Save("O4", "W4", "SA4", "F4");
            Dal.Save("O7", "W7", "SA7", "F7", "PC7", "BC7", "BN7");
            Dal.Save("O10", "W10", "SA10", "F10", "PC10", "BC10", "BN10", "PK10", "PN10", "PD10");
            // The six-argument overload has no short address: its values go to Feature, PrintData,
            // CpCode and KSCustomer_ID.
            Dal.Save("O6", "W6", "F6", "PD6", "CP6", "S6");
            Dal.Save("O11", "W11", "SA11", "F11", "PC11", "BC11", "BN11", "PK11", "PN11", "PD11", "S11");
            Dal.Save("O12", "W12", "SA12", "F12", "PC12", "BC12", "BN12", "PK12", "PN12", "PD12", "S12", "CP12");
            Dal.Save("O13", "W13", "SA13", "F13", "PC13", "BC13", "BN13", "PK13", "PN13", "PD13", "S13", "CP13", "PR13");
            // This seven-argument method ends with the shipping branch code instead.
            Dal.SaveExpressEBill("OX", "WX", "FX", "PDX", "CPX", "SX", "BCX");

            Assert.Equal("SA4|F4|", Cols(Saved("O4"), "ShortAddress", "Feature", "PrintConfig"));
            Assert.Equal("PC7|BC7|BN7|", Cols(Saved("O7"), "PrintConfig", "ShippingBranchCode", "ShippingBranchName", "PackageCenterCode"));
            Assert.Equal("PK10|PN10|PD10|", Cols(Saved("O10"), "PackageCenterCode", "PackageCenterName", "PrintData", "KSCustomer_ID"));
            Assert.Equal("F6|PD6|CP6|S6|", Cols(Saved("O6"), "Feature", "PrintData", "CpCode", "KSCustomer_ID", "ShortAddress"));
            // The eleven-argument overload stops at the seller, leaving CpCode, ProductCode and
            // EWayBillOrderId empty.
            Assert.Equal("S11|||", Cols(Saved("O11"), "KSCustomer_ID", "CpCode", "ProductCode", "EWayBillOrderId"));
            Assert.Equal("S12|CP12|", Cols(Saved("O12"), "KSCustomer_ID", "CpCode", "ProductCode"));
            Assert.Equal("CP13|PR13|", Cols(Saved("O13"), "CpCode", "ProductCode", "EWayBillOrderId"));
            Assert.Equal("FX|PDX|CPX|SX|BCX", Cols(Saved("OX"), "Feature", "PrintData", "CpCode", "KSCustomer_ID", "ShippingBranchCode"));
        }

        [Fact]
        public void SaveBatch_FindsOrdersThroughSortingAndSkipsSavedOnes()
        {
            // R2 already has waybill OLD2 before the batch runs.
            Dal.Save("R2", "OLD2", "", "");
            // SaveBatch finds each order through its SortingID in Sorting and stores Feature "JD".
            // R2 keeps OLD2 because orders that already have a record are skipped.
            Dal.SaveBatch(Set(Table("T", "SortingID, ExpressNo", Row("SO1", "JD1"), Row("SO2", "JD2"))));

            Assert.Equal("JD1", Saved("R1")["WaybillCode"]);
            Assert.Equal("JD", Saved("R1")["Feature"]);
            Assert.Equal("OLD2", Saved("R2")["WaybillCode"]);

            // The same skip applies by RetailOrderID: R1 keeps JD1 and ignores JD9, while R3 gets
            // JD3.
            Dal.SaveBatchByRetailOrderID(Set(Table("T", "RetailOrderID, ExpressNo", Row("R1", "JD9"), Row("R3", "JD3"))));
            Assert.Equal("JD1", Saved("R1")["WaybillCode"]);
            Assert.Equal("JD3", Saved("R3")["WaybillCode"]);
        }

        [Fact]
        public void SaveJD_NeedsRowsAndTakesShouldPayWhenGiven()
        {
            // A table with no rows is rejected with the same message as a null table.
            Exception ex = Assert.Throws<Exception>(() => Dal.SaveJD(new DataTable()));
            Assert.Equal("SaveJD(DataTable dt),dt为null", ex.Message);

            string columns = "RetailOrderID, WaybillCode, SiteId, SiteName, Road, SlideNo, SourceSortCenterId, SourceSortCenterName, SourceCrossCode, SourceTabletrolleyCode,"
                + " TargetSortCenterId, TargetSortCenterName, TargetTabletrolleyCode, Aging, AgingName, SiteType, IsHideName, IsHideContractNumbers, KSCustomer_ID";
            // Without a Should_pay column the stored value is an empty string. With the column, as
            // in the next call, its value is kept.
            Dal.SaveJD(Table("JD", columns, Row("R3", "JDV1", "11", "站点", "R", "S", "1", "中心", "C", "T", "2", "目的", "TT", "1", "特快", "1", "0", "0", "S01")));
            Dal.SaveJD(Table("JD", columns + ", Should_pay", Row("R1", "JDV2", "11", "站点", "R", "S", "1", "中心", "C", "T", "2", "目的", "TT", "1", "特快", "1", "0", "0", "S01", "12.5")));

            // R1 sorts before R3, so row 0 is the call that carried Should_pay.
            DataTable saved = Query("SELECT RetailOrderID, SiteName, AgingName, Should_pay FROM KS2_ExpressEBillJD ORDER BY RetailOrderID");
            Assert.Equal("12.5", saved.Rows[0]["Should_pay"]);
            Assert.Equal("", saved.Rows[1]["Should_pay"]);
            Assert.Equal("特快", saved.Rows[1]["AgingName"]);
        }

        [Fact]
        public void SaveFromDataTables_SubDetailAndPickingLog()
        {
            string columns = "RetailOrderID, WaybillCode, ShortAddress, Feature, PrintConfig, ShippingBranchCode, ShippingBranchName, PackageCenterCode, PackageCenterName, PrintData, KSCustomer_ID";
            // Both variants insert complete rows and fill InputTime.
            Dal.SaveEWayBillFromDataTable(Table("T", columns, Row("R1", "A1", "SA", "F", "PC", "BC", "BN", "PK", "PN", "PD1", "S01"), Row("R2", "A2", "SA", "F", "PC", "BC", "BN", "PK", "PN", "PD2", "S01")));
            Dal.SaveEWayBillFromDataTableNoTempTable(Table("T", columns, Row("R3", "A3", "SA", "F", "PC", "BC", "BN", "PK", "PN", "PD3", "S01")));
            Assert.Equal("PD2", Saved("R2")["PrintData"]);
            Assert.Equal("A3", Saved("R3")["WaybillCode"]);
            Assert.IsType<DateTime>(Saved("R1")["InputTime"]);

            // InputTime given as a string is stored as a datetime. The next call passes DateTime
            // values, and both of those rows fall on 2024-05-01.
            Dal.SaveExpressEBillSubDetail(Table("T", "RetailOrderID, EOrderID, Htmldom, HtmlTemplate, InputTime", Row("R1", "E1", "<div/>", "<tpl/>", "2026-01-02 03:04:05")));
            DataRow detail = Query("SELECT * FROM KS2_ExpressEBillSubDetail").Rows.Cast<DataRow>().Single();
            Assert.Equal("<tpl/>", detail["HtmlTemplate"]);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), detail["InputTime"]);
            Dal.SaveExpressEBillSubDetail(Table("T", "RetailOrderID, EOrderID, Htmldom, HtmlTemplate, InputTime", Row("R2", "E2", "", "", new DateTime(2024, 5, 1, 10, 0, 0)), Row("R3", "E3", "", "", new DateTime(2024, 5, 1, 11, 30, 0))));
            Assert.Equal(2, Query("SELECT * FROM KS2_ExpressEBillSubDetail WHERE InputTime >= '2024-05-01' AND InputTime < '2024-05-02'").Rows.Count);

            // Picking list PK1 holds R4 and R5; R6 belongs to PK2.
            Sql("INSERT INTO KS2_PickingOrders (PickingID, RetailOrderID) VALUES ('PK1', 'R4'), ('PK1', 'R5'), ('PK2', 'R6')");
            // One waybill record is written for each order of the picking list, here R4 and R5 but
            // not R6.
            Dal.SavePickingPrintingLog("PK1", "PW1", "SA", "F", "PC", "BC", "BN", "PK", "PN", "PD", "ZTO", "S01");
            Assert.Equal("R4,R5", string.Join(",", Query("SELECT RetailOrderID FROM KS2_ExpressEBill WHERE WaybillCode = 'PW1' ORDER BY RetailOrderID").Rows.Cast<DataRow>().Select(r => r[0])));

            // The log row keys on the picking ID as OrderNO and holds the express number and print
            // data.
            DataRow log = Dal.GetPickingPrintingLog("PK1").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("PK1", log["OrderNO"]);
            Assert.Equal("PW1", log["ExpressNo"]);
            Assert.Equal("PD", log["PrintingData"]);
        }

        [Fact]
        public void LookUpByRetailOrderAndSortingTables()
        {
            Dal.Save("R1", "ZT1", "", "");
            Dal.Save("R2", "ZT2", "", "");

            // Rows are filtered by seller and order. R3 has no saved e-bill, so only R2 comes
            // back.
            DataTable byOrder = Dal.GetExpressEBillByRetailOrderID(Set(Table("T", "KSCustomer_ID, RetailOrderID", Row("S01", "R2"), Row("S01", "R3")))).Tables["KS2_ExpressEBill"];
            Assert.Equal("ZT2", byOrder.Rows.Cast<DataRow>().Single()["WaybillCode"]);

            // Sorting IDs are resolved through Sorting; SO3 leads to R3, which has no e-bill. The
            // result carries SortingID beside the waybill columns.
            DataTable bySorting = Dal.GetExpressEBill(Set(Table("T", "SortingID", Row("SO1"), Row("SO3")))).Tables["KS2_ExpressEBill"];
            DataRow row = bySorting.Rows.Cast<DataRow>().Single();
            Assert.Equal("SO1", row["SortingID"]);
            Assert.Equal("ZT1", row["WaybillCode"]);
        }

        [Fact]
        public void CancelByOrderID_LeavesOutJDAndSFAPI()
        {
            // R2 is a regular record with CpCode ZTO-PDD. R1 and R3 carry Feature JD and SFAPI.
            Dal.Save("R2", "ZT2", "SA", "", "PC", "BC", "BN", "", "", "PD2", "S01", "ZTO-PDD");
            Dal.Save("R1", "JD1", "", "JD");
            Dal.Save("R3", "SF1", "", "SFAPI");

            // The row holds what a cancel request needs: CpCode, express number, the seller's
            // RealUserId and the print data. Records with Feature JD or SFAPI give no row.
            DataRow row = Dal.CancelByOrderID("R2").Rows.Cast<DataRow>().Single();
            Assert.Equal("ZTO-PDD", row["CpCode"]);
            Assert.Equal("ZT2", row["ExpressNo"]);
            Assert.Equal("U1", row["RealUserId"]);
            Assert.Equal("PD2", row["PrintData"]);
            Assert.Empty(Dal.CancelByOrderID("R1").Rows);
            Assert.Empty(Dal.CancelByOrderID("R3").Rows);

            // With R2 switched to type 1, which has no KS2_LogisticsEExpressAdd row, the returned
            // CpCode becomes ZTO from KS2_Logistics. The code therefore follows the order's e-bill
            // type, not the value stored with the record.
            Sql("UPDATE KS2_RetailOrder SET EExpressType = 1 WHERE RetailOrderID = 'R2'");
            Assert.Equal("ZTO", Dal.CancelByOrderID("R2").Rows[0]["CpCode"]);
        }

        [Fact]
        public void DeleteRetailOrderExpressData_RemovesAndLogs()
        {
            Dal.Save("R1", "ZT1", "", "");
            Dal.Save("R2", "ZT2", "", "");

            // On success the method returns this message text and removes only R1's record.
            Assert.Equal("删除订单物流单号数据成功", Dal.DeleteRetailOrderExpressData("R1", "u9"));
            Assert.Empty(Dal.GetExpressEBillByOrderID("R1").Rows);
            Assert.Single(Dal.GetExpressEBillByOrderID("R2").Rows);
            // The deletion is logged with the order and user in Log/yyyyMMdd.log under the
            // application base directory.
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log"));
            Assert.Contains("还原订单删除订单物流单号数据[R1],[u9]", log);
        }

        [Fact]
        public void CancelOrderExpressNo_SortingKeepsPrintFlag()
        {
            // Every Sorting row gets X1 and a print flag. D3's SortingID holds 'D1', the ID of
            // another delivery.
            Sql(@"UPDATE Sorting SET ExpressNo = 'X1', IsPrintExpress = 1
                INSERT INTO Delivery (DeliveryID, SortingID, ExpressNo, IsPrintExpress) VALUES ('D1', 'SO1', 'X1', 1), ('D2', 'SO2', 'X2', 1), ('D3', 'D1', 'X3', 1)");

            // Clearing a Sorting row empties ExpressNo but keeps IsPrintExpress true, and the
            // Delivery rows stay as they were.
            Dal.CancelOrderExpressNo("Sorting", "SortingID", "SO1");
            DataRow sorting = Query("SELECT ExpressNo, IsPrintExpress FROM Sorting WHERE SortingID = 'SO1'").Rows[0];
            Assert.Equal("", sorting["ExpressNo"]);
            Assert.Equal(true, sorting["IsPrintExpress"]);
            Assert.Equal("X1", Query("SELECT ExpressNo FROM Delivery WHERE DeliveryID = 'D1'").Rows[0][0]);

            // For Delivery, D1 is cleared and unflagged. D3 is cleared too because its SortingID
            // equals 'D1'; D2 is untouched.
            Dal.CancelOrderExpressNo("Delivery", "DeliveryID", "D1");
            DataTable deliveries = Query("SELECT DeliveryID, ExpressNo, IsPrintExpress FROM Delivery ORDER BY DeliveryID");
            Assert.Equal("|False,X2|True,|False", string.Join(",", deliveries.Rows.Cast<DataRow>().Select(r => r["ExpressNo"] + "|" + r["IsPrintExpress"])));
        }

        [Fact]
        public void UpdateExpressTypeAndInfoByRetailOrderId()
        {
            Dal.UpdateExpressTypebyRetailOrderId("R1", "B");
            Assert.Equal("B", Query("SELECT ExpressType FROM KS2_RetailOrder WHERE RetailOrderID = 'R1'").Rows[0][0]);

            // Platform code 'jd-code' maps to JDL on platform 1 and to ZTO on platform 2. The
            // seeded orders are on platform 1.
            Sql("INSERT INTO KS2_LogisticsAdd (LogisticsID, PlatformID, PlatformCode) VALUES ('JDL', 1, 'jd-code'), ('ZTO', 2, 'jd-code')");
            // R1 on platform 1 resolves 'jd-code' to JDL. R2's 'ZTO' has no mapping, and R2 keeps
            // LogisticsID ZTO. Neither call changes ExpressType.
            Dal.UpdateExpressInfoByRetailOrderId("R1", "jd-code", "N1");
            Dal.UpdateExpressInfoByRetailOrderId("R2", "ZTO", "N2");
            DataTable orders = Query("SELECT RetailOrderID, ExpressNo, LogisticsID, ExpressType FROM KS2_RetailOrder ORDER BY RetailOrderID");
            Assert.Equal("N1|JDL|B", Cols(orders.Rows[0], "ExpressNo", "LogisticsID", "ExpressType"));
            Assert.Equal("N2|ZTO|A", Cols(orders.Rows[1], "ExpressNo", "LogisticsID", "ExpressType"));
        }

        /// <summary>
        /// Delivery and ShippingOrder both write to the Delivery table, and OthersBill writes to
        /// Sorting.
        /// </summary>
        [Theory]
        [InlineData(EConst.DocumentTypeVal.Delivery, "Delivery", "DeliveryID")]
        [InlineData(EConst.DocumentTypeVal.ShippingOrder, "Delivery", "DeliveryID")]
        [InlineData(EConst.DocumentTypeVal.OthersBill, "Sorting", "SortingID")]
        [InlineData(EConst.DocumentTypeVal.PuReturn, "PuReturn", "PuReturnID")]
        [InlineData(EConst.DocumentTypeVal.ShopToutUnReceive, "ShopTOut", "ShopToutID")]
        [InlineData(EConst.DocumentTypeVal.DealeReturn, "DealeReturn", "DealereturnID")]
        public void UpdateExpressInfo_WritesPrintingLogOntoDocument(EConst.DocumentTypeVal type, string table, string idName)
        {
            Sql(string.Format("INSERT INTO [{0}] ([{1}]) VALUES ('DOC1'), ('DOC2')", table, idName));
            // Only the log row whose OrderType matches the document type applies to DOC1. The
            // type-9 row must be ignored, and DOC2's type 99 maps to no table.
            Sql(string.Format("INSERT INTO DocumentPrintingLog (OrderNO, OrderType, ExpressNo, LogisticsId) VALUES ('DOC1', {0}, 'EX1', 'ZTO'), ('DOC1', 9, 'EX9', 'JDL'), ('DOC2', 99, 'EX99', 'JDL')", (int)type));

            // PostFee 5.994 reads back as 5.99 and Heavy 0.61234 as 0.612. Each write also sets
            // IsPrintExpress.
            Dal.UpdateExpressInfo("DOC1", (int)type, 5.994m, 0.61234m);
            Dal.UpdateExpressInfo("DOC2", 99, 1m, 1m);

            DataTable rows = Query(string.Format("SELECT ExpressNo, LogisticsID, PostFee, Heavy, IsPrintExpress FROM [{0}] ORDER BY [{1}]", table, idName));
            Assert.Equal("EX1|ZTO|5.99|0.612|True", Cols(rows.Rows[0], "ExpressNo", "LogisticsID", "PostFee", "Heavy", "IsPrintExpress"));
            // DOC2 stays unchanged because type 99 matched nothing, and its null columns read as
            // empty.
            Assert.Equal("||||", Cols(rows.Rows[1], "ExpressNo", "LogisticsID", "PostFee", "Heavy", "IsPrintExpress"));
        }

        [Fact]
        public void UpdateJDID_MatchesNamesEitherWay()
        {
            // JD names 浙江 and 杭州 lack the 省/市 suffix yet match 330000 and 330100, while 南山区
            // matches exactly. 广东省 at level 2 matches nothing, so the level must agree as well.
            // The result counts the three areas updated.
            int touched = Dal.UpdateJDID(Table("T", "areaId, areaName, level", Row("15", "浙江", 1), Row("1213", "杭州", 2), Row("3344", "南山区", 3), Row("99", "广东省", 2)));

            DataTable areas = Query("SELECT ID, JDID FROM KS2_Area ORDER BY ID");
            Assert.Equal("330000=15,330100=1213,330106=,360000=,360100=,360103=,440000=,440300=,440305=3344",
                string.Join(",", areas.Rows.Cast<DataRow>().Select(r => r["ID"] + "=" + r["JDID"])));
            Assert.Equal(3, touched);
        }

        [Fact]
        public void ExecuteSqlString_ReturnsRowsTouched()
        {
            // Sql returns the rows affected: all three orders.
            Assert.Equal(3, Sql("UPDATE KS2_RetailOrder SET ExpressType = 'Z'"));
            // A batch sums its statements' counts: two deletes, one insert and a delete of nothing
            // give 3.
            Assert.Equal(3, Sql("DELETE FROM Sorting WHERE SortingID <> 'SO1' INSERT INTO Sorting (SortingID) VALUES ('SO9') DELETE Sorting WHERE SortingID = 'nothing'"));
            // A statement that touches no rows, such as CREATE TABLE, returns -1.
            Assert.Equal(-1, Sql("CREATE TABLE Extra (ID INT)"));
        }

        [Fact]
        public void CreateReturnEBill_AndAppend()
        {
            // The return table has exactly RetailOrderID, ExpressNO, Code and Msg.
            DataTable dt = KS2_ExpressEBill.CreateReturnEBill();
            // Without a code and message the row gets Code 0 and an empty Msg. The next call
            // records failure code 1 with its message.
            KS2_ExpressEBill.AppendExpressEBill(dt, "R1", "ZT1");
            KS2_ExpressEBill.AppendExpressEBill(dt, "R2", "", 1, "余额不足");

            Assert.Equal(new[] { "RetailOrderID", "ExpressNO", "Code", "Msg" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("R1|ZT1|0|", Cols(dt.Rows[0], "RetailOrderID", "ExpressNO", "Code", "Msg"));
            Assert.Equal("R2||1|余额不足", Cols(dt.Rows[1], "RetailOrderID", "ExpressNO", "Code", "Msg"));
        }
    }
}
