/*
 * Gathers the data needed to print electronic waybills for retail orders and returns it as
 * DataTables. SelectByOrderID, SFSelectByOrderID, JDSelectByOrderID and PDDSelectByOrderID pass
 * the caller's order table to DatabaseService.DataTableToSqlTmpTable and join the returned table
 * name into one SELECT. That SELECT is built in a StringBuilder and links KS2_RetailOrder with
 * customer, logistics, sorting, warehouse and option tables. SFSelectByRetailOrderID instead
 * filters a single order through a parameter. The first three batch methods then pass their result
 * through ReplaceSendInfo, which can overwrite the sender name and phone with the shipping
 * warehouse's or the cargo owner's contact. Some columns are added only when a schema check or an
 * option allows, so the returned column set varies.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Fgs.DAL;

namespace Torvoza.Kingshop.NewDal
{
    public partial class KS2_ExpressEBill
    {
        #region 获取订单电子面单信息
        /// <summary>
        /// 获取订单电子面单信息
        /// </summary>
        /// <param name="orderTable"></param>
        /// <returns></returns>
        public DataTable SelectByOrderID(DataTable orderTable)
        {
            // The Database and StringBuilder are created before the try so the catch block can log
            // whatever SQL text had been built when the failure happened, even if that is still
            // empty.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    // The returned name is concatenated into the FROM clause's INNER JOIN, so only
                    // orders listed in orderTable come back, and orderTable needs a RetailOrderID
                    // column for that join.
                    string tableName = DatabaseService.DataTableToSqlTmpTable(database, conn, orderTable);
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID,ISNULL(A.OAID,'') OAID,A.EOrderID,ISNULL(GT.OrderChannelsType,G.OrderChannelsType) OrderChannelsType,A.ReceiverName,A.ReceiverAddress,A.ReceiverMobile,A.ReceiverPhone,");
                    // Each area code is the largest KS2_Area.ID whose Name equals the receiver
                    // text and whose Type matches. A missing match gives NULL, which ISNULL turns
                    // into '0' and the CAST into BIGINT 0. For example, a ReceiverState with no
                    // Type 3 row gives StateCode 0.
                    sb.AppendLine("A.ReceiverState,CAST(Isnull((SELECT max(ID) FROM KS2_Area k1 WHERE k1.Name = a.ReceiverState "
                                 + "AND K1.Type = 3), '0') AS BIGINT) StateCode,");
                    sb.AppendLine("A.ReceiverCity,CAST(Isnull((SELECT max(ID) FROM KS2_Area k2 WHERE k2.Name = a.ReceiverCity "
                                + "AND K2.Type = 4), '0') AS BIGINT) CityCode,");
                    // The district lookup only accepts areas whose ParentID belongs to a Type 4
                    // area named like ReceiverCity. A district name that appears under several
                    // cities therefore resolves under the order's own city. If the city name has
                    // no Type 4 match, DistrictCode is 0.
                    sb.AppendLine("A.ReceiverDistrict,CAST(Isnull((SELECT max(ID) FROM KS2_Area k3 WHERE k3.Name = a.ReceiverDistrict "
                                 + "AND K3.Type = 5 AND k3.ParentID IN (SELECT k4.ID FROM KS2_Area k4 WHERE k4.Name = a.ReceiverCity AND k4.Type = 4)), '0') AS BIGINT) DistrictCode,");
                    // StreetCode is the largest KS2_AreaStreet.ID under the matched district, not
                    // a match on the ReceiverStreet text. The district is found with the same
                    // city-constrained rule as DistrictCode, so StreetCode is 0 whenever
                    // DistrictCode is 0, and also when the district has no street rows.
                    sb.AppendLine("A.ReceiverStreet,CAST(Isnull((SELECT max(k6.ID) FROM KS2_Area k5 INNER JOIN KS2_AreaStreet k6 "
                                 + "ON k5.ID = k6.ParentID WHERE k5.Name = a.ReceiverDistrict "
                                + "AND K5.Type = 5 AND k5.ParentID IN (SELECT k4.ID FROM KS2_Area k4 WHERE k4.Name = a.ReceiverCity AND k4.Type = 4)), '0') AS BIGINT) StreetCode,");
                    // CpCode prefers the KS2_LogisticsEExpressAdd row CE and falls back to the
                    // KS2_Logistics row C. ExpressType on the next line prefers the order's own
                    // value over C's.
                    sb.AppendLine("Isnull(B.Warehouse_No,'') Warehouse_No,Isnull(a.Customer_id,'') Customer_id,Isnull(CE.CpCode,C.CpCode) CpCode,D.AppKey,D.AppSecret,D.SellerNo,D.SessionKey,Isnull(E.BranchCode, '') BranchCode");
                    sb.AppendLine(",ISNULL(A.ExpressType,C.ExpressType) ExpressType");
                    sb.AppendLine("    , D.SendPerson,D.SendMobile,D.SendPhone");
                    sb.AppendLine("     , D.SendZip,D.SendAddress");
                    sb.AppendLine(",ISNULL(D.RealUserId,'') RealUserId,D.MarketID,A.LogisticsID, A.LogisticsProductCode, C.ProductCode, C.JDExpressType");
                    sb.AppendLine(", (SELECT MAX(CA.TemplateUrl) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = Isnull(CE.CpCode,C.CpCode) AND CA.EExpressType=ISNULL(A.EExpressType,0) AND ISNULL(CE.TemplateType,0)=ISNULL(CA.TemplateType,0)) TemplateUrl, ISNULL(CE.TemplateType,0) TemplateType");
                    sb.AppendLine(",A.PaymentTypeID,A.CodPaymentAmount,A.PaymentAmount,B.SortingID,A.KSCustomer_ID,D.PlatformID,A.ExpressNo,A.IsYinZunDa");
                    int count = 0;
                    // IsInsurance is checked directly in sysColumns for KS2_RetailOrder. When the
                    // column is absent, a constant bit 0 is emitted instead, so the result has an
                    // IsInsurance column either way. The scalar is cast to int because COUNT(*)
                    // returns int.
                    using (DbCommand cmd = database.GetSqlStringCommand("SELECT Count(*) FROM sysColumns WHERE ID=Object_ID('KS2_RetailOrder') AND Name='IsInsurance'"))
                    {
                        count = (int)database.ExecuteScalar(cmd);
                    }
                    if (count > 0)
                    {
                        sb.AppendLine(",ISNULL(A.IsInsurance,0) IsInsurance");
                    }
                    else
                    {
                        sb.AppendLine(",CAST(0 AS bit) IsInsurance");
                    }
                    // Unlike IsInsurance, SFExpressType and IsOnlyDeliveryPostFee are left out
                    // entirely when Generic.ExistColumn reports them missing, so readers of the
                    // result must test for those columns first.
                    if (Generic.ExistColumn("KS2_Logistics", "SFExpressType"))
                    {
                        sb.AppendLine(",C.SFExpressType");
                    }
                    if (Generic.ExistColumn("KS2_RetailOrder", "IsOnlyDeliveryPostFee"))
                    {
                        sb.AppendLine(",ISNULL(A.IsOnlyDeliveryPostFee,0) as IsOnlyDeliveryPostFee");
                    }
                    sb.AppendLine(" ,A.ReceiverMobileEncrypt,A.ReceiverNameEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                    // MergedEOrderID comes from the database function
                    // dbo.GetEOrderIDByRetailOrderID, separate from the order's own EOrderID
                    // column selected above.
                    sb.AppendLine(" ,dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) MergedEOrderID, a.MergedSn");
                    sb.AppendLine(" , A.OrderType, A.OldEOrderID, A.Manual_ID, A.SplitRetailOrderID");
                    sb.AppendLine(" ,ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                    // When OperatorStatusID is 1, GoodsCount sums the KS2_RetailOrderGoods
                    // quantities. Otherwise it sums the SortingGoods lines of the order's Sorting
                    // records. With no matching lines, the SUM is NULL, not 0.
                    sb.AppendLine(" , CASE WHEN ISNULL(A.OperatorStatusID, 0) = 1 THEN");
                    sb.AppendLine("         (SELECT SUM(ISNULL(ROG.Quantity, 0))FROM KS2_RetailOrderGoods ROG WHERE ROG.RetailOrderID = A.RetailOrderID) ELSE");
                    sb.AppendLine("         (SELECT SUM(CB.Quantity) FROM Sorting CA INNER JOIN SortingGoods CB ON CA.SortingID = CB.SortingID");
                    sb.AppendLine("         WHERE CA.RetailOrderID = A.RetailOrderID) END GoodsCount");
                    // ReplaceSendInfo takes its name and phone from WarePerson and WareMobile, or
                    // from CustPerson and CustMobile. WareMobile is read from Ware.Tele.
                    sb.AppendLine(" , Cust.[Address] CustAddress, Cust.Keyman CustPerson, Cust.Tel1 CustTele, Cust.Mobile CustMobile, Cust.Zipcode CustZipcode, Cust.Email CustEmail");
                    sb.AppendLine(" , Ware.[Address] WareAddress, Ware.Keyman WarePerson, Ware.Tele WareTele, Ware.Tele WareMobile, Ware.Zipcode WareZipcode, Ware.E_mail WareEmail");
                    sb.AppendLine(" , A.SellerRemark, A.BuyerRemark");
                    sb.AppendLine("    , (SELECT MAX(CA.TemplateUrl) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = Isnull(CE.CpCode,C.CpCode) AND CA.EExpressType=ISNULL(A.EExpressType,0) AND ISNULL(CE.TemplateType,0)=ISNULL(CA.TemplateType,0) AND A.KSCustomer_ID=CA.KSCustomer_ID) KSCustTemplateUrl");
                    sb.AppendLine("    , (SELECT MAX(CA.TemplateID) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = ISNULL(CE.CpCode, C.CpCode) AND CA.EExpressType = ISNULL(A.EExpressType, 0) AND ISNULL(CE.TemplateType, 0) = ISNULL(CA.TemplateType, 0)) TemplateID");
                    sb.AppendLine(" , ISNULL(A.IsManual,0) IsManual, A.OnlineArea_ID, A.Entrance, A.OutOrderNo, A.OutWaybillOrderCode, A.OutAppId");
                    sb.AppendLine(",ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_ExpressEBillPickUpSenderNameAndPhone'),'0') KS2_ExpressEBillPickUpSenderNameAndPhone");
                    sb.AppendLine(",ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_XiaoHongShuNewVersionExpressEBill'),'0') KS2_XiaoHongShuNewVersionExpressEBill");
                    // SendCustomer_ID and SendWarehouse_No are NULL when the LEFT JOIN finds no
                    // Customer or Warehouse row. ReplaceSendInfo reads them through ToString, so
                    // NULL becomes an empty string there.
                    sb.AppendLine(",Cust.Customer_ID SendCustomer_ID,Ware.Warehouse_No SendWarehouse_No");
                    // Example: Warehouse_No 'W01' gives SendUnitID 'W01' and the warehouse's
                    // Warehouse_Na. A NULL or empty Warehouse_No gives the order's Customer_ID and
                    // the customer's Abbrev.
                    sb.AppendLine("    , (CASE WHEN ISNULL(b.Warehouse_No, '') <> '' THEN b.Warehouse_No ELSE a.Customer_ID END) SendUnitID");
                    sb.AppendLine("    , (CASE WHEN ISNULL(b.Warehouse_No, '') <> '' THEN Ware.Warehouse_Na ELSE Cust.Abbrev END) SendUnitName");
                    // EwaybillOrderCode uses KS2_OnlineOrderExtension's code when it is non-empty,
                    // otherwise the order's OAID, or '' when that is NULL too.
                    sb.AppendLine("    , (CASE WHEN ISNULL(extension.EwaybillOrderCode, '') <> '' THEN extension.EwaybillOrderCode ELSE ISNULL(A.OAID,'') END) EwaybillOrderCode");
                    sb.AppendLine(" FROM KS2_RetailOrder A INNER JOIN " + tableName + " K ON A.RetailOrderID = K.RetailOrderID ");
                    // KS2_Platform is the only INNER JOIN besides the temporary table, so an order
                    // whose PlatformID has no platform row is dropped. The rest are LEFT JOINs:
                    // missing rows leave NULL columns, and an order with several Sorting rows
                    // yields one result row per Sorting row.
                    sb.AppendLine(" INNER JOIN KS2_Platform G ON G.ID = A.PlatformID");
                    sb.AppendLine(" LEFT JOIN KS2_PlatformChannelsType GT ON G.ID=GT.PlatformID AND ISNULL(A.EExpressType,0)=GT.EExpressType");
                    sb.AppendLine(" LEFT JOIN Sorting B ON B.RetailOrderID = A.RetailOrderID");
                    sb.AppendLine(" LEFT JOIN KS2_Logistics C ON C.LogisticsID = A.LogisticsID");
                    // An order EExpressType of NULL or 0 joins the CE row whose EExpressType is 1.
                    // Any other value, such as 3, joins the CE row with that same value.
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON C.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END =CE.EExpressType");
                    sb.AppendLine(" LEFT JOIN KS2_Customer D ON D.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine(" LEFT JOIN KS2_DeliveryWarehouseInfo E ON E.Warehouse_No = B.Warehouse_No ");
                    sb.AppendLine(" LEFT JOIN Customer Cust ON A.Customer_id = Cust.Customer_ID");
                    sb.AppendLine(" LEFT JOIN Warehouse Ware ON B.Warehouse_No = Ware.Warehouse_No");
                    sb.AppendLine(" LEFT JOIN KS2_OnlineOrderExtension extension ON a.EOrderID = extension.EOrderID");
                    DataTable dt = null;
                    using (DbCommand cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        // The first table of the returned DataSet is taken as the result.
                        DataSet ds = DatabaseService.ExecuteDataSetWithKey(cmd);
                        dt = ds.Tables[0];
                    }

                    // ReplaceSendInfo edits rows of dt in place before the table is returned. It
                    // throws when a sender name or phone is missing, and that exception reaches
                    // the catch below.
                    ReplaceSendInfo(dt);
                    return dt;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged together with the generated SQL text and then rethrown to
                // the caller.
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectByOrderID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据发货单位信息修改寄件人信息
        /// </summary>
        /// <param name="dtResult"></param>
        private static void ReplaceSendInfo(DataTable dtResult)
        { 
            // The null-conditional makes this comparison false for a null table as well as an
            // empty one, so neither does anything. Each row must carry
            // KS2_ExpressEBillPickUpSenderNameAndPhone. When replacement applies, it must also
            // carry SendCustomer_ID, SendWarehouse_No, WarePerson, WareMobile, CustPerson and
            // CustMobile, because the DataRow indexers throw for an absent column.
            if (dtResult?.Rows.Count > 0)
            {
                // 列是否存在
                bool hasSendPerson = dtResult.Columns.Contains("SendPerson");
                // The Send columns are optional targets, and each is written only if present in
                // the table.
                bool hasSendPhone = dtResult.Columns.Contains("SendPhone");
                bool hasSendMobile = dtResult.Columns.Contains("SendMobile");

                // 启用发货单位跟随设置
                bool isEnableWrehouse = ConvertService.ConvertToInt(Generic.GetOptions("KS_PrintSellerInfoFollowDelivery")) == 1;

                foreach (DataRow dr in dtResult.Rows)
                {
                    // 开启仓库拣货设置
                    bool isPickUpSenderNameAndPhone = ConvertService.ConvertToBool(dr["KS2_ExpressEBillPickUpSenderNameAndPhone"]);
                    if (isPickUpSenderNameAndPhone || isEnableWrehouse)
                    {
                        // The warehouse reached through Sorting wins, and the cargo owner is used
                        // only when there is no warehouse. If both IDs are empty, name and phone
                        // stay empty and the check below throws.
                        string sendCustomerId = dr["SendCustomer_ID"].ToString();
                        string sendWarehouseNo = dr["SendWarehouse_No"].ToString();

                        // 获取发货方
                        string sendPerson = string.Empty;
                        string sendPhone = string.Empty;
                        if (!string.IsNullOrWhiteSpace(sendWarehouseNo))
                        {
                            // 仓库不为空是信息以仓库为优先
                            sendPerson = dr["WarePerson"].ToString();
                            sendPhone = dr["WareMobile"].ToString();
                        }
                        else if (!string.IsNullOrWhiteSpace(sendCustomerId))
                        {
                            // 仓库为空使用货主信息
                            sendPerson = dr["CustPerson"].ToString();
                            sendPhone = dr["CustMobile"].ToString();
                        }

                        // 校验是否存在空值
                        if (string.IsNullOrWhiteSpace(sendPerson) || string.IsNullOrWhiteSpace(sendPhone))
                        {
                            throw new Exception("发货单位寄件人、寄件手机为空，请检查！");
                        }

                        // 赋 值
                        if (hasSendPerson)
                        {
                            dr["SendPerson"] = sendPerson;
                        }
                        // The one phone value found above is written to both SendPhone and
                        // SendMobile.
                        if (hasSendPhone)
                        {
                            dr["SendPhone"] = sendPhone;
                        }
                        if (hasSendMobile)
                        {
                            dr["SendMobile"] = sendPhone;
                        }
                    }
                }
            }
        }
        #endregion

        #region 获取顺丰订单电子面单信息
        /// <summary>
        /// 获取顺丰订单电子面单信息
        /// </summary>
        /// <param name="orderTable"></param>
        /// <returns></returns>
        public DataTable SFSelectByOrderID(DataTable orderTable)
        {
            // Follows the SelectByOrderID flow with a narrower column list. SELECT DISTINCT
            // collapses identical rows produced by the joins into one.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {

                    string tableName = DatabaseService.DataTableToSqlTmpTable(database, conn, orderTable);

                    // 启用顺丰统仓统配功能
                    bool isEnableUnitedStore = OptionsSetNet.GetOptionDataByName("KS2_IsEnableSFUnitedStore") == "1";

                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.RetailOrderID,A.ReceiverName,A.ReceiverMobile,A.ReceiverPhone");
                    sb.AppendLine(",A.ReceiverState,A.ReceiverCity,A.ReceiverAddress,A.ReceiverDistrict,A.ReceiverStreet");
                    if (Generic.ExistColumn("KS2_Logistics", "SFExpressType"))
                    {
                        sb.AppendLine(",B.SFExpressType");
                    }
                    sb.AppendLine(",KC.SendPerson,KC.SendMobile,KC.SendPhone,KC.SendZip,KC.SendAddress");
                    sb.AppendLine(",A.PaymentTypeID,A.PaymentAmount,A.KSCustomer_ID,KC.PlatformID, A.LogisticsProductCode, B.ProductCode");
                    if (Generic.ExistColumn("KS2_RetailOrder", "IsOnlyDeliveryPostFee"))
                    {
                        sb.AppendLine(",ISNULL(A.IsOnlyDeliveryPostFee,0) as IsOnlyDeliveryPostFee");
                    }
                    // SFERPCODE is taken from one KS2_BaseData row with ModuleName 'KS_SFERPCODE'
                    // and Code 'SFERPCODE', or is NULL when no such row exists. The same value
                    // repeats on every row.
                    sb.AppendLine(", (SELECT TOP 1 CA.Name FROM KS2_BaseData CA WHERE CA.ModuleName='KS_SFERPCODE' AND CA.Code='SFERPCODE') SFERPCODE,ISNULL(IsInsurance,0) as IsInsurance");

                    if (isEnableUnitedStore)
                    {
                        // These choices key on the order's own A.Warehouse_No. When it is NULL or
                        // empty, the address and ChannelOptions values come from the order's
                        // customer, using OptionType 'Customer' and the Cust_ names; otherwise
                        // they come from that warehouse, using OptionType 'Warehouse' and the
                        // Ware_ names. Example: Warehouse_No 'W01' reads the
                        // Ware_SFUnitedStoreSenderOrgCode row whose ChannelID is 'W01'.
                        sb.AppendLine(", CASE WHEN ISNULL(A.Warehouse_No,'')='' THEN CT.[Address] ELSE WH.[Address] END [StockAddress]");
                        sb.AppendLine(", (CASE WHEN ISNULL(A.Warehouse_No,'')='' THEN (SELECT TOP 1 CA.[Data] FROM ChannelOptions CA WHERE CA.[Name] = 'Cust_SFUnitedStoreSenderOrgCode' AND CA.ChannelID = A.Customer_id AND CA.OptionType = 'Customer') ELSE (SELECT TOP 1 CA.[Data] FROM ChannelOptions CA WHERE CA.[Name] = 'Ware_SFUnitedStoreSenderOrgCode' AND CA.ChannelID = A.Warehouse_No AND CA.OptionType = 'Warehouse') END) SFUnitedStoreSenderOrgCode");
                        sb.AppendLine(", (CASE WHEN ISNULL(A.Warehouse_No,'')='' THEN (SELECT TOP 1 CA.[Data] FROM ChannelOptions CA WHERE CA.[Name] = 'Cust_SFUnitedStoreBeginBusinessHours' AND CA.ChannelID = A.Customer_id AND CA.OptionType = 'Customer') ELSE (SELECT TOP 1 CA.[Data] FROM ChannelOptions CA WHERE CA.[Name] = 'Ware_SFUnitedStoreBeginBusinessHours' AND CA.ChannelID = A.Warehouse_No AND CA.OptionType = 'Warehouse') END) SFUnitedStoreBeginBusinessHours");
                        sb.AppendLine(", (CASE WHEN ISNULL(A.Warehouse_No,'')='' THEN (SELECT TOP 1 CA.[Data] FROM ChannelOptions CA WHERE CA.[Name] = 'Cust_SFUnitedStoreEndBusinessHours' AND CA.ChannelID = A.Customer_id AND CA.OptionType = 'Customer') ELSE (SELECT TOP 1 CA.[Data] FROM ChannelOptions CA WHERE CA.[Name] = 'Ware_SFUnitedStoreEndBusinessHours' AND CA.ChannelID = A.Warehouse_No AND CA.OptionType = 'Warehouse') END) SFUnitedStoreEndBusinessHours");
                    }
                    else
                    {
                        // With the option off, StockAddress and SFUnitedStoreSenderOrgCode still
                        // appear as empty strings. The two business-hours columns are absent,
                        // though, so readers must check for them.
                        sb.AppendLine(", CAST('' AS VARCHAR(200)) [StockAddress], CAST('' AS VARCHAR(200)) [SFUnitedStoreSenderOrgCode]");                    
                    }
                    // This flag and the sender-source columns below exist for ReplaceSendInfo,
                    // which reads them on every row.
                    sb.AppendLine(",ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_ExpressEBillPickUpSenderNameAndPhone'),'0') KS2_ExpressEBillPickUpSenderNameAndPhone");

                    sb.AppendLine(",Cust.Customer_ID SendCustomer_ID,Ware.Warehouse_No SendWarehouse_No");
                    sb.AppendLine(", Ware.Keyman WarePerson, Ware.Tele WareMobile, Cust.Keyman CustPerson, Cust.Mobile CustMobile");
                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("INNER JOIN " + tableName + " K ON A.RetailOrderID = K.RetailOrderID ");
                    sb.AppendLine("LEFT JOIN KS2_Customer KC ON KC.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine("LEFT JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                    // 仓库或货主关联KS2_RetailOrder是一对多的，需通过订单表找到留言打印的单位，否则会查询出多条数据
                    sb.AppendLine(" LEFT JOIN Sorting Sor ON Sor.RetailOrderID = A.RetailOrderID");
                    sb.AppendLine(" LEFT JOIN Customer Cust ON A.Customer_id = Cust.Customer_ID");
                    // Ware joins through Sorting's Warehouse_No, separately from the WH join on
                    // the order's own Warehouse_No that supplies the stock address.
                    sb.AppendLine(" LEFT JOIN Warehouse Ware ON Sor.Warehouse_No = Ware.Warehouse_No");

                    if (isEnableUnitedStore)
                    {
                        sb.AppendLine("LEFT JOIN Warehouse WH ON A.Warehouse_No = WH.Warehouse_No");
                        sb.AppendLine("LEFT JOIN Customer CT ON A.Customer_id = CT.Customer_id");
                    }
                    DataTable dt = null;
                    using (DbCommand cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        DataSet ds = DatabaseService.ExecuteDataSetWithKey(cmd);
                        dt = ds.Tables[0];
                    }
                    // Applies the same sender replacement as SelectByOrderID, and it may throw for
                    // a row without a sender name or phone.
                    ReplaceSendInfo(dt);
                    return dt;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectByOrderID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取顺丰订单电子面单信息
        /// </summary>
        /// <param name="RetailOrderID"></param>
        /// <returns></returns>
        public DataTable SFSelectByRetailOrderID(string RetailOrderID)
        {
            // Looks up one order with the same base columns as SFSelectByOrderID, but without the
            // united-store or sender-source columns and without ReplaceSendInfo. The Send columns
            // therefore hold the stored KS2_Customer values. An unknown ID yields an empty table.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    sb.Length = 0;
                    sb.AppendLine("SELECT DISTINCT A.RetailOrderID,A.ReceiverName,A.ReceiverMobile,A.ReceiverPhone");
                    sb.AppendLine(",A.ReceiverState,A.ReceiverCity,A.ReceiverAddress,A.ReceiverDistrict,A.ReceiverStreet");
                    if (Generic.ExistColumn("KS2_Logistics", "SFExpressType"))
                    {
                        sb.AppendLine(",B.SFExpressType");
                    }
                    sb.AppendLine(",KC.SendPerson,KC.SendMobile,KC.SendPhone,KC.SendZip,KC.SendAddress");
                    sb.AppendLine(",A.PaymentTypeID,A.PaymentAmount,A.KSCustomer_ID,KC.PlatformID, A.LogisticsProductCode, B.ProductCode");
                    if (Generic.ExistColumn("KS2_RetailOrder", "IsOnlyDeliveryPostFee"))
                    {
                        sb.AppendLine(",ISNULL(A.IsOnlyDeliveryPostFee,0) as IsOnlyDeliveryPostFee");
                    }
                    sb.AppendLine(", (SELECT TOP 1 CA.Name FROM KS2_BaseData CA WHERE CA.ModuleName='KS_SFERPCODE' AND CA.Code='SFERPCODE') SFERPCODE,ISNULL(IsInsurance,0) as IsInsurance");

                    sb.AppendLine("FROM KS2_RetailOrder A ");
                    sb.AppendLine("LEFT JOIN KS2_Customer KC ON KC.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine("LEFT JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                    sb.AppendLine("WHERE A.RetailOrderID=@RetailOrderID");
                    using (DbCommand cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        // The ID is bound as an AnsiString parameter named RetailOrderID, matching
                        // @RetailOrderID in the WHERE clause.
                        database.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                        DataSet ds = DatabaseService.ExecuteDataSetWithKey(cmd);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SFSelectByRetailOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取订单电子面单信息 京东
        /// <summary>
        /// 获取多订单电子面单信息 京东
        /// </summary>
        /// <param name="orderTable"></param>
        /// <returns></returns>
        public DataTable JDSelectByOrderID(DataTable orderTable)
        {
            // Collects label data for several orders in one query. Unlike the other batch methods,
            // it filters with EXISTS against the temporary table and runs through
            // database.ExecuteDataSet directly.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    string tableName = DatabaseService.DataTableToSqlTmpTable(database, conn, orderTable);

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID,A.KSCustomer_ID, kc.PlatformID, a.OrderType,kc.MarketID,dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID");
                    // LogisticsID in this result is the KS2_LogisticsAdd PlatformCode for the
                    // order's logistics and platform, or NULL without such a row. The order's own
                    // LogisticsID is returned as OrderLogisticsID. Package and Heavy default to 1
                    // when NULL.
                    sb.AppendLine("     , C.PlatformCode AS LogisticsID,A.ExpressNo,ISNULL(A.Package,1) Package");
                    sb.AppendLine("     , kc.SendPerson,kc.SendPhone,kc.SendMobile,kc.SendAddress");
                    sb.AppendLine("     , A.ReceiverCity, A.ReceiverDistrict, A.ReceiverState ,A.ReceiverAddress");
                    sb.AppendLine("     , A.ReceiverName, A.ReceiverMobile, A.ReceiverPhone, A.ReceiverZip");
                    sb.AppendLine("     , ISNULL(A.Heavy,1) Heavy,B.LogisticsName,B.Phone,A.VIP,A.PackAge_No,A.PaymentTypeID,A.CodPaymentAmount,B.JDExpressType");
                    sb.AppendLine("     ,case when ISNULL(A.OperatorStatusID,0)=1 then (SELECT SUM(ISNULL(ROG.Quantity,0)) FROM KS2_RetailOrderGoods ROG WHERE ROG.RetailOrderID=A.RetailOrderID ) ELSE " 
                                        +" (SELECT SUM(CB.Quantity) FROM Sorting CA");                    
                    sb.AppendLine("         INNER JOIN SortingGoods CB ON CA.SortingID = CB.SortingID");
                    sb.AppendLine("         WHERE CA.RetailOrderID = A.RetailOrderID) END GoodsCount");
                    // IsOpenJDExpress is 1 when any KS2_Options row, for any customer, has this
                    // key with Data '1' or 'TRUE'. It is NULL when no such row exists.
                    sb.AppendLine("     ,(SELECT TOP 1 1 FROM KS2_Options CA WHERE CA.[Key]='KS2_ISOpenJDExpress' AND (CA.[Data]='1' OR CA.[Data]='TRUE')) IsOpenJDExpress");
                    sb.AppendLine("     , A.Customer_ID, A.SellerRemark, A.BuyerRemark");
                    sb.AppendLine(" ,A.ReceiverMobileEncrypt,A.ReceiverNameEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt, A.LogisticsID AS OrderLogisticsID");
                    sb.AppendLine("     , A.LogisticsProductCode, B.ProductCode, A.Manual_ID");
                    sb.AppendLine(" ,ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_AccessThridPartType'),'0') AccessThridPartType");
                    sb.AppendLine("     , A.oaid, A.RemoteServiceType");
                    sb.AppendLine(",ISNULL((SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID AND CA.[Key]='KS2_ExpressEBillPickUpSenderNameAndPhone'),'0') KS2_ExpressEBillPickUpSenderNameAndPhone");
                    sb.AppendLine(",Cust.Customer_ID SendCustomer_ID,Ware.Warehouse_No SendWarehouse_No");
                    sb.AppendLine(", Ware.Keyman WarePerson, Ware.Tele WareMobile, Cust.Keyman CustPerson, Cust.Mobile CustMobile");
                    // The NOLOCK hint reads KS2_RetailOrder without shared locks, so rows that
                    // other transactions are still changing can be read uncommitted.
                    sb.AppendLine("  FROM KS2_RetailOrder A WITH(NOLOCK)");
                    // KS2_Logistics and KS2_Customer are INNER JOINs here, so an order lacking
                    // either row is left out of the result.
                    sb.AppendLine(" INNER JOIN KS2_Logistics B ON A.LogisticsID = B.LogisticsID");
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsAdd C ON C.LogisticsID = B.LogisticsID AND C.PlatformID = A.PlatformID");
                    sb.AppendLine(" INNER JOIN KS2_Customer kc ON A.KSCustomer_ID = kc.KSCustomer_ID");
                    // 仓库或货主关联KS2_RetailOrder是一对多的，需通过订单表找到留言打印的单位，否则会查询出多条数据
                    sb.AppendLine(" LEFT JOIN Sorting Sor ON Sor.RetailOrderID = A.RetailOrderID");
                    sb.AppendLine(" LEFT JOIN Customer Cust ON A.Customer_id = Cust.Customer_ID");
                    sb.AppendLine(" LEFT JOIN Warehouse Ware ON Sor.Warehouse_No = Ware.Warehouse_No");
                    // With EXISTS, an order listed several times in orderTable still appears only
                    // once per combination of its joined rows. The table name is wrapped in
                    // brackets here.
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM [" + tableName + "] CA WHERE CA.RetailOrderID = A.RetailOrderID)");
                    DataTable dt = null;
                    using (DbCommand cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        DataSet ds = database.ExecuteDataSet(cmd);
                        dt = ds.Tables[0];
                    }

                    // The query above supplies every column ReplaceSendInfo reads, so the shared
                    // sender replacement applies to these rows too.
                    ReplaceSendInfo(dt);
                    return dt;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(JDSelectByOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取订单电子面单信息 拼多多
        /// <summary>
        /// 获取订单电子面单信息 拼多多
        /// </summary>
        /// <param name="orderTable"></param>
        /// <returns></returns>
        public DataTable PDDSelectByOrderID(DataTable orderTable)
        {
            // Uses the SelectByOrderID join layout with fewer columns: no area codes, no
            // sender-source columns and only TemplateUrl among the template lookups. Rows are
            // returned without ReplaceSendInfo, so SendPerson, SendMobile and SendPhone are the
            // KS2_Customer values.
            Database database = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = database.CreateConnection())
                {
                    string tableName = DatabaseService.DataTableToSqlTmpTable(database, conn, orderTable);

                    sb.Length = 0;
                    sb.AppendLine("SELECT A.RetailOrderID,A.EOrderID,A.KSCustomer_id,ISNULL(GT.OrderChannelsType,G.OrderChannelsType) OrderChannelsType,A.ReceiverName,A.ReceiverAddress,A.ReceiverMobile,A.ReceiverPhone,");
                    sb.AppendLine("A.ReceiverState,");
                    sb.AppendLine("A.ReceiverCity,");
                    sb.AppendLine("A.ReceiverDistrict,");
                    sb.AppendLine("Isnull(B.Warehouse_No,'') Warehouse_No,Isnull(a.Customer_id,'') Customer_id,Isnull(CE.CpCode,C.CpCode) CpCode,D.AppKey,D.AppSecret,D.SellerNo,D.SessionKey,Isnull(E.BranchCode, '') BranchCode");
                    sb.AppendLine(",ISNULL(A.ExpressType,C.ExpressType) ExpressType,D.SendPerson,D.SendMobile,D.SendPhone");
                    sb.AppendLine(",ISNULL(D.RealUserId,'') RealUserId,D.MarketID,A.LogisticsID");
                    sb.AppendLine(", (SELECT MAX(CA.TemplateUrl) FROM KS2_ExpressEBillTemplate CA WHERE CA.CpCode = Isnull(CE.CpCode,C.CpCode) AND CA.EExpressType=ISNULL(A.EExpressType,0) AND ISNULL(CE.TemplateType,0)=ISNULL(CA.TemplateType,0)) TemplateUrl");
                    sb.AppendLine(",A.PaymentTypeID,A.CodPaymentAmount,A.PaymentAmount,B.SortingID");
                    sb.AppendLine(" FROM KS2_RetailOrder A INNER JOIN " + tableName + " K ON A.RetailOrderID = K.RetailOrderID ");
                    sb.AppendLine(" INNER JOIN KS2_Platform G ON G.ID = A.PlatformID");
                    sb.AppendLine(" LEFT JOIN KS2_PlatformChannelsType GT ON G.ID=GT.PlatformID AND ISNULL(A.EExpressType,0)=GT.EExpressType");
                    sb.AppendLine(" LEFT JOIN Sorting B ON B.RetailOrderID = A.RetailOrderID");
                    sb.AppendLine(" LEFT JOIN KS2_Logistics C ON C.LogisticsID = A.LogisticsID");
                    // Same mapping as SelectByOrderID: an EExpressType of NULL or 0 joins the CE
                    // row with EExpressType 1, and any other value joins the row with that value.
                    sb.AppendLine(" LEFT JOIN KS2_LogisticsEExpressAdd CE ON C.LogisticsID = CE.LogisticsID AND CASE WHEN ISNULL(A.EExpressType,0)=0 THEN 1 ELSE A.EExpressType END=CE.EExpressType");
                    sb.AppendLine(" LEFT JOIN KS2_Customer D ON D.KSCustomer_ID = A.KSCustomer_ID");
                    sb.AppendLine(" LEFT JOIN KS2_DeliveryWarehouseInfo E ON E.Warehouse_No = B.Warehouse_No ");

                    DataTable dt = null;
                    using (DbCommand cmd = database.GetSqlStringCommand(sb.ToString()))
                    {
                        DataSet ds = DatabaseService.ExecuteDataSetWithKey(cmd);
                        dt = ds.Tables[0];
                    }
                    // The table goes back as queried, with no sender replacement step.
                    return dt;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_ExpressEBill(SelectByOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
