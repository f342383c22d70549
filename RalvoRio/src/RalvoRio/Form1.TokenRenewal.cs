/*
 * Handles the threshold events that report status 2 by renewing a token. Both handlers log the
 * sender and call Status2Handle, ignoring its result; the WU handler also copies the new token to
 * inInfoRelayC when the event came from "InfoRelay.cs".
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Obsaza.Utility;
using Microsoft.VisualBasic;

namespace RalvoRio
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        public void c_ThresholdReached(object sender, InfoRelay.ThresholdReachedEventArgs e)
        {
            QAL.Add_QuickLOG(sender.ToString() + " Status 2 !!");
            Status2Handle(e.UID);
        }

        public void c_ThresholdReachedWU(object sender, ThresholdReachedEventArgsWU e)
        {
            QAL.Add_QuickLOG(sender.ToString() + " Status 2 !!");
            Status2Handle(e.UID);

            if (e.FromC == "InfoRelay.cs")
                inInfoRelayC.tokenString = tokenReturn.token;
        }

        private bool Status2Handle(string responseXML_UserID)
        {
            var result = true;
            // In ticket mode the token file routine replaces renewal and the result is always
            // true.
            if (commandTicketMode)
            {
                TokenFileOP();
                return true;
            }

            // The running user and any ID not in EventUserToken both renew tokenReturn and fail on
            // an empty token; an ID in EventUserToken is removed and requested again, and the
            // result is false unless the request put it back.
            if (responseXML_UserID == RuningUserID)
            {
                tokenReturn.token = "";
                tokenReturn = requestToken();
                if (tokenReturn.token == "")
                {
                    result = false;
                }
            }
            else if (EventUserToken.Contains(responseXML_UserID))
            {
                try
                {
                    EventUserToken.Remove(responseXML_UserID);
                    requestToken(responseXML_UserID);
                }
                catch
                {
                }

                if (!EventUserToken.Contains(responseXML_UserID))
                {
                    result = false;
                }
            }
            else
            {
                tokenReturn.token = "";
                tokenReturn = requestToken();
                if (tokenReturn.token == "")
                {
                    result = false;
                }
            }

            return result;
        }
    }
}
