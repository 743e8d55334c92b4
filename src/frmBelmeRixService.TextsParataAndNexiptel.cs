/*
 * Sends three kinds of patient SMS batches (will-call, promotional and customer review) and runs
 * two TCP listeners that receive messages and answer each one. Each batch loads the first active
 * SMS settings row, selects patients who opted in, skips anyone already sent that message type
 * today, and sends through sendSMSUsingEveryware. That method posts JSON to the configured URL and
 * logs the attempt in Rx_SentSMS. The batches share the DOBSentStart flag, so they return early
 * while it is set. A timer tick starts each listener thread, which spawns one handler thread per
 * connection; status and lock fields keep a second listener from starting until the first one
 * exits.
 */
using System;
using GarvaRen.Class;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using GlobalData;
using System.Net;
using Newtonsoft.Json;
using IVR;
using System.IO;



using System.ServiceModel;

using Microsoft.Win32;
using System.Management;
using System.Xml;



namespace GarvaRen
{
    public partial class frmBelmeRixService : Form, ServiceReference1.IHLSServiceCallback
    {
        #region "Patient texts"

        /// <summary>
        /// Sends the will-call text, message type "3", to active opted-in patients who have a
        /// qualifying prescription whose fill date plus 14 days is not before today. It logs a
        /// start entry and a count of successful sends to Rx_DailyActivityLog.
        /// </summary>
        private void sentWillCallMessage()
        {
            // DOBSentStart is shared by all three batch senders. While one batch loop runs the
            // flag is true, so a call made in the meantime returns here instead of starting an
            // overlapping batch.
            if (DOBSentStart == true) return;
            try
            {

                // Only the first active settings row is used, both here and inside
                // sendSMSUsingEveryware, which reads APIKey, UserName and Url from this same
                // table.
                System.Data.DataTable dtGetSMSSetting = DB.GetData("select * from Rx_SMSSetting where Active=1");

                if (dtGetSMSSetting.Rows.Count <= 0) return;
                string IsWillCallRX = dtGetSMSSetting.Rows[0]["IsWillCallRx"].ToString().Trim();
                // The toggle is stored as text: any value other than "1" after trimming, including
                // an empty or null column, disables the will-call batch.
                if (IsWillCallRX != "1") return;
                string WillCallRx = dtGetSMSSetting.Rows[0]["WillCallRx"].ToString().Trim();
                if (WillCallRx == "") return;
                // Texts longer than 500 characters are not sent at all rather than truncated; the
                // promotional and review batches apply the same limit.
                if (WillCallRx.Trim().Length > 500) return;
               
                DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','Auto send will call text message started.')");
                
                System.Data.DataTable dtGetData = new System.Data.DataTable();

                // When Apply_Verification_Queue is 1, the patient query below also requires
                // IsVerified = 1 on the prescription; otherwise the two queries are identical.
                System.Data.DataTable dtGetVerify = DB.GetData("select Apply_Verification_Queue from RX_Miscellaneous where isnull(Apply_Verification_Queue,0)=1");
                if (dtGetVerify.Rows.Count > 0)
                {
                    // Prescriptions with insuranceplanid = 0 qualify with rxstatus 1,3,5,8,9,10,
                    // and insured ones only with 3,5,10. Both kinds need Dispense_Status 2,4,5,7,
                    // must not be migrated, and today must be no later than fill_date + 14 days.
                    // For example, a prescription filled on the 1st is eligible through the 15th
                    // but not on the 16th. Phones come back with dashes removed, in the Phone
                    // column.
                    dtGetData = DB.GetData("select RecordID,LName,FName,Pname,replace(phone,'-','') Phone,SMS,dob,day(dob),month(dob) from RX_Patient where ISNULL(status,0)=1 and SMS='1' and replace(phone,'-','')!='' and recordid in (select distinct PatientID from rx_process where recordid in (select distinct recordid from  (select recordid from rx_process where  ISNULL(IsVerified,0)=1 and isnull(ismigrated,0) !=1 and insuranceplanid = 0 and rxstatus in (1,3,5,8,9,10) and Dispense_Status in (2,4,5,7) and convert(datetime,convert(varchar(20),getdate(),101)) <= dateadd(day,14,fill_date) union all select recordid from rx_process where  ISNULL(IsVerified,0)=1 and isnull(ismigrated,0) !=1 and insuranceplanid != 0 and rxstatus in (3,5,10) and Dispense_Status in (2,4,5,7) and convert(datetime,convert(varchar(20),getdate(),101)) <= dateadd(day,14,fill_date) )cc )) order by PName");
                }
                else
                {
                    dtGetData = DB.GetData("select RecordID,LName,FName,Pname,replace(phone,'-','') Phone,SMS,dob,day(dob),month(dob) from RX_Patient where ISNULL(status,0)=1 and SMS='1' and replace(phone,'-','')!='' and recordid in (select distinct PatientID from rx_process where recordid in (select distinct recordid from  (select recordid from rx_process where   isnull(ismigrated,0) !=1 and insuranceplanid = 0 and rxstatus in (1,3,5,8,9,10) and Dispense_Status in (2,4,5,7) and convert(datetime,convert(varchar(20),getdate(),101)) <= dateadd(day,14,fill_date) union all select recordid from rx_process where   isnull(ismigrated,0) !=1 and insuranceplanid != 0 and rxstatus in (3,5,10) and Dispense_Status in (2,4,5,7) and convert(datetime,convert(varchar(20),getdate(),101)) <= dateadd(day,14,fill_date) )cc )) order by PName");
                }

                if (dtGetData.Rows.Count > 0)
                {
                    // The flag is set only once there is work to do. It is cleared after the loop
                    // or in the outer catch, so an exception outside the per-row try still
                    // releases the other batches.
                    DOBSentStart = true;
                    string PatientID = "";
                    string LName = "";
                    string FName = "";
                    string MobilePhone = "";
                    // The message type code is stored on each Rx_SentSMS row, and the duplicate
                    // check below matches on it; the promotional batch uses "8" and the review
                    // batch uses "14".
                    string MeaageTypeStr = "3";

                    // N counts only the sends for which sendSMSUsingEveryware returned true; it is
                    // written to the activity log after the loop.
                    int N=0;

                    System.Data.DataTable dtsendmsg = new System.Data.DataTable();
                    for (int i = 0; i <= dtGetData.Rows.Count - 1; i++)
                    {
                        try
                        {

                            PatientID = dtGetData.Rows[i]["RecordID"].ToString().Trim();
                            LName = dtGetData.Rows[i]["LName"].ToString().Trim();
                            FName = dtGetData.Rows[i]["FName"].ToString().Trim();
                            MobilePhone = dtGetData.Rows[i]["Phone"].ToString().Trim().Replace("-", "");

                            // This is a per-day check. If Rx_SentSMS already has a row for this
                            // patient and message type created today (both dates truncated to
                            // midnight through style 101), the patient is skipped. Failed replies
                            // are logged to that table as well, so a logged failure today also
                            // blocks another try until tomorrow.
                            dtsendmsg = DB.GetData("select RecordID from Rx_SentSMS where PatientID='" + PatientID + "' and MessageType='" + MeaageTypeStr.Trim() + "' and CONVERT(datetime,convert(varchar(20),createddate,101))=CONVERT(datetime,convert(varchar(20),getdate(),101))");
                            if (dtsendmsg.Rows.Count > 0)
                            {
                                
                                continue;
                            }

                            // A patient is sent the text only if both names are present and
                            // exactly 10 digits remain after dashes are removed. For example, an
                            // 11-digit number with a leading 1 is skipped without any log entry.
                            if (LName != "" && FName != "" && MobilePhone.Length == 10)
                            {
                                string errormessage = "";
                                // RxID and PharmacyID are passed as "0" and no external ID is
                                // used, so the logged row is tied only to the patient. Single
                                // quotes are stripped from the phone number before it reaches the
                                // JSON and the SQL.
                                if (sendSMSUsingEveryware(dtGetSMSSetting, MeaageTypeStr.Trim(), PatientID.Trim(), "0", "0", false, "", FName.Trim(), LName.Trim(), MobilePhone.Replace("-", "").Replace("'", "").Trim(), WillCallRx.Trim(), ref errormessage))
                                N = N + 1;
                                
                            }
                        }
                        catch
                        {
                        }
                    }
                    // This entry is written even when every row was skipped, in which case N is 0.
                    DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','Total " + N + " Auto will call text message sent successfully.')");

                    DOBSentStart = false;
                }
            }
            catch
            {
                DOBSentStart = false;
            }
        }



