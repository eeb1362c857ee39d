/*
 * Builds the @User and @Groups NVarChar parameters for a SQL command from the Windows logon of the
 * current HTTP request. @User gets the account name without its domain prefix, and @Groups gets
 * the caller's directory groups joined with semicolons. The directory type is probed once and kept
 * in a static field that both overloads share, and each parameter value is written to the ASP.NET
 * trace.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Web;
    
namespace QUANELIA
{
    public static class ClsSQL
    {
        public const char DVListSeparator = ';';
        /// <summary>
        /// 0 means not yet probed; otherwise it holds the 1 (domain) or 2 (local machine) returned
        /// by DVAuthWin.GetDirectoryType, and later calls reuse it.
        /// </summary>
        public static Int32 AuthWinDirectoryType = 0;

        public static void GetParamsUserGroups(SqlParameterCollection sqlParams)
        {
            DVAuthWin Auth = new DVAuthWin();

            if (AuthWinDirectoryType == 0)
                AuthWinDirectoryType = Auth.GetDirectoryType();

            // Split('\\')[1] keeps the part after the backslash, so "CORP\\jdoe" gives "jdoe"; a
            // name with no backslash makes the index throw.
            GetParamsUserGroups(sqlParams, HttpContext.Current.Request.LogonUserIdentity.Name.Split('\\')[1], Auth.GetGroups(AuthWinDirectoryType, HttpContext.Current.Request.LogonUserIdentity.Groups));
        }

        public static void GetParamsUserGroups(SqlParameterCollection sqlParams, string User, string[] Groups)
        {
            DVAuthWin Auth = new DVAuthWin();
            if (AuthWinDirectoryType == 0) { AuthWinDirectoryType = Auth.GetDirectoryType(); }

            sqlParams.Add("@User", System.Data.SqlDbType.NVarChar);
            sqlParams["@User"].Value = User;
            HttpContext.Current.Trace.Write("QUANELIA.GetParamsUserGroups @User.Value", (string)sqlParams["@User"].Value);

            sqlParams.Add("@Groups", System.Data.SqlDbType.NVarChar);
            StringBuilder groups = new StringBuilder();
            // A null Groups array leaves @Groups as an empty string. {"Admins","Users"} gives
            // "Admins;Users", with no trailing separator because of the check below.
            for (int i = 0; Groups != null && i < Groups.Length; i++)
            {
                groups.Append(Groups[i]);
                if (i<Groups.Length - 1) 
                    groups.Append(ClsSQL.DVListSeparator);
            }

            sqlParams["@Groups"].Value = groups.ToString();
            HttpContext.Current.Trace.Write("QUANELIA.GetParamsUserGroups @Groups.Value", (string)sqlParams["@Groups"].Value);
        }

        }
}
