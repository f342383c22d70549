namespace Remote_Drive_Manager.Utility
{
    /// <summary>doHMacSH1 and UrlEncodeUpperCase are SAPI_Data's (RalvoRio/src/RalvoRio/SAPI_Data.2.cs), reached under this name.</summary>
    internal class Crypto : SAPI_Data
    {
    }
}