        //send promotional message

        private void sentPramotionalMessage()
        {
            // Sends the promotional text, type "8", to every active opted-in patient, but only on
            // the day that matches promotionalmessageschedule. Like the other batches, it shares
            // the DOBSentStart flag.
            if (DOBSentStart == true) return;
            try
            {
                // The schedule is converted to datetime and compared with today at midnight, so a
                // stored value with a nonzero time part does not match. The row must also have the
                // promotional flag set, a non-empty message and Active = 1.
                System.Data.DataTable dtGetSMSSetting = DB.GetData("select * from rx_smssetting where ISNULL(ispromotionalmessage,0)=1 and convert(datetime,promotionalmessageschedule)=convert(datetime,convert(varchar(20),getdate(),101)) and ISNULL(promotionalmessage,'')!='' and Active=1");


                if (dtGetSMSSetting.Rows.Count <= 0) return;
                string PromotionalMessage = dtGetSMSSetting.Rows[0]["promotionalmessage"].ToString().Trim();
                if (PromotionalMessage == "") return;
                if (PromotionalMessage.Trim().Length > 500) return;


                
                // There is no prescription filter here: the audience is every active opted-in
                // patient with a non-blank phone.
                System.Data.DataTable dtGetData = DB.GetData("select RecordID,LName,FName,Pname,replace(phone,'-','') Phone,SMS,dob,day(dob),month(dob) from RX_Patient where ISNULL(status,0)=1 and SMS='1' and replace(phone,'-','')!='' order by PName");
                if (dtGetData.Rows.Count > 0)
                {
                    DOBSentStart = true;

                    string PatientID = "";
                    string LName = "";
                    string FName = "";
                    string MobilePhone = "";
                    string MeaageTypeStr = "8";

                    System.Data.DataTable dtsendmsg = new System.Data.DataTable();
                    for (int i = 0; i <= dtGetData.Rows.Count - 1; i++)
                    {
                        try
                        {

                            PatientID = dtGetData.Rows[i]["RecordID"].ToString().Trim();
                            LName = dtGetData.Rows[i]["LName"].ToString().Trim();
                            FName = dtGetData.Rows[i]["FName"].ToString().Trim();
                            MobilePhone = dtGetData.Rows[i]["Phone"].ToString().Trim().Replace("-", "");



                            // This uses the same per-day check. A second run on the same day sends
                            // only to patients who have no row for type "8" yet today.
                            dtsendmsg = DB.GetData("select RecordID from Rx_SentSMS where PatientID='" + PatientID + "' and MessageType='" + MeaageTypeStr.Trim() + "' and CONVERT(datetime,convert(varchar(20),createddate,101))=CONVERT(datetime,convert(varchar(20),getdate(),101))");
                            if (dtsendmsg.Rows.Count > 0)
                            {
                                continue;
                            }

                            if (LName != "" && FName != "" && MobilePhone.Length == 10)
                            {

                                string errormessage = "";

                                // The result is ignored here. sendSMSUsingEveryware records both
                                // outcomes in Rx_SentSMS, and unlike the will-call batch, this
                                // batch writes nothing to the activity log.
                                sendSMSUsingEveryware(dtGetSMSSetting, MeaageTypeStr.Trim(), PatientID.Trim(), "0", "0", false, "", FName.Trim(), LName.Trim(), MobilePhone.Replace("-", "").Replace("'", "").Trim(), PromotionalMessage.Trim(), ref errormessage);
                            }
                        }
                        catch
                        {
                        }
                    }

                    DOBSentStart = false;
                }
            }
            catch
            {
                DOBSentStart = false;
            }
        }

