/*
 * Checks the print side of KS2_ExpressEBill. It covers cloud print parameters with the account
 * each seller prints under, waybill print data for retail orders and warehouse documents, document
 * base data (areas, amounts, box counts, parties) and the DocumentPrintingLog lifecycle. The
 * constructor seeds three sellers (only S01 has a SessionKey), two carriers with templates and a
 * print setting, and three orders: R1 on ZTO without an express number, R2 and R3 on JDL with one.
 * It also adds two warehouses, two customers and a customer address. Documents() adds delivery,
 * sorting and purchase-return bills with printing-log rows for the tests that need them.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// 云打印参数、面单打印数据、单据打印基础数据、单据打印日志
    /// </summary>
    public class PrintTests : DbTest
    {
        /// <summary>
        /// Addresses are written in different forms (full province-city-district, city first, or
        /// short names without suffixes), so the base-data tests can check how areas are resolved
        /// from free text.
        /// </summary>
        public PrintTests()
        {
            Sql(@"INSERT INTO KS2_Customer (KSCustomer_ID, SellerNo, PlatformID, AppKey, RealUserId, SessionKey) VALUES
                    ('S01', N'一号店', 1, 'K1', 'U1', 'SK1'), ('S02', N'通道店', 1, 'K2', 'U2', ''), ('S03', N'拼多多店', 2, 'K3', 'U3', '')
                INSERT INTO KS2_Logistics (LogisticsID, LogisticsName, CpCode, JDCpCode) VALUES ('ZTO', N'中通', 'ZTO', 'ZTO-JD'), ('JDL', N'京东', 'JD', 'JD')
                INSERT INTO KS2_LogisticsEExpressAdd (LogisticsID, EExpressType, CpCode, TemplateType) VALUES ('ZTO', 1, 'ZTO-CN', 0)
                INSERT INTO KS2_ExpressPrintSetting (LogisticsID, EExpressType, TemplateType, SettingJson, CustomAreaTemplateID) VALUES ('ZTO', 1, 0, '{s}', 'CA1')
                INSERT INTO KS2_ExpressEBillTemplate (CpCode, TemplateID, TemplateName, TemplateUrl, EExpressType, TemplateType) VALUES
                    ('ZTO-CN', 'T1', N'标准', 'http://t/1', 0, 0), ('JD', 'T2', N'京东标准', 'http://t/jd', 2, 0), ('JD', 'T3', N'京东自定义', 'http://t/jdc', 2, 0)
                INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, PlatformID, LogisticsID, EExpressType, ExpressNo, IsManual) VALUES
                    ('R1', 'E1', 'S01', 1, 'ZTO', 0, NULL, 1), ('R2', 'E2', 'S01', 1, 'JDL', 0, 'ORD2', 0), ('R3', 'E3', 'S01', 1, 'JDL', 0, 'ORD3', 0)
                INSERT INTO Warehouse (Warehouse_No, Warehouse_Na, Address, Keyman, Tele) VALUES ('W01', N'杭州仓', N'浙江省杭州市西湖区文三路1号', N'王仓', '0571-1'),
                    ('W02', N'深圳仓', N'深圳市南山区后海3号', N'赵仓', '0755-3')
                INSERT INTO Customer (Customer_ID, Abbrev, Address, Keyman, Tel1, Mobile) VALUES ('C01', N'南山店', N'广东省深圳市南山区科技园2号', N'李店', '0755-2', '139'),
                    ('C02', N'西湖店', N'浙江杭州西湖区龙井路5号', N'钱店', '0571-5', '138')
                INSERT INTO CustomerAddress (Customer_ID, AddressID, Address, Consignee, Mobile, PostCode) VALUES ('C01', 'AD1', N'深圳市南山区后海3号', N'孙收', '137', '518000')");
        }

        [Fact]
        public void GetCaiNiaoPrintParameter_AccountFromChannelOption()
        {
            // The waybill saved for R1 carries print data PD1 and seller S01. R2 has no saved
            // waybill, so only R1 comes back below.
            Dal.Save("R1", "ZT1", "SA", "", "PC", "BC", "BN", "PK", "PN", "PD1", "S01", "ZTO");
            // KS2_EExpressNo points S01 at S02's account, and KS2_PddNo points it at S03 for the
            // calls that name that key.
            Sql("INSERT INTO KS2_Options (KSCustomer_ID, [Key], [Data]) VALUES ('S01', 'KS2_EExpressNo', 'S02'), ('S01', 'KS2_PddNo', 'S03')");

            // RealUserId and AppKey are S02's (U2|K2) because of the option, while the order,
            // template, setting and print data columns stay R1's.
            DataRow row = Dal.GetCaiNiaoPrintParameter(Set(Ids("RetailOrderID", "R1", "R2"))).Tables["KS2_ExpressEBill"].Rows.Cast<DataRow>().Single();
            Assert.Equal("U2|K2", row["RealUserId"] + "|" + row["AppKey"]);
            Assert.Equal("E1", row["EOrderID"]);
            Assert.Equal("ZTO-CN", row["CpCode"]);
            Assert.Equal("http://t/1", row["TemplateUrl"]);
            Assert.Equal("{s}", row["SettingJson"]);
            Assert.Equal("PD1", row["PrintData"]);
            Assert.Equal(true, row["IsManual"]);

            // With type "2" and key KS2_PddNo the account is S03's. With "1" the seller's own S01
            // account is used, even though the option is set.
            DataRow pdd = Dal.GetPrintParameterCommon(Set(Ids("RetailOrderID", "R1")), "2", "KS2_PddNo").Tables[0].Rows[0];
            Assert.Equal("U3|K3", pdd["RealUserId"] + "|" + pdd["AppKey"]);
            DataRow own = Dal.GetPrintParameterCommon(Set(Ids("RetailOrderID", "R1")), "1", "KS2_PddNo").Tables[0].Rows[0];
            Assert.Equal("U1|K1", own["RealUserId"] + "|" + own["AppKey"]);
        }

        private void Documents()
        {
            // D1 and D2 are logged with OrderType 1, SO1 with 3 and PU1 with 4, the values the
            // tests pass back when reading. D2's log has no seller.
            Sql(@"INSERT INTO Delivery (DeliveryID, Warehouse_No, ToWarehouse_No, Customer_id, AddressID, ExpressNo) VALUES ('D1', 'W01', 'W02', 'C01', 'AD1', NULL), ('D2', 'W01', NULL, NULL, NULL, NULL)
                INSERT INTO Sorting (SortingID, RetailOrderID, Warehouse_No, Customer_id, AddressID) VALUES ('SO1', 'R1', 'W01', 'C01', 'AD1')
                INSERT INTO PuReturn (PuReturnID, Warehouse_No) VALUES ('PU1', 'W01')
                INSERT INTO DocumentPrintingLog (OrderNO, OrderType, KSCustomer_ID, CpCode, ExpressNo, EBillType, LogisticsId, PrintingData) VALUES
                    ('D1', 1, 'S01', 'ZTO', 'DX1', 0, 'ZTO', 'PD-D1'), ('D2', 1, NULL, 'ZTO', 'DX2', 0, 'ZTO', 'PD-D2'),
                    ('SO1', 3, 'S01', 'ZTO', 'SX1', 1, 'ZTO', 'PD-S1'), ('PU1', 4, 'S03', 'JD', 'PX1', 0, 'JDL', 'PD-P1')");
        }

        [Fact]
        public void DocumentPrintParameters_AccountOfEachSeller()
        {
            Documents();
            // D3 exists only as a bare Delivery row and gets its log through
            // SaveDocumentPrintingLog. Its logged CpCode ZTO comes back as ZTO-CN.
            Sql("INSERT INTO KS2_Options (KSCustomer_ID, [Key], [Data]) VALUES ('S01', 'KS2_EExpressNo', 'S02') INSERT INTO Delivery (DeliveryID) VALUES ('D3')");
            Dal.SaveDocumentPrintingLog("D3", 1, "S01", "ZTO", "DX3", "", "ZTO", "", "", "PD-D3");

            DataTable delivery = Dal.GetCaiNiaoWareDeliveryPrintParameter(Set(Ids("DeliveryID", "D1", "D2", "D3"))).Tables["KS2_ExpressEBill"];
            Assert.Equal("ZTO-CN", delivery.Select("DeliveryID = 'D3'")[0]["CpCode"]);
            // D1 prints with S02's account through S01's KS2_EExpressNo option. D2, logged without
            // a seller, gets empty account columns but still its waybill and print data.
            Assert.Equal("U2|K2|DX1|PD-D1", Param(delivery.Select("DeliveryID = 'D1'")[0]));
            Assert.Equal("||DX2|PD-D2", Param(delivery.Select("DeliveryID = 'D2'")[0]));
            Assert.Equal("{s}|CA1", Cols(delivery.Select("DeliveryID = 'D1'")[0], "SettingJson", "CustomAreaTemplateID"));

            DataRow sorting = Dal.GetCaiNiaoSortingPrintParameter(Set(Ids("SortingID", "SO1"))).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("U2|K2|SX1|PD-S1", Param(sorting));
            Assert.Equal("ZTO-CN", sorting["CpCode"]);

            // PU1 is logged under S03, which has no option, so S03's own account is used. Asking
            // with order type 1 finds no log and returns an empty table.
            DataRow puReturn = Dal.GetCaiNiaoPrintParameterByOrderType(4, "PuReturn", "PuReturnID", Set(Ids("PuReturnID", "PU1"))).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("U3|K3|PX1|PD-P1", Param(puReturn));
            Assert.Empty(Dal.GetCaiNiaoPrintParameterByOrderType(1, "PuReturn", "PuReturnID", Set(Ids("PuReturnID", "PU1"))).Tables[0].Rows);
        }

        private static string Param(DataRow row)
        {
            return Cols(row, "RealUserId", "AppKey", "WaybillCode", "PrintData");
        }

        [Fact]
        public void GetWeixinVideoShopPrintParameter()
        {
            // The 14th argument of Save is returned as EWayBillOrderId, and the template row bound
            // to seller S01 supplies KSCustTemplateUrl.
            Dal.Save("R1", "ZT1", "SA", "", "PC", "BC", "BN", "PK", "PN", "PD1", "S01", "ZTO-CN", "", "EW1");
            Sql("INSERT INTO KS2_ExpressEBillTemplate (CpCode, TemplateID, TemplateUrl, EExpressType, TemplateType, KSCustomer_ID) VALUES ('ZTO-CN', 'T9', 'http://t/own', 0, 0, 'S01')");

            DataRow row = Dal.GetWeixinVideoShopPrintParameter(Set(Ids("RetailOrderID", "R1", "R2"))).Tables["KS2_ExpressEBill"].Rows.Cast<DataRow>().Single();
            Assert.Equal("EW1", row["EWayBillOrderId"]);
            Assert.Equal("http://t/own", row["KSCustTemplateUrl"]);
            // Seller name, user id and session key are S01's own; only S01 was given a SessionKey
            // in the constructor.
            Assert.Equal("一号店|U1|SK1", row["SellerNo"] + "|" + row["RealUserId"] + "|" + row["SessionKey"]);
        }

        [Fact]
        public void GetExpressEBillPrintData_WaybillAndTemplateChoice()
        {
            // R2's waybill is saved as ZT2, then SaveJD records JDV2 under seller S02; the print
            // data stays PD2 from Save.
            Dal.Save("R1", "ZT1", "", "", "", "", "", "", "", "PD1", "S01", "ZTO");
            Dal.Save("R2", "ZT2", "", "", "", "", "", "", "", "PD2", "S01", "JD");
            Dal.SaveJD(Table("JD", "RetailOrderID, WaybillCode, SiteId, SiteName, Road, SlideNo, SourceSortCenterId, SourceSortCenterName, SourceCrossCode, SourceTabletrolleyCode, TargetSortCenterId, TargetSortCenterName, TargetTabletrolleyCode, Aging, AgingName, SiteType, IsHideName, IsHideContractNumbers, KSCustomer_ID",
                Row("R2", "JDV2", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "S02")));

            DataTable dt = Dal.GetExpressEBillPrintData(Ids("RetailOrderID", "R1", "R2", "R3")).Tables[0];
            // R2 shows JDV2 and S02 from the JD row, and R1 shows its Save values. R3 was never
            // saved, so it falls back to its order ExpressNo ORD3 and order seller, with empty
            // PrintData.
            Assert.Equal("JDV2|S02|PD2", Print(dt.Select("RetailOrderID = 'R2'")[0]));
            Assert.Equal("ZT1|S01|PD1", Print(dt.Select("RetailOrderID = 'R1'")[0]));
            Assert.Equal("ORD3|S01|", Print(dt.Select("RetailOrderID = 'R3'")[0]));
            Assert.Equal("http://t/jd", dt.Select("RetailOrderID = 'R3'")[0]["TemplateUrl"]);

            // Adding a print setting with a custom area template for JDL makes R3 pick the other
            // JD template URL.
            Sql("INSERT INTO KS2_ExpressPrintSetting (LogisticsID, EExpressType, TemplateType, CustomAreaTemplateID) VALUES ('JDL', 2, 0, 'CA9')");
            DataTable custom = Dal.GetExpressEBillPrintData(Ids("RetailOrderID", "R3")).Tables[0];
            Assert.Equal("http://t/jdc", custom.Rows[0]["TemplateUrl"]);
            Assert.Equal("JD", custom.Rows[0]["JDCpCode"]);
        }

        private static string Print(DataRow row)
        {
            return Cols(row, "ExpressNo", "KSCustomer_ID", "PrintData");
        }

        [Fact]
        public void DocumentPrintData_FromPrintingLog()
        {
            Documents();
            // D1 now has its own ExpressNo OWN1, which is expected to win over the logged DX1.
            Sql("UPDATE Delivery SET ExpressNo = 'OWN1' WHERE DeliveryID = 'D1' INSERT INTO KS2_ExpressPrintSetting (LogisticsID, EExpressType, TemplateType, CustomAreaTemplateID) VALUES ('ZTO', 2, 0, 'CA9')");

            // The ids are passed in lower case and still match D1 and D2; rows come back under the
            // stored ids.
            DataTable delivery = Dal.GetWareDeliveryEBillPrintData(Ids("DeliveryID", "d1", "d2")).Tables[0];
            Assert.Equal("OWN1|S01|PD-D1", Print(delivery.Select("DeliveryID = 'D1'")[0]));
            // D2 keeps the logged DX2 and, with no seller on its log, an empty KSCustomer_ID.
            Assert.Equal("DX2||PD-D2", Print(delivery.Select("DeliveryID = 'D2'")[0]));
            Assert.Equal("http://t/jdc", delivery.Rows[0]["TemplateUrl"]);

            DataRow sorting = Dal.GetSortingEBillPrintData(Ids("SortingID", "SO1")).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("SX1|S01|PD-S1", Print(sorting));

            // By order type, the waybill and seller come from the PU1 log (PX1, S03), and EOrderID
            // is filled with the bill id.
            DataRow puReturn = Dal.GetEBillPrintDataByOrderType(4, "PuReturn", "PuReturnID", Ids("PuReturnID", "PU1")).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("PX1|S03|PD-P1", Print(puReturn));
            Assert.Equal("PU1", puReturn["EOrderID"]);
        }

        /// <summary>
        /// Sender and receiver province, city and district, joined by | for a one-line comparison.
        /// </summary>
        private static string Areas(DataRow row)
        {
            return Cols(row, "SendState", "SendCity", "SendDistrict", "ReceiverState", "ReceiverCity", "ReceiverDistrict");
        }

        [Fact]
        public void WarehouseDocumentsPrintingBaseData()
        {
            Documents();
            // BX1 and BX2 belong to SO1, BX3 to D1 as a delivery and BX4 to D1 as a load-out. BX1
            // holds G1 in S1, S2 and S10, so 1 + 2 + 1 = 4 pieces.
            Sql(@"INSERT INTO SortingGoods (SortingID, Goods_No, Quantity, UnitPrice) VALUES ('SO1', 'G1', 2, 10), ('SO1', 'G2', 1, 5.5)
                INSERT INTO DeliveryGoods (DeliveryID, Goods_No, Quantity, BalancePrice) VALUES ('D1', 'G1', 3, 20), ('D1', 'G2', 1, 1)
                INSERT INTO BoxBill (BoxNo, AccBillType, AccBillNo) VALUES ('BX1', 'WareSorting', 'SO1'), ('BX2', 'WareSorting', 'SO1'), ('BX3', 'WareDelivery', 'D1'), ('BX4', 'WareLoadOut', 'D1')
                INSERT INTO BoxDetail (BoxNo, Goods_No, S1, S2, S3, S4, S5, S6, S7, S8, S9, S10) VALUES ('BX1', 'G1', 1, 2, 0, 0, 0, 0, 0, 0, 0, 1), ('BX2', 'G2', 5, 0, 0, 0, 0, 0, 0, 0, 0, 0)");

            DataRow sorting = Dal.GetSortingPrintingBaseData("SO1").Tables[0].Rows[0];
            // The sender areas come from W01's full address. The receiver areas come from AD1's
            // address, which starts at the city, yet still resolves to 广东省.
            Assert.Equal("浙江省|杭州市|西湖区|广东省|深圳市|南山区", Areas(sorting));
            // 25.5 = 2 × 10 + 1 × 5.5 from SortingGoods. BoxCount 2 counts BX1 and BX2, and the
            // receiver is the consignee of address AD1.
            Assert.Equal(25.5m, sorting["PaymentAmount"]);
            Assert.Equal(2, Convert.ToInt32(sorting["BoxCount"]));
            Assert.Equal("孙收", sorting["ReceiverName"]);

            DataRow box = Dal.GetSortingBoxesPrintingBaseData("SO1", "BX1").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("BX1", box["BillID"]);
            // BX1's 4 pieces of G1 at SO1's G1 UnitPrice of 10 give 40, and BillID is the box
            // number.
            Assert.Equal(40m, Convert.ToDecimal(box["PaymentAmount"]));
            Assert.Equal("浙江省|杭州市|西湖区|广东省|深圳市|南山区", Areas(box));

            DataRow delivery = Dal.GetWareDeliveryPrintingBaseData("D1").Tables[0].Rows[0];
            // For the delivery, 3 + 1 = 4 pieces and 3 × 20 + 1 × 1 = 61. Only BX3 counts as a
            // delivery box, and the receiver unit is customer C01.
            Assert.Equal("4|61|1", delivery["GoodsQuantity"] + "|" + Convert.ToDecimal(delivery["PaymentAmount"]) + "|" + delivery["BoxCount"]);
            Assert.Equal("南山店", delivery["ReceiverUnitName"]);

            DataRow loadOut = Dal.GetWareLoadOutPrintingBaseData("D1").Tables[0].Rows[0];
            // The load-out ships to ToWarehouse W02, whose city-first address resolves to 广东省;
            // only BX4 counts as a load-out box.
            Assert.Equal("浙江省|杭州市|西湖区|广东省|深圳市|南山区", Areas(loadOut));
            Assert.Equal("深圳仓|1", loadOut["ReceiverUnitName"] + "|" + loadOut["BoxCount"]);
        }

        [Fact]
        public void ReturnAndTransferPrintingBaseData()
        {
            // The supplier address (广东深圳南山区) and C02's address (浙江杭州西湖区) use names without 省 or 市
            // suffixes, so suffix-less names are expected to resolve too.
            Sql(@"INSERT INTO Supply (Supply_No, Supply_Abv) VALUES ('SP1', N'供应商')
                INSERT INTO SupplyAddress (Supply_No, AddressID, Address, Consigner, Mobile) VALUES ('SP1', '1', N'广东深圳南山区工业路7号', N'周供', '136')
                INSERT INTO PuReturn (PuReturnID, Warehouse_No, Supply_No, AddressID) VALUES ('PU1', 'W01', 'SP1', '1')
                INSERT INTO PuReturnGoods (PuReturnID, Quantity, BalancePrice) VALUES ('PU1', 2, 8)
                INSERT INTO BoxBill (BoxNo, AccBillType, AccBillNo) VALUES ('BX1', 'WarePureturn', 'PU1')
                INSERT INTO ShopTOut (ShopToutID, ShopApplyoutID, ToutShop, TinShop) VALUES ('ST1', 'SA1', 'C01', 'C02')
                INSERT INTO ShopApplyOutGoods (ShopApplyoutID, Quantity, BalancePrice) VALUES ('SA1', 3, 2)
                INSERT INTO DealeReturn (DealereturnID, Warehouse_No, Customer_id) VALUES ('DR1', 'W01', 'C02')
                INSERT INTO DealeReturnGoods (DealereturnID, Quantity, BalancePrice) VALUES ('DR1', 1, 30)");

            DataRow puReturn = Dal.GetPuReturnPrintingBaseData("PU1").Tables[0].Rows[0];
            Assert.Equal("浙江省|杭州市|西湖区|广东省|深圳市|南山区", Areas(puReturn));
            // 2 × 8 = 16 from PuReturnGoods, with one WarePureturn box; the receiver unit is the
            // supplier's abbreviation.
            Assert.Equal("2|16|1|供应商", puReturn["GoodsQuantity"] + "|" + Convert.ToDecimal(puReturn["PaymentAmount"]) + "|" + puReturn["BoxCount"] + "|" + puReturn["ReceiverUnitName"]);

            DataRow tout = Dal.GetShopToutPrintingBaseData("ST1").Tables[0].Rows[0];
            // The transfer goes from shop C01 to shop C02. Goods come from apply-out bill SA1 (3 ×
            // 2 = 6), and the sender and receiver names are the shops' Keyman values.
            Assert.Equal("广东省|深圳市|南山区|浙江省|杭州市|西湖区", Areas(tout));
            Assert.Equal("3|6|李店|钱店", tout["GoodsQuantity"] + "|" + Convert.ToDecimal(tout["PaymentAmount"]) + "|" + tout["SendName"] + "|" + tout["ReceiverName"]);

            DataRow dealeReturn = Dal.GetShopDealeReturnPrintingBaseData("DR1").Tables[0].Rows[0];
            // The dealer return runs from customer C02 to warehouse W01, both in the same
            // district; the amount is 1 × 30 = 30.
            Assert.Equal("浙江省|杭州市|西湖区|浙江省|杭州市|西湖区", Areas(dealeReturn));
            Assert.Equal("1|30|西湖店|杭州仓", dealeReturn["GoodsQuantity"] + "|" + Convert.ToDecimal(dealeReturn["PaymentAmount"]) + "|" + dealeReturn["SendUnitName"] + "|" + dealeReturn["ReceiverUnitName"]);

            // 只写了省的地址, 同名的区取该省的
            Sql("INSERT INTO Customer (Customer_ID, Address) VALUES ('C03', N'江西西湖区桃花路1号') INSERT INTO DealeReturn (DealereturnID, Warehouse_No, Customer_id) VALUES ('DR2', 'W01', 'C03')");
            Assert.Equal("江西省|南昌市|西湖区|浙江省|杭州市|西湖区", Areas(Dal.GetShopDealeReturnPrintingBaseData("DR2").Tables[0].Rows[0]));
        }

        [Fact]
        public void SaveGetDeleteCopyDocumentPrintingLog()
        {
            // A waybill saved for SO1 with PrintData SAVED takes precedence, so the log written
            // next with GIVEN reads back as SAVED. D1 has no saved waybill and keeps GIVEN.
            Dal.Save("SO1", "ZT1", "", "", "", "", "", "", "", "SAVED", "S01", "ZTO");
            Assert.True(Dal.SaveDocumentPrintingLog("SO1", 3, "S01", "ZTO", "EX1", "1", "ZTO", "req", "res", "GIVEN"));
            Assert.True(Dal.SaveDocumentPrintingLog("D1", 1, "S01", "ZTO", "EX2", "1", "ZTO", "req", "res", "GIVEN"));

            DataRow byOrder = Dal.GetDocumentPrintingLog("SO1", 3).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("SAVED", byOrder["PrintingData"]);
            Assert.IsType<DateTime>(byOrder["CreationTime"]);
            // With the extra argument the lookup is by express number EX2, but the order type must
            // still match, so type 3 finds nothing.
            Assert.Equal("GIVEN", Dal.GetDocumentPrintingLog("EX2", 1, 1).Tables[0].Rows[0]["PrintingData"]);
            Assert.Empty(Dal.GetDocumentPrintingLog("EX2", 3, 1).Tables[0].Rows);

            // Copying EX2's log to D9 writes one row; an empty express number copies none.
            Assert.Equal(1, Dal.CopyDocumentPrintingLog("D9", 1, "EX2"));
            Assert.Equal(0, Dal.CopyDocumentPrintingLog("D8", 1, ""));
            Assert.Equal("EX2", Dal.GetDocumentPrintingLog("D9", 1).Tables[0].Rows[0]["ExpressNo"]);

            // Deleting renames the old log to DEL-n-OrderNO, with n becoming 1 and then 2 on the
            // second delete of SO1. It sets OrderType 0 and returns the removed rows.
            DataTable old = Dal.DeleteDocumentPrintingLog("SO1", 3);
            Assert.Equal("DEL-1-SO1", old.Rows.Cast<DataRow>().Single()["DELOrderNO"]);
            Dal.SaveDocumentPrintingLog("SO1", 3, "S01", "ZTO", "EX3", "1", "ZTO", "", "", "");
            Assert.Equal("DEL-2-SO1", Dal.DeleteDocumentPrintingLog("SO1", 3).Rows[0]["DELOrderNO"]);
            Assert.Equal("DEL-1-SO1|0,DEL-2-SO1|0", string.Join(",", Query("SELECT OrderNO, OrderType FROM DocumentPrintingLog WHERE OrderNO LIKE 'DEL%' ORDER BY OrderNO").Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1])));

            // With true the row is removed outright: its ExpressNo is still returned, but no DEL-
            // copy is kept.
            Assert.Equal("EX2", Dal.DeleteDocumentPrintingLog("D1", 1, true).Rows[0]["ExpressNo"]);
            Assert.Empty(Dal.GetDocumentPrintingLog("D1", 1).Tables[0].Rows);
            Assert.Empty(Query("SELECT * FROM DocumentPrintingLog WHERE OrderNO LIKE 'DEL-%-D1'").Rows);
        }
    }
}
