/*
 * Gets a session token for the remote drive and uses the reply to set the relay endpoints and
 * create the root entry of the drive's item table. It also maps folder aliases to server folder
 * IDs and builds a browse-style XML reply for the top level. requestToken takes one of four paths:
 * a preset reply string, a token stored for ticket mode, an earn-token request for another user,
 * or a request-token post to the service gateway (or reuse of the shared token). It then parses
 * any XML reply into static URL fields and the inInfoRelayC client, and adds a root entry under
 * "\" to FITEM_OP when none exists. GetTopXmlFromFolderIdList calls GetRealFolderId for each ID
 * and keeps each document it builds in tempTopXml for about two seconds.
 */
namespace RalvoRio
{
    using Obsaza.Utility;

    using System;
    using System.Diagnostics;
    using System.IO.Compression;
    using System.Security.Cryptography;
    using System.Text;
    using System.Timers;
    using System.Windows.Forms;
    using System.Xml;
    using CallbackFS;
    using log4net;
    using log4net.Config;
    using System.Globalization;
    using Microsoft.VisualBasic;

    public partial class Form1 : Form
    {
        //================================================
        public Form1.requestToken_return requestToken(string EarnTokenUserID)
        {
            // Status starts as "-999" and keeps that value until a path succeeds or the gateway
            // reports "2" or "22". For example, "-999" comes back when the gateway lookup below
            // leaves serviceGatewayURL empty. After the path branches, two steps follow: the reply
            // string is parsed, then the root item is ensured. Both steps run for every path
            // except the early returns.
            Form1.requestToken_return requestTokenReturn = new Form1.requestToken_return();
            requestTokenReturn.status = "-999";
            string stringPostData = "";
            string stringReturn = "";
            Form1.itemStorage itemStorageC;
            // Holds the reply parsed in the step after the path branches. It is cleared once the
            // root-item step finishes.
            System.Xml.XmlDocument aaaDocument = new System.Xml.XmlDocument();
            log.writeLog2("Request token start", false);
            // Marks the earn path so the parse step reads only the token. That path leaves the
            // relay URLs and package data alone.
            bool earnToken = false;
            try
            {
                // A preset reply in commandRequestTokenReturn overrides every other path. No
                // network call is made, and the string is parsed below as if the gateway had
                // returned it, relay URLs included. The package section is the only part skipped
                // for it.
                if (!(string.IsNullOrEmpty(this.commandRequestTokenReturn)))
                {
                    stringReturn = this.commandRequestTokenReturn;
                }
                else
                {
                    if (this.commandTicketMode)
                    {
                        log.writeLog2("requestToken commandTicketMode", false);
                        // Ticket mode reads a token saved earlier. SimpleEncrypt is keyed with
                        // PCID before RegKeyToken is decrypted, and the stored RegIR, RegWR and
                        // RegSG values replace the relay and gateway URLs. stringReturn stays
                        // empty, so the parse step is skipped and only the root-item step follows.
                        SimpleEncrypt.SimpleEncrypt_init(this.PCID);
                        requestTokenReturn.token = SimpleEncrypt.StringDecrypt(this.RegKeyToken, false);
                        // An empty decrypted token leaves the status at "-999" and leaves every
                        // URL as it was, but the root-item step still runs.
                        if ((string.IsNullOrEmpty(requestTokenReturn.token)))
                        {
                            log.writeLog2("requestToken commandTicketMode, Null reg token", true);
                        }
                        else
                        {
                            requestTokenReturn.status = "0";
                            Form1.infoRelayURL = this.RegIR;
                            // The relay client gets its URL and token directly here. On this path
                            // the parse step, which would otherwise call inInfoRelayC.init, does
                            // not run.
                            inInfoRelayC.infoRelayURL = Form1.infoRelayURL;
                            inInfoRelayC.tokenString = requestTokenReturn.token;
                            Form1.webRelayURL = this.RegWR;
                            Form1.serviceGatewayURL = this.RegSG;
                            this.commandServiceGatewayURL = this.RegSG;
                        }
                    }
                    else if ((this.commandUserEarnToken) && (!(string.IsNullOrEmpty(EarnTokenUserID))) && (!(string.IsNullOrEmpty(this.commandServiceGatewayURL))))
                    {
                        // This is the earn path for another user. It is taken only when
                        // commandUserEarnToken is on and both EarnTokenUserID and
                        // commandServiceGatewayURL are set. Because && binds tighter than ||, the
                        // test is true when the shared token is empty or infoRelayURL is empty.
                        // commandRequestTokenReturn is always empty here, since a non-empty value
                        // took the first branch.
                        if(string.IsNullOrEmpty(Form1.tokenReturn.token) || string.IsNullOrEmpty(Form1.infoRelayURL) && string.IsNullOrEmpty(this.commandRequestTokenReturn))
                        {
                            // The recursive call passes "", so it cannot come back into the earn
                            // branch. With ticket mode off, it runs the running user's
                            // request-token path: post, parse and root-item step. Its result is
                            // stored in Form1.tokenReturn only when it carries a token.
                            requestTokenReturn = this.requestToken("");
                            if (!string.IsNullOrEmpty(requestTokenReturn.token))
                            {
                                Form1.tokenReturn = requestTokenReturn;
                            }
                            // The local result is replaced with a fresh "-999" object. This keeps
                            // the running user's token and status out of what this call returns
                            // for the earned token.
                            requestTokenReturn = new Form1.requestToken_return();
                            requestTokenReturn.status = "-999";
                        }
                        earnToken = true;
                        log.writeLog2("token string is null,earntoken", false);
                        try
                        {
                            // The gateway for the earn request comes from
                            // commandServiceGatewayURL, not from requestServiceGateway. The value
                            // is also written to the static field for later calls.
                            Form1.serviceGatewayURL = this.commandServiceGatewayURL;
                            try
                            {
                                // Builds an aaa document holding only the userid. If building it
                                // throws, the exception is swallowed and stringPostData stays
                                // empty, so an empty body is posted.
                                System.Xml.XmlDocument xmlDocument2 = new System.Xml.XmlDocument();
                                System.Xml.XmlElement xmlElement1 = xmlDocument2.CreateElement("aaa");
                                xmlDocument2.AppendChild(xmlElement1);
                                System.Xml.XmlElement xmlElement2 = xmlDocument2.CreateElement("userid", "");
                                xmlElement2.InnerText = EarnTokenUserID;
                                xmlElement1.AppendChild(xmlElement2);
                                stringPostData = xmlDocument2.OuterXml;
                                xmlElement2 = null;
                                xmlElement1 = null;
                                xmlDocument2 = null;
                            }
                            catch
                            {
                            }
                            if (this.stringDebug > 3)
                            {
                                log.writeLog2("earntoken XML composing ok" + stringPostData, false);
                            }
                            // The reply text is matched by substring below for status tags. Only
                            // after those checks is it loaded as XML.
                            stringReturn = this.postData(Form1.serviceGatewayURL + "/member/earntoken/", stringPostData);
                            if (this.stringDebug > 3)
                            {
                                log.writeLog2("earntoken post HTTP ok", false);
                            }
                            // A status-2 reply ends the call at once and skips both the parse and
                            // root-item steps. It also clears serviceGatewayURL, so the next
                            // request-token call must look the gateway up again.
                            if (!(stringReturn.IndexOf("<status>2</status>") < 0))
                            {
                                requestTokenReturn.status = "2";
                                if (this.stringDebug > 0)
                                {
                                    log.writeLog2("earntoken Request token status 2", true);
                                }
                                Form1.serviceGatewayURL = "";
                                return requestTokenReturn;
                            }
                            // A status-22 reply also returns at once without parsing or creating
                            // the root. Unlike status 2, it leaves the gateway URL set.
                            if (!(stringReturn.IndexOf("<status>22</status>") < 0))
                            {
                                requestTokenReturn.status = "22";
                                if (this.stringDebug > 0)
                                {
                                    log.writeLog2("earntoken Request token status 22", true);
                                }
                                return requestTokenReturn;
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failure during the earn post is only logged. stringReturn may be
                            // empty or hold an unchecked reply, and the method goes on to the
                            // parse and root-item steps.
                            if (this.stringDebug > 0)
                            {
                                log.writeLog2("EarnToken error :" + exception.Message, true);
                            }
                        }
                    }
                    else
                    {
                        // This is the running user's request-token path. A new token is requested
                        // when the local token or infoRelayURL is empty. Otherwise the else branch
                        // reuses Form1.tokenReturn's token with status "0" and posts nothing.
                        if ((string.IsNullOrEmpty(requestTokenReturn.token) || (string.IsNullOrEmpty(Form1.infoRelayURL))))
                        {
                            log.writeLog2("token string is null", false);

                            // An empty gateway URL, such as one cleared by a status-2 reply,
                            // triggers requestServiceGateway. If the URL is still empty
                            // afterwards, the method returns "-999" at once and skips the parse
                            // and root-item steps.
                            if (Form1.serviceGatewayURL == "")
                            {
                                this.requestServiceGateway();
                                if (Form1.serviceGatewayURL == "")
                                {
                                    return requestTokenReturn;
                                }
                            }

                            log.writeLog2("serviceGatewayUrl = " + Form1.serviceGatewayURL, false);
                            string encryptedPassword = "";
                            byte[] rgbKey = null;
                            // The password is encrypted with Des3.Des3EncodeECB and then
                            // Base64-encoded. The key is the UTF-8 bytes of the first 24
                            // characters of stringProgKey, and this fixed 8-byte array is the IV.
                            byte[] rgbIV = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                            if (null != stringProgKey)
                            {
                                // Substring throws when stringProgKey has fewer than 24
                                // characters, and the outer catch at the end handles that. A null
                                // stringProgKey leaves rgbKey null, so symmetrypwd is sent empty.
                                rgbKey = System.Text.Encoding.UTF8.GetBytes(stringProgKey.Substring(0, 24));
                            }

                            if (rgbKey != null)
                            {
                                byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(userPassword);
                                byte[] resultArray = Des3.Des3EncodeECB(rgbKey, rgbIV, toEncryptArray);
                                encryptedPassword = Convert.ToBase64String(resultArray);
                            }
                            log.writeLog2("Request token isPrivate:" + isPrivate.ToString(), false);
                            // Both branches post the same elements under an aaa root: userid from
                            // RuningUserID, an optional token, symmetrypwd and time. They differ
                            // only in whether token comes before or after symmetrypwd.
                            if (!isPrivate)
                            {
                                
                                try
                                {
                                    System.Xml.XmlDocument xmlDocument2 = new System.Xml.XmlDocument();
                                    System.Xml.XmlElement xmlElement1 = xmlDocument2.CreateElement("aaa");
                                    xmlDocument2.AppendChild(xmlElement1);
                                    System.Xml.XmlElement xmlElement2 = xmlDocument2.CreateElement("userid", "");
                                    xmlElement2.InnerText = Form1.RuningUserID;
                                    xmlElement1.AppendChild(xmlElement2);
                                    // The token element is added only when a command-line token is
                                    // set. Without one, the gateway receives just user, password
                                    // and time.
                                    if (!(string.IsNullOrEmpty(this.commandToken)))
                                    {
                                        xmlElement2 = xmlDocument2.CreateElement("token", "");
                                        xmlElement2.InnerText = this.commandToken;
                                        xmlElement1.AppendChild(xmlElement2);
                                    }
                                    xmlElement2 = xmlDocument2.CreateElement("symmetrypwd", "");
                                    xmlElement2.InnerText = encryptedPassword;
                                    xmlElement1.AppendChild(xmlElement2);
                                    xmlElement2 = xmlDocument2.CreateElement("time", "");
                                    // The time is local DateTime.Now formatted with the current
                                    // culture's defaults, so its text depends on machine settings.
                                    xmlElement2.InnerText = DateTime.Now.ToString();
                                    xmlElement1.AppendChild(xmlElement2);
                                    stringPostData = xmlDocument2.OuterXml;
                                    xmlElement2 = null;
                                    xmlElement1 = null;
                                    xmlDocument2 = null;
                                }
                                catch
                                {
                                }
                                
                            }
                            else
                            {
                                try
                                {
                                    System.Xml.XmlDocument xmlDocument2 = new System.Xml.XmlDocument();
                                    System.Xml.XmlElement xmlElement1 = xmlDocument2.CreateElement("aaa");
                                    xmlDocument2.AppendChild(xmlElement1);
                                    System.Xml.XmlElement xmlElement2 = xmlDocument2.CreateElement("userid", "");
                                    xmlElement2.InnerText = Form1.RuningUserID;
                                    xmlElement1.AppendChild(xmlElement2);
                                    xmlElement2 = xmlDocument2.CreateElement("symmetrypwd", "");
                                    xmlElement2.InnerText = encryptedPassword;
                                    xmlElement1.AppendChild(xmlElement2);
                                    if (!(string.IsNullOrEmpty(this.commandToken)))
                                    {
                                        xmlElement2 = xmlDocument2.CreateElement("token", "");
                                        xmlElement2.InnerText = this.commandToken;
                                        xmlElement1.AppendChild(xmlElement2);
                                    }
                                    xmlElement2 = xmlDocument2.CreateElement("time", "");
                                    xmlElement2.InnerText = DateTime.Now.ToString();
                                    xmlElement1.AppendChild(xmlElement2);
                                    stringPostData = xmlDocument2.OuterXml;
                                    xmlElement2 = null;
                                    xmlElement1 = null;
                                    xmlDocument2 = null;
                                }
                                catch
                                {
                                }
                            }
                            if (this.stringDebug > 3)
                            {
                                log.writeLog2("XML composing ok", false);
                            }
                            // The reply is first checked for status tags by substring. It then
                            // reaches the parse step whatever the status, since neither status
                            // branch returns.
                            stringReturn = this.postData(Form1.serviceGatewayURL + "/member/requesttoken/", stringPostData);
                            if (this.stringDebug > 3)
                            {
                                log.writeLog2("post HTTP ok", false);
                            }
                            // A status-2 reply does not end the method here. The reply still
                            // reaches the parse step, and a missing token node there is caught and
                            // logged.
                            if (stringReturn.IndexOf("<status>2</status>") > 0)
                            {
                                if (this.stringDebug > 0)
                                {
                                    log.writeLog2("Request token status 2", true);
                                }
                                // The token is blanked only for the running user's own call,
                                // meaning no earn ID was given or it equals commandUserID. A token
                                // for a different user ID is left as it is.
                                if ((string.IsNullOrEmpty(EarnTokenUserID) || (EarnTokenUserID == this.commandUserID)))
                                {
                                    requestTokenReturn.token = "";
                                }
                                // Clearing the gateway URL makes the next request-token call run
                                // requestServiceGateway again before posting.
                                Form1.serviceGatewayURL = "";
                                requestTokenReturn.status = "2";
                            }
                            else if (stringReturn.IndexOf("<status>22</status>") > 0)
                            {
                                if (this.stringDebug > 0)
                                {
                                    log.writeLog2("Request token status 22", true);
                                }
                                // Same rule as for status 2: the token is blanked only for
                                // own-user calls, but here the gateway URL is kept.
                                if ((string.IsNullOrEmpty(EarnTokenUserID)) || (EarnTokenUserID == this.commandUserID))
                                {
                                    requestTokenReturn.token = "";
                                }
                                requestTokenReturn.status = "22";
                            }
                        }
                        else
                        {
                            // In the reuse branch nothing is posted and stringReturn stays empty.
                            // The parse step is therefore skipped, and only the root-item step
                            // follows.
                            requestTokenReturn.status = "0";
                            requestTokenReturn.token = Form1.tokenReturn.token;
                        }
                    }
                }
                try
                {
                    // The parse step runs with a non-empty reply from the preset, earn or
                    // request-token path. For own-user calls the token is blanked first. Any reply
                    // without an aaa/token node then throws at the lookup, is caught below, and
                    // leaves an empty token with the status set earlier.
                    if (!(string.IsNullOrEmpty(stringReturn)))
                    {
                        if ((string.IsNullOrEmpty(EarnTokenUserID)) || (EarnTokenUserID == this.commandUserID))
                            requestTokenReturn.token = "";
                        aaaDocument.LoadXml(stringReturn);
                        // Selecting "aaa" from the document returns the root element only when the
                        // root is named aaa. Otherwise Item(0) is null and the next lookup lands
                        // in the catch below.
                        System.Xml.XmlNodeList aaaNodeList1 = aaaDocument.SelectNodes("aaa");
                        if (earnToken)
                        {
                            // On the earn path only the token is read. API_ListACLs is then called
                            // for EarnTokenUserID with that token and the OnlyForMe type. Its
                            // state is only logged, so the status becomes "0" whatever it returns.
                            string exToken = aaaNodeList1.Item(0).SelectNodes("token").Item(0).InnerText;
                            InfoRelay.ListACLsReturn listACLsR = inInfoRelayC.API_ListACLs("", "", true, EarnTokenUserID, exToken, InfoRelay.ACLType.OnlyForMe);
                            log.writeLog2("earntoken ListACLs status:" + listACLsR.state, false);
                            requestTokenReturn.status = "0";
                            requestTokenReturn.token = exToken;
                        }
                        else
                        {
                            // A running-user reply must contain token, inforelay and webrelay. A
                            // missing one throws and skips every later field, the relay init and
                            // the package data. Each host is stored with the https scheme
                            // prepended.
                            requestTokenReturn.token = aaaNodeList1.Item(0).SelectNodes("token").Item(0).InnerText;
                            requestTokenReturn.status = "0";
                            Form1.infoRelayURL = "https://" + aaaNodeList1.Item(0).SelectNodes("inforelay").Item(0).InnerText;
                            if (this.stringDebug > 0)
                            {
                                log.writeLog2("get infoRelayURL ok " + Form1.infoRelayURL, false);
                            }
                            // filerelay is optional. When it is missing, the previous fileRelayURL
                            // value stays.
                            try
                            {
                                Form1.fileRelayURL = "https://" + aaaNodeList1.Item(0).SelectNodes("filerelay").Item(0).InnerText;
                            }
                            catch
                            {
                            }
                            Form1.webRelayURL = "https://" + aaaNodeList1.Item(0).SelectNodes("webrelay").Item(0).InnerText;
                            if (this.stringDebug > 0)
                            {
                                log.writeLog2("get webRelayURL ok " + Form1.webRelayURL, false);
                            }
                            // navigate is optional in the same way. A missing node keeps the old
                            // navigateURL and writes no log line.
                            try
                            {
                                Form1.navigateURL = "https://" + aaaNodeList1.Item(0).SelectNodes("navigate").Item(0).InnerText;
                                if (this.stringDebug > 0)
                                {
                                    log.writeLog2("get navigateURL ok " + Form1.navigateURL, false);
                                }
                            }
                            catch
                            {
                            }
                            // Package data is read only when the reply came from the network, not
                            // from the preset string. A missing package or display node skips both
                            // the display name and the size limit.
                            if (string.IsNullOrEmpty(this.commandRequestTokenReturn))
                            {
                                try
                                {
                                    XmlNodeList xmlNodeList1 = aaaNodeList1.Item(0).SelectNodes("package");
                                    Form1.packageDisplay = xmlNodeList1.Item(0).SelectNodes("display").Item(0).InnerText;
                                    if (this.stringDebug > 0)
                                    {
                                        log.writeLog2("get packageDisplay ok " + Form1.packageDisplay, false);
                                    }
                                    try
                                    {
                                        // maxfilesize is given in units of 1048576 bytes, so a
                                        // value of "100" becomes 104857600. A missing or
                                        // non-numeric value leaves GETINFO_maxfilesize unchanged.
                                        this.GETINFO_maxfilesize = Convert.ToInt64(xmlNodeList1.Item(0).SelectNodes("maxfilesize").Item(0).InnerText) * 1048576L;
                                    }
                                    catch
                                    {
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        try
                        {
                            // This runs for both the earn reply and the running user's reply. It
                            // re-initialises the relay client with the token just parsed, plus the
                            // current static relay URL, sequence ID, program key, running user ID,
                            // and system manufacturer and model. Failures are ignored.
                            inInfoRelayC.init(Form1.infoRelayURL, Form1.sequenceID, Form1.stringProgKey, Form1.RuningUserID, requestTokenReturn.token, Form1.SystemManufacturer, Form1.SystemModel);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception exception2)
                {
                    // Parse failures end up here. The status set before parsing stays, and for
                    // own-user calls the token may already have been blanked.
                    log.writeLog2("Acquiretoken p xml error :" + exception2.Message, true);
                }
                try
                {
                    // The root-item step runs after every path that did not return early,
                    // including ticket mode and the reuse branch. It adds an entry under the "\"
                    // key only when none is stored there, so repeated calls never add a second
                    // root.
                    if (Form1.itemList[@"\"] == null)
                    {
                        if (this.stringDebug > 0)
                        {
                            log.writeLog2("item list root is null", false);
                        }

                        // Without a file setting, initFolder 1 roots the drive at the MySyncFolder
                        // ID looked up under "-5", with rootID "-5". Any other initFolder value
                        // uses "0" for both.
                        if ((string.IsNullOrEmpty(this.commandFileSettingValue)))
                        {
                            if (this.stringDebug > 0)
                            {
                                log.writeLog2("Add Root Folder:" + this.initFolder, false);
                            }
                            itemStorageC = new Form1.itemStorage();
                            if (this.initFolder == 1)
                            {
                                itemStorageC.id = getCurrentFolderID("MySyncFolder", "-5", RuningUserID, true, RuningUserID);
                                this.rootID = "-5";
                            }
                            else
                            {
                                itemStorageC.id = "0";
                                this.rootID = "0";
                            }
                            if (this.stringDebug > 0)
                            {
                                log.writeLog2("root Folder ID=  " + itemStorageC.id, false);
                            }
                            itemStorageC.type = "FOLDER";
                            itemStorageC.parentFolderid = this.rootID;
                            // The owner is looked up with the root ID as parent and the item's own
                            // ID. For the "0" case both arguments are "0".
                            itemStorageC.userId = this.GetFitemUserID(this.rootID, "", itemStorageC.id);
                            // lastAccessTime is the number of seconds from Form1.unix_start_time
                            // to now in UTC. Convert.ToUInt32 rounds to the nearest whole number
                            // and throws on a negative or too-large value; the catch below then
                            // logs it and the root item is not added.
                            itemStorageC.lastAccessTime = Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - Form1.unix_start_time).TotalSeconds);
                            this.FITEM_OP.OP_Fitem_Add(@"\", itemStorageC, false);
                        }
                        else
                        {
                            // With a file setting and single-folder mode, the root is the first
                            // ";"-separated entry of commandFolderID. For example, "s1;s3" uses
                            // "s1", resolved through GetRealFolderId.
                            if (this.commandSingleFolderMode)
                            {
                                itemStorageC = new Form1.itemStorage();
                                string folderIDGet = "";
                                string[] values = this.commandFolderID.Split(';');
                                folderIDGet = values.GetValue(0).ToString();
                                // The shared tokenReturn receives this call's result before the
                                // folder lookup runs.
                                tokenReturn = requestTokenReturn;
                                string realFolderId = this.GetRealFolderId(folderIDGet);
                                if (string.IsNullOrEmpty(realFolderId))
                                {
                                    log.writeLog2("SingleFolderMode Get Top Folder real folderid From:" + folderIDGet + " err, Remote drive terminate!", false);
                                    // An unresolvable top folder clears RunIt and adds no root
                                    // item. The welcome message below is still set.
                                    Form1.RunIt = false;
                                }
                                else
                                {
                                    itemStorageC.id = realFolderId;
                                    this.rootID = realFolderId;
                                    itemStorageC.type = "FOLDER";
                                    itemStorageC.parentFolderid = this.rootID;
                                    itemStorageC.userId = this.GetFitemUserID(this.rootID, "", realFolderId);
                                    itemStorageC.lastAccessTime = Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - Form1.unix_start_time).TotalSeconds);
                                    this.FITEM_OP.OP_Fitem_Add(@"\", itemStorageC, false);
                                }
                            }
                            else
                            {
                                // Otherwise the root gets the fixed ID "top". Its parentFolderid
                                // is whatever rootID already holds, since rootID is not assigned
                                // on this branch.
                                itemStorageC = new Form1.itemStorage();
                                itemStorageC.id = "top";
                                itemStorageC.type = "FOLDER";
                                itemStorageC.parentFolderid = this.rootID;
                                itemStorageC.userId = this.GetFitemUserID(this.rootID, "", itemStorageC.id);
                                itemStorageC.lastAccessTime = Convert.ToUInt32((System.DateTime.Now.ToUniversalTime() - Form1.unix_start_time).TotalSeconds);
                                this.FITEM_OP.OP_Fitem_Add(@"\", itemStorageC, false);
                            }
                        }
                        // The welcome message and the shell launch happen only on the call that
                        // actually had no root item. The Process.Start string asks the Windows
                        // shell to open the location named by that class identifier, and it is
                        // skipped in commandMode.
                        this.balloonMSG = "Welcome to Remote Drive!";
                        if (!this.commandMode)
                            Process.Start("::{20d04fe0-3aea-1069-a2d8-08002b30309d}");
                        if (this.stringDebug > 0)
                        {
                            log.writeLog2("Acquiretoken ok", false);
                        }
                    }
                }
                catch (Exception exception3)
                {
                    // Errors while creating the root are logged only at debug level, and the token
                    // result is returned unchanged.
                    if (this.stringDebug > 0)
                    {
                        log.writeLog2("Acquiretoken create root item err :" + exception3.Message, true);
                    }
                }
                aaaDocument = null;
            }
            catch (Exception exception)
            {

                // This catches anything the inner blocks let through. For own-user calls the token
                // is blanked, while the status keeps its last value, so "0" with an empty token
                // can be returned.
                if (this.stringDebug > 0)
                {
                    log.writeLog2("Acquiretoken error :" + exception.Message, true);
                }
                if ((string.IsNullOrEmpty(EarnTokenUserID)) || (EarnTokenUserID == this.commandUserID))
                    requestTokenReturn.token = "";
            }
            return requestTokenReturn;
        }

        /// <summary>
        /// Maps a folder reference to a server folder ID. A value accepted by IsNumeric is returned
        /// unchanged, and the aliases "s1" to "s6" are matched case-insensitively. Any other text,
        /// or any exception, yields "". Every result is logged, including empty ones.
        /// </summary>
        private string GetRealFolderId(string FolderId)
        {
            string realFolderId = "";
            try
            {
                if ((IsNumeric(FolderId)))
                {
                    realFolderId = FolderId;
                }
                else
                {
                    if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s1")
                    {
                        // s1 is the MySyncFolder ID found under "-5". A non-empty result is cached
                        // in RealFolderId_S1 so later calls skip the lookup; an empty result is
                        // not cached and is tried again next time.
                        if (string.IsNullOrEmpty(this.RealFolderId_S1))
                        {
                            realFolderId = getCurrentFolderID("MySyncFolder", "-5", RuningUserID, true, RuningUserID);
                        }
                        else
                        {
                            realFolderId = this.RealFolderId_S1;
                        }
                        if (!(string.IsNullOrEmpty(realFolderId)))
                        {
                            this.RealFolderId_S1 = realFolderId;
                        }
                    }
                    else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s2")
                    {
                        // s2, s4, s5 and s6 map to fixed IDs without any server lookup.
                        realFolderId = "0";
                    }
                    else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s3")
                    {
                        try
                        {
                            // s3 is the team folder. While teamFolderID is empty, account info is
                            // fetched first and its capacity, free space and used quota are copied
                            // into the instance fields, with errors ignored.
                            if (string.IsNullOrEmpty(this.teamFolderID))
                            {
                                this.getAccountInfo(true);
                                this.diskCapacity = this.GETINFO_diskCapacity;
                                this.freeSpace = this.GETINFO_freeSpace;
                                this.usedQuota = this.GETINFO_usedQuota;
                            }
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(this.teamFolderID))
                        {
                            // getTeamFolderID is called only if teamFolderID is still empty after
                            // that. The answer is kept for later calls and returned even when it
                            // is empty.
                            this.teamFolderID = this.getTeamFolderID(this.commandTeamAdminUserID);
                        }
                        realFolderId = this.teamFolderID;
                    }
                    else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s4")
                    {
                        realFolderId = "-3";
                    }
                    else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s5")
                    {
                        realFolderId = "co";
                    }
                    else if (FolderId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s6")
                    {
                        realFolderId = "ps";
                    }
                    else
                    {
                        // Unknown aliases return "". Callers treat an empty string as a failure to
                        // resolve.
                        realFolderId = "";
                    }
                }
            }
            catch
            {
            }
            log.writeLog2("GetRealFolderId From:" + FolderId + " to:" + realFolderId, false);
            return realFolderId;
        }

        /// <summary>
        /// Builds a browse reply that lists the given top folders as a single page. Both arguments
        /// are ";"-separated, and names pair with resolved IDs by position. The result is "" when
        /// the ID list is empty, when any ID fails to resolve, or when no folder element was added.
        /// A successful build is cached in tempTopXml under the exact FolderIdList text.
        /// </summary>
        private string GetTopXmlFromFolderIdList(string FolderIdList, string FolderNameList)
        {
            string stringXml;
            System.Xml.XmlDocument aaaDocument;
            System.Xml.XmlElement xmlElement7;
            System.Xml.XmlElement xmlElement2;
            int COUNT;
            string[] FolderNameArr;
            string[] FolderIdArr;
            bool hasFolderName;
            bool skipcreate;
            // A cached document is reused when DateAndTime.DateDiff counts at most 2 second
            // boundaries since it was built. An unreadable cache entry is ignored and rebuilt.
            if (tempTopXml.ContainsKey(FolderIdList))
            {
                try
                {
                    Form1.tempTopXmlV htxml = (Form1.tempTopXmlV)tempTopXml[FolderIdList];
                    if (DateAndTime.DateDiff(DateInterval.Second, htxml.GetXMLTime, DateTime.Now,FirstDayOfWeek.Sunday,FirstWeekOfYear.Jan1) <= 2)
                    {
                        return htxml.TopXml;
                    }
                }
                catch
                {
                }

            }
            if (stringDebug > 2) log.writeLog2("GetTopXmlFromFolderIdList FolderIdList= " + FolderIdList, false);
            stringXml = "";
            COUNT = 0;
            // string.Split returns at least one element, so an empty list gives a single empty
            // entry. That case returns "" at the single-element check below.
            FolderIdArr = FolderIdList.Split(new char[] { ';' }) ;
            FolderNameArr = FolderNameList.Split(new char[] { ';' }) ;
            if (FolderIdArr.Length == 0)
            {
                stringXml = "";
                return stringXml;
            }
            else if (FolderIdArr.Length == 1)
            {
                if (string.IsNullOrEmpty(FolderIdArr[0]))
                {
                    stringXml = "";
                    return stringXml;
                }
            }

            // A name list that is empty or a single empty string sends every folder to the relay
            // lookups below instead of the supplied names.
            hasFolderName = true;
            if (FolderNameArr.Length == 0)
            {
                hasFolderName = false;
            }
            else if (FolderNameArr.Length == 1)
            {
                if (string.IsNullOrEmpty(FolderNameArr[0]))
                {
                    hasFolderName = false;
                }
            }
            skipcreate = false;
            try
            {
                aaaDocument = new XmlDocument();
                // Writes the fixed header first: status "0", a constant scrip value, and an empty
                // parentfolder with blank name and id. Folder elements and the page element follow
                // it.
                var browseElement = aaaDocument.CreateElement("browse");
                aaaDocument.AppendChild(browseElement);
                var xmlElement1 = aaaDocument.CreateElement("status", "");
                xmlElement1.InnerText = "0";
                browseElement.AppendChild(xmlElement1);
                xmlElement1 = aaaDocument.CreateElement("scrip", "");
                xmlElement1.InnerText = "1390429920174";
                browseElement.AppendChild(xmlElement1);
                xmlElement1 = aaaDocument.CreateElement("parentfolder", "");
                browseElement.AppendChild(xmlElement1);
                xmlElement2 = aaaDocument.CreateElement("name", "");
                xmlElement1.AppendChild(xmlElement2);
                xmlElement2 = aaaDocument.CreateElement("id", "");
                xmlElement1.AppendChild(xmlElement2);
                // INITCOUNT indexes FolderNameArr and advances only when a named folder element is
                // added.
                int INITCOUNT = 0;
                foreach (string FolderIDGet in FolderIdArr)
                {
                    // Each ID is resolved in turn. A single failure sets skipcreate, which turns
                    // the whole result into "" after the loop, although the IDs after it are still
                    // processed.
                    string realFolderId = GetRealFolderId(FolderIDGet);
                    if (string.IsNullOrEmpty(realFolderId))
                    {
                        log.writeLog2("GetTopXmlFromFolderIdList Folderid:" + FolderIDGet + " can not get real folderID", false);
                        skipcreate = true;
                        continue;
                    }
                    // The named branch makes no server call. Every attribute is a fixed value
                    // except id, display, and the owner, uid and group flags for the team folder.
                    if (hasFolderName)
                    {
                        xmlElement1 = aaaDocument.CreateElement("folder", "");
                        xmlElement2 = aaaDocument.CreateElement("id", "");
                        xmlElement2.InnerText = realFolderId;
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("treesize", "");
                        xmlElement2.InnerText = "0";
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("display", "");
                        // The default display is the Base64 of the UTF-8 text "Folder " followed
                        // by the given ID. It is replaced by FolderNameArr[INITCOUNT] when that
                        // index exists, so with IDs "s2;123" and one name, the second folder gets
                        // Base64 of "Folder 123".
                        string folderNameUTF = Convert.ToBase64String(Encoding.UTF8.GetBytes("Folder " + FolderIDGet));
                        try
                        {
                            folderNameUTF = FolderNameArr[INITCOUNT];
                        }
                        catch
                        {
                        }
                        xmlElement2.InnerText = folderNameUTF;
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("attribute", "");
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement7 = aaaDocument.CreateElement("creationtime", "");
                        xmlElement7.InnerText = "0";
                        xmlElement2.AppendChild(xmlElement7);
                        xmlElement7 = aaaDocument.CreateElement("lastaccesstime", "");
                        xmlElement7.InnerText = "0";
                        xmlElement2.AppendChild(xmlElement7);
                        xmlElement7 = aaaDocument.CreateElement("lastwritetime", "");
                        xmlElement7.InnerText = "0";
                        xmlElement2.AppendChild(xmlElement7);
                        xmlElement2 = aaaDocument.CreateElement("isencrypted", "");
                        xmlElement2.InnerText = "0";
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("issharing", "");
                        xmlElement2.InnerText = "0";
                        xmlElement1.AppendChild(xmlElement2);
                        // The team-folder case requires commandFolderID to contain "s3" in any
                        // case and the s3 alias to resolve to this folder's ID. Then uid is
                        // commandTeamAdminUserID, and isowner is "1" only when the running user is
                        // that admin; every other folder gets isowner "1".
                        if ((commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("s3") >= 0) && GetRealFolderId("s3")==realFolderId)
                        {
                            xmlElement2 = aaaDocument.CreateElement("uid", "");
                            xmlElement2.InnerText = commandTeamAdminUserID;
                            xmlElement1.AppendChild(xmlElement2);

                            if (RuningUserID == commandTeamAdminUserID)
                            {
                                xmlElement2 = aaaDocument.CreateElement("isowner", "");
                                xmlElement2.InnerText = "1";
                                xmlElement1.AppendChild(xmlElement2);
                            }
                            else
                            {
                                xmlElement2 = aaaDocument.CreateElement("isowner", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                            }
                        }
                        else
                        {
                            xmlElement2 = aaaDocument.CreateElement("isowner", "");
                            xmlElement2.InnerText = "1";
                            xmlElement1.AppendChild(xmlElement2);
                        }
                        xmlElement2 = aaaDocument.CreateElement("isbackup", "");
                        xmlElement2.InnerText = "0";
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("isorigdeleted", "");
                        xmlElement2.InnerText = "0";
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("ispublic", "");
                        xmlElement2.InnerText = "0";
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("isgroupaware", "");
                        // isgroupaware is the opposite of isowner for the team folder and "0" for
                        // every other folder.
                        if ((commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("s3") >= 0) && GetRealFolderId("s3") == realFolderId)
                        {
                            if (RuningUserID == commandTeamAdminUserID)
                                xmlElement2.InnerText = "0";
                            else
                                xmlElement2.InnerText = "1";
                        }
                        else
                        {
                            xmlElement2.InnerText = "0";
                        }
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("createdtime", "");
                        // createdtime is a fixed timestamp string in this branch and in the
                        // fallback branch below.
                        xmlElement2.InnerText = "2014-04-23 05:27:23.607";
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("markid", "");
                        xmlElement1.AppendChild(xmlElement2);
                        xmlElement2 = aaaDocument.CreateElement("metadata", "");
                        xmlElement1.AppendChild(xmlElement2);
                        browseElement.AppendChild(xmlElement1);
                        COUNT++;
                        INITCOUNT++;
                    }
                    else
                    {
                        // The unnamed branch gives the relay client the shared token before asking
                        // for folder info. A status other than "0" gets exactly one retry.
                        inInfoRelayC.tokenString = tokenReturn.token;
                        InfoRelay.FolderInfoReturn folderinfoR = inInfoRelayC.GetFolderInfo(realFolderId, RuningUserID);
                        log.writeLog2("GetTopXmlFromFolderIdList Real Folderid:" + realFolderId, false);
                        if (folderinfoR.status != "0") folderinfoR= inInfoRelayC.GetFolderInfo(realFolderId, RuningUserID);
                        // If both lookups fail, the folder is still listed with default attributes
                        // and counted in COUNT.
                        if (folderinfoR.status != "0")
                        {
                            log.writeLog2("GetTopXmlFromFolderIdList Folderid:" + FolderIDGet + " can not get folder info,use default!" + folderinfoR.status, false);
                            xmlElement1 = aaaDocument.CreateElement("folder", "");
                            // An exception while building the element drops that folder without
                            // counting it. The element is appended only as the last step, so
                            // nothing partial reaches the document.
                            try
                            {
                                xmlElement2 = aaaDocument.CreateElement("id", "");
                                xmlElement2.InnerText = realFolderId;
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("treesize", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("display", "");
                                // Only the exact upper-case "S2" gets the fixed display string.
                                // Every other ID, lower-case "s2" included, gets Base64 of "Folder
                                // " plus the ID.
                                if (FolderIDGet == "S2")
                                    xmlElement2.InnerText = "5oiR55qE5pS26JeP";
                                else
                                    xmlElement2.InnerText = Convert.ToBase64String(Encoding.UTF8.GetBytes("Folder " + FolderIDGet));
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("attribute", "");
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement7 = aaaDocument.CreateElement("creationtime", "");
                                xmlElement7.InnerText = "0";
                                xmlElement2.AppendChild(xmlElement7);
                                xmlElement7 = aaaDocument.CreateElement("lastaccesstime", "");
                                xmlElement7.InnerText = "0";
                                xmlElement2.AppendChild(xmlElement7);
                                xmlElement7 = aaaDocument.CreateElement("lastwritetime", "");
                                xmlElement7.InnerText = "0";
                                xmlElement2.AppendChild(xmlElement7);
                                xmlElement2 = aaaDocument.CreateElement("isencrypted", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("issharing", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isowner", "");
                                xmlElement2.InnerText = "1";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isbackup", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isorigdeleted", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("ispublic", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isgroupaware", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("createdtime", "");
                                xmlElement2.InnerText = "2014-04-23 05:27:23.607";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("markid", "");
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("metadata", "");
                                xmlElement1.AppendChild(xmlElement2);
                                browseElement.AppendChild(xmlElement1);
                                COUNT++;
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // On success, display, isbackup, isgroupaware and createdtime come
                            // from the folder info, and isowner is set to "1".
                            xmlElement1 = aaaDocument.CreateElement("folder", "");
                            try
                            {
                                xmlElement2 = aaaDocument.CreateElement("id", "");
                                xmlElement2.InnerText = realFolderId;
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("treesize", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("display", "");
                                xmlElement2.InnerText = folderinfoR.Folderdisplay_BASE64;
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("attribute", "");
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement7 = aaaDocument.CreateElement("creationtime", "");
                                xmlElement7.InnerText = "0";
                                xmlElement2.AppendChild(xmlElement7);
                                xmlElement7 = aaaDocument.CreateElement("lastaccesstime", "");
                                xmlElement7.InnerText = "0";
                                xmlElement2.AppendChild(xmlElement7);
                                xmlElement7 = aaaDocument.CreateElement("lastwritetime", "");
                                xmlElement7.InnerText = "0";
                                xmlElement2.AppendChild(xmlElement7);
                                xmlElement2 = aaaDocument.CreateElement("isencrypted", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("issharing", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isowner", "");
                                xmlElement2.InnerText = "1";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isbackup", "");
                                if (folderinfoR.isbackup)
                                    xmlElement2.InnerText = "1";
                                else
                                    xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isorigdeleted", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("ispublic", "");
                                xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("isgroupaware", "");
                                if (folderinfoR.isgroupaware)
                                    xmlElement2.InnerText = "1";
                                else
                                    xmlElement2.InnerText = "0";
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("createdtime", "");
                                xmlElement2.InnerText = folderinfoR.createdtime;
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("markid", "");
                                xmlElement1.AppendChild(xmlElement2);
                                xmlElement2 = aaaDocument.CreateElement("metadata", "");
                                xmlElement1.AppendChild(xmlElement2);
                                browseElement.AppendChild(xmlElement1);
                                COUNT++;
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // The page element describes one page: pageno "1", pagesize and totalcount both
                // COUNT, and hasnextpage "0". With three resolved folders, both counts read "3".
                xmlElement1 = aaaDocument.CreateElement("page", "");
                browseElement.AppendChild(xmlElement1);
                xmlElement2 = aaaDocument.CreateElement("pageno", "");
                xmlElement2.InnerText = "1";
                xmlElement1.AppendChild(xmlElement2);
                xmlElement2 = aaaDocument.CreateElement("pagesize", "");
                xmlElement2.InnerText = COUNT.ToString();
                xmlElement1.AppendChild(xmlElement2);
                xmlElement2 = aaaDocument.CreateElement("totalcount", "");
                xmlElement2.InnerText = COUNT.ToString();
                xmlElement1.AppendChild(xmlElement2);
                xmlElement2 = aaaDocument.CreateElement("hasnextpage", "");
                xmlElement2.InnerText = "0";
                xmlElement1.AppendChild(xmlElement2);
                stringXml = aaaDocument.OuterXml;
                xmlElement1 = null;
                browseElement = null;
                aaaDocument = null;
            }
            catch
            {
                // An exception in the build leaves stringXml empty. When skipcreate is false and
                // COUNT is above zero, that empty string is what gets cached and returned.
                stringXml = "";
            }
            // The unresolved-ID and zero-count failures return "" without caching, so the next
            // call retries the resolution.
            if (skipcreate)
            {
                log.writeLog2("GetTopXmlFromFolderIdList fail,GetXmlError", true);
                return "";
            }
            else if(COUNT==0)
            {
                log.writeLog2("GetTopXmlFromFolderIdList fail,pagesize = 0", true);
                return "";
            }
            else
            {
                if (stringDebug > 2) log.writeLog2("GetTopXmlFromFolderIdList reXML= " + stringXml, false);
                // The cache entry stores the build time along with the XML, and an existing key is
                // overwritten. Cache errors are ignored and the XML is still returned.
                try
                {
                    Form1.tempTopXmlV htxml;
                    htxml = new Form1.tempTopXmlV();
                    htxml.GetXMLTime = DateTime.Now;
                    htxml.TopXml
                        = stringXml;
                    if (tempTopXml.ContainsKey(FolderIdList))
                    {
                        tempTopXml[FolderIdList] = htxml;
                    }
                    else
                    {
                        tempTopXml.Add(FolderIdList, htxml);
                    }
                }
                catch
                {
                }
                return stringXml;
            }
        }

        //================================================
        private string convertMD5(String src)
        {
            // Hashes the UTF-8 bytes of src with MD5 and formats the 16-byte digest as 32
            // lowercase hex characters without dashes. For "abc" the result is
            // 900150983cd24fb0d6963f7d28e17f72.
            MD5 md5 = new MD5CryptoServiceProvider();
            string result = BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(src))).Replace("-", "").ToLower(System.Globalization.CultureInfo.InvariantCulture);
            md5 = null;
            return result;
        }
    }
}
