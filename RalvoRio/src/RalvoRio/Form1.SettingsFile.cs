/*
 * Reads the settings text as lines of key=value pairs and stores each known key in a command
 * field, ignoring unknown keys. Keys are compared in lower case and values are trimmed; a line
 * that throws is logged and skipped while the rest continue. After each line the team admin
 * defaults, the retry settings and event handler of inInfoRelayC and the folder, drive and mount
 * defaults are applied again. After all lines it sets the certificate callback and inisPrivate;
 * these last two steps run even when there is no settings text.
 */
using Obsaza.Utility;
using System;
using System.Globalization;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private void GetCommandFromSettingFileString()
        {
            // With empty settings text the loop is skipped, so none of its defaults, such as "X:"
            // for the drive prefix, are applied.
            if (!string.IsNullOrEmpty(commandFileSettingValue))
            {
                log.writeLog2("Command mode From File:" + commandFilePath, false);
                // Lines are split on '\n' only; a trailing '\r' ends up in the value and is
                // removed by Trim.
                foreach (var cmds in commandFileSettingValue.Split(new char[] { '\n' }))
                {
                    if (stringDebug > 2)
                    {
                        log.writeLog2("cmds:" + cmds, false);
                    }
                    try
                    {
                        // The value is everything after the first '=', so "token=ab=c" gives
                        // "ab=c". The key is not trimmed, so "uid =x" matches no case.
                        if (cmds.Split(new char[] { '=' }).Length >= 2)
                        {
                            var varname = "";
                            var varvalue = "";
                            varname = cmds.Split(new char[] { '=' }).GetValue(0).ToString();
                            varvalue = cmds.Substring(cmds.IndexOf('=') + 1).Trim();
                            varname = varname.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                            switch (varname)
                            {
                                case "debugshow":
                                    try
                                    {
                                        // A debug level set here affects logging only for the
                                        // lines after it, since each line is logged before it is
                                        // parsed; a value that passes the numeric check but fails
                                        // conversion resets the level to 0.
                                        if (IsNumeric(varvalue))
                                        {
                                            stringDebug = Convert.ToInt32(varvalue);
                                        }
                                    }
                                    catch
                                    {
                                        stringDebug = 0;
                                    }

                                    break;
                                case "foldername":
                                    commandFolderName = varvalue;
                                    break;
                                case "mounttype":
                                    commandMountType = varvalue;
                                    break;
                                case "mountpointpath":
                                    // The path expands one %NAME% variable through GetRealPath; a
                                    // value with a single % throws, so the line is logged and
                                    // skipped.
                                    commandMountPointPath = GetRealPath(varvalue);
                                    break;
                                case "mountpointclear":
                                    // For this and every other yes/no key, only "yes" in any case
                                    // gives true; "no", "1" or an empty value give false.
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandMountPointClear = true;
                                    }
                                    else
                                    {
                                        commandMountPointClear = false;
                                    }

                                    break;
                                case "passssl":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandPassSSL = true;
                                    }
                                    else
                                    {
                                        commandPassSSL = false;
                                    }

                                    break;
                                case "globalsession":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandGlobalSession = true;
                                    }
                                    else
                                    {
                                        commandGlobalSession = false;
                                    }

                                    break;
                                case "passsha512":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandPassSHA512 = true;
                                    }
                                    else
                                    {
                                        commandPassSHA512 = false;
                                    }

                                    break;
                                case "4901retrymax":
                                    // Without a numeric check, a value such as "abc" throws; the
                                    // catch below logs the line and the field keeps its earlier
                                    // value. The same holds for 4901retryint.
                                    command4901RetryMax = Convert.ToInt32(varvalue);
                                    break;
                                case "4901retryint":
                                    // postData multiplies this by 1000, so the value is in
                                    // seconds.
                                    command4901RetryInt = Convert.ToInt32(varvalue);
                                    break;
                                case "4901retrynot":
                                    command4901RetryNot = varvalue;
                                    break;
                                case "readmaxretry":
                                    // A value that fails IsNumeric leaves the field unchanged
                                    // without any log entry.
                                    if (IsNumeric(varvalue))
                                    {
                                        commandReadMaxRetry = Convert.ToInt32(varvalue);
                                    }

                                    break;
                                case "createemptyfile":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandCreateEmptyFile = true;
                                    }
                                    else
                                    {
                                        commandCreateEmptyFile = false;
                                    }

                                    break;
                                case "localtempfolder":
                                    commandLocalCacheFolder = varvalue;
                                    // A trailing separator is added, so "C:\cache" becomes
                                    // "C:\cache\"; a failure to create the folder is ignored.
                                    if (!(commandLocalCacheFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString() ?? "")))
                                    {
                                        commandLocalCacheFolder = commandLocalCacheFolder + System.IO.Path.DirectorySeparatorChar;
                                    }

                                    try
                                    {
                                        if (!System.IO.Directory.Exists(commandLocalCacheFolder))
                                        {
                                            System.IO.Directory.CreateDirectory(commandLocalCacheFolder);
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    break;
                                case "localcachemaxsize":
                                    if (IsNumeric(varvalue))
                                    {
                                        // The value is converted to a 16-bit integer, so a number
                                        // above 32767 overflows and the line is logged and
                                        // skipped.
                                        commandLocalCacheMaxSize = Convert.ToInt16(varvalue);
                                    }

                                    break;
                                case "inforelayurl":
                                    commandInfoRelayURL = varvalue;
                                    break;
                                case "webrelayurl":
                                    commandWebRelayURL = varvalue;
                                    break;
                                case "driveprefixstring":
                                    drivePrefixString = varvalue;
                                    // A bare drive letter gets a colon, so "Z" becomes "Z:".
                                    if (drivePrefixString.Length == 1)
                                    {
                                        drivePrefixString = drivePrefixString + ":";
                                    }

                                    break;
                                case "processinfofile":
                                    // Expanding %NAME% here lets the marker file path use
                                    // environment variables.
                                    commandProcessInfoFile = GetRealPath(varvalue);
                                    break;
                                case "isgroupaware":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandIsGroupaware = true;
                                    }
                                    else
                                    {
                                        commandIsGroupaware = false;
                                    }

                                    break;
                                case "pdn":
                                    commandRegPDNAME = varvalue.Trim();
                                    break;
                                case "uid":
                                    // The decoded result is used when it is not empty; otherwise
                                    // the raw value is kept.
                                    commandUserID = DecodeEnSetting(varvalue).Trim();
                                    log.writeLog2("commandUserID DecodeEnSetting:" + commandUserID, false);
                                    if (stringDebug > 2)
                                    {
                                        log.writeLog2("commandUserID 1:" + commandUserID, false);
                                    }

                                    if (string.IsNullOrEmpty(commandUserID))
                                    {
                                        commandUserID = varvalue;
                                        log.writeLog2("commandUserID Value:" + commandUserID, false);
                                    }

                                    if (stringDebug > 2)
                                    {
                                        log.writeLog2("commandUserID 2:" + commandUserID, false);
                                    }

                                    break;
                                case "userearntoken":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandUserEarnToken = true;
                                    }
                                    else
                                    {
                                        commandUserEarnToken = false;
                                    }

                                    break;
                                case "pwd":
                                    commandUserPassword = DecodeEnSetting(varvalue);
                                    if (stringDebug > 2)
                                    {
                                        // The password itself is not written by these lines; only
                                        // "***" or an empty string shows whether one is set.
                                        log.writeLog2("commandUserPassword 1:" + (string.IsNullOrEmpty(commandUserPassword) ? "" : "***"), false);
                                    }

                                    // As with uid, an empty decode result falls back to the raw
                                    // value.
                                    if (commandUserPassword.Length == 0)
                                    {
                                        commandUserPassword = varvalue;
                                    }

                                    if (stringDebug > 2)
                                    {
                                        log.writeLog2("commandUserPassword 2:" + (string.IsNullOrEmpty(commandUserPassword) ? "" : "***"), false);
                                    }

                                    break;
                                case "sgr":
                                    // Unlike uid and pwd, sgr has no raw fallback, so an empty
                                    // decode result is stored as is.
                                    commandRequestTokenReturn = DecodeEnSetting(varvalue);
                                    break;
                                case "ticketmode":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandTicketMode = true;
                                    }
                                    else
                                    {
                                        commandTicketMode = false;
                                    }

                                    break;
                                case "token":
                                    // The token is stored as given, without decoding.
                                    commandToken = varvalue;
                                    break;
                                case "singlefoldermode":
                                    if (varvalue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim() == "yes")
                                    {
                                        commandSingleFolderMode = true;
                                    }
                                    else
                                    {
                                        commandSingleFolderMode = false;
                                    }

                                    break;
                                case "settingfromreg":
                                    // A non-empty value enables the storage-full registry notice
                                    // in Status995PopMsg and names the setting in its message.
                                    commandSettingFromReg = varvalue;
                                    break;
                                case "folderid":
                                    // An empty folderid value is replaced by "S1" in the defaults
                                    // below.
                                    commandFolderID = varvalue;
                                    break;
                                case "servicegatewayurl":
                                    commandServiceGatewayURL = varvalue;
                                    break;
                                case "teamadmin":
                                    // Each team key fills two fields with the same value.
                                    teamFolderAdmin = varvalue;
                                    commandTeamAdminUserID = varvalue;
                                    break;
                                case "teamfid":
                                    teamFolderID = varvalue;
                                    commandTeamFolderID = varvalue;
                                    break;
                                case "volumnlable":
                                    commandVolumnLable = varvalue;
                                    break;
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        // A failed line is logged with its full text and does not stop the lines
                        // after it.
                        log.writeLog2("Command mode err:" + e1.Message + ",cmds:" + cmds, false);
                    }

                    try
                    {
                        // This runs after every line, so the admin fields take the user ID read so
                        // far, and once filled they no longer change; a uid line after a teamadmin
                        // line leaves the team admin as given.
                        if (string.IsNullOrEmpty(teamFolderAdmin))
                            teamFolderAdmin = commandUserID;
                        if (string.IsNullOrEmpty(commandTeamAdminUserID))
                            commandTeamAdminUserID = commandUserID;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The retry settings are copied again after each line, so inInfoRelayC
                        // ends up with the last values read.
                        inInfoRelayC.command4901RetryInt = command4901RetryInt;
                        inInfoRelayC.command4901RetryMax = command4901RetryMax;
                        inInfoRelayC.command4901RetryNot = command4901RetryNot;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Removing before adding keeps exactly one subscription even though this
                        // runs once per line.
                        inInfoRelayC.ThresholdReached -= c_ThresholdReached;
                        inInfoRelayC.ThresholdReached += c_ThresholdReached;
                    }
                    catch
                    {
                    }

                    // Only an empty string is replaced by a default; a null field stays null.
                    if (commandFolderID == "")
                    {
                        commandFolderID = "S1";
                    }

                    // No key in this parser sets commandRemoteDriveType; an empty value becomes
                    // "RD".
                    if (commandRemoteDriveType == "")
                    {
                        commandRemoteDriveType = "RD";
                    }

                    if (commandMountType == "")
                    {
                        commandMountType = "DISK";
                    }

                    // So "driveprefixstring=" with no value ends as "X:".
                    if (drivePrefixString == "")
                    {
                        drivePrefixString = "X:";
                    }
                }
            }

            if (commandPassSSL)
            {
                // With passssl set, the callback accepts a certificate only when there are no
                // policy errors at all; as a ServicePointManager setting it covers HTTPS requests
                // across the process, not only postData.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            }

            // An empty gateway, or one with asusalleren.com after its first character, gives
            // inisPrivate 0. Any other gateway gives 1.
            if (string.IsNullOrEmpty(commandServiceGatewayURL))
            {
                inisPrivate = 0;
            }
            else if (commandServiceGatewayURL.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("asusalleren.com") > 0)
            {
                inisPrivate = 0;
            }
            else
            {
                inisPrivate = 1;
            }
        }
    }
}
