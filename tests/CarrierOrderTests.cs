/*
 * Checks the order data that KS2_ExpressEBill hands to carrier waybill requests. It covers the
 * generic, SF, JD, PDD and DHL order queries, the sender and united-store rules driven by seller,
 * system and channel options, picking and sorting goods, and the original order behind an online
 * exchange. The constructor seeds two orders on one seller: R1 ships from warehouse W01 and has
 * sorting batch SO1 with 2 + 3 pieces. R2 has no warehouse, customer C01, Package 2 and one goods
 * line of 4 pieces. Each test adds its own rows or options through Sql, calls the Dal, then reads
 * columns off the rows picked by RetailOrderID.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// 向快递公司取号所需的订单数据、播种批次货品、换货原单
    /// </summary>
    public class CarrierOrderTests : DbTest
    {
        /// <summary>
        /// Runs after DbTest's constructor has built the schema and area rows, so these inserts
        /// land in the fresh per-test database. R1's receiver names match the 330000/330100/330106
        /// area chain, and street 33010601 hangs under district 330106; R2's district 440305 has no
        /// street row.
        /// </summary>
        public CarrierOrderTests()
        {
            Sql(@"INSERT INTO KS2_Platform (ID, OrderChannelsType) VALUES (1, 'TB'), (2, 'JD')
                INSERT INTO KS2_PlatformChannelsType (PlatformID, EExpressType, OrderChannelsType) VALUES (1, 2, 'TB-PDD')
                INSERT INTO KS2_Customer (KSCustomer_ID, SellerNo, PlatformID, AppKey, RealUserId, MarketID, SendPerson, SendMobile, SendPhone, SendAddress)
                    VALUES ('S01', N'一号店', 1, 'K1', 'U1', 'M1', N'卖家', '131', '0571', N'卖家地址')
                INSERT INTO KS2_Logistics (LogisticsID, LogisticsName, CpCode, JDCpCode, ExpressType, SFExpressType, JDExpressType, Phone)
                    VALUES ('ZTO', N'中通', 'ZTO', 'ZTO-JD', 'E1', 'SF1', 'JT', '95311')
                INSERT INTO KS2_LogisticsEExpressAdd (LogisticsID, EExpressType, CpCode, TemplateType) VALUES ('ZTO', 1, 'ZTO-CN', 0)
                INSERT INTO KS2_LogisticsAdd (LogisticsID, PlatformID, PlatformCode) VALUES ('ZTO', 1, 'zto-tb'), ('ZTO', 2, 'zto-jd')
                INSERT INTO KS2_ExpressEBillTemplate (CpCode, TemplateID, TemplateUrl, EExpressType, TemplateType, KSCustomer_ID) VALUES ('ZTO-CN', 'T9', 'http://t/9', 0, 0, 'S01')
                INSERT INTO KS2_Options (KSCustomer_ID, [Key], [Data]) VALUES ('S01', 'KS2_AccessThridPartType', '3')
                INSERT INTO Warehouse (Warehouse_No, Warehouse_Na, Address, Keyman, Tele) VALUES ('W01', N'杭州仓', N'仓库地址', N'王仓', '0571-1')
                INSERT INTO Customer (Customer_ID, Abbrev, Address, Keyman, Mobile) VALUES ('C01', N'南山店', N'店铺地址', N'李店', '139')
                INSERT INTO KS2_AreaStreet (ID, Name, ParentID) VALUES (33010601, N'文新街道', 330106)
                INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, PlatformID, LogisticsID, EExpressType, Customer_id, Warehouse_No, OperatorStatusID,
                    ReceiverName, ReceiverState, ReceiverCity, ReceiverDistrict, ReceiverAddress, IsInsurance, Package, PaymentAmount)
                    VALUES ('R1', 'E1', 'S01', 1, 'ZTO', 0, 'C01', 'W01', 0, N'张三', N'浙江省', N'杭州市', N'西湖区', N'文三路9号', 1, NULL, 88.5),
                           ('R2', 'E2', 'S01', 1, 'ZTO', 0, 'C01', NULL, 1, N'李四', N'广东省', N'深圳市', N'南山区', N'科技园', 0, 2, 10)
                INSERT INTO Sorting (SortingID, RetailOrderID, Warehouse_No) VALUES ('SO1', 'R1', 'W01')
                INSERT INTO SortingGoods (SortingID, Goods_No, Quantity) VALUES ('SO1', 'G1', 2), ('SO1', 'G2', 3)
                INSERT INTO KS2_RetailOrderGoods (RetailOrderID, Goods_No, ColorID, Size, BarCode, Quantity, DiscountPrice, WebGoodsName)
                    VALUES ('R2', 'G1', 'RD', 'M', 'BC1', 4, 9.9, N'衬衫')
                INSERT INTO Goods (Goods_No, Goods_Name, UnitPrice) VALUES ('G1', N'衬衫', 99), ('G2', N'裤子', 120)");
        }

        /// <summary>
        /// Wraps order ids in the one-column RetailOrderID table that the SelectBy... methods take
        /// as input.
        /// </summary>
        private static DataTable Orders(params string[] ids)
        {
            return Ids("RetailOrderID", ids);
        }

        [Fact]
        public void SelectByOrderID_GivesAreaCodesTemplateAndOptions()
        {
            // R1a and R1b are merged into R1, so R1's MergedEOrderID is expected to join their
            // EOrderIDs (E1a,E1b) and leave out R1's own E1. R2, with nothing merged in, falls
            // back to its own E2.
            Sql("INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, MergeRetailOrderID) VALUES ('R1a', 'E1a', 'R1'), ('R1b', 'E1b', 'R1')");
            DataTable dt = Dal.SelectByOrderID(Orders("R1", "R2"));

            DataRow r1 = dt.Select("RetailOrderID = 'R1'").Single();
            // Only the province code is compared without conversion, so its 64-bit type is pinned;
            // the lower levels go through Convert.ToInt64 and may come back as any integer type.
            Assert.Equal(330000L, r1["StateCode"]);
            Assert.Equal(330100L, Convert.ToInt64(r1["CityCode"]));
            Assert.Equal(330106L, Convert.ToInt64(r1["DistrictCode"]));
            Assert.Equal(33010601L, Convert.ToInt64(r1["StreetCode"]));
            Assert.Equal("ZTO-CN", r1["CpCode"]);
            Assert.Equal("http://t/9", r1["TemplateUrl"]);
            Assert.Equal("http://t/9", r1["KSCustTemplateUrl"]);
            Assert.Equal("T9", r1["TemplateID"]);
            Assert.Equal("3", r1["AccessThridPartType"]);
            Assert.Equal("E1a,E1b", r1["MergedEOrderID"]);
            Assert.Equal(true, r1["IsInsurance"]);
            Assert.Equal("SF1", r1["SFExpressType"]);
            // 5 is the sum of R1's sorting lines (2 + 3), since R1 has no KS2_RetailOrderGoods
            // rows; R2 below counts its single goods line of 4.
            Assert.Equal(5, Convert.ToInt32(r1["GoodsCount"]));
            // R1 has Warehouse_No W01, so the sending unit is the warehouse, while the sender
            // person still comes from the seller's KS2_Customer row as long as no sender option is
            // set.
            Assert.Equal("W01", r1["SendUnitID"]);
            Assert.Equal("卖家", r1["SendPerson"]);

            DataRow r2 = dt.Select("RetailOrderID = 'R2'").Single();
            Assert.Equal("E2", r2["MergedEOrderID"]);
            Assert.Equal(4, Convert.ToInt32(r2["GoodsCount"]));
            // R2 has no warehouse, so its sending unit falls back to its customer C01.
            Assert.Equal("南山店", r2["SendUnitName"]);
            // No KS2_AreaStreet row lies under R2's district, and the expected result is 0 rather
            // than DBNull.
            Assert.Equal(0L, Convert.ToInt64(r2["StreetCode"]));
        }

        [Fact]
        public void SelectByOrderID_FollowsTheColumnsTheTableHas()
        {
            // Dropping optional columns checks that the query follows the columns present. A
            // missing IsInsurance still comes back as 0, a missing SFExpressType is left out of
            // the result, and other schema columns such as IsOnlyDeliveryPostFee stay.
            Sql("ALTER TABLE KS2_RetailOrder DROP COLUMN IsInsurance");
            Sql("ALTER TABLE KS2_Logistics DROP COLUMN SFExpressType");
            DataTable dt = Dal.SelectByOrderID(Orders("R1"));

            Assert.Equal(0, Convert.ToInt32(dt.Rows[0]["IsInsurance"]));
            Assert.False(dt.Columns.Contains("SFExpressType"));
            Assert.True(dt.Columns.Contains("IsOnlyDeliveryPostFee"));
        }

        [Fact]
        public void SenderRule_WarehouseOrShopWhenOptionSet()
        {
            // Without any option the sender name and mobile are the seller's SendPerson and
            // SendMobile.
            Assert.Equal("卖家|131", Sender(Dal.SelectByOrderID(Orders("R1")).Rows[0]));

            // This seller option switches the sender to the shipping unit: R1 gets its warehouse's
            // Keyman and Tele, and R2 gets its customer's Keyman and Mobile. SendPhone follows the
            // same source.
            Sql("INSERT INTO KS2_Options (KSCustomer_ID, [Key], [Data]) VALUES ('S01', 'KS2_ExpressEBillPickUpSenderNameAndPhone', '1')");
            DataTable dt = Dal.SelectByOrderID(Orders("R1", "R2"));
            Assert.Equal("王仓|0571-1", Sender(dt.Select("RetailOrderID = 'R1'")[0]));
            Assert.Equal("李店|139", Sender(dt.Select("RetailOrderID = 'R2'")[0]));
            Assert.Equal("0571-1", dt.Select("RetailOrderID = 'R1'")[0]["SendPhone"]);

            // With the warehouse phone emptied, JDSelectByOrderID refuses the order by throwing a
            // plain Exception with this message instead of returning an empty sender.
            Sql("UPDATE Warehouse SET Tele = ''");
            Exception ex = Assert.Throws<Exception>(() => Dal.JDSelectByOrderID(Orders("R1")));
            Assert.Equal("发货单位寄件人、寄件手机为空，请检查！", ex.Message);
        }

        [Fact]
        public void SenderRule_SystemOptionFollowsDelivery()
        {
            // The system-wide Options row, which has no seller key, has the same effect as the
            // seller option, checked here through the DHL and SF queries; DHL's orders are
            // Tables[0] of its DataSet.
            Sql("INSERT INTO Options ([Name], [Data]) VALUES ('KS_PrintSellerInfoFollowDelivery', '1')");
            Assert.Equal("王仓|0571-1", Sender(Dal.DHLSelectByOrderID(Orders("R1")).Tables[0].Rows[0]));
            Assert.Equal("李店|139", Sender(Dal.SFSelectByOrderID(Orders("R2")).Rows[0]));
        }

        /// <summary>
        /// Sender name and mobile as name|mobile, so one Assert.Equal covers both.
        /// </summary>
        private static string Sender(DataRow row)
        {
            return Cols(row, "SendPerson", "SendMobile");
        }

        [Fact]
        public void SFSelect_UnitedStoreOption()
        {
            // Both a warehouse and a customer org code are seeded so the enabled case shows which
            // stock each order reads. SFERPCODE comes from KS2_BaseData whether or not united
            // store is on.
            Sql("INSERT INTO ChannelOptions (OptionType, [Name], ChannelID, [Data]) VALUES ('Warehouse', 'Ware_SFUnitedStoreSenderOrgCode', 'W01', 'ORG-W'), ('Customer', 'Cust_SFUnitedStoreSenderOrgCode', 'C01', 'ORG-C')");
            Sql("INSERT INTO KS2_BaseData (ModuleName, Code, Name) VALUES ('KS_SFERPCODE', 'SFERPCODE', 'ERP9')");

            // With KS2_IsEnableSFUnitedStore unset, the united-store columns still exist but hold
            // empty strings, not DBNull.
            DataTable off = Dal.SFSelectByOrderID(Orders("R1"));
            Assert.Equal("", off.Rows[0]["StockAddress"]);
            Assert.Equal("", off.Rows[0]["SFUnitedStoreSenderOrgCode"]);
            Assert.Equal("ERP9", off.Rows[0]["SFERPCODE"]);
            Assert.Equal("SF1", off.Rows[0]["SFExpressType"]);

            // Once enabled, R1 takes W01's address and its Ware_ option. R2, which has no
            // warehouse, takes C01's address and its Cust_ option.
            Sql("INSERT INTO Options ([Name], [Data]) VALUES ('KS2_IsEnableSFUnitedStore', '1')");
            DataTable on = Dal.SFSelectByOrderID(Orders("R1", "R2"));
            Assert.Equal("仓库地址|ORG-W", UnitedStore(on.Select("RetailOrderID = 'R1'")[0]));
            Assert.Equal("店铺地址|ORG-C", UnitedStore(on.Select("RetailOrderID = 'R2'")[0]));

            // SFSelectByRetailOrderID takes a single id string instead of a table; R2's stored
            // IsInsurance of 0 reads back as false.
            DataRow one = Dal.SFSelectByRetailOrderID("R2").Rows.Cast<DataRow>().Single();
            Assert.Equal("李四", one["ReceiverName"]);
            Assert.False(Convert.ToBoolean(one["IsInsurance"]));
        }

        private static string UnitedStore(DataRow row)
        {
            return Cols(row, "StockAddress", "SFUnitedStoreSenderOrgCode");
        }

        [Fact]
        public void JDPddDhl_OrderData()
        {
            // JD replaces LogisticsID with the KS2_LogisticsAdd code for the order's platform 1
            // (zto-tb) and moves the order's own id to OrderLogisticsID. A NULL Package reads as
            // 1, while R2's 2 is kept.
            DataTable jd = Dal.JDSelectByOrderID(Orders("R1", "R2"));
            DataRow r1 = jd.Select("RetailOrderID = 'R1'").Single();
            Assert.Equal("zto-tb", r1["LogisticsID"]);
            Assert.Equal("ZTO", r1["OrderLogisticsID"]);
            Assert.Equal(1, Convert.ToInt32(r1["Package"]));
            Assert.Equal(2, Convert.ToInt32(jd.Select("RetailOrderID = 'R2'")[0]["Package"]));
            Assert.Equal(5, Convert.ToInt32(r1["GoodsCount"]));
            // No option sets IsOpenJDExpress, so the column is present but DBNull.
            Assert.Equal(DBNull.Value, r1["IsOpenJDExpress"]);

            // PDD rows add R1's sorting batch id and the platform's OrderChannelsType from
            // KS2_Platform.
            DataRow pdd = Dal.PDDSelectByOrderID(Orders("R1")).Rows.Cast<DataRow>().Single();
            Assert.Equal("ZTO-CN", pdd["CpCode"]);
            Assert.Equal("SO1", pdd["SortingID"]);
            Assert.Equal("TB", pdd["OrderChannelsType"]);

            // DHL returns orders in Tables[0] and goods in Tables[1]. The goods price is the order
            // line's DiscountPrice 9.9, not Goods.UnitPrice 99, while the name comes from Goods.
            DataSet dhl = Dal.DHLSelectByOrderID(Orders("R2"));
            Assert.Equal("R2", dhl.Tables[0].Rows[0]["RetailOrderID"]);
            DataRow goods = dhl.Tables[1].Rows.Cast<DataRow>().Single();
            Assert.Equal(9.9m, Convert.ToDecimal(goods["UnitPrice"]));
            Assert.Equal("衬衫", goods["Goods_Name"]);
        }

        [Fact]
        public void SelectExpressInfoByOrderID_ReadsTempTableOnAnotherConnection()
        {
            // Save records a waybill for R1 under seller S09, so the row carries both the order's
            // seller (OrderKSCustomer_ID S01) and the waybill's seller (KSCustomer_ID S09).
            Dal.Save("R1", "ZT1", "", "", "", "", "", "", "", "", "S09", "ZTO");
            DataRow row = Dal.SelectExpressInfoByOrderID(Orders("R1")).Rows.Cast<DataRow>().Single();
            Assert.Equal("S01", row["OrderKSCustomer_ID"]);
            Assert.Equal("S09", row["KSCustomer_ID"]);
            Assert.Equal("E1", row["EOrderID"]);
            Assert.Equal("zto-jd", row["PlatformCode"]);
            Assert.Equal("ZTO-CN", row["JDCpCode"]);
            Assert.Equal("", row["SendStateID"]);
            Assert.Equal("3", row["AccessThridPartType"]);
            // PaymentAmount must come back as decimal and IsInsurance as bool, because the object
            // array comparison checks the types.
            Assert.Equal(new object[] { 88.5m, true }, new[] { row["PaymentAmount"], row["IsInsurance"] });
        }

        [Fact]
        public void SelectByPickingID_AndOtherETypeOptions()
        {
            // PK1 is linked to R1, so the picking query returns R1's data with BillID set to the
            // picking id and the sending unit taken from R1's warehouse. An unknown picking id
            // gives an empty table, not an error.
            Sql("INSERT INTO KS2_PickingOrders (PickingID, RetailOrderID) VALUES ('PK1', 'R1')");
            DataRow picking = Dal.SelectByPickingID("PK1").Rows.Cast<DataRow>().Single();
            Assert.Equal("PK1", picking["BillID"]);
            Assert.Equal("ZTO-CN", picking["CpCode"]);
            Assert.Equal("杭州仓", picking["SendUnitName"]);
            Assert.Equal(330106, Convert.ToInt32(picking["DistrictCode"]));
            Assert.Empty(Dal.SelectByPickingID("PK9").Rows);

            // The ZTO flag exists only for the customer and the KuaYue flag only for the
            // warehouse, so each order's unmatched flag reads as an empty string.
            Sql(@"INSERT INTO ChannelOptions (OptionType, [Name], ChannelID, [Data]) VALUES ('Warehouse', 'Ware_IsUseAloneYundaConfig', 'W01', '1'),
                ('Warehouse', 'Ware_IsUseAloneKuaYueConfig', 'W01', '0'), ('Customer', 'Cust_IsUseAloneZTOConfig', 'C01', '1'), ('Customer', 'Cust_IsUseAloneYundaConfig', 'C01', '0')");
            // GetOtherETypeOptionInfo takes a DataSet wrapping the id table. R1 has a warehouse
            // and gets StockType 2, StockID W01 and flags 1, empty, 0. R2 has only a customer and
            // gets StockType 1, C01 and flags 0, 1, empty.
            DataTable options = Dal.GetOtherETypeOptionInfo(Set(Orders("R1", "R2"))).Tables[0];
            DataRow ware = options.Select("RetailOrderID = 'R1'")[0];
            Assert.Equal("2|W01|1||0", OptionCols(ware));
            DataRow shop = options.Select("RetailOrderID = 'R2'")[0];
            Assert.Equal("1|C01|0|1|", OptionCols(shop));
        }

        private static string OptionCols(DataRow row)
        {
            return Cols(row, "StockType", "StockID", "IsUseAloneYunda", "IsUseAloneZTO", "IsUseAloneKuaYue");
        }

        /// <summary>
        /// LocationUseMode sets how finely locations match R1's three order lines against the three
        /// G1 locations in W01. The counts fit all locations per line in mode 0 (3 × 3 = 9),
        /// same-colour locations in mode 1 (2 + 2 + 1 = 5) and exactly one per line in mode 2 (3).
        /// </summary>
        [Theory]
        [InlineData("0", 9)]
        [InlineData("1", 5)]
        [InlineData("2", 3)]
        public void GetSortingGoods_LocationPerUseMode(string mode, int rows)
        {
            Sql(@"INSERT INTO KS2_RetailOrderGoods (RetailOrderID, Goods_No, ColorID, Size, BarCode, Quantity) VALUES
                    ('R1', 'G1', 'RD', 'M', 'G1RDM', 1), ('R1', 'G1', 'RD', 'L', 'G1RDL', 1), ('R1', 'G1', 'BL', 'M', 'G1BLM', 2)
                INSERT INTO Location (Warehouse_No, Goods_No, ColorID, Size, Location) VALUES
                    ('W01', 'G1', 'RD', 'M', 'A-01'), ('W01', 'G1', 'RD', 'L', 'A-02'), ('W01', 'G1', 'BL', 'M', 'B-01')
                INSERT INTO Color (ColorID, Color) VALUES ('RD', N'红'), ('BL', N'蓝')
                INSERT INTO GoodsColor (Goods_No, ColorID) VALUES ('G1', 'RD'), ('G1', 'BL')");
            // The mode is spliced into the SQL as text, so only the InlineData values above reach
            // it.
            Sql("INSERT INTO Options ([Name], [Data]) VALUES ('LocationUseMode', '" + mode + "')");

            // Every row repeats the goods name from Goods and R1's sorting id SO1.
            DataTable goods = Dal.GetSortingGoods(Orders("R1")).Tables[0];
            Assert.Equal(rows, goods.Rows.Count);
            Assert.All(goods.Rows.Cast<DataRow>(), r => Assert.Equal("衬衫", r["Goods_Name"]));
            Assert.All(goods.Rows.Cast<DataRow>(), r => Assert.Equal("SO1", r["SortingID"]));
            // The call must leave no extra table behind in the database, whatever the mode.
            Assert.Equal(SchemaTables, TableNames());
            if (mode == "2")
            {
                // In mode 2 the rows come in location order, and the colour name is joined from
                // Color by ColorID.
                Assert.Equal("A-01,A-02,B-01", string.Join(",", goods.Rows.Cast<DataRow>().Select(r => r["Location"])));
                Assert.Equal("蓝", goods.Select("BarCode = 'G1BLM'")[0]["Color"]);
            }
        }

        [Fact]
        public void GetSortingGoods_UsesLocation2WhenTableExists()
        {
            // When a Location2 table exists, rows carry its Location column as Location3 plus its
            // Location2 column, with no Location column at all. They are ordered by Location3, so
            // G2's A-1 comes before G1's Z-9.
            Sql(@"CREATE TABLE Location2 (Warehouse_No VARCHAR(50), Goods_No VARCHAR(50), ColorId VARCHAR(20), Size VARCHAR(20), Location VARCHAR(50), Location2 VARCHAR(50))
                INSERT INTO KS2_RetailOrderGoods (RetailOrderID, Goods_No, ColorID, Size, BarCode, Quantity) VALUES ('R1', 'G1', 'RD', 'M', 'X1', 1), ('R1', 'G2', 'RD', 'M', 'X2', 1)
                INSERT INTO Location2 (Warehouse_No, Goods_No, ColorId, Size, Location, Location2) VALUES ('W01', 'G1', 'RD', 'M', 'Z-9', 'z2'), ('W01', 'G2', 'RD', 'M', 'A-1', 'a2')");

            DataTable goods = Dal.GetSortingGoods(Orders("R1")).Tables[0];
            Assert.False(goods.Columns.Contains("Location"));
            Assert.Equal("A-1|a2,Z-9|z2", string.Join(",", goods.Rows.Cast<DataRow>().Select(r => r["Location3"] + "|" + r["Location2"])));
        }

        [Fact]
        public void GetOriginalRetailOrderForExchange_WithAndWithoutBarcode()
        {
            // R2 is merged into M2 and the exchange points at M2, so the original order is found
            // through MergeRetailOrderID. R2 holds goods BC1 and BC2, while the exchange bought
            // BC1.
            Sql(@"UPDATE KS2_RetailOrder SET MergeRetailOrderID = 'M2' WHERE RetailOrderID = 'R2'
                INSERT INTO KS2_RetailOrderGoods (RetailOrderID, Goods_No, BarCode, Quantity) VALUES ('R2', 'G2', 'BC2', 1)
                INSERT INTO KS2_OnlineExchange (RefundID, OldRetailOrderID, BoughtBarcode) VALUES ('RF1', 'M2', 'BC1')");

            Assert.Equal("R2", Dal.GetOriginalRetailOrderForExchange("RF1", "").Tables[0].Rows.Cast<DataRow>().Single()["RetailOrderID"]);
            // A barcode narrows the result to the exchanged barcode: BC1 keeps R2, but BC2 gives
            // nothing even though R2 holds it. An empty barcode applies no filter, and an unknown
            // refund with a null barcode gives an empty table.
            Assert.Single(Dal.GetOriginalRetailOrderForExchange("RF1", "BC1").Tables[0].Rows);
            Assert.Empty(Dal.GetOriginalRetailOrderForExchange("RF1", "BC2").Tables[0].Rows);
            Assert.Empty(Dal.GetOriginalRetailOrderForExchange("RF9", null).Tables[0].Rows);
        }
    }
}
