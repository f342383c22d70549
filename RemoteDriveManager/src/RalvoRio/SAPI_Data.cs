using System;
using Remote_Drive_Manager;

namespace RalvoRio
{
    /// <summary>The manager's part of SAPI_Data (the rest is RalvoRio/src/RalvoRio/SAPI_Data.2.cs).</summary>
    public partial class SAPI_Data
    {
        public string PRODUCT_NAME = "";

        /// <summary>The manager's form: token, server switches and the SSL/private flags are not kept (nothing reads them).</summary>
        public void init_SAPIDATA(string AP_Name, string inVersionString, string inSequenceID, string inProgKey, string inRuningUserID, string inToken, Server_Url inServer_Url, bool IsAUS, bool bCSAPIServer, int inCommandLocalCacheMaxSize, int inCommandReadMaxRetry, bool sslPass, bool isPrivate, string inSystemManufacturer, string inSystemModel)
        {
            init_SAPIDATA(AP_Name, inVersionString, inSequenceID, inProgKey, inRuningUserID, inServer_Url, false, false, inCommandLocalCacheMaxSize, inCommandReadMaxRetry, inSystemManufacturer, inSystemModel);
        }

        /// <summary>Usage event (action, category); recorded in the log only.</summary>
        public void GA(string action, string category)
        {
            Program.log.WriteLog("GA " + PRODUCT_NAME + " " + category + ":" + action);
        }
    }
}