        /// <summary>
        /// Sends the customer review text, type "14", to patients with a non-refill prescription
        /// filled exactly DaysAfterFill days ago. That prescription must either be transferred out
        /// or be in the listed dispense and rx statuses.
        /// </summary>
        private void sendCustomerReviewMessage()
        {
            if (DOBSentStart == true) return;
            try
            {
                System.Data.DataTable dtGetSMSSetting = DB.GetData("select * from rx_smssetting where ISNULL(IsCustomerReview,0)=1  and ISNULL(CustomerReview,'')!='' and ISNULL(DaysAfterFill,'')!='' and Active=1");
                if (dtGetSMSSetting.Rows.Count <= 0) return;
                string CustomerReview = dtGetSMSSetting.Rows[0]["CustomerReview"].ToString().Trim();
                if (CustomerReview == "") return;
                if (CustomerReview.Trim().Length > 500) return;

                string DaysAfterFill = dtGetSMSSetting.Rows[0]["DaysAfterFill"].ToString().Trim();
                // DaysAfterFill falls back to "1" when it is empty, "0", not numeric or not
                // positive, so a bad setting does not reach the query below as a zero or negative
                // offset.
                if (DaysAfterFill == "" || DaysAfterFill == "0") DaysAfterFill = "1";
                if (ClsGeneral.IsNumeric(DaysAfterFill) == false) DaysAfterFill = "1";
                if (Convert.ToDouble(DaysAfterFill) <= 0) DaysAfterFill = "1";


                // dateadd subtracts DaysAfterFill days from today at midnight. With DaysAfterFill
                // = 3 and today the 10th, only prescriptions with a fill_date of the 7th qualify,
                // and the fill_date must carry no time part to be equal.
                System.Data.DataTable dtGetData = DB.GetData("select RecordID,LName,FName,Pname,replace(phone,'-','') Phone,SMS from RX_Patient  where ISNULL(status,0)=1 and SMS='1' and replace(phone,'-','')!='' and recordid in ( select distinct PatientID from rx_process where IsRefill=0 and (istransferout=1 or (dispense_status in (1,3,11) and rxstatus in (1,3,5,8,9,10,13)))  and convert(datetime,fill_date)=convert(datetime,dateadd(dd,-" + DaysAfterFill + ",convert(varchar(20),getdate(),101)))) order by pname");
                if (dtGetData.Rows.Count > 0)
                {
                    DOBSentStart = true;

                    string PatientID = "";
                    string LName = "";
                    string FName = "";
                    string MobilePhone = "";
                    string MeaageTypeStr = "14";

                    System.Data.DataTable dtsendmsg = new System.Data.DataTable();
                    for (int i = 0; i <= dtGetData.Rows.Count - 1; i++)
                    {
                        try
                        {

                            PatientID = dtGetData.Rows[i]["RecordID"].ToString().Trim();
                            LName = dtGetData.Rows[i]["LName"].ToString().Trim();
                            FName = dtGetData.Rows[i]["FName"].ToString().Trim();
                            MobilePhone = dtGetData.Rows[i]["Phone"].ToString().Trim().Replace("-", "");

                            // Because of this check, a patient with several qualifying fills still
                            // receives at most one review text per day through this batch.
                            dtsendmsg = DB.GetData("select RecordID from Rx_SentSMS where PatientID='" + PatientID + "' and MessageType='" + MeaageTypeStr.Trim() + "' and CONVERT(datetime,convert(varchar(20),createddate,101))=CONVERT(datetime,convert(varchar(20),getdate(),101))");
                            if (dtsendmsg.Rows.Count > 0)
                            {
                                continue;
                            }
                            if (LName != "" && FName != "" && MobilePhone.Length == 10)
                            {

                                string errormessage = "";

                                // As in the promotional batch, the return value is not used; the
                                // outcome is visible only in Rx_SentSMS.
                                sendSMSUsingEveryware(dtGetSMSSetting, MeaageTypeStr.Trim(), PatientID.Trim(), "0", "0", false, "", FName.Trim(), LName.Trim(), MobilePhone.Replace("-", "").Replace("'", "").Trim(), CustomerReview.Trim(), ref errormessage);
                            }
                        }
                        catch
                        {
                        }
                    }

                    DOBSentStart = false;
                }

            }
            catch
            {
                DOBSentStart = false;
            }
        }
        /// <summary>
        /// Posts one text to the endpoint named in the first settings row and records the attempt
        /// in Rx_SentSMS. It returns true only when the reply contains an IsSuccess true flag.
        /// errormsg receives the raw reply, or an "Error :" message on an exception; on the
        /// validation returns it is left unchanged.
        /// </summary>
        public bool sendSMSUsingEveryware(System.Data.DataTable dtSMSSetting, string MessageType, string PatientID, string RxID, string PharmacyID, bool IsExternalID, string ExternalID, string FirstName, string LastName, string PhoneNumber, string TextMessage, ref string errormsg)
        {
            try
            {
                // An empty settings table, a blank key, user name, URL or message, or a phone with
                // fewer than 10 digits returns false before any request is made, and nothing is
                // logged.
                if (dtSMSSetting.Rows.Count <= 0)
                {
                    return false;
                }


                string iresult = "0";

                string APIKey = dtSMSSetting.Rows[0]["APIKey"].ToString().Trim();
                string UserName = dtSMSSetting.Rows[0]["UserName"].ToString().Trim();
                string URL = dtSMSSetting.Rows[0]["Url"].ToString().Trim();


                if (APIKey == "")
                {
                    return false;
                }
                if (UserName == "")
                {
                    return false;
                }

                if (URL == "") return false;

                if (TextMessage.Trim() == "") return false;
                // Only a lower bound is checked here; the batch callers already require exactly 10
                // digits.
                if (PhoneNumber.Replace("-", "").Trim().Length < 10) return false;


                string postData = "";

                // ExternalID is used only when IsExternalID is true; otherwise an empty string is
                // both posted and logged.
                if (!IsExternalID)
                    ExternalID = "";


                // The anonymous object's property names become the JSON keys, for example
                // {"FirstName":"...","MobilePhone":"5551234567",...,"APIKey":"...","Username":"..."}.
                // The credentials travel in the body, not in headers.
                postData = JsonConvert.SerializeObject(new { FirstName = FirstName.Trim(), LastName = LastName.Trim(), MobilePhone = PhoneNumber.Replace("-", "").Trim(), MessageText = TextMessage.Trim(), ExternalID = ExternalID, APIKey = APIKey.Trim(), Username = UserName.Trim() });

                string Can_ServiceProvider_Return = "";

                System.Net.HttpWebRequest HttpWReq = System.Net.HttpWebRequest.Create(URL.Trim()) as System.Net.HttpWebRequest;
                HttpWReq.Method = "POST";
                HttpWReq.ContentType = "application/json";
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                byte[] data = encoding.GetBytes(postData);
                
                // ContentLength must equal the UTF-8 byte count, not the character count.
                // Otherwise a name with non-ASCII letters would produce a body length that does
                // not match.
                HttpWReq.ContentLength = data.Length;
                // The body must be written and its stream closed before GetResponse, which
                // completes the request and waits for the reply. An HTTP error status raises a
                // WebException, which lands in the outer catch.
                System.IO.Stream stream = HttpWReq.GetRequestStream();

                stream.Write(data, 0, data.Length);
                stream.Close();

                System.Net.HttpWebResponse response = HttpWReq.GetResponse() as System.Net.HttpWebResponse;

                // The reply is decoded with Encoding.Default. That is enough here, because only an
                // ASCII flag is searched for in the text.
                System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.Default);
                Can_ServiceProvider_Return = reader.ReadToEnd();
                reader.Close();
                response.Close();



                iresult = "0";
                errormsg = Can_ServiceProvider_Return.Trim();

                // Success is detected by a case-insensitive substring match, with or without one
                // space after the colon. Both "IsSuccess": true and "isSuccess":true count; any
                // other spacing, or a missing flag, is treated as failure.
                if (Can_ServiceProvider_Return.ToLower().Trim().Contains("\"IsSuccess\": true".ToLower()))
                    iresult = "1";
                else if (Can_ServiceProvider_Return.ToLower().Trim().Contains("\"IsSuccess\":true".ToLower()))
                    iresult = "1";

                // A failed send stores the raw reply in ErrorText with IsSent = 0, and single
                // quotes in every text value are doubled so they fit inside the SQL literals.
                if (iresult != "1")
                {
                    // UserID is fixed at '1', and NCPDP comes from GlobalVariables.PharmacyNCPDP;
                    // the success insert below uses the same values.
                    DB.GetData("insert into Rx_SentSMS(ErrorText,MessageType,PatientID,RxID,PharmacyID,UserID,NCPDP,FirstName,LastName,MobilePhone,MessageText,SentExternalID,IsSent,CreatedDate) VALUES('" + Can_ServiceProvider_Return.Replace("'", "''").Trim() + "','" + MessageType + "','" + PatientID + "','" + RxID + "','" + PharmacyID + "','1','" + GlobalVariables.PharmacyNCPDP + "','" + FirstName.Replace("'", "''").Trim() + "','" + LastName.Replace("'", "''").Trim() + "','" + PhoneNumber.Replace("'", "''").Replace("-", "").Trim() + "','" + TextMessage.Replace("'", "''").Trim() + "','" + ExternalID.Replace("'", "''").Trim() + "','" + iresult + "',getdate())");
                    return false;
                }

                // The success insert has its own catch, so an error while logging does not turn a
                // delivered message into a false return.
                try
                {

                    DB.GetData("insert into Rx_SentSMS(MessageType,PatientID,RxID,PharmacyID,UserID,NCPDP,FirstName,LastName,MobilePhone,MessageText,SentExternalID,IsSent,CreatedDate) VALUES('" + MessageType + "','" + PatientID + "','" + RxID + "','" + PharmacyID + "','1','" + GlobalVariables.PharmacyNCPDP + "','" + FirstName.Replace("'", "''").Trim() + "','" + LastName.Replace("'", "''").Trim() + "','" + PhoneNumber.Replace("'", "''").Replace("-", "").Trim() + "','" + TextMessage.Replace("'", "''").Trim() + "','" + ExternalID.Replace("'", "''").Trim() + "','" + iresult + "',getdate())");

                }
                catch
                {
                }

                // At this point iresult is "1", because every other value returned earlier, so
                // this line returns true.
                if (iresult == "1") return true; else return false;
            }
            catch (Exception ex)
            {
                // Connection or HTTP errors end here without any Rx_SentSMS row, so the per-day
                // check in the batch senders lets this patient be tried again on a later call the
                // same day.
                errormsg = "Error : \r\n\r\n" + ex.Message;
                return false;
            }
        }



