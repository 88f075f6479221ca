/*
 * Finds the province, city and district names at the start of a free-text address by matching rows
 * of an area table whose Type is 3, 4 or 5. Levels are matched in that order, and each match cuts
 * its text off the front. A lower level is searched only among the children of the row found above
 * it. Short names without common suffixes can also match, and missing upper levels can be filled
 * from ParentID links; flags choose both.
 */
using System;
using System.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// 地址的省、市、区
        /// </summary>
        public class AddressInfo
        {
            public string State { get; set; } = string.Empty;

            public string City { get; set; } = string.Empty;

            public string District { get; set; } = string.Empty;
        }

        private static readonly string[] Suffixes = { "特别行政区", "维吾尔自治区", "壮族自治区", "回族自治区", "自治区", "自治州", "省", "市", "区", "县" };

        /// <summary>
        /// 从详细地址解析省、市、区 (按简称匹配, 并补上级)
        /// </summary>
        public static AddressInfo AddressDetailParse(string address, DataTable dtArea)
        {
            return AddressDetailParse(address, dtArea, true, true);
        }

        /// <summary>
        /// 从详细地址依次解析省、市、区: 地区表 dtArea 的 Type 3/4/5 为省/市/区, 下级须在上级之下
        /// </summary>
        /// <param name="address">详细地址</param>
        /// <param name="dtArea">地区表 (ID, Name, Type, ParentID)</param>
        /// <param name="isMatchShortName">也按简称匹配, 如 "广东" 对 "广东省"、"深圳" 对 "深圳市"</param>
        /// <param name="isFillParent">地址里没写省或市时, 由找到的市、区的上级补上</param>
        public static AddressInfo AddressDetailParse(string address, DataTable dtArea, bool isMatchShortName, bool isFillParent)
        {
            AddressInfo info = new AddressInfo();
            // A blank address or a missing table gives three empty names rather than null.
            if (string.IsNullOrWhiteSpace(address) || dtArea == null) return info;

            string rest = address.Trim();
            DataRow state = Match(dtArea, 3, null, ref rest, isMatchShortName);
            DataRow city = Match(dtArea, 4, state, ref rest, isMatchShortName);
            // With no city found, parent is null, so districts of any city qualify; the province
            // passed as grandParent keeps only districts whose parent city belongs to it. With
            // neither found, any district can match.
            DataRow district = Match(dtArea, 5, city, ref rest, isMatchShortName, city == null ? state : null);
            if (isFillParent)
            {
                // The city is filled first, so a district found alone also yields its province
                // through that city on the next line.
                if (city == null && district != null) city = Parent(dtArea, district);
                if (state == null && city != null) state = Parent(dtArea, city);
            }
            info.State = state == null ? string.Empty : ConvertService.ConvertToString(state["Name"]);
            info.City = city == null ? string.Empty : ConvertService.ConvertToString(city["Name"]);
            info.District = district == null ? string.Empty : ConvertService.ConvertToString(district["Name"]);
            return info;
        }

        /// <summary>在地址剩余部分的开头找该级地区 (取最长的匹配), 找到时去掉这一段; 给了 grandParent 时须在其下级之下</summary>
        private static DataRow Match(DataTable dtArea, int type, DataRow parent, ref string rest, bool isMatchShortName, DataRow grandParent = null)
        {
            DataRow best = null;
            int bestLength = 0;
            foreach (DataRow row in dtArea.Rows)
            {
                if (ConvertService.ConvertToInt(row["Type"]) != type) continue;
                if (parent != null && ConvertService.ConvertToString(row["ParentID"]) != ConvertService.ConvertToString(parent["ID"])) continue;
                string name = ConvertService.ConvertToString(row["Name"]);
                int length = 0;
                // The full name is tried before the short one; e.g. 内蒙古自治区 shortens to 内蒙古, so the
                // rest 内蒙古包头 matches with length 3.
                if (name.Length > 0 && rest.StartsWith(name, StringComparison.Ordinal)) length = name.Length;
                else if (isMatchShortName && ShortName(name).Length >= 2 && rest.StartsWith(ShortName(name), StringComparison.Ordinal)) length = ShortName(name).Length;
                // Only a strictly longer match replaces best, so on a tie the row that comes first
                // in the table is kept.
                if (length > bestLength && (grandParent == null || ConvertService.ConvertToString(Parent(dtArea, row)?["ParentID"]) == ConvertService.ConvertToString(grandParent["ID"])))
                {
                    best = row;
                    bestLength = length;
                }
            }
            if (best != null) rest = rest.Substring(bestLength);
            return best;
        }

        private static string ShortName(string name)
        {
            foreach (string suffix in Suffixes)
            {
                // Suffixes are tried in array order, and the first one that leaves at least two
                // characters is cut; with the longer forms first, 新疆维吾尔自治区 gives 新疆, while 沙县
                // stays whole.
                if (name.EndsWith(suffix, StringComparison.Ordinal) && name.Length - suffix.Length >= 2) return name.Substring(0, name.Length - suffix.Length);
            }
            return name;
        }

        private static DataRow Parent(DataTable dtArea, DataRow row)
        {
            string parentID = ConvertService.ConvertToString(row["ParentID"]);
            foreach (DataRow candidate in dtArea.Rows)
            {
                if (ConvertService.ConvertToString(candidate["ID"]) == parentID) return candidate;
            }
            return null;
        }
    }
}
