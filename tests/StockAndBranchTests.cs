/*
 * Tests the data layer that binds stock locations (warehouses and shops) to waybill branch
 * addresses, and the lookups, saves and reference data built on those bindings. The constructor
 * seeds one warehouse W01, one shop C01, three logistics companies, two e-bill types, and branches
 * B01/B02 of seller S01 with one address each. Tests either create bindings directly with Bind or
 * pass tables shaped by Bindings, Set and Row into Dal calls. They then check the returned tables
 * or query the database.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// 库存与面单地址的绑定、发货地址、网点与地址、电子面单基础数据
    /// </summary>
    public class StockAndBranchTests : DbTest
    {
        public StockAndBranchTests()
        {
            // Only ZTO gets a non-empty CpCode in KS2_Logistics, which the CpCode fallback test
            // relies on. Address A1 repeats the warehouse's one-line address split into parts,
            // which the address-matching save test relies on. B01 carries BrandCode BR1 and B02
            // carries BR2.
            Sql(@"INSERT INTO Warehouse (Warehouse_No, Warehouse_Na, Address, Keyman, Tele) VALUES ('W01', N'杭州仓', N'浙江省杭州市西湖区文三路1号', N'王仓', '0571-1')
                INSERT INTO Customer (Customer_ID, Abbrev, Address, Keyman, Tel1, Mobile) VALUES ('C01', N'南山店', N'广东省深圳市南山区科技园2号', N'李店', '0755-2', '139')
                INSERT INTO KS2_Logistics (LogisticsID, LogisticsName, CpCode) VALUES ('ZTO', N'中通', 'ZTO'), ('YTO', N'圆通', ''), ('EMS', N'邮政', '')
                INSERT INTO KS2_ExpressEBillType (ID, EExpressType) VALUES (1, N'菜鸟'), (2, N'京东')
                INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode, BranchName, Quantity, AllocatedQty, EExpressType, BrandCode)
                    VALUES ('S01', 'ZTO', 'B01', N'西湖网点', 10, 2, 1, 'BR1'), ('S01', 'ZTO', 'B02', N'南山网点', 5, 0, 1, 'BR2')
                INSERT INTO KS2_WaybillAddress (KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, Address)
                    VALUES ('S01', 'ZTO', 'B01', 'A1', N'浙江省', N'杭州市', N'西湖区', '', N'文三路1号'),
                           ('S01', 'ZTO', 'B02', 'A2', N'广东省', N'深圳市', N'南山区', '', N'科技园2号')");
        }

        /// <summary>
        /// Copies the seeded address row of the given seller and branch into
        /// KS2_StockWaybillAddress, so the binding takes its CpCode and address parts from
        /// KS2_WaybillAddress. If no address row matches, nothing is inserted. Arguments are
        /// spliced into the SQL text with string.Format, so they must not contain quotes. In these
        /// tests stockType 1 marks a shop and 2 a warehouse.
        /// </summary>
        private void Bind(string stockID, int stockType, string logisticsID, string seller, string branch, int eType)
        {
            Sql(string.Format(@"INSERT INTO KS2_StockWaybillAddress (StockID, StockType, LogisticsID, KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, Address, EExpressType)
                SELECT '{0}', {1}, '{2}', KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, Provice, City, Area, Town, Address, {5}
                FROM KS2_WaybillAddress WHERE KSCustomer_ID = '{3}' AND BranchCode = '{4}'", stockID, stockType, logisticsID, seller, branch, eType));
        }

        /// <summary>
        /// Builds the table shape that Dal.Save and Dal.Delete take for bindings. The address is
        /// one combined AddressDetail column here, not the separate parts that Bind writes.
        /// </summary>
        private static DataTable Bindings(params object[][] rows)
        {
            return Table("KS2_StockWaybillAddress", "StockID, StockType, LogisticsID, KSCustomer_ID, CpCode, BranchCode, WaybillAddressID, AddressDetail, EExpressType", rows);
        }

        [Fact]
        public void SaveFindDelete_StockBindings()
        {
            // Both bindings start on branch B02, so the save below can be seen moving W01 to B01.
            Bind("W01", 2, "", "S01", "B02", 1);
            Bind("C01", 1, "", "S01", "B02", 1);

            // After this save Find still returns two rows and W01 points at B01, so saving an
            // existing stock's binding replaces it instead of adding a row. Code 0 marks success.
            Result saved = Dal.Save(Set(Bindings(Row("W01", 2, "", "S01", "ZTO", "B01", "A1", "浙江省杭州市西湖区文三路1号", 1))));
            Assert.Equal(0, saved.Code);

            // An empty DataSet carries no filter tables, so every binding comes back. Each row is
            // joined with the stock's name, a text for its stock type and the e-bill type name.
            DataTable all = Dal.Find(new DataSet()).Result.Tables["KS2_StockWaybillAddress"];
            Assert.Equal(2, all.Rows.Count);
            DataRow ware = all.Select("StockID = 'W01'").Single();
            Assert.Equal("B01", ware["BranchCode"]);
            Assert.Equal("杭州仓", ware["StockName"]);
            Assert.Equal("仓库", ware["StockTypeC"]);
            // AddressDetail is the parts of A1 joined: 浙江省 + 杭州市 + 西湖区 + empty town + 文三路1号.
            Assert.Equal("浙江省杭州市西湖区文三路1号", ware["AddressDetail"]);
            Assert.Equal("菜鸟", ware["EExpressTypeName"]);
            DataRow shop = all.Select("StockID = 'C01'").Single();
            Assert.Equal("B02", shop["BranchCode"]);
            Assert.Equal("南山店", shop["StockName"]);
            Assert.Equal("店铺", shop["StockTypeC"]);

            // Only the key columns matter for deletion; the empty AddressDetail does not stop the
            // C01 row being removed.
            Dal.Delete(Set(Bindings(Row("C01", 1, "", "S01", "ZTO", "B02", "A2", "", 1))));
            Assert.Equal("W01", Dal.Find(new DataSet()).Result.Tables[0].Rows.Cast<DataRow>().Single()["StockID"]);
            // Checks that the calls left the database's table list unchanged.
            Assert.Equal(SchemaTables, TableNames());
        }

        [Fact]
        public void Find_FiltersByStockAndByBranch()
        {
            Bind("W01", 2, "", "S01", "B01", 1);
            Bind("C01", 1, "", "S01", "B02", 1);

            // A dtStockID table filters on StockID and StockType together.
            DataSet byStock = Set(Table("dtStockID", "StockID, StockType", Row("C01", 1)));
            Assert.Equal("C01", Dal.Find(byStock).Result.Tables[0].Rows.Cast<DataRow>().Single()["StockID"]);

            DataSet byBranch = Set(Table("dtBranchCode", "BranchCode", Row("B01")));
            Assert.Equal("W01", Dal.Find(byBranch).Result.Tables[0].Rows.Cast<DataRow>().Single()["StockID"]);

            // C01 exists only with type 1, so asking for type 2 matches nothing.
            DataSet wrongType = Set(Table("dtStockID", "StockID, StockType", Row("C01", 2)));
            Assert.Empty(Dal.Find(wrongType).Result.Tables[0].Rows);
            Assert.Equal(SchemaTables, TableNames());
        }

        [Fact]
        public void SelectDeliveryAddress_TakesLogisticsBindingFirst()
        {
            // Three bindings for W01 are set up: a generic one with empty LogisticsID on B02, a
            // ZTO one on B01 and a YTO one on B02. All three carry CpCode ZTO from the branch
            // rows.
            Bind("W01", 2, "", "S01", "B02", 1);
            Bind("W01", 2, "ZTO", "S01", "B01", 1);
            Bind("W01", 2, "YTO", "S01", "B02", 1);

            // With the three-argument overload all three bindings come back.
            DataTable three = Dal.SelectDeliveryAddress("W01", "2", "ZTO");
            Assert.Equal(3, three.Rows.Count);

            // The fourth argument filters on e-bill type: type 1 keeps all three rows and type 2
            // matches none.
            DataTable byType = Dal.SelectDeliveryAddress("W01", "2", "ZTO", 1);
            Assert.Equal(3, byType.Rows.Count);
            Assert.Empty(Dal.SelectDeliveryAddress("W01", "2", "ZTO", 2).Rows);

            // Giving logistics ID ZTO drops the YTO binding but keeps the generic one. The
            // ZTO-specific row comes first (B01 before B02), so a caller reading row 0 gets the
            // logistics-specific address. BrandCode is joined in from KS2_WaybillBranch.
            DataTable byLogistics = Dal.SelectDeliveryAddress("W01", "2", "ZTO", 1, "ZTO");
            Assert.Equal(2, byLogistics.Rows.Count);
            Assert.Equal("B01", byLogistics.Rows[0]["BranchCode"]);
            Assert.Equal("BR1", byLogistics.Rows[0]["BrandCode"]);
            Assert.Equal("B02", byLogistics.Rows[1]["BranchCode"]);

            // The overload that starts with a seller also joins BranchName. An unknown seller such
            // as S09 gets no rows.
            DataTable bySeller = Dal.SelectDeliveryAddress("S01", "W01", "2", "ZTO", 1);
            Assert.Equal(3, bySeller.Rows.Count);
            Assert.Contains("西湖网点", bySeller.Rows.Cast<DataRow>().Select(r => r["BranchName"]));
            Assert.Empty(Dal.SelectDeliveryAddress("S09", "W01", "2", "ZTO", 1).Rows);
        }

        [Fact]
        public void SelectDeliveryAddress_SixArguments_FallsBackToAnotherSeller()
        {
            // Only seller S01 has a binding, and it is for ZTO.
            Bind("W01", 2, "ZTO", "S01", "B01", 1);

            DataTable own = Dal.SelectDeliveryAddress("S01", "W01", "2", "ZTO", 1, "ZTO");
            Assert.Equal("B01", own.Rows[0]["BranchCode"]);
            Assert.Equal("西湖网点", own.Rows[0]["BranchName"]);

            // S02 has no binding of its own, yet gets S01's row, so the six-argument form falls
            // back to another seller's binding for the same stock and logistics.
            DataTable fallback = Dal.SelectDeliveryAddress("S02", "W01", "2", "ZTO", 1, "ZTO");
            Assert.Equal("S01", fallback.Rows.Cast<DataRow>().Single()["KSCustomer_ID"]);

            // No YTO binding exists for any seller, so the fallback also finds nothing.
            Assert.Empty(Dal.SelectDeliveryAddress("S02", "W01", "2", "ZTO", 1, "YTO").Rows);
        }

        [Fact]
        public void GetAddressByBranchCode_AndLocalAddressSetting()
        {
            // Returns the branch's address joined with its branch name and BrandCode.
            DataRow address = Dal.GetAddressByBranchCode("B02").Rows.Cast<DataRow>().Single();
            Assert.Equal("广东省", address["Provice"]);
            Assert.Equal("南山网点", address["BranchName"]);
            Assert.Equal("BR2", address["BrandCode"]);

            Sql("INSERT INTO KS2_LogisticsEExpressAdd (LogisticsID, EExpressType, CpCode, UseLocalDeliveryAddress) VALUES ('ZTO', 1, 'ZTO', 1), ('YTO', 1, 'YTO', 0)");
            // The lowercase "zto" still matches the stored 'ZTO'. A UseLocalDeliveryAddress of 0,
            // or a missing row such as e-bill type 2 for ZTO, both give false.
            Assert.True(Dal.GetLogisticsFieldUseLocalDeliveryAddressSetting("ZTO", "zto", 1));
            Assert.False(Dal.GetLogisticsFieldUseLocalDeliveryAddressSetting("YTO", "YTO", 1));
            Assert.False(Dal.GetLogisticsFieldUseLocalDeliveryAddressSetting("ZTO", "ZTO", 2));
        }

        [Fact]
        public void GetRetailOrderSenderAddress_FromSortingWarehouseElseShop()
        {
            // R1 ships from warehouse W01 through its Sorting row. R2 has no warehouse and no
            // Sorting row, so only its shop C01 can serve as sender.
            Sql(@"INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, Warehouse_No, Customer_id) VALUES ('R1', 'S01', 'W01', 'C01'), ('R2', 'S01', NULL, 'C01')
                INSERT INTO Sorting (SortingID, RetailOrderID, Warehouse_No) VALUES ('SO1', 'R1', 'W01')");

            // The warehouse's Keyman and Tele come back as Keyman and Mobile. Province, city and
            // district are split out of the one-line Warehouse.Address.
            DataRow ware = Dal.GetRetailOrderSenderAddress("R1").Tables[0].Rows[0];
            Assert.Equal("王仓", ware["Keyman"]);
            Assert.Equal("0571-1", ware["Mobile"]);
            Assert.Equal("浙江省", ware["Province"]);
            Assert.Equal("杭州市", ware["City"]);
            Assert.Equal("西湖区", ware["District"]);
            // The split leaves area data cached under the MD5 of GlobaStaticCacheKey.SqlArea.
            Assert.NotNull(CacheHelper.GetCache(Extension.ToMD5(GlobaStaticCacheKey.SqlArea)));

            // For the shop, Mobile comes from Customer.Mobile ('139'), not Tel1.
            DataRow shop = Dal.GetRetailOrderSenderAddress("R2").Tables[0].Rows[0];
            Assert.Equal("李店", shop["Keyman"]);
            Assert.Equal("139", shop["Mobile"]);
            Assert.Equal("广东省", shop["Province"]);
            Assert.Equal("南山区", shop["District"]);
        }

        [Fact]
        public void GetWaybillBranchAndAddress_GivesEmptyTablesWithColumns()
        {
            // Returns both tables with their columns but no rows, ready for a caller to fill;
            // BranchData relies on this.
            DataSet ds = Dal.GetWaybillBranchAndAddress();
            Assert.Empty(ds.Tables["KS2_WaybillBranch"].Rows);
            Assert.Empty(ds.Tables["KS2_WaybillAddress"].Rows);
            Assert.True(ds.Tables["KS2_WaybillBranch"].Columns.Contains("OriginalBranchCode"));
            Assert.True(ds.Tables["KS2_WaybillAddress"].Columns.Contains("Provice"));
        }

        /// <summary>
        /// Each item is "CpCode/BranchCode/Address", split on '/'. An item with fewer than three
        /// parts throws. Values are added by position, so they follow the column order of the
        /// tables GetWaybillBranchAndAddress returns. The branch name is "网点" plus the code, and
        /// the address ID is "A" plus the code.
        /// </summary>
        private DataSet BranchData(string seller, params string[] cpAndBranch)
        {
            DataSet ds = Dal.GetWaybillBranchAndAddress();
            foreach (string item in cpAndBranch)
            {
                string[] parts = item.Split('/');
                ds.Tables["KS2_WaybillBranch"].Rows.Add(seller, parts[0], parts[1], "网点" + parts[1], 1, 0, 1, "", "", "", "");
                ds.Tables["KS2_WaybillAddress"].Rows.Add(seller, parts[0], parts[1], "A" + parts[1], "浙江省", "杭州市", "西湖区", "", parts[2]);
            }
            return ds;
        }

        [Fact]
        public void SaveWaybillBranchAndAddress_OneCpCodeReplacesOnlyItsRows()
        {
            // Seller S01 gets a YTO branch that has no address row.
            Sql("INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode, BranchName) VALUES ('S01', 'YTO', 'Y01', N'圆通网点')");

            // Saving data with only CpCode ZTO replaces S01's ZTO branches B01 and B02 with B09
            // but keeps the YTO branch Y01.
            Dal.SaveWaybillBranchAndAddress(BranchData("S01", "ZTO/B09/新地址9号"));
            Assert.Equal("B09,Y01", string.Join(",", Query("SELECT BranchCode FROM KS2_WaybillBranch WHERE KSCustomer_ID = 'S01' ORDER BY BranchCode").Rows.Cast<DataRow>().Select(r => r[0])));
            Assert.Equal("B09", Query("SELECT BranchCode FROM KS2_WaybillAddress WHERE KSCustomer_ID = 'S01'").Rows.Cast<DataRow>().Single()[0]);

            // With two CpCodes in the data, Y01 disappears as well and only B10 and T01 remain.
            // The narrower replace is seen only when one CpCode is present.
            Dal.SaveWaybillBranchAndAddress(BranchData("S01", "ZTO/B10/十号", "STO/T01/一号"));
            Assert.Equal("B10,T01", string.Join(",", Query("SELECT BranchCode FROM KS2_WaybillBranch WHERE KSCustomer_ID = 'S01' ORDER BY BranchCode").Rows.Cast<DataRow>().Select(r => r[0])));
        }

        [Fact]
        public void SaveForNotBranchCode_KeepsSavedBranchCodeOfSameAddress()
        {
            // NEW1's street 文三路1号 equals the saved B01 address, so the row keeps code B01 while
            // taking the new name 网点NEW1. NEW2 has an unknown address and keeps its own code. B02
            // is no longer present.
            Dal.SaveWaybillBranchAndAddressForNotBranchCode(BranchData("S01", "ZTO/NEW1/文三路1号", "ZTO/NEW2/另一条路"));

            DataTable branches = Query("SELECT BranchCode, BranchName FROM KS2_WaybillBranch WHERE KSCustomer_ID = 'S01' ORDER BY BranchCode");
            Assert.Equal("B01,NEW2", string.Join(",", branches.Rows.Cast<DataRow>().Select(r => r[0])));
            Assert.Equal("网点NEW1", branches.Rows[0]["BranchName"]);
            Assert.Equal("B01", Query("SELECT BranchCode FROM KS2_WaybillAddress WHERE Address = N'文三路1号'").Rows[0][0]);
        }

        [Fact]
        public void SaveByKSCustomerID_ReplacesAllRowsOfSeller()
        {
            // A branch of another seller, which the save must leave alone.
            Sql("INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode) VALUES ('S02', 'ZTO', 'X01')");
            // Replaces every branch and address of S01 whatever their CpCode, so B01, B02 and
            // their addresses give way to T01.
            Dal.SaveWaybillBranchAndAddressByKSCustomer_ID(BranchData("S01", "STO/T01/一号"));

            Assert.Equal("T01", Query("SELECT BranchCode FROM KS2_WaybillBranch WHERE KSCustomer_ID = 'S01'").Rows.Cast<DataRow>().Single()[0]);
            Assert.Equal("T01", Query("SELECT BranchCode FROM KS2_WaybillAddress WHERE KSCustomer_ID = 'S01'").Rows.Cast<DataRow>().Single()[0]);
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM KS2_WaybillBranch WHERE KSCustomer_ID = 'S02'")));
        }

        [Fact]
        public void GetExpressEBillData_StocksFromRights()
        {
            // In the rights tables '全部' grants all stocks of a kind. User u1 sees all shops but
            // only warehouse W02; u2 sees only shop C02 but all warehouses.
            Sql(@"INSERT INTO Customer (Customer_ID, Abbrev) VALUES ('C02', N'二店')
                INSERT INTO Warehouse (Warehouse_No, Warehouse_Na) VALUES ('W02', N'二仓')
                INSERT INTO RightCust (UserNo, Customer_ID) VALUES ('u1', N'全部'), ('u2', 'C02')
                INSERT INTO RightWare (UserNo, Warehouse_No) VALUES ('u1', 'W02'), ('u2', N'全部')
                INSERT INTO KS2_Customer (KSCustomer_ID, SellerNo, PlatformID) VALUES ('S01', N'一号店', 1)");

            // For u1 the stock list holds C01 and C02 (every shop) plus W02.
            DataSet ds = Dal.GetExpressEBillData("u1").Result;
            Assert.Equal(new[] { "C01", "C02", "W02" }, ds.Tables["KS2_StockAll"].Rows.Cast<DataRow>().Select(r => (string)r["StockID"]).OrderBy(s => s));
            Assert.Equal("仓库", ds.Tables["KS2_StockAll"].Select("StockID = 'W02'")[0]["StockTypeC"]);
            // All three logistics rows come back, including the two with empty CpCode.
            Assert.Equal(3, ds.Tables["KS2_Logistics"].Rows.Count);
            Assert.Equal("一号店", ds.Tables["KS2_Customer"].Rows[0]["SellerNo"]);
            // The waybill data rows carry the combined address and e-bill type name, as Find does
            // for bindings.
            DataRow waybill = ds.Tables["KS2_WaybillData"].Select("BranchCode = 'B01'")[0];
            Assert.Equal("浙江省杭州市西湖区文三路1号", waybill["AddressDetail"]);
            Assert.Equal("菜鸟", waybill["EExpressTypeName"]);

            // For u2 the list holds C02 and both warehouses.
            DataTable u2 = Dal.GetExpressEBillData("u2").Result.Tables["KS2_StockAll"];
            Assert.Equal(new[] { "C02", "W01", "W02" }, u2.Rows.Cast<DataRow>().Select(r => (string)r["StockID"]).OrderBy(s => s));
        }

        [Fact]
        public void GetLogisticsCpCode_ETypeCodeBeforeOwn()
        {
            // Type-2 codes are set for ZTO and YTO; YTO's type-1 code is empty.
            Sql("INSERT INTO KS2_LogisticsEExpressAdd (LogisticsID, EExpressType, CpCode) VALUES ('ZTO', 2, 'ZTO-JD'), ('YTO', 2, 'YTO-JD'), ('YTO', 1, '')");

            // For type 2 each logistics company returns its type-specific code.
            DataTable jd = Dal.GetLogisticsCpCode("2").Result;
            Assert.Equal("YTO-JD,ZTO-JD", string.Join(",", jd.Rows.Cast<DataRow>().Select(r => r["CpCode"]).OrderBy(c => c)));

            // For type 1, ZTO has no type-1 row and falls back to its own CpCode 'ZTO'. YTO and
            // EMS end up with empty codes and are left out.
            DataTable cainiao = Dal.GetLogisticsCpCode("1").Result;
            Assert.Equal("ZTO", cainiao.Rows.Cast<DataRow>().Single()["CpCode"]);
        }

        [Fact]
        public void SaveExpressEBillTemplate_SkipsTemplatesAlreadyThere()
        {
            // An existing template with no seller, for ZTO and e-bill type 1.
            Sql("INSERT INTO KS2_ExpressEBillTemplate (CpCode, TemplateID, TemplateName, EExpressType, KSCustomer_ID) VALUES ('ZTO', 'T1', N'中通一联', 1, NULL)");
            // The candidates are: T2 with the same CpCode, type and empty seller as T1; YTO with
            // template ID T1; T4 for seller S01; and a wholly new T5.
            DataTable templates = Table("T", "CpCode, TemplateID, TemplateName, TemplateUrl, EExpressType, TemplateType, KSCustomer_ID",
                Row("ZTO", "T2", "同快递同类型", "u2", 1, 0, ""),
                Row("YTO", "T1", "同模板号", "u3", 1, 0, ""),
                Row("ZTO", "T4", "另一个卖家", "u4", 1, 0, "S01"),
                Row("STO", "T5", "新的", "u5", 2, 0, ""));
            Dal.SaveExpressEBillTemplate(templates);

            // T2 is skipped as a duplicate of CpCode, type and seller, with empty and NULL seller
            // counted alike. Only one T1 remains, and T4 is kept because its seller differs.
            Assert.Equal("T1,T4,T5", string.Join(",", Query("SELECT TemplateID FROM KS2_ExpressEBillTemplate ORDER BY TemplateID").Rows.Cast<DataRow>().Select(r => r[0])));
        }
    }
}