        #endregion

        #region "Automation AuroMed Robot Parata"

        /// <summary>
        /// Keeps the timer enabled only while IsAutomationLive is true; the tick handler calls this
        /// after each start attempt.
        /// </summary>
        private void enableTimerForAutomation()
        {
            timer_Automation_Parata.Enabled = IsAutomationLive;
        }

        /// <summary>
        /// Runs on the background thread started by the timer tick and blocks for its whole life,
        /// accepting connections and starting one gettAutomationMessage thread per client. It ends
        /// only through an exception. Its finally block then clears AutomationStatus and
        /// lock_Automation so that a later tick can start a new listener.
        /// </summary>
        private void StartAutomationServer()
        {
            System.Net.Sockets.TcpListener TCPListenerSocket = null;
            try
            {
                try
                {
                    if (TCPListenerSocket != null)
                    {
                        TCPListenerSocket.Stop();
                        TCPListenerSocket = null;
                    }
                }
                catch
                {

                }

                // Parse throws for a malformed AutomationRecvIP, so an invalid setting ends the
                // listener before it binds.
                System.Net.IPAddress localADDR = System.Net.IPAddress.Parse(AutomationRecvIP.Trim());

                // Binds on all local interfaces at the configured port. The timer tick separately
                // checks AutomationRecvIP against what getcurrentIP returns.
                TCPListenerSocket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, AutomationRecvPortNo);
                AutomationStatus = "starting at " + AutomationRecvPortNo;
                TCPListenerSocket.Start();
                AutomationStatus = "Listening at " + AutomationRecvIP + ":" + AutomationRecvPortNo;
                // AcceptTcpClient blocks until a client connects. Each connection gets its own
                // thread, so a slow client does not hold up the next accept.
                while (true)
                {
                    System.Net.Sockets.TcpClient ClientSocket = TCPListenerSocket.AcceptTcpClient();
                    System.Threading.Thread t = new System.Threading.Thread(gettAutomationMessage);
                    t.Start(ClientSocket);


                }
            }
            catch (Exception ex)
            {
                // When the port is already in use, the "Only one usage of each socket address"
                // error is not written to the error log, so repeated start attempts do not fill
                // it.
                if (!ex.Message.ToLower().Contains("Only one usage of each socket address".ToLower()))
                {
                    Errorlog.WriteError("AutomationService", "StartAutomationServer", ex.Message, ex);
                }
            }
            finally
            {
                // Stopping the listener releases the port for the next bind. Resetting
                // lock_Automation is what lets timer_Automation_Parata_Tick get past its first
                // check again.
                if (TCPListenerSocket != null)
                {
                    TCPListenerSocket.Stop();
                    TCPListenerSocket = null;
                }
                AutomationStatus = "";
                lock_Automation = false;
            }
        }

        /// <summary>
        /// Handles one client connection on its own thread. It reads one message through
        /// ReadMessage with IsWholeXml, stores it, writes the ASCII acknowledgement back, and
        /// closes the client in the finally block whatever happens.
        /// </summary>
        private void gettAutomationMessage(object AutomationClientSocket)
        {
            string RecMessage = null;
            object lockObject = new object();


            lock (lockObject)
            {
                System.Net.Sockets.NetworkStream Networkstream = null;
                try
                {

                    Networkstream = ((System.Net.Sockets.TcpClient)AutomationClientSocket).GetStream();

                    int BuffSize = 0;
                    // The client's ReceiveBufferSize is used but capped at the 10025-byte buffer,
                    // so 65536 becomes 10025 while 8192 is kept; zero or a negative value also
                    // falls back to 10025.
                    byte[] RecBuffer = new byte[10025];
                    BuffSize = ((System.Net.Sockets.TcpClient)AutomationClientSocket).ReceiveBufferSize;
                    if (BuffSize <= 0 || BuffSize > RecBuffer.Length) BuffSize = RecBuffer.Length;
                    RecMessage = ReadMessage((System.Net.Sockets.TcpClient)AutomationClientSocket, RecBuffer, BuffSize, IsWholeXml);
                    if (RecMessage == null) { RecMessage = ""; }
                    // NUL characters are stripped before the emptiness check and before saving, so
                    // a message made only of padding gets no reply.
                    if (RecMessage.Replace("\0", "") != "")
                    {
                        string ackmessage = "";
                        SaveAutomationMessage(RecMessage.Replace("\0", ""), ref ackmessage);


                        // If SaveAutomationMessage fails before it builds the ack, ackmessage is
                        // still empty, so zero bytes are written and the connection then closes.
                        // Encoding.ASCII turns any non-ASCII character in the ack into '?'.
                        byte[] AckByBuffer = System.Text.Encoding.ASCII.GetBytes(ackmessage);
                        Networkstream.Write(AckByBuffer, 0, AckByBuffer.Length);
                        Networkstream.Flush();

                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged under AutomationService, and the finally block still
                    // closes the client.
                    if (Networkstream != null) Networkstream.Flush();
                    Errorlog.WriteError("AutomationService", "gettAutomationMessage", ex.Message, ex);
                }
                finally
                {
                    ((System.Net.Sockets.TcpClient)AutomationClientSocket).Close();
                }
            }

        }



        /// <summary>
        /// Parses the Msg_Header of the received XML and builds an ACK that echoes Msg_ID. It then
        /// inserts the raw message, the ack and the header fields into rx_automationreceivedmsg. A
        /// parse failure is logged and leaves ackmessage as the caller passed it, and no row is
        /// stored.
        /// </summary>
        private void SaveAutomationMessage(string msg, ref string ackmessage)
        {

            try
            {


                string Message_ID = "";
                string Message_Type = "";
                string Request_Type = "";
                string Message_Version = "";

                // RxIDString is never changed from "0" in this method, so every stored row has
                // RxID 0.
                string RxIDString = "0";

                System.Xml.XmlDataDocument doc = new System.Xml.XmlDataDocument();
                // A null XmlResolver stops LoadXml from fetching external resources, such as a DTD
                // that the incoming message refers to.
                doc.XmlResolver = null;

                try
                {
                    doc.LoadXml(msg);


                    XmlNodeList Msg_HeaderList;
                    XmlNode Msg_HeaderRoot;

                    Msg_HeaderList = doc.GetElementsByTagName("Msg_Header");
                    // If there is no Msg_Header element, Item(0) returns null and the loop throws
                    // a NullReferenceException, which ends up logged by the outer catch.
                    Msg_HeaderRoot = Msg_HeaderList.Item(0);
                    foreach (XmlNode Msg_HeaderNodes in Msg_HeaderRoot.ChildNodes)
                    {
                        // Child names are compared upper-cased, so <msg_id> and <MSG_ID> both
                        // match. Unknown children are ignored, and a repeated child overwrites the
                        // earlier value.
                        string Msg_HeaderNoteType = Msg_HeaderNodes.Name.ToUpper().Trim();

                        if (Msg_HeaderNoteType == "Msg_ID".ToUpper())
                        {
                            Message_ID = Msg_HeaderNodes.InnerText.Trim();

                        }
                        else if (Msg_HeaderNoteType == "MsgType".ToUpper())
                        {
                            Message_Type = Msg_HeaderNodes.InnerText.Trim();

                        }
                        else if (Msg_HeaderNoteType == "RequestType".ToUpper())
                        {
                            Request_Type = Msg_HeaderNodes.InnerText.Trim();
                        }
                        else if (Msg_HeaderNoteType == "Version".ToUpper())
                        {
                            Message_Version = Msg_HeaderNodes.InnerText.Trim();
                        }
                        else
                        {
                        }

                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The ack carries the fixed Version 6.6 whatever the incoming Version was, and it
                // echoes Msg_ID, which is empty when the header had none.
                ackmessage = "<Msg_Header> " +
                           "<Version>6.6</Version> " +
                           "<Msg_ID>" + Message_ID + "</Msg_ID> " +
                           "<MsgType>ACK</MsgType> " +
                           "</Msg_Header>";



                // Every text value has its single quotes doubled before it goes into the literals.
                // The ack is stored next to the message, so the row shows what was answered.
                string strsql = "insert into rx_automationreceivedmsg(RxID,ReceivedMsg,AckMessage,CreatedDate,Version,Msg_ID,MsgType,RequestType) " +
                "values('" + RxIDString + "','" + msg.Replace("'", "''").Trim() + "','" + ackmessage.Replace("'", "''").Trim() + "',getdate(),'" + Message_Version.Replace("'", "''").Trim() + "','" + Message_ID.Replace("'", "''").Trim() + "','" + Message_Type.Replace("'", "''").Trim() + "','" + Request_Type.Replace("'", "''").Trim() + "')";
                // The ack is already built before this insert runs. If the insert throws, the
                // error is logged but the caller still sends the ack.
                DB.ExecuteQuery(strsql);




            }
            catch (Exception ex)
            {

                Errorlog.WriteError("AutomationService", "SaveAutomationMessage", ex.Message, ex);
            }

        }

        /// <summary>
        /// Starts the listener thread when none is running. The tick returns early while
        /// lock_Automation is set or AutomationStatus is non-empty; both are cleared only when
        /// StartAutomationServer ends, or in this method's catch.
        /// </summary>
        private void timer_Automation_Parata_Tick(object sender, EventArgs e)
        {
            if (lock_Automation == true) return;
            if (AutomationStatus != "") return;
            // This is a substring test on whatever getcurrentIP returns. On a mismatch the timer
            // is switched off and the label shows it, and nothing in this method turns the timer
            // back on.
            if (getcurrentIP().Contains(AutomationRecvIP) == false)
            {
                timer_Automation_Parata.Enabled = false;
                lblAutomationParata.Text = AutomationServiceName + " : IP Not Matched ";
                return;
            }

            System.Threading.Thread PostThread = null;
            try
            {
                // The lock is set before the thread starts, so any tick that arrives while this
                // one runs returns at the first check.
                lock_Automation = true;
                if (AutomationStatus == "" && IsAutomationLive == true && AutomationRecvIP != "" && AutomationRecvPortNo != 0)
                {
                    AutomationStatus = "Starting";
                    PostThread = new System.Threading.Thread(new System.Threading.ThreadStart(StartAutomationServer));
                    // As a background thread, the blocking listener does not keep the process
                    // alive when the form exits.
                    PostThread.IsBackground = true;
                    PostThread.Start();
                }
                enableTimerForAutomation();
                // The status is set to the listening text without waiting for the bind; the
                // listener writes the same text once Start succeeds, and clears it when it ends.
                AutomationStatus = "Listening at " + AutomationRecvIP + ":" + AutomationRecvPortNo;
                lblAutomationParata.Text = "Automation" + " - " + AutomationServiceName + " : " + AutomationStatus;
            }
            catch (Exception ex)
            {
                if (PostThread != null)
                {
                    // If an exception occurs after the thread was created, it is aborted, and both
                    // flags are cleared so that a later tick retries.
                    PostThread.Abort();
                }
                AutomationStatus = "";
                lock_Automation = false;
                Errorlog.WriteError("Automation-Parata-Timer", "timer_Automation_Parata_Tick", ex.Message, ex);
            }
        }

        #endregion

        #region "Nexiptel"
        /// <summary>
        /// Keeps timer_Nexiptel enabled only while IsNexiptelLive is true.
        /// </summary>
        private void enableTimerForNexiptel()
        {
            timer_Nexiptel.Enabled = IsNexiptelLive;
        }

        /// <summary>
        /// Follows the same listener pattern as StartAutomationServer, using NexiptelRecvIP and
        /// NexiptelRecvPortNo and handing each client to gettNexiptelMessage. On exit it clears
        /// NexiptelStatus and lock_Nexiptel.
        /// </summary>
        private void StartNexiptelServer()
        {
            System.Net.Sockets.TcpListener TCPListenerSocket = null;
            try
            {
                try
                {
                    if (TCPListenerSocket != null)
                    {
                        TCPListenerSocket.Stop();
                        TCPListenerSocket = null;
                    }
                }
                catch
                {

                }

                // Parse throws for a malformed NexiptelRecvIP, so an invalid setting ends this
                // listener before it binds.
                System.Net.IPAddress localADDR = System.Net.IPAddress.Parse(NexiptelRecvIP.Trim());

                TCPListenerSocket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, NexiptelRecvPortNo);
                NexiptelStatus = "starting at " + NexiptelRecvPortNo;
                TCPListenerSocket.Start();
                NexiptelStatus = "Listening at " + NexiptelRecvIP + ":" + NexiptelRecvPortNo;

                while (true)
                {
                    System.Net.Sockets.TcpClient ClientSocket = TCPListenerSocket.AcceptTcpClient();
                    System.Threading.Thread t = new System.Threading.Thread(gettNexiptelMessage);
                    t.Start(ClientSocket);


                }
            }
            catch (Exception ex)
            {
                // As with the automation listener, the port-in-use error is left out of the error
                // log.
                if (!ex.Message.ToLower().Contains("Only one usage of each socket address".ToLower()))
                {
                    Errorlog.WriteError("NexiptelService", "StartNexiptelServer", ex.Message, ex);
                }
            }
            finally
            {
                if (TCPListenerSocket != null)
                {
                    TCPListenerSocket.Stop();
                    TCPListenerSocket = null;
                }
                NexiptelStatus = "";
                lock_Nexiptel = false;
            }
        }

        /// <summary>
        /// Handles one connection like gettAutomationMessage, but passes IsWholeJson to ReadMessage
        /// and hands the text to SaveNexiptelMessage to build the reply.
        /// </summary>
        private void gettNexiptelMessage(object NexiptelClientSocket)
        {
            string RecMessage = null;
            object lockObject = new object();


            lock (lockObject)
            {
                System.Net.Sockets.NetworkStream Networkstream = null;
                try
                {

                    Networkstream = ((System.Net.Sockets.TcpClient)NexiptelClientSocket).GetStream();

                    int BuffSize = 0;
                    BuffSize = ((System.Net.Sockets.TcpClient)NexiptelClientSocket).ReceiveBufferSize;
                    // Unlike the automation handler, the buffer here is sized from
                    // ReceiveBufferSize with no cap, so a value of 65536 gives a 65536-byte
                    // buffer.
                    byte[] RecBuffer = new byte[((System.Net.Sockets.TcpClient)NexiptelClientSocket).ReceiveBufferSize];
                    RecMessage = ReadMessage((System.Net.Sockets.TcpClient)NexiptelClientSocket, RecBuffer, BuffSize, IsWholeJson);
                    if (RecMessage == null) { RecMessage = ""; }
                    if (RecMessage.Replace("\0", "") != "")
                    {
                        string ackmessage = "";
                        SaveNexiptelMessage(RecMessage.Replace("\0", ""), ref ackmessage);

                        // The reply is encoded as ASCII, so any non-ASCII character in ackmessage
                        // is sent as '?'; an empty ack sends zero bytes before the client closes.
                        byte[] AckByBuffer = System.Text.Encoding.ASCII.GetBytes(ackmessage);
                        Networkstream.Write(AckByBuffer, 0, AckByBuffer.Length);
                        Networkstream.Flush();

                    }
                }
                catch (Exception ex)
                {
                    if (Networkstream != null) Networkstream.Flush();
                    Errorlog.WriteError("NexiptelService", "gettNexiptelMessage", ex.Message, ex);
                }
                finally
                {
                    ((System.Net.Sockets.TcpClient)NexiptelClientSocket).Close();
                }
            }

        }

        #endregion
    }
}
