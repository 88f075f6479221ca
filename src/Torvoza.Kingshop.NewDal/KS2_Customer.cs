/*
 * Finds which waybill account credentials, RealUserId and AppKey, a seller should use.
 * GetWaybillAppKey fixes platform 1 and option KS2_EExpressNo, then passes to
 * GetWaybillAppKeyCommon, which runs one parameterised query. If the seller's option of that name
 * points at an existing seller on the given platform, that seller's credentials come back;
 * otherwise the seller's own do.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 数据访问类:KS2_Customer (网店卖家)
    /// </summary>
    public class KS2_Customer
    {
        /// <summary>
        /// 获取卖家的菜鸟电子面单账号 (平台 1, 物流单号通道选项 KS2_EExpressNo)
        /// </summary>
        /// <param name="KSCustomer_ID">卖家ID</param>
        /// <param name="RealUserId">快递面单账号授权编号</param>
        /// <param name="AppKey">快递面单账号授权码</param>
        public void GetWaybillAppKey(string KSCustomer_ID, out string RealUserId, out string AppKey)
        {
            // Out values must be assigned before they can be passed by ref. These empty strings
            // are what the caller gets when no row matches.
            RealUserId = string.Empty;
            AppKey = string.Empty;
            GetWaybillAppKeyCommon(KSCustomer_ID, ref RealUserId, ref AppKey, "1", "KS2_EExpressNo");
        }

        /// <summary>
        /// 获取卖家的电子面单账号: 卖家的选项 sChannelOptionsName 指定了该平台的另一个卖家时用那个卖家的账号, 否则用自己的
        /// </summary>
        /// <param name="KSCustomer_ID">卖家ID</param>
        /// <param name="SessionKey">授权人 (RealUserId)</param>
        /// <param name="AppKey">授权码</param>
        /// <param name="sPlatformID">面单账号所在平台</param>
        /// <param name="sChannelOptionsName">物流单号通道的选项名 (KS2_Options.Key)</param>
        public void GetWaybillAppKeyCommon(string KSCustomer_ID, ref string SessionKey, ref string AppKey, string sPlatformID, string sChannelOptionsName)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder strSql = new StringBuilder();
            try
            {
                strSql.AppendLine("SELECT TOP 1 B.RealUserId, B.AppKey");
                strSql.AppendLine(" FROM KS2_Customer A");
                // The LEFT JOIN keeps the seller even without the option. O.[Data] is then null,
                // so the CASE falls back to A's own ID.
                strSql.AppendLine(" LEFT JOIN KS2_Options O ON O.KSCustomer_ID = A.KSCustomer_ID AND O.[Key] = @ChannelOptionsName");
                // EXISTS also checks the platform of the named seller. For example, option Data S2
                // is used only when seller S2 exists with PlatformID equal to @PlatformID;
                // otherwise B is seller A itself.
                strSql.AppendLine(" INNER JOIN KS2_Customer B ON B.KSCustomer_ID = CASE WHEN EXISTS (SELECT 1 FROM KS2_Customer C WHERE C.KSCustomer_ID = O.[Data] AND C.PlatformID = @PlatformID) THEN O.[Data] ELSE A.KSCustomer_ID END");
                strSql.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");

                using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
                {
                    // AnsiString binds all three values as varchar rather than nvarchar.
                    db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                    db.AddInParameter(cmd, "PlatformID", DbType.AnsiString, sPlatformID);
                    db.AddInParameter(cmd, "ChannelOptionsName", DbType.AnsiString, sChannelOptionsName);
                    DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                    // No row means the seller ID was not found, and the ref values keep what the
                    // caller passed in.
                    if (dt.Rows.Count > 0)
                    {
                        SessionKey = ConvertService.ConvertToString(dt.Rows[0]["RealUserId"]);
                        AppKey = ConvertService.ConvertToString(dt.Rows[0]["AppKey"]);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log records the SQL text but not the parameter values.
                Torvoza.Common.Dal.Log.Instance.SaveLog("KS2_Customer(GetWaybillAppKeyCommon)", ex, strSql.ToString());
                throw ex;
            }
        }
    }
}
