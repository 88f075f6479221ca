/*
 * Creates a new database file, runs the schema script batch by batch, inserts a seller, a carrier
 * and an order, then saves an e-bill for that order, reads it back and prints the rows needed to
 * cancel it. The connection string is placed in EOMS_CONNECTION before KS2_ExpressEBill is created
 * and before any SQL is run.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Torvoza.Kingshop.NewDal;

// 示例: 新建 EOMS 数据库文件, 载入 schema, 为一个订单存电子面单, 读回它, 再取出取消它所需的数据
// 它跑在 stubs/ 的 SQL Server 替身上: 连接字符串的 Data Source 是 SQLite 数据库文件, 不是服务器名
string file = Path.Combine(Path.GetTempPath(), "eoms-example.db");
// File.Delete does nothing when the file is absent, so every run starts from an empty database
// file.
File.Delete(file);
Environment.SetEnvironmentVariable("EOMS_CONNECTION", "Data Source=" + file);

KS2_ExpressEBill ebill = new KS2_ExpressEBill();
string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "EOMS.sql"));
// With Multiline, the pattern matches any line holding only GO, so the GO lines are dropped and
// each batch between them is executed on its own.
foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline))
{
    ebill.ExecuteSqlString(batch);
}

ebill.ExecuteSqlString(@"
INSERT INTO KS2_Customer (KSCustomer_ID, SellerNo, PlatformID, RealUserId) VALUES ('S01', N'示例店', 1, 'U100')
INSERT INTO KS2_Logistics (LogisticsID, LogisticsName, CpCode) VALUES ('ZTO', N'中通快递', 'ZTO')
INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, LogisticsID) VALUES ('R0001', 'TB-778899', 'S01', 'ZTO')");

ebill.Save("R0001", "ZT1234567890", "杭州 西湖", "", "{}", "B001", "杭州西湖网点", "P01", "杭州集包", "{\"waybill\":1}", "S01", "ZTO", "", "");

DataSet saved = ebill.GetExpressEBill("R0001");
foreach (DataRow row in saved.Tables[0].Rows)
{
    Console.WriteLine("saved:  order {0}  waybill {1}  branch {2} {3}", row["RetailOrderID"], row["WaybillCode"], row["ShippingBranchCode"], row["ShippingBranchName"]);
}

DataTable cancel = ebill.CancelByOrderID("R0001");
foreach (DataRow row in cancel.Rows)
{
    Console.WriteLine("cancel: order {0}  platform order {1}  cp {2}  waybill {3}  account {4}", row["RetailOrderID"], row["EOrderID"], row["CpCode"], row["ExpressNo"], row["RealUserId"]);
}
