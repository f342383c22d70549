/*
 * Handles the CBFS Connect file-system callbacks that Form1 serves for its virtual drive: rename
 * or move, end-of-file changes, closing directory listings, mount and unmount, volume label, id
 * and size, and delete checks. A rename or move first reads the rights of the old and new parent
 * folders from the item cache in FITEM_OP. It then builds an XML request, posts it with postData
 * under infoRelayURL, and changes the cache only when the reply carries status 0. The end-of-file
 * and delete callbacks read limits and rights from the same cache. The volume callbacks keep their
 * answers in fields (inVolumeLabel with HadReadVolumeLabel, VolumeId, freeSpace and diskCapacity)
 * so repeated calls agree. Most callbacks report failures through the event's ResultCode or flag
 * rather than by throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
/// <summary>
/// Handles a rename or move by asking the server first and only then updating the item cache. It
/// finds the item's kind and checks the rights of both parent folders. It then picks the user
/// token, splits both paths into parent key and last name, and decides between a move, a rename or
/// both. Failures end in e.ResultCode rather than an exception.
/// </summary>
private void CbFsRenameOrMoveFile( object sender , callback.CBFSConnect.CbfsRenameOrMoveFileEventArgs  e ) {
   
        QAL.Add_QuickLOG(">> CbFsRenameOrMoveFile");


    QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);


    // Move files and folders.
    try
    {


        // old_SubFolder and new_SubFolder hold the parent paths of source and target. Each stays
        // empty, and its matching itemStorage stays null, when that path is the root "\\".
        string old_SubFolder = "";

        string new_SubFolder = "";

        itemStorage itemStorage_Old = null;
        itemStorage itemStorage_New = null;

        string oldfolder = e.FileName;
        string newfolder = e.NewFileName;

        // isfile chooses between file and folder entries in the cache and between the file and
        // folder server endpoints. It stays false for folders, for unknown paths, and when the
        // type lookup throws.
        bool isfile = false;
        try
        {
            OP_FItem.OP_FitemType oP_FitemType = this.FITEM_OP.OP_Fitem_Type(oldfolder);
            if( ((int)oP_FitemType)==(int)OP_FItem.OP_FitemType.file)
            {
                isfile = true;
            }
            else if(oP_FitemType == OP_FItem.OP_FitemType.both)
            {
                // A path of type both is treated as a file, so it is handled through the file
                // entry and the file endpoints.
                isfile = true;
            }
            else if (oP_FitemType == OP_FItem.OP_FitemType.None)
            {

                // An unknown path is only logged; the handler carries on with isfile false.
                Obsaza.Utility.log.writeLog2(" CbFsRenameOrMoveFile NONE Fitem exit: " + oldfolder, true);

            }


        }
        catch
        {


        }



        // all starts as a full-rights object and is overwritten by each parent's rights in turn;
        // only the two read-only flags carry results forward.
        Function_Class.PrivilegeRight all = new Function_Class.PrivilegeRight(true);
        // old_showRO becomes true when the caller may read but not write the source parent. It
        // blocks both a move and a rename later.
        bool old_showRO = false;

        try
        {
            if (oldfolder != "\\")
            {
                // A trailing separator is trimmed first so LastIndexOf finds the separator before
                // the last name, e.g. "\\A\\B\\" becomes "\\A\\B" with parent "\\A".
                if (oldfolder.EndsWith("\\"))


                    oldfolder = oldfolder.Substring(0, oldfolder.Length - 1); ;

                old_SubFolder = oldfolder.Substring(0, oldfolder.LastIndexOf("\\"));

                // For an item right under the root, e.g. "\\B.txt", the separator is at index 0,
                // Substring yields "" and the parent becomes "\\".
                if (String.IsNullOrEmpty(old_SubFolder))
                {
                    old_SubFolder = "\\";
                }


                // The parent is looked up as a folder entry; its contributor, privilege and owner
                // fields decide the rights below.
                itemStorage_Old = this.FITEM_OP.OP_Fitem_Get(old_SubFolder ,false);

                // A non-empty contributor switches the rights source to the contributor and
                // team-member values; otherwise the privilege value and owner id are used.
                if (!String.IsNullOrEmpty(itemStorage_Old.contributor))

                { //set privilege for Echange mode


                    all = FC.GetRightFromEntityMode(itemStorage_Old.contributor_contributor, itemStorage_Old.contributor_teamMember);

                    // The owner test ignores case. The owner is judged by CanRead/CanWrite and
                    // anyone else by CanReadT/CanWriteT. Read without write marks the parent
                    // read-only, while no read right at all leaves the flag false.
                    if (itemStorage_Old.userId.ToLower() == RuningUserID.ToLower())
                    {
                        if (all.CanRead && !all.CanWrite)
                        {

                            old_showRO = true;

                        }



                    }
                    else
                    {
                        if (all.CanReadT && !all.CanWriteT)
                        {


                            old_showRO = true;




                        }



                    }



                }
                else//set privilege for Normal mode
                {

                    // Same owner test as above, with rights taken from the parent's privilege
                    // value and owner id.
                    all = FC.GetRightFromPrivilege(itemStorage_Old.Privilege, itemStorage_Old.userId);


                    if (itemStorage_Old.userId.ToLower() == RuningUserID.ToLower())
                    {
                        if (all.CanRead && !all.CanWrite)
                        {

                            old_showRO = true;

                        }



                    }
                    else
                    {
                        if (all.CanReadT && !all.CanWriteT)
                        {


                            old_showRO = true;




                        }



                    }

                }




            }


        }
        catch (Exception ex)
        {

            // A failure in the rights check leaves this block and reaches the outermost catch,
            // which reports a write fault.
            throw ex;
        }



        // new_showRO is worked out the same way for the target parent and is consulted only when
        // the item changes parent.
        bool new_showRO = false;
        try
        {
            if (newfolder != "\\")
            {
                if (newfolder.EndsWith("\\"))
                    newfolder = newfolder.Substring(0, newfolder.Length - 1); ;

                new_SubFolder = newfolder.Substring(0, newfolder.LastIndexOf("\\"));

                if (String.IsNullOrEmpty(new_SubFolder))
                {
                    new_SubFolder = "\\";
                }

                // The target parent is looked up as a folder entry; its rights decide whether
                // anything may be moved into it.
                itemStorage_New = this.FITEM_OP.OP_Fitem_Get(new_SubFolder,false); 





                if (!String.IsNullOrEmpty(itemStorage_New.contributor))

                { //set privilege for Echange mode
                    all = FC.GetRightFromEntityMode(itemStorage_New.contributor_contributor, itemStorage_New.contributor_teamMember);

                    if (itemStorage_New.userId.ToLower() == RuningUserID.ToLower())
                    {
                        if (all.CanRead && !all.CanWrite)
                        {

                            new_showRO = true;

                        }



                    }
                    else
                    {
                        if (all.CanReadT && !all.CanWriteT)
                        {


                            new_showRO = true;

                        }



                    }



                }
                else//set privilege for Normal mode
                {


                    all = FC.GetRightFromPrivilege(itemStorage_New.Privilege, itemStorage_New.userId);

                    if (itemStorage_New.userId.ToLower() == RuningUserID.ToLower())
                    {
                        if (all.CanRead && !all.CanWrite)
                        {

                            new_showRO = true;

                        }



                    }
                    else
                    {
                        if (all.CanReadT && !all.CanWriteT)
                        {


                            new_showRO = true;

                        }



                    }

                }




            }



        }
        catch (Exception ex)
        {

            throw ex;
        }





    string tokenUserName = "";

    // Recognize client
    string team_token = "";







        tokenUserName =GetEventUserName("RenameOrMoveFile", e.FileContext);


        Obsaza.Utility.log.writeLog2("RenameOrMoveFile user WindowsIdentity usern: " + tokenUserName ,false );
  
        try
        {

            if (tokenUserName.IndexOf("\\") > 0)
            {
                tokenUserName = tokenUserName.Substring(tokenUserName.IndexOf("\\") + 1);
            }

        }
        catch
        {



        }


        // A per-user token is fetched only when commandUserEarnToken is set, and only for a user
        // other than commandUserID. When none comes back, the shared tokenReturn.token is used.
        // Otherwise team_token stays empty, which makes every request below fall back to
        // tokenReturn.token.
        if (this.commandUserEarnToken)
        {

            if (tokenUserName != this.commandUserID)
                team_token= GetEventUserToken("RenameOrMoveFile",tokenUserName);

            if (String.IsNullOrEmpty(team_token))
            {
                team_token = tokenReturn.token;

            }


            // The token value itself never reaches the log, only whether one exists.
            Obsaza.Utility.log.writeLog2("RenameOrMoveFile userToken: " + (String.IsNullOrEmpty(team_token) ? "" : "***"), false);

        }


    // The raw event paths, trailing separator included, feed the key split, the server requests
    // and the cache updates. oldfolder and newfolder were trimmed only for the rights checks.
    string oldName = e.FileName;
    string newName = e.NewFileName;

        Obsaza.Utility.log.writeLog2("Event OnRenamePath start :" + oldName + "->" + newName ,false );

    try
    {


            string folderDisplay;
            string key;


            string oldfolderDisplay; string oldkey;





            int _pos;
            // Splits the new path into key, the parent path used as a cache key, and
            // folderDisplay, the last name. "\\A\\B.txt" gives key "\\A" and "B.txt". "\\B.txt"
            // gives "\\" and "B.txt". "\\A\\" ends with the separator, so it gives key "\\A" and
            // an empty name.
            _pos = newName.LastIndexOf("\\");
            if (_pos == (newName.Length - 1))
            {
                if (_pos == 0)
                {
                    key = "\\";
                }
                else
                {
                    key = newName.Substring(0, newName.Length - 1);
                }
                folderDisplay = "";
            }
            else if (_pos == 0)
            {
                key = "\\";
                folderDisplay = newName.Substring(1, newName.Length - 1);
            }
            else
            {
                key = newName.Substring(0, _pos);
                folderDisplay = newName.Substring(_pos + 1, newName.Length - _pos - 1);
            }
         

            // The target parent's cached entry gets lastFolderBrowseTime 0 before any request is
            // sent, whatever the request's outcome.
            itemStorage tempItem1 = this.FITEM_OP.OP_Fitem_Get(key,false);
            tempItem1.lastFolderBrowseTime = 0;


            // The old path is split the same way into oldkey and oldfolderDisplay.
            _pos = oldName.LastIndexOf("\\");
            if (_pos == (oldName.Length - 1))
            {
                if (_pos == 0)
                {
                    oldkey = "\\";
                }
                else
                {
                    oldkey = oldName.Substring(0, oldName.Length - 1);
                }
                oldfolderDisplay = "";
            }
            else if (_pos == 0)
            {
                oldkey = "/";
                oldfolderDisplay = oldName.Substring(1, oldName.Length - 1);
            }
            else
            {
                oldkey = oldName.Substring(0, _pos);
                oldfolderDisplay = oldName.Substring(_pos + 1, oldName.Length - _pos - 1);
            }



            // These traces are written only while stringDebug is above zero.
            if (this.stringDebug > 0)
                Obsaza.Utility.log.writeLog2("get key :" + oldkey, false);



            if (this.stringDebug > 0)
                Obsaza.Utility.log.writeLog2("get folderDisplay :" + folderDisplay, false);



            if (this.stringDebug > 0)
                Obsaza.Utility.log.writeLog2("get oldfolderDisplay :" + oldfolderDisplay, false);



            itemStorage tempItem;
            // The item is looked up with isfile so the file or the folder entry is used. When that
            // entry exists but has no server id yet, the handler waits three seconds and reads it
            // once more.
            tempItem = this.FITEM_OP.OP_Fitem_Get(oldName ,isfile);
            if ((tempItem != null) && (tempItem.id == null))
            {
                System.Threading.Thread.Sleep(3000);
                tempItem = this.FITEM_OP.OP_Fitem_Get(oldName,isfile); 
            }

            if (this.stringDebug > 0)
                Obsaza.Utility.log.writeLog2("get old folder ID :" + tempItem.id, false);


            string xml;
            string resultXmlNode;

            // An empty etagString is replaced with "system.new" in the shared static field, so
            // this request and every later one send a non-empty scrip value.
            if (Form1.etagString == "")
            {
                Form1.etagString = "system.new";
            }



            // Last folder name is Diff mean called by rename
            // First folder is Diff mean called by move

                bool isMove = false;
                bool isRename = false;

                // The move test compares everything before the last name, ignoring case. For
                // "\\A\\x.txt" to "\\B\\x.txt" it compares "\\A\\" with "\\B\\" and sets isMove.
                if (newName.Substring(0,
                newName.Length - folderDisplay.Length).ToString(System.Globalization.CultureInfo.InvariantCulture).ToLower(System.Globalization.CultureInfo.InvariantCulture)
                    ==
                    oldName.Substring(0, oldName.Length - oldfolderDisplay.Length).ToLower(System.Globalization.CultureInfo.InvariantCulture)
                    )
                {

                     isMove = false;
                }
                else
                {
                    isMove = true;


                }



                // The rename test compares the last names, ignoring case. A change of letter case
                // only, e.g. "x.txt" to "X.txt" in the same parent, sets neither flag, so no
                // request is sent and the result code stays as it was.
                if (folderDisplay.ToLower(System.Globalization.CultureInfo.InvariantCulture) == oldfolderDisplay.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                {
                    isRename = false;
                }
                else
                {
                    isRename = true;


                }

                Obsaza.Utility.log.writeLog2("CbFsRenameOrMoveFile isRename :"+isRename.ToString(), false);

                Obsaza.Utility.log.writeLog2("CbFsRenameOrMoveFile isMove :" + isMove.ToString(), false);

                // When both the parent and the name change, this branch sends the move and, once
                // the move succeeds, the rename branch below sends the new name.
                if (isMove)
                {


                    // The target parent's cached entry supplies the new parent id sent in the
                    // request.
                    itemStorage itemtemp2 = this.FITEM_OP.OP_Fitem_Get(key, false);

                    // A move needs write access on both parents; either read-only flag ends the
                    // handler with a write-protect result before anything is sent.
                    if (old_showRO)
                    {
                        if (this.stringDebug > 0)
                            Obsaza.Utility.log.writeLog2("isReadOnly_Old move fail !" , false);

                        e.ResultCode = ERROR_WRITE_PROTECT;
                        return;

                    }

                    if (new_showRO)
                    {
                        if (this.stringDebug > 0)
                            Obsaza.Utility.log.writeLog2("isReadOnly_New move fail !", false);

                        e.ResultCode = ERROR_WRITE_PROTECT;
                        return;

                    }

                    if (this.stringDebug > 0)
                        Obsaza.Utility.log.writeLog2("folder ID" + itemtemp2.id, false);


                    // need_relay becomes the third postData argument and marks requests that carry
                    // the isgroupaware element.
                    bool need_relay = false;

                    // With a team token, the request carries that token and tokenUserName as
                    // userid.
                    if (commandUserEarnToken && team_token.Length>0)
                    {


                    // The relay form is used when the old parent is marked isRootFolderisG, or the
                    // item's owner differs from RuningUserID (a case-sensitive test here). It is
                    // also used in group-aware mode and when the folder id, ignoring case, is "s5"
                    // or "s6".
                    if (
                        (itemStorage_Old.isRootFolderisG)
                        || (tempItem.userId != Form1.RuningUserID)
                         || (this.commandIsGroupaware)
                         || (this.commandFolderID.ToLower() == "s5")
                         || (this.commandFolderID.ToLower() == "s6")

                        )
                    {

                            need_relay = true;

                               xml = "<move><token>" + team_token +
                            "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tokenUserName + "</userid><id>" + tempItem.id +
                            "</id><parent>" + itemtemp2.id +
                            "</parent><isencrypted>" + tempItem.isEncrypted +
                            "</isencrypted><issharing>" + tempItem.isSharing +
                               "</issharing><isgroupaware>1</isgroupaware></move>";
                    }
                    else
                    {

                            xml = "<move><token>" + team_token +
                            "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tokenUserName + "</userid><id>" + tempItem.id +
                            "</id><parent>" + itemtemp2.id +
                            "</parent><isencrypted>" + tempItem.isEncrypted +
                            "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></move>" ;
                    }


                    }
                    else
                    {


                        // Without a team token the shared tokenReturn.token is sent. The userid is
                        // the item's owner in the relay form and RuningUserID otherwise.
                        if (
                        (itemStorage_Old.isRootFolderisG)
                        || (tempItem.userId != Form1.RuningUserID)
                         || (this.commandIsGroupaware)
                         || (this.commandFolderID.ToLower() == "s5")
                         || (this.commandFolderID.ToLower() == "s6")

                        )
                        {

                            need_relay = true;

                            xml = "<move><token>" + tokenReturn.token +
                         "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tempItem.userId + "</userid><id>" + tempItem.id +
                         "</id><parent>" + itemtemp2.id +
                         "</parent><isencrypted>" + tempItem.isEncrypted +
                         "</isencrypted><issharing>" + tempItem.isSharing +
                         "</issharing><isgroupaware>1</isgroupaware></move>";
                        }
                        else
                        {

                            xml = "<move><token>" + tokenReturn.token +
                            "</token><scrip>" + Form1.etagString + "</scrip><userid>" + Form1.RuningUserID + "</userid><id>" + tempItem.id +
                            "</id><parent>" + itemtemp2.id +
                            "</parent><isencrypted>" + tempItem.isEncrypted +
                            "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></move>";
                        }

                    }


                // The endpoint follows isfile: "/folder/move/" or "/file/move/" under
                // infoRelayURL.
                if (need_relay)
                {
                    if (!isfile)
                    {
                        resultXmlNode = postData(infoRelayURL + "/folder/move/", xml,true);


                    }
                    else
                    {
                        resultXmlNode = postData(infoRelayURL + "/file/move/", xml, true);


                    }


                }
                else
                {

                    if (!isfile)
                    {
                        resultXmlNode = postData(infoRelayURL + "/folder/move/", xml, false);


                    }
                    else
                    {
                        resultXmlNode = postData(infoRelayURL + "/file/move/", xml, false);


                    }


                }





                // In ticket mode CheckStatus2_XML may end the handler right after the reply,
                // leaving both the cache and the result code untouched.
                if (commandTicketMode)
                {
                    if (this.CheckStatus2_XML(resultXmlNode))
                        return;
                }



                // Reply statuses are found by plain substring search in the reply text. A status 2
                // reply goes to Status2Handle with the request's user name, and handling then goes
                // on to the status 0 test.
                if (resultXmlNode.IndexOf("<status>2</status>") != -1)
                {
                    Status2Handle(tokenUserName);
                }




                if (resultXmlNode.IndexOf("<status>0</status>") >= 0)
                {

                    // Only on status 0 are the cache entries moved from the event's old path to
                    // its new path.
                    FITEM_OP.OP_Fitem_Move(e.FileName, e.NewFileName,  isfile);


                }
                else
                {
                    // A failed move leaves the cache unchanged and sets a write-protect result for
                    // status 225 or ERROR_INVALID_FUNCTION for anything else.
                    if (resultXmlNode.IndexOf("<status>225</status>") >= 0)
                    {
                        e.ResultCode = (ERROR_WRITE_PROTECT);
                    }
                    else
                    {
                        e.ResultCode = ERROR_INVALID_FUNCTION;
                    }
                        
                        
                }

                // The handler stops after the move unless the name changed as well and the move
                // succeeded, so a failed move never reaches the rename request.
                if (!isRename || resultXmlNode.IndexOf("<status>0</status>") < 0)
                    return;

            }

                // Only the old parent's rights are checked here. When isMove is set, both parents
                // were already checked in the move branch.
                if (isRename)
                {


                // A rename needs write access only on the old parent; read-only there ends the
                // handler before any request.
                if (old_showRO)
                {
                    if (this.stringDebug > 0)
                        Obsaza.Utility.log.writeLog2("isReadOnly_Old rename fail !", false);


                    e.ResultCode = ERROR_WRITE_PROTECT;
                    return;

                }


                // need_relay is worked out again from the same conditions used for a move.
                bool need_relay = false;

                if (this.stringDebug > 0)
                    Obsaza.Utility.log.writeLog2("tempItem.isEncrypted :" + tempItem.isEncrypted, false);


                // An encrypted item, marked by isEncrypted "1" or "True", sends its new name as
                // "/\\" plus the name, passed through SimpleEncrypt.StringEncrypt and then
                // SimpleBase64.Encode. Other items send SimpleBase64.Encode of the plain name.
                if (tempItem.isEncrypted == "1" || tempItem.isEncrypted == "True")
                {

                        // Token and userid follow the move rules. A team token goes with
                        // tokenUserName. Otherwise tokenReturn.token goes with the item's owner in
                        // the relay form, or with RuningUserID in the plain form.
                        if (commandUserEarnToken && team_token.Length > 0)
                        {


                    if (
                        (itemStorage_Old.isRootFolderisG)
                    || (tempItem.userId != Form1.RuningUserID)
                     || (this.commandIsGroupaware)
                         || (this.commandFolderID.ToLower() == "s5")
                         || (this.commandFolderID.ToLower() == "s6")

                    )

                    {

                                    need_relay = true;

                            xml = "<rename><token>" + team_token +
                                           "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tokenUserName + "</userid><id>" + tempItem.id +
                                           "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(Obsaza.Utility.SimpleEncrypt.StringEncrypt("/\\" + folderDisplay,false)) +
                                           "</display><isencrypted>" + tempItem.isEncrypted +
                                           "</isencrypted><issharing>" + tempItem.isSharing +
                               "</issharing><isgroupaware>1</isgroupaware></rename>";

                        }
                        else
                        {

                            xml = "<rename><token>" + team_token +
                                    "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tokenUserName + "</userid><id>" + tempItem.id +
                                    "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(Obsaza.Utility.SimpleEncrypt.StringEncrypt("/\\" + folderDisplay,false)) +
                                    "</display><isencrypted>" + tempItem.isEncrypted +
                                    "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";

                        }
                    }
                    else
                    {
                        if (
                    (itemStorage_Old.isRootFolderisG)
                   || (tempItem.userId != Form1.RuningUserID)
                    || (this.commandIsGroupaware)
                         || (this.commandFolderID.ToLower() == "s5")
                         || (this.commandFolderID.ToLower() == "s6")

                   )

                        {

                            need_relay = true;

                            xml = "<rename><token>" + tokenReturn.token +
                                           "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tempItem.userId + "</userid><id>" + tempItem.id +
                                           "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(Obsaza.Utility.SimpleEncrypt.StringEncrypt("/\\" + folderDisplay,false)) +
                                           "</display><isencrypted>" + tempItem.isEncrypted +
                                           "</isencrypted><issharing>" + tempItem.isSharing +
                               "</issharing><isgroupaware>1</isgroupaware></rename>";

                        }
                        else
                        {

                            xml = "<rename><token>" + tokenReturn.token +
                                    "</token><scrip>" + Form1.etagString + "</scrip><userid>" + Form1.RuningUserID + "</userid><id>" + tempItem.id +
                                    "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(Obsaza.Utility.SimpleEncrypt.StringEncrypt("/\\" + folderDisplay,false)) +
                                    "</display><isencrypted>" + tempItem.isEncrypted +
                                    "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";

                        }

                    }
                }
                else
                {

                        // The same token and relay choice, for items that are not encrypted.
                        if (commandUserEarnToken && team_token.Length > 0)
                        {

                            if (
                   (itemStorage_Old.isRootFolderisG)
                   || (tempItem.userId != Form1.RuningUserID)
                    || (this.commandIsGroupaware)
                         || (this.commandFolderID.ToLower() == "s5")
                         || (this.commandFolderID.ToLower() == "s6")

                   )

                            {

                                need_relay = true;

                        xml = "<rename><token>" + team_token +
                                      "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tokenUserName + "</userid><id>" + tempItem.id +
                                      "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(folderDisplay) +
                                      "</display><isencrypted>" + tempItem.isEncrypted +
                                      "</isencrypted><issharing>" + tempItem.isSharing +
                                 "</issharing><isgroupaware>1</isgroupaware></rename>";
                    }
                    else
                    {

                        xml = "<rename><token>" + team_token +
                                "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tokenUserName + "</userid><id>" + tempItem.id +
                                "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(folderDisplay) +
                                "</display><isencrypted>" + tempItem.isEncrypted +
                                "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";

                    }

                }
                else
                {         
                    if (
                   (itemStorage_Old.isRootFolderisG)
                   || (tempItem.userId != Form1.RuningUserID)
                    || (this.commandIsGroupaware)
                         || (this.commandFolderID.ToLower() == "s5")
                         || (this.commandFolderID.ToLower() == "s6")

                   )
                                    {

                                        need_relay = true;

                        xml = "<rename><token>" + tokenReturn.token +
                                      "</token><scrip>" + Form1.etagString + "</scrip><userid>" + tempItem.userId + "</userid><id>" + tempItem.id +
                                      "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(folderDisplay) +
                                      "</display><isencrypted>" + tempItem.isEncrypted +
                                      "</isencrypted><issharing>" + tempItem.isSharing +
                                 "</issharing><isgroupaware>1</isgroupaware></rename>";
                    }
                    else
                    {

                        xml = "<rename><token>" + tokenReturn.token +
                                "</token><scrip>" + Form1.etagString + "</scrip><userid>" + Form1.RuningUserID + "</userid><id>" + tempItem.id +
                                "</id><display>" + Obsaza.Utility.SimpleBase64.Encode(folderDisplay) +
                                "</display><isencrypted>" + tempItem.isEncrypted +
                                "</isencrypted><issharing>" + tempItem.isSharing + "</issharing></rename>";

                    }


                }

                }

                    // The request is logged with the token element's content replaced by "***";
                    // the lazy pattern stops at the first closing token tag.
                    Obsaza.Utility.log.writeLog2("CbFsRenameOrMoveFile rename SXML:" + System.Text.RegularExpressions.Regex.Replace(xml, "<token>.*?</token>", "<token>***</token>"), false);


                    // Endpoints are "/folder/rename/" or "/file/rename/" under infoRelayURL, with
                    // need_relay passed as the third argument.
                    if (!isfile)
                {
                    if (need_relay)
                    {
                        resultXmlNode = postData(infoRelayURL + "/folder/rename/", xml, true);

                    }
                    else
                    {
                        resultXmlNode = postData(infoRelayURL + "/folder/rename/", xml, false);

                    }


                }
                else
                {
                    if (need_relay)
                    {
                        resultXmlNode = postData(infoRelayURL + "/file/rename/", xml, true);

                    }
                    else
                    {
                        resultXmlNode = postData(infoRelayURL + "/file/rename/", xml, false);

                    }


                }

                // The reply is logged as received.
                Obsaza.Utility.log.writeLog2("CbFsRenameOrMoveFile rename RXML:" + resultXmlNode, false);





                // As after a move, ticket mode may end the handler here before any cache change.
                if (commandTicketMode)
                {
                    if (this.CheckStatus2_XML(resultXmlNode))
                        return;
                }


                if (resultXmlNode.IndexOf("<status>2</status>") != -1)
                {
                    Status2Handle(tokenUserName);
                }




                // Only status 0 touches the cache. Status 225 maps to write protect, and every
                // other reply maps to result code 1.
                if (resultXmlNode.IndexOf("<status>0</status>") < 0)
                    e.ResultCode = resultXmlNode.IndexOf("<status>225</status>") >= 0 ? ERROR_WRITE_PROTECT : ERROR_INVALID_FUNCTION;
                // On success a fresh cache entry is built for the new path. It keeps the old
                // item's id, type, size and last access time.
                if (resultXmlNode.IndexOf("<status>0</status>") >= 0)
                {
                    itemStorage item = new itemStorage();

                    // The parent entry at key supplies the new entry's parent id. Its owner comes
                    // from GetFitemUserID, given the parent id, the parent's owner and the item
                    // id.
                    itemStorage parentItem = this.FITEM_OP.OP_Fitem_Get(key ,false);

                    item.parentFolderid = parentItem.id;
                    item.id = tempItem.id;
                    item.userId = GetFitemUserID(parentItem.id, parentItem.userId,item.id);
                    item.type = tempItem.type;
                    item.size = tempItem.size;
                    item.lastAccessTime = tempItem.lastAccessTime;

                    try
                    {
                        // A renamed folder's cached children move to the new path with it.
                        if (!isfile) FITEM_OP.OP_Fitem_Move(oldName, newName, false);
                        // Any entry already cached under the new path is dropped before the new
                        // one is added; the check uses the lower-cased path and isfile.
                        if (this.FITEM_OP.OP_Fitem_Contains(newName.ToLower(System.Globalization.CultureInfo.InvariantCulture),isfile))
                        {
                            FITEM_OP.OP_Fitem_Remove(newName);
                        }

                            // NameInServer is the last part of the event's new name:
                            // Path.GetFileName for files, the text after the last separator for
                            // folders, e.g. "\\A\\New" gives "New".
                            if (isfile)
                            {
                                item.NameInServer = Path.GetFileName(e.NewFileName);
                            }
                            else
                            {

                                string newFolderName = e.NewFileName.Substring(e.NewFileName.LastIndexOf("\\") + 1);
                                item.NameInServer = newFolderName;
                            }




                        // The new entry goes in under the event's new path with the same isfile
                        // flag used for the lookup.
                        FITEM_OP.OP_Fitem_Add(newName, item, isfile );

                        if (this.stringDebug > 0)
                            Obsaza.Utility.log.writeLog2("Add hastable item ok",false);
                    }
                    catch (Exception ex)
                    {
                        // A failure while rebuilding the cache is only logged. The server already
                        // renamed the item, so the result code stays as it was and the old entry
                        // is still removed below.
                        Obsaza.Utility.log.writeLog2("Add hastable item error:" + ex.Message,true);

                    }



                    tempItem = null;

                    // The old path's entry is removed last, after the new one is in place.
                    FITEM_OP.OP_Fitem_Remove(oldName);

                 
                }




            }



        if (this.stringDebug > 0)
            Obsaza.Utility.log.writeLog2("CbFsRenameOrMoveFile done" ,false);
    }
    catch (Exception ex)
    {
        // Any exception from the key split onward, including a failed request, ends with a
        // write-fault result and a log entry tagged "error 1".
        e.ResultCode = (ERROR_WRITE_FAULT);
        Obsaza.Utility.log.writeLog2("Move file/folder error 1: " + ex.Message + "\n" + ex.StackTrace, true);
    }



    }
    catch (Exception ex)
    {
        // Exceptions from the rights checks and the token step land here, also with a write-fault
        // result, logged as "error 2".
        e.ResultCode = (ERROR_WRITE_FAULT);
        Obsaza.Utility.log.writeLog2("Move file/folder error 2: " + ex.Message + "\n" + ex.StackTrace, true);
    }
}
/// <summary>
/// Handles a file size change. It checks size limits first. Then, when Use_New_ServerAPI is set, it
/// resizes the stream behind the open file and stores the new size in the cache.
/// </summary>
private void CbFsSetEndOfFile( object sender , callback.CBFSConnect.CbfsSetFileSizeEventArgs  e ) {



    QAL.Add_QuickLOG(">> CbFsSetEndOfFile");

        QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);

        try
        {

            if (this.stringDebug >0)
                Obsaza.Utility.log.writeLog2("SetEndOfFile :" + e.FileName + ", EndOfFile=" + e.Size.ToString(),false);

            string strfilename = e.FileName;

            // The file's cached entry supplies its size limit and owner.
            itemStorage iitemStorage = this.FITEM_OP.OP_Fitem_Get(strfilename,true);

            // A positive per-item Filesizelimit wins, e.g. limit 1000 with e.Size 1500 gives
            // ERROR_FILE_TOO_LARGE. Only when that limit is zero or below does GETINFO_maxfilesize
            // apply, and then only to files owned by commandUserID (ignoring case). Other files
            // get no cap here.
            if (iitemStorage.Filesizelimit > 0)
            {
                if (e.Size > iitemStorage.Filesizelimit)
                {
                    e.ResultCode = ERROR_FILE_TOO_LARGE;
                }
            }
            else
            {
                if (iitemStorage.userId.ToLower(System.Globalization.CultureInfo.InvariantCulture) == commandUserID.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                {
                    if (e.Size > GETINFO_maxfilesize )
                    {
                        e.ResultCode = ERROR_FILE_TOO_LARGE;
                    } 
                }
            }


            // A size that broke a limit stops here, so the stream keeps its length.
            if (Use_New_ServerAPI && e.ResultCode != ERROR_FILE_TOO_LARGE)
            {

                FileStreamContext streamContext;
                // e.FileContext has to hold a GCHandle to a FileStreamContext; its napiStream is
                // the stream that gets resized.
                streamContext = (FileStreamContext)GCHandle.FromIntPtr(e.FileContext).Target;
                  NAPIStream streamout = streamContext.napiStream;



                // The stream's SetLength result becomes the callback's result code. The cache
                // entry is then re-added with the length the stream reports afterwards.
                e.ResultCode = (int)streamout.SetLength(e.Size);
                iitemStorage.size = streamout.Length;
                FITEM_OP.OP_Fitem_Add(strfilename, iitemStorage,  true);
            }


        }
        catch (Exception ex)
        {

            // Exceptions here leave the callback to its caller instead of being turned into a
            // result code.
            throw ex;
        }




    }
/// <summary>
/// Releases the GCHandle kept in DirectoryContext for a directory listing and sets the context to
/// zero, so a later close for the same context skips the release.
/// </summary>
private void CbFsCloseDirectoryEnumeration( object sender , callback.CBFSConnect.CbfsCloseDirectoryEnumerationEventArgs  e )
        {

            // A zero context means no listing state was kept, so there is nothing to release.
            if (!e.DirectoryContext.Equals(IntPtr.Zero))
            {


                if (GCHandle.FromIntPtr(e.DirectoryContext).IsAllocated)
                {
                    DirectoryEnumerationContext context = (DirectoryEnumerationContext)GCHandle.FromIntPtr(e.DirectoryContext).Target;


                    GCHandle.FromIntPtr(e.DirectoryContext).Free();
                    e.DirectoryContext = IntPtr.Zero;
                }


            }


        QAL.Add_QuickLOG(">> CbFsCloseDirectoryEnumeration" + e.DirectoryName);
}
/// <summary>
/// Mount only writes log entries and changes no state.
/// </summary>
private void CbFsMount( object sender , callback.CBFSConnect.CbfsMountEventArgs  e )
        {

            QAL.Add_QuickLOG(">> CbFsMount");

            try
            {

                Obsaza.Utility.log.writeLog2("CBFS MOUNT !!",false);


            }

            catch (Exception ex)
            {

                Obsaza.Utility.log.writeLog2("CBFS MOUNT!!" + ex.Message, true);
            }


        }
/// <summary>
/// Unmount, like mount, only writes log entries.
/// </summary>
private void CbFsUnmount( object sender , callback.CBFSConnect.CbfsUnmountEventArgs  e )
        {
  

            QAL.Add_QuickLOG(">> CbFsUnmount");



            try
            {

                Obsaza.Utility.log.writeLog2("CBFS Uumount !!", false);


            }

            catch (Exception ex)
            {

                Obsaza.Utility.log.writeLog2("CBFS Uumount!!" + ex.Message, true);
            }


    }
/// <summary>
/// Returns the volume label, which is worked out on the first call and kept in inVolumeLabel.
/// </summary>
private void CbFsGetVolumeLabel( object sender , callback.CBFSConnect.CbfsGetVolumeLabelEventArgs  e ) {

            QAL.Add_QuickLOG(">> CbFsGetVolumeLabel");

            try
            {


            // On the first call in command mode, an empty commandVolumnLable gives "Remote Drive"
            // and any other value has its double quotes removed, e.g. "\"Team\"" becomes "Team".
            // Outside command mode inVolumeLabel keeps whatever it holds.
            if (!this.HadReadVolumeLabel)
            {
                try
                {
                    if (this.commandMode)
                    {
                        if (String.IsNullOrEmpty(this.commandVolumnLable))
                        {
                            inVolumeLabel = "Remote Drive";
                        }
                        else
                        {
                            this.inVolumeLabel = this.commandVolumnLable.Replace("\"", "");

                        }
                    }

                }
                catch
                {

                    this.inVolumeLabel = "Remote Drive";
                }
            }


            // After the first call the stored label is returned unchanged, including one set by
            // CbFsSetVolumeLabel. In command mode, a label set before the first read is replaced
            // by the command-line one.
            HadReadVolumeLabel = true;
    
            e.Buffer = inVolumeLabel;



            QAL.Add_QuickLOG(">> CbFsGetVolumeLabel VolumeLabel:" + e.Buffer);
            }
            catch (Exception ex)
            {

                QAL.Add_QuickLOG(">> CbFsGetVolumeLabel err:" + ex.Message);
            }



    }
/// <summary>
/// Stores the requested label in inVolumeLabel, which the label getter returns on later calls;
/// nothing is sent to the server.
/// </summary>
private void CbFsSetVolumeLabel( object sender , callback.CBFSConnect.CbfsSetVolumeLabelEventArgs  e ) {

            QAL.Add_QuickLOG(">> CbFsSetVolumeLabel");

                 try
                {
                    inVolumeLabel = e.VolumeLabel;
                }
                catch
                {


                }


}
/// <summary>
/// Only logs; no object id is filled in.
/// </summary>
private void CbFsGetVolumeObjectId( object sender , callback.CBFSConnect.CbfsGetVolumeObjectIdEventArgs  e ) {
    QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + "");
    
}
/// <summary>
/// Returns a volume id that is chosen once and kept in VolumeId. While it is 0, a random value from
/// 10000000 through 99999998 is drawn (Random.Next excludes its upper bound), and later calls reuse
/// it.
/// </summary>
private void CbFsGetVolumeId( object sender , callback.CBFSConnect.CbfsGetVolumeIdEventArgs  e ) {
    QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + "");

            try
            {
                if (VolumeId == 0)
                {
                    Random ra = new Random();
                    VolumeId = ra.Next(10000000, 99999999);
                }

                e.VolumeId = VolumeId;
            }
            catch (Exception ex)
            {

                QAL.Add_QuickLOG(">> " + MethodBase.GetCurrentMethod().Name +" err:" + ex.Message);
            }

}
/// <summary>
/// Decides whether a path may be deleted from the rights on its parent folder. Deletion is allowed
/// by default and only turned off for specific parents or missing rights.
/// </summary>
private void CbFsCanFileBeDeleted( object sender , callback.CBFSConnect.CbfsCanFileBeDeletedEventArgs  e ) {
    
        QAL.Add_QuickLOG(">> CbFsCanFileBeDeleted");

        QAL.Add_QuickLOG(MethodBase.GetCurrentMethod().Name + " - " + e.FileName);

        String str = e.FileName;

    bool isfile = false;
    try
    {
        OP_FItem.OP_FitemType oP_FitemType = this.FITEM_OP.OP_Fitem_Type(str);
        // Same type mapping as the rename handler: both file and both count as files, and an
        // unknown path is only logged.
        if ((int)oP_FitemType == (int)OP_FItem.OP_FitemType.file)
        {
            isfile = true;
        }
        else if (oP_FitemType == OP_FItem.OP_FitemType.both)
        {
            isfile = true;
        }
        else if (oP_FitemType == OP_FItem.OP_FitemType.None)
        {

            Obsaza.Utility.log.writeLog2(" CbFsCanFileBeDeleted NONE Fitem exit: " + str, true);
           

        }


    }
    catch
    {


    }



    try
        {
            // A path with no cache entry may be deleted without further checks. A lookup that
            // throws falls through to the parent check instead.
            if(this.FITEM_OP.OP_Fitem_Get(str, isfile) == null)
            {
                e.CanBeDeleted = true;
                return;


            }


        }
        catch
        {


        }
        e.CanBeDeleted = true;


        // Parent path: "\\A\\x.txt" gives "\\A"; "\\x.txt" gives "" and so "\\".
        string folder = str.Substring(0, str.LastIndexOf("\\"));

        if (String.IsNullOrEmpty(folder))
        {
            folder = "\\";


        }


        itemStorage iitemStorage  = this.FITEM_OP.OP_Fitem_Get( folder,false);


        try
        {

            // Items whose parent id is "co" or "ps" are never deletable, whatever the rights.
            if (iitemStorage.id == "co" || iitemStorage.id == "ps")
            {
                e.CanBeDeleted = false;
            }
            else
            {

                // Rights come from the contributor values when a contributor is set and from the
                // privilege otherwise. The owner, matched ignoring case against RuningUserID,
                // needs CanDelete; others need CanDeleteT.
                if (!String.IsNullOrEmpty(iitemStorage.contributor))
                {
                    Function_Class.PrivilegeRight entit = FC.GetRightFromEntityMode(iitemStorage.contributor_contributor, iitemStorage.contributor_teamMember);

                    if (iitemStorage.userId.ToLower() == RuningUserID.ToLower())
                    {
                        if (!entit.CanDelete)
                        {
                            e.CanBeDeleted = false;
                        }


                    }
                    else
                    {
                        if (!entit.CanDeleteT)
                        {
                            e.CanBeDeleted = false;
                        }


                    }


                }
                else
                {
                    Function_Class.PrivilegeRight all = FC.GetRightFromPrivilege(iitemStorage.Privilege, iitemStorage.userId);


                    if (iitemStorage.userId.ToLower() == RuningUserID.ToLower())
                    {
                        if (!all.CanDelete)
                        {
                            e.CanBeDeleted = false;
                        }


                    }
                    else
                    {
                        if (!all.CanDeleteT)
                        {
                            e.CanBeDeleted = false;
                        }


                    }


                }

            }
        }
        catch (Exception ex)
        {

            // An error during the rights check leaves the decision as it stood at that point and
            // is only logged.
            Obsaza.Utility.log.writeLog2(" CbFsCanFileBeDeleted ERR: " + str + " MSG:" + ex.Message,true);

        }

        // Refusals are logged so a blocked delete can be traced.
        if (!e.CanBeDeleted )
        {
            Obsaza.Utility.log.writeLog2(" CbFsCanFileBeDeleted e.CanBeDeleted false: " + str ,false);
        }


}


/// <summary>
/// Reads a string value from HKLM under the product key named by commandRegPDNAME. It returns null
/// when that key is missing, and also when the value is absent, since RegistryKey.GetValue then
/// returns null.
/// </summary>
public string GetRegistryKey_LM(string keyName)
{
        string result = null;
        string regkey = "Software\\OBSAZA\\OmniStore\\Remote Drive\\" + commandRegPDNAME;

        RegistryKey rkey = Registry.LocalMachine.OpenSubKey(regkey);

        if (rkey != null)
        {


            result = (string)rkey.GetValue(keyName);
        }

        return result;

    
}


/// <summary>
/// Reports free and total space in sectors. Folder ids "s5" and "s6" use a fixed free-space figure;
/// all others refresh account data through getAccountInfo(false) and copy its capacity, free-space
/// and quota values.
/// </summary>
private void CbFsGetVolumeSize( object sender , callback.CBFSConnect.CbfsGetVolumeSizeEventArgs  e ) {

        QAL.Add_QuickLOG(">> CbFsGetVolumeSize");

        try
        {


            if (this.stringDebug > 0)
                Obsaza.Utility.log.writeLog2("GetDiskFreeSpace:" + Form1.RuningUserID, false);




            if (this.commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture)  == "s5" || this.commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture)  == "s6")
            {

                // With usedQuota 0, capacity equals this fixed free-space value.
                freeSpace = 1103741824000;
            usedQuota =  0;
            diskCapacity =  freeSpace + usedQuota;


            }
            else
            {
                getAccountInfo(false);
                diskCapacity = GETINFO_diskCapacity;
                freeSpace = GETINFO_freeSpace;
                usedQuota = GETINFO_usedQuota;

            }



            if (this.commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s5" || this.commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s6")
            {

                if (this.stringDebug > 0)
                    Obsaza.Utility.log.writeLog2("GetDiskFreeSpace diskCapacity:" + this.diskCapacity.ToString(), false);

                // For "s6" only, a numeric ProjectSpaceSize registry value counts as gibibytes and
                // replaces both capacity and free space, e.g. 50 gives 50 × 1024³ = 53,687,091,200
                // bytes.
                if (this.commandFolderID.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "s6")
                    if (IsNumeric(GetRegistryKey_LM("ProjectSpaceSize")))
                    {

                        var newsize = Convert.ToInt64(GetRegistryKey_LM("ProjectSpaceSize")) * 1024 * 1024 * 1024;

                        this.diskCapacity = newsize;
                        this.freeSpace = newsize;

                        if (this.stringDebug > 0)
                            Obsaza.Utility.log.writeLog2("GetDiskFreeSpace diskCapacity by regkey:" + this.diskCapacity.ToString(), false);
                    }



                // Byte counts turn into sectors by integer division by SECTOR_SIZE, dropping any
                // partial sector.
                e.AvailableSectors = ((long)(freeSpace)) / SECTOR_SIZE;

                e.TotalSectors = ((long)diskCapacity) / SECTOR_SIZE;




            }
            else
            {

                // For other folders the total comes from packageCapacity rather than diskCapacity.
                // With no free space left, both counts are reported as 1 sector.
                if (freeSpace > 0)
            {

                    if (this.stringDebug > 0)
                        Obsaza.Utility.log.writeLog2("GetDiskFreeSpace diskCapacity:" + this.freeSpace.ToString(), false);


                    e.AvailableSectors = ((long)(freeSpace)) / SECTOR_SIZE;

                    e.TotalSectors = ((long)packageCapacity) / SECTOR_SIZE;


                }
                else
                {
                    e.AvailableSectors = 1;

                    e.TotalSectors = 1;

                }


            }

            QAL.Add_QuickLOG(">> CbFsGetVolumeSize NumberOfFreeSectors:" + Convert.ToString(e.AvailableSectors) + ",TotalNumberOfSectors:" + Convert.ToString(e.TotalSectors));

        }
        catch (Exception ex)
        {

            QAL.Add_QuickLOG(">> CbFsGetVolumeSize err:" + ex.Message);
        }

    
}
    }
}
