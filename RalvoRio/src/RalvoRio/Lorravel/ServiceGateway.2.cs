/*
 * Talks to the service gateway with hand-built XML sent by HTTP POST. listmerchandise fetches a
 * user's merchandise offers and parses the reply into merchandise and merchandisetrait structs.
 * applymerchandise sends one merchandise_apply and reports whether the reply status was "0". Both
 * methods read every setting from the SAPI_Data object given to the constructor, so its gateway
 * URL, version, sequence id, last-action fields and program key must be filled before a call. Each
 * request carries the same cookie and x-asc headers, a fresh Authorization value from
 * makeAuthorizeString and the proxy chosen by AddProxyToWebClient. Errors are caught inside both
 * methods and come back as a short or empty list, sometimes with Err_Msg set, or as false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Security;
using System.Xml;
using Microsoft.Win32;
using RalvoRio;
using System.Windows.Forms;

namespace RalvoRio.Lorravel
{
    public class ServiceGateway
    {
        /// <summary>
        /// Shared settings object read on every request; the constructor sets it, and without it
        /// the request-building code cannot run.
        /// </summary>
        private SAPI_Data SAPIDATA = null;
        /// <summary>
        /// Only the SAPI_Data reference is kept, and SAPI_Data is a class, so later changes to its
        /// fields show up in the cookie and headers of the next request.
        /// </summary>
        public ServiceGateway(string UID, ref SAPI_Data inSAPIDATA)
        {
            SAPIDATA = inSAPIDATA;
        }

        /// <summary>
        /// Static cache shared by all instances; empty means not read yet or the last read failed.
        /// </summary>
        static private string nowSystemWinVersionName = "";

        /// <summary>
        /// Gives the value for the x-asc-device-name header: the host name cut to 20 characters, as
        /// UTF-8 bytes in Base64. Returns empty if anything throws.
        /// </summary>
        private string GetMachineName()
        {
            string tmpMachineName = "";
            String hostname = Environment.MachineName;
            try
            {
                // For example, a 25-character ASCII name keeps its first 20 characters, which
                // encode to 28 Base64 characters.
                if (hostname.Length > 20)
                {
                    hostname = hostname.Substring(0, 20);
                }
                tmpMachineName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(hostname));
            }
            catch
            { }
            return tmpMachineName;
        }

        /// <summary>
        /// Reads ProductName once from the read-only CurrentVersion key and caches it in
        /// nowSystemWinVersionName. If the read throws, the cache stays empty and the next call
        /// tries again.
        /// </summary>
        public static string GetWindowsVersionName()
        {
            if (string.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    //https://support.microsoft.com/en-us/help/304050/how-to-determine-the-version-edition-and-update-level-of-windows-serv
                    //An alternative is to look up this information in the Registry under HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion. 
                    nowSystemWinVersionName = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false).GetValue("ProductName", Environment.OSVersion.Version.Major);
                }
                catch { }
            }
            return nowSystemWinVersionName;
        }

        /// <summary>
        /// One offer from a listmerchandise reply. Each string holds the InnerText of the child
        /// element of the same name, and value and unit stay null when the reply omits them. Call
        /// init before adding traits; because this is a struct, a copy shares the same traits list
        /// object as the original.
        /// </summary>
        public struct merchandise
        {
            public string name;//<name>100g</name> 
            public string displayname;//<displayname>非轉贈</displayname>
            public string type;//<type>FREE</type>
            public string value;//<value>100</value>
            public string unit;//<unit>GB</unit> 
            public string duration;//<duration>100</duration> 
            public string begintime;//<begintime>2017-11-23T01:00:00Z</begintime>
            public string endtime;//<endtime>2017-12-03T01:00:00Z</endtime>
            public List<merchandisetrait> traits;
            public void init()
            {
                this.traits = new List<merchandisetrait>();
            }
        }
        // Parameter Type = InputMerchandise
        public struct merchandise_apply
        {
            /// <summary>
            /// applymerchandise sends only merchandisename, merchandisedisplayname, remark and
            /// traits from this struct. txid, account, type, value, unit, duration, the times and
            /// merchandisestatus are carried but not put in the request body.
            /// </summary>
            public string txid;//<txid>ab1ef7c6367c4dae9fda26c8cbe33971</txid>
            public string account;
            public string merchandiseid;//<merchandiseid>ab1ef7c6367c4dae9fda26c8cbe33971</merchandiseid>  
            public string merchandisename;//<merchandisename>980gb 方案</merchandisename>
            public string type;//<type>CHARGEABLE</type>
            public string value;//<value>100</value>
            public string unit;//<unit>GB</unit> 
            public string duration;//<duration>12</duration>
            public string merchandisedisplayname;//<merchandisedisplayname>980gb </merchandisedisplayname>
            public string begintime;//<begintime>2014-06-17T00:00:00Z</begintime>
            public string endtime;//<endtime>2015-06-17T00:00:00Z</endtime>
            public string lastModified;//<lastModified>2015-06-17T00:00:00Z</lastModified> 
            public string txtime;//<txtime>2014-06-17T12:12:12Z</txtime> 
            public string merchandisestatus;//<merchandisestatus>1</merchandisestatus>  
            public List<merchandisetrait> traits;
            public string remark;
            /// <summary>
            /// Must run before applymerchandise, which reads traits.Count; if traits is left null,
            /// the call ends in its catch and returns false.
            /// </summary>
            public void init()
            {
                this.traits = new List<merchandisetrait>();
            }
        }

        /// <summary>
        /// Result of listmerchandise. merchandises holds the parsed offers and Err_Msg the message
        /// of a caught exception. status is assigned only once, to empty, when parsing the reply
        /// fails.
        /// </summary>
        public struct listmerchandise_Return
        {
            public string status;
            public List<merchandise> merchandises;
            public string Err_Msg;
            /// <summary>
            /// listmerchandise calls this before any early return, so merchandises is never null in
            /// its result.
            /// </summary>
            public void init()
            {
                this.merchandises = new List<merchandise>();
            }
        }

        /// <summary>
        /// One merchandisetrait element. listmerchandise fills it from the reply, and
        /// applymerchandise writes every field except traitid back into its request.
        /// </summary>
        public struct merchandisetrait
        {
            public string traitid;
            public string name;
            public string type;
            public string quantity;
            public string unit;
            public string begintime;
            public string endtime;
            public string displayname;
        }
        ////<?xml version="1.0" encoding="UTF-8"?>
        ////<listmerchandise>
        ////<status>0</status>
        ////<merchandise>
        ////<displayname>轉拷基本款</displayname>                    
        ////<name>free_5GB_YS</name>                    
        ////<type>FREE</type>             
        ////<value>5</value>                    
        ////<unit>GB</unit>             
        ////<duration>180</duration>                    
        ////<begintime>2018-10-05T02:13:49.000Z</begintime>                    
        ////<endtime>2028-10-05T02:13:49.000Z</endtime>                
        ////</merchandise>                
        ////<merchandise>                    
        ////<displayname>轉贈基本款</displayname>                    
        ////<name>free_5GB_YS</name>                    
        ////<type>FREE</type>                    
        ////<value>5</value>                    
        ////<unit>GB</unit>                    
        ////<duration>180</duration>                    
        ////<begintime>2018-10-05T02:13:49.000Z</begintime>                    
        ////<endtime>2028-10-05T02:13:49.000Z</endtime>                    
        ////<merchandisetrait>                        
        ////<name>Value</name>                        
        ////<type>LocalSharable</type>                        
        ////<quantity>5</quantity>                        
        ////<unit>GB</unit>                        
        ////<begintime>2018-10-05T02:13:50.000Z</begintime>                        
        ////<endtime>2028-10-05T02:13:50.000Z</endtime>                        
        ////<displayname>轉贈Traffic</displayname>                    
        ////</merchandisetrait>                
        ////</merchandise>                
        ////<merchandise>                    
        ////<displayname>15GB(轉贈與轉拷)方案</displayname>                    
        ////<name>GB_15_RZRC_180</name>                    
        ////<type>CHARGEABLE</type>                    
        ////<value>15</value>                    
        ////<unit>GB</unit>                    
        ////<duration>180</duration>                    
        ////<begintime>2018-10-05T02:13:50.000Z</begintime>                    
        ////<endtime>2028-10-05T02:13:50.000Z</endtime>                    
        ////<merchandisetrait>                        
        ////<name>Value</name>                        
        ////<type>LocalSharable</type>                        
        ////<quantity>15</quantity>                        
        ////<unit>GB</unit>                        
        ////<begintime>2018-10-05T02:13:50.000Z</begintime>                        
        ////<endtime>2028-10-05T02:13:50.000Z</endtime>                        
        ////<displayname>轉贈Traffic</displayname>                    
        ////</merchandisetrait>                
        ////</merchandise>
        ////</listmerchandise>
        public listmerchandise_Return listmerchandise(string userID, string token)
        {
            listmerchandise_Return return_value = new listmerchandise_Return();
            return_value.init();
            StringBuilder paramString = new StringBuilder("");
            string XMLrequest = "";
            string status = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // An empty userID or token returns the empty result with no Err_Msg, and no
                // request is sent.
                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(token))
                {
                    return return_value;
                }
                // The body is
                // <listmerchandise><userid>…</userid><token>…</token></listmerchandise>, with both
                // values appended exactly as given.
                paramString.Append("<listmerchandise><userid>");
                paramString.Append(userID);
                paramString.Append("</userid><token>");
                paramString.Append(token);
                paramString.Append("</token></listmerchandise>");
                XmlNodeList xml_extended_temp;
                XmlNodeList xml_mer_temp, xml_mer_temp_2;
                // No Encoding is set on this client, so WebClient's default encoding applies to
                // the body and the reply; applymerchandise sets UTF-8 instead.
                WebClient lorravelWebClient = new WebClient();
                // The cookie value starts with a literal Cookie=, followed by the last-action
                // fields a, t, d and l, a fixed c=0, the version, two empty keys, OS_VER as major
                // and minor joined by a space (for example "10 0"), and the sequence id.
                // applymerchandise builds the same string.
                lorravelWebClient.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + ";t=" + SAPIDATA.lastActionTime + ";d=" +
                    SAPIDATA.lastActionDelta + ";l=" + SAPIDATA.lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" +
                    Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor)
                    + ";sid=" + SAPIDATA.sequenceID);
                // Sends the sequence id, the cached OS product name, the version, the Base64
                // device name, and the maker and model from SAPIDATA.
                lorravelWebClient.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                lorravelWebClient.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                lorravelWebClient.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                lorravelWebClient.Headers.Add("x-asc-device-name", GetMachineName());
                lorravelWebClient.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                lorravelWebClient.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                // A new Authorization value is built for each request because it is signed over
                // the current millisecond timestamp.
                string authorization = SAPIDATA.makeAuthorizeString();
                lorravelWebClient.Headers.Add("Authorization", authorization);
                // Reads the proxy choice from the registry on every call; this may also set
                // ServicePointManager.Expect100Continue to false for the whole process.
                SAPIDATA.AddProxyToWebClient(ref lorravelWebClient);
                //post to server
                XMLrequest = lorravelWebClient.UploadString(SAPIDATA.ServiceGatewayURL + "/member/listmerchandise/", "POST", paramString.ToString());
                // An empty reply body returns the empty result without Err_Msg.
                if (XMLrequest == "")
                {
                    return return_value;
                }
                // Malformed XML makes LoadXml throw into the outer catch.
                xmlDoc.LoadXml(XMLrequest);
                try
                {
                    // A bare name matches only a root element called listmerchandise. With any
                    // other root, Item(0) is null and the next line throws into the catch below,
                    // which empties status and sets Err_Msg.
                    xml_extended_temp = xmlDoc.SelectNodes("listmerchandise");
                    status = xml_extended_temp.Item(0).SelectNodes("status").Item(0).InnerText;
                    // Any status other than "0" returns the empty list without setting Err_Msg.
                    if (status == "0")
                    {
                        xml_mer_temp = xml_extended_temp.Item(0).SelectNodes("merchandise");
                        if (xml_mer_temp.Count > 0)
                        {
                            for (int i = 0; i <= xml_mer_temp.Count - 1; i++)
                            {
                                merchandise mer_temp;
                                mer_temp = new merchandise();
                                mer_temp.init();
                                // The fields from displayname through endtime are required. If one
                                // is missing, Item(0) is null, the throw skips the remaining
                                // fields, and the partly filled merchandise is still added. For
                                // example, with no type element, displayname and name are set,
                                // while type, duration, the times, value and unit stay null and
                                // traits stays empty.
                                try
                                {
                                    mer_temp.displayname = xml_mer_temp.Item(i).SelectNodes("displayname").Item(0).InnerText;
                                    mer_temp.name = xml_mer_temp.Item(i).SelectNodes("name").Item(0).InnerText;
                                    mer_temp.type = xml_mer_temp.Item(i).SelectNodes("type").Item(0).InnerText;
                                    mer_temp.duration = xml_mer_temp.Item(i).SelectNodes("duration").Item(0).InnerText;
                                    mer_temp.begintime = xml_mer_temp.Item(i).SelectNodes("begintime").Item(0).InnerText;
                                    mer_temp.endtime = xml_mer_temp.Item(i).SelectNodes("endtime").Item(0).InnerText;
                                    // value and unit are optional and are read only when the
                                    // element is present.
                                    if (xml_mer_temp.Item(i).SelectNodes("value").Count > 0)
                                        mer_temp.value = xml_mer_temp.Item(i).SelectNodes("value").Item(0).InnerText;
                                    if (xml_mer_temp.Item(i).SelectNodes("unit").Count > 0)
                                        mer_temp.unit = xml_mer_temp.Item(i).SelectNodes("unit").Item(0).InnerText;
                                    //<merchandisetrait> 
                                    try
                                    {
                                        // Each merchandisetrait child becomes one entry in traits,
                                        // in document order.
                                        xml_mer_temp_2 = xml_mer_temp.Item(i).SelectNodes("merchandisetrait");
                                        if (xml_mer_temp_2.Count > 0)
                                        {
                                            for (int j = 0; j <= xml_mer_temp_2.Count - 1; j++)
                                            {
                                                merchandisetrait mer_temp_2;
                                                mer_temp_2 = new merchandisetrait();
                                                // Trait fields are read in order. A missing required
                                                // field leaves it and the fields after it null, and
                                                // the trait is still added.
                                                try
                                                {
                                                    // traitid is optional and stays null when absent,
                                                    // as in the sample reply.
                                                    if (xml_mer_temp_2.Item(j).SelectNodes("traitid").Count > 0)
                                                        mer_temp_2.traitid = xml_mer_temp_2.Item(j).SelectNodes("traitid").Item(0).InnerText;
                                                    mer_temp_2.name = xml_mer_temp_2.Item(j).SelectNodes("name").Item(0).InnerText;
                                                    mer_temp_2.type = xml_mer_temp_2.Item(j).SelectNodes("type").Item(0).InnerText;
                                                    mer_temp_2.quantity = xml_mer_temp_2.Item(j).SelectNodes("quantity").Item(0).InnerText;
                                                    mer_temp_2.unit = xml_mer_temp_2.Item(j).SelectNodes("unit").Item(0).InnerText;
                                                    mer_temp_2.begintime = xml_mer_temp_2.Item(j).SelectNodes("begintime").Item(0).InnerText;
                                                    mer_temp_2.endtime = xml_mer_temp_2.Item(j).SelectNodes("endtime").Item(0).InnerText;
                                                    mer_temp_2.displayname = xml_mer_temp_2.Item(j).SelectNodes("displayname").Item(0).InnerText;
                                                }
                                                catch { }
                                                mer_temp.traits.Add(mer_temp_2);
                                            }

                                        }
                                    }
                                    catch { }
                                }
                                catch { }
                                // Runs after the catch, so every merchandise element yields one
                                // entry even when parsing stopped part way; the list count equals
                                // the number of merchandise elements.
                                return_value.merchandises.Add(mer_temp);
                            }
                        }
                    }
                    else
                    {
                        xmlDoc = null;
                        return return_value;
                    }
                }
                catch (Exception ex)
                {
                    return_value.status = "";
                    return_value.Err_Msg = ex.Message;
                }
                xmlDoc = null;
            }
            catch (Exception ex)
            {
                // Reached on network, LoadXml or other errors outside the parsing block; any
                // entries already added stay in the list.
                Console.WriteLine("listmerchandise error:" + ex.Message);
                return_value.Err_Msg = ex.Message;
            }
            return return_value;
        }

        /// <summary>
        /// Posts one merchandise_apply to the serviceportal/applymerchandise path of
        /// ServiceGatewayURL. Returns true only when the reply's applymerchandise/status is "0";
        /// every other outcome, including a caught exception, returns false. userPassword is
        /// checked for emptiness but is not sent.
        /// </summary>
        public bool applymerchandise(merchandise_apply merchandise, string userID, string userPassword)
        {
            StringBuilder paramString = new StringBuilder("");
            string XMLrequest = "";
            string status = "";
            //<?xml version="1.0" encoding="UTF-8"?>
            //<applymerchandise>
            //<merchandisename>15GB(轉贈與轉拷)方案</merchandisename>     
            //<merchandisedisplayname>15GB(轉贈與轉拷)方案</merchandisedisplayname>     
            //<value>15</value>     
            //<unit>GB</unit>     
            //<duration>180</duration>   
            //<remark><![CDATA[mua-FRS-test]]></remark>  
            //<merchandisetrait>     
            //        <quantity>15</quantity>     
            //        <unit>GB</unit>     
            //    </merchandisetrait>
            //</applymerchandise>
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(userPassword))
                {
                    return false;
                }
            
                // Every value passes through SecurityElement.Escape, so <, >, &, " and ' become
                // entities; for example, a name "A&B" is sent as A&amp;B.
                paramString.Append("<applymerchandise><userid>");
                paramString.Append(SecurityElement.Escape(userID));
                paramString.Append("</userid><merchandisename>");
                paramString.Append(SecurityElement.Escape(merchandise.merchandisename));
                paramString.Append("</merchandisename><merchandisedisplayname>");
                paramString.Append(SecurityElement.Escape(merchandise.merchandisedisplayname));
                paramString.Append("</merchandisedisplayname><remark>");
                paramString.Append(SecurityElement.Escape(merchandise.remark));
                paramString.Append("</remark>");
                XmlNodeList xml_extended_temp;
                // Each trait becomes a merchandisetrait element with name, type, displayname,
                // quantity, unit, begintime and endtime in that order. traitid is not sent, and
                // with no traits no such element is written.
                if (merchandise.traits.Count > 0)
                {
                    for (int i = 0; i <= merchandise.traits.Count - 1; i++)
                    {
                        paramString.Append("<merchandisetrait><name>");
                        paramString.Append(SecurityElement.Escape(merchandise.traits[i].name));
                        paramString.Append("</name><type>");
                        paramString.Append(SecurityElement.Escape(merchandise.traits[i].type));
                        paramString.Append("</type><displayname>");
                        paramString.Append(SecurityElement.Escape(merchandise.traits[i].displayname));
                        paramString.Append("</displayname><quantity>");
                        paramString.Append(SecurityElement.Escape(merchandise.traits[i].quantity));
                        paramString.Append("</quantity><unit>");
                        paramString.Append(SecurityElement.Escape(merchandise.traits[i].unit));
                        paramString.Append("</unit><begintime>");
                        paramString.Append(SecurityElement.Escape(merchandise.traits[i].begintime));
                        paramString.Append("</begintime><endtime>");
                        paramString.Append(SecurityElement.Escape(merchandise.traits[i].endtime));
                        paramString.Append("</endtime></merchandisetrait>");
                    }
                }
                paramString.Append("</applymerchandise>");
                WebClient lorravelWebClient = new WebClient();
                // Set to UTF-8 so the body and the reply, including non-ASCII display names like
                // the Chinese ones in the sample, are encoded and decoded as UTF-8.
                lorravelWebClient.Encoding = Encoding.UTF8;
                // Same cookie, x-asc headers, signing and proxy steps as listmerchandise.
                lorravelWebClient.Headers.Add("Cookie", "Cookie=OMNISTORE_VER=1_0;a=" + SAPIDATA.lastActionCommand + ";t=" + SAPIDATA.lastActionTime + ";d=" +
                    SAPIDATA.lastActionDelta + ";l=" + SAPIDATA.lastActionLength + ";c=0;v=" + SAPIDATA.versionString + ";BRIVETIX_MANU=;BRIVETIX_PROD=;OS_VER=" +
                    Convert.ToString(Environment.OSVersion.Version.Major) + " " + Convert.ToString(Environment.OSVersion.Version.Minor)
                    + ";sid=" + SAPIDATA.sequenceID);
                lorravelWebClient.Headers.Add("x-asc-sid", SAPIDATA.sequenceID);
                lorravelWebClient.Headers.Add("x-asc-os-version", GetWindowsVersionName());
                lorravelWebClient.Headers.Add("x-asc-sid-version", SAPIDATA.versionString);
                lorravelWebClient.Headers.Add("x-asc-device-name", GetMachineName());
                lorravelWebClient.Headers.Add("x-asc-device-maker", SAPIDATA.SystemManufacturer);
                lorravelWebClient.Headers.Add("x-asc-device-model", SAPIDATA.SystemModel);
                string authorization = SAPIDATA.makeAuthorizeString();
                lorravelWebClient.Headers.Add("Authorization", authorization);
                SAPIDATA.AddProxyToWebClient(ref lorravelWebClient);
                //post to server
                XMLrequest = lorravelWebClient.UploadString(SAPIDATA.ServiceGatewayURL + "/serviceportal/applymerchandise/", "POST", paramString.ToString());
                // An empty reply body means failure.
                if (XMLrequest == "")
                {
                    return false;
                }
                xmlDoc.LoadXml(XMLrequest);
                // A reply whose root is not applymerchandise, or that has no status element, gives
                // an empty status, which returns false below.
                try
                {
                    xml_extended_temp = xmlDoc.SelectNodes("applymerchandise");
                    status = xml_extended_temp.Item(0).SelectNodes("status").Item(0).InnerText;
                }
                catch
                {
                    status = "";
                }
                if (status == "")
                {
                    xmlDoc = null;
                    return false;
                }
                xmlDoc = null;
            }
            catch (Exception ex)
            {
                // A WebException from UploadString or an XmlException from LoadXml leaves status
                // empty, so the method returns false.
                Console.WriteLine("applymerchandise error:" + ex.Message);
            }
            // For example, <applymerchandise><status>0</status></applymerchandise> returns true,
            // while a status of 3 returns false.
            if (status == "0")
            { return true; }
            else
            { return false; }
        }

    }
}
