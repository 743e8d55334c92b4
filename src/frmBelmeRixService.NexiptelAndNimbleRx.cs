/*
 * Answers Nexiptel phone-system requests and sends birthday messages to it, and uploads recent
 * prescription fills to NimbleRx as a CSV over SFTP. A timer tick starts the Nexiptel listener
 * thread once, using the shared lock_Nexiptel and NexiptelStatus fields to stop a second start.
 * SaveNexiptelMessage turns one incoming JSON request into a JSON reply, looks up the newest
 * matching prescription, and records the request and reply in rx_NexiptelQ.
 * SendNexiptelOutgoingMessage builds one JSON request per patient and sends each through
 * PostNexiptelRequest. UploadDataToNimbleRxServer writes the CSV, calls
 * UploadNimbleRxFileToSftpServer, and marks the uploaded rows only when the upload reports
 * success.
 */
using System;
using GarvaRen.Class;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics;


namespace GarvaRen
{
    public partial class frmBelmeRixService : Form, ServiceReference1.IHLSServiceCallback
    {
        #region NexIpTel
        /// <summary>
        /// Starts the Nexiptel listener at most once. Each tick first passes three guards: the lock
        /// flag, an empty status, and a receive IP that appears in the machine's current IP string.
        /// </summary>
        private void timer_Nexiptel_Tick(object sender, EventArgs e)
        {
            // The lock is set below and cleared only in the catch, so after one successful pass
            // every later tick returns here at once.
            if (lock_Nexiptel)
                return;
            // Any non-empty status means the listener is starting or already listening.
            if (NexiptelStatus != "")
                return;
            if (!getcurrentIP().Contains(NexiptelRecvIP))
            {
                // The timer is switched off so the mismatch text is written once, and this method
                // stops running until something enables the timer again.
                timer_Nexiptel.Enabled = false;
                lblNexiptel.Text = NexiptelServiceName + " : IP Not Matched ";
                return;
            }
            Thread ThreadStartServer = null;
            try
            {
                // The lock is set before the thread starts, so a tick that comes in while this one
                // is still running returns at the first guard.
                lock_Nexiptel = true;
                // The listener thread starts only when the service is live and both the receive IP
                // and the port are configured.
                if (NexiptelStatus == "" && IsNexiptelLive && NexiptelRecvIP != "" && NexiptelRecvPortNo != 0)
                {
                    NexiptelStatus = "Starting";
                    // As a background thread, the listener does not keep the process alive when
                    // the form closes. StartNexiptelServer runs on this thread.
                    ThreadStartServer = new Thread(StartNexiptelServer);
                    ThreadStartServer.IsBackground = true;
                    ThreadStartServer.Start();
                }
                enableTimerForNexiptel();
                // The listening text is written whether or not the branch above started a thread,
                // so a non-live setup also leaves later ticks stopped at the status check.
                NexiptelStatus = "Listening at " + NexiptelRecvIP + ":" + NexiptelRecvPortNo;
                lblNexiptel.Text = NexiptelServiceName + " : " + NexiptelStatus;
            }
            catch (Exception ex)
            {
                // On failure, the thread started above is stopped, and the status and lock are
                // cleared so that the next tick can try again.
                if (ThreadStartServer != null)
                {
                    ThreadStartServer.Abort();
                }
                NexiptelStatus = "";
                lock_Nexiptel = false;
                Errorlog.WriteError("Nexiptel" + "-Timer", "timer_Nexiptel_Parata_Tick", ex.Message, ex);
            }
        }
        /// <summary>
        /// Builds the JSON reply in ackmessage for one Nexiptel request and then stores the request
        /// and reply in rx_NexiptelQ. The three Verify types get full patient and prescription
        /// details, while RefillRxNumber and DeliverRxNumber get only a status code. Any exception
        /// outside the inner catches turns the reply into status "IE".
        /// </summary>
        private void SaveNexiptelMessage(string msg,ref string ackmessage)
        {
            // trn is declared outside the try so the outer catch can echo it. If parsing fails
            // before trn is set, the IE reply carries an empty transactionType.
            string trn = "";
            try
            {
                Newtonsoft.Json.Linq.JObject jb = Newtonsoft.Json.Linq.JObject.Parse(msg);
                // A missing key makes the indexer return null, so ToString throws. The outer catch
                // then sends an IE reply and no queue row is written.
                trn = jb["transactionType"].ToString().Trim();
                string rxnum = jb["rxNumber"].ToString().Trim();
                string sendRefillRequestToPrescriber = "";
                string callBackPhoneNumber = "";
                string callBackPhoneNumberType = "";
                string updatePhoneNumberInPatientProfile = "";
                string nte = "";
                string preference = "";
                // The note is optional, and a missing key leaves it as an empty string.
                try
                {
                    nte = jb["note"].ToString().Trim();
                }
                catch { }
                // The comparison ignores case, so "verifyrxnumber" and "VERIFYRXNUMBER" both take
                // this branch.
                if (trn.ToLower().Trim() == "VerifyRxNumber".ToLower().Trim() ||
                    trn.ToLower().Trim() == "VerifyReadyForPickup".ToLower().Trim() ||
                    trn.ToLower().Trim() == "VerifyDueForRefill".ToLower().Trim())
                {
                    // An empty rx number skips the database and is answered with status "NV".
                    if (rxnum == "")
                    {
                        ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"NV\" }";
                    }
                    else
                    {
                        // Finds the single newest rx_process row, by highest recordid, whose
                        // rxgroupid or rxsearchid equals the rx number with quotes and hyphens
                        // removed. For example, "12-345" is looked up as "12345". The left join
                        // keeps the rx row even without a patient, in which case the patient
                        // fields print as empty text.
                        DataTable dt = DB.GetData("select rx.Status,rx.due_date,rx.Refill_Exp_Date,rx.RxStatus,rx.Dispense_Status,rx.RxPrintID RxNo,rx.RecordID RxID,pt.Phone,pt.FName,pt.LName,rx.fill_date,rx.Days,rx.Refills_Display Refill,pt.Work_Phone,pt.Cell_Phone " +
                                                "from rx_process rx " +
                                                "left outer join RX_Patient pt on pt.RecordID=rx.patientid " +
                                                "where rx.recordid in (select top 1 Recordid from rx_process where (rxgroupid='" + rxnum.Replace("'", "").Replace("-", "") + "' or rxsearchid='" + rxnum.Replace("'", "").Replace("-", "") + "') order by recordid desc)");
                        // No matching row produces status "NF".
                        if (dt.Rows.Count > 0)
                        {
                            string status = "OK";
                            try
                            {
                                // The first matching test sets the status. For example, a fill 20
                                // days ago with a due date 3 days ahead gives 20 > 14 and -3 < 0,
                                // so the result is "TS". A due date 6 days past gives 6 > 4, so
                                // the result is "OK". Dispense_Status codes are checked only when
                                // neither date test matches, and Refill is checked only after
                                // those codes.
                                if (dt.Rows[0]["Status"].ToString().Trim() == "0")
                                    status = "EX";
                                else if (dt.Rows[0]["RxStatus"].ToString().Trim() == "6")
                                    status = "H";
                                else if ((DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["fill_date"].ToString().Trim()).Date).TotalDays > 14 && (DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["due_date"].ToString().Trim()).Date).TotalDays < 0)
                                {
                                    status = "TS";
                                }
                                else if ((DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["due_date"].ToString().Trim()).Date).TotalDays > 4)
                                {
                                    status = "OK";
                                }
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "1")
                                    status = "AP";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "2")
                                    status = "RP";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "3")
                                    status = "AD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "4")
                                    status = "RD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "5")
                                    status = "RD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "9")
                                    status = "OD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "10")
                                    status = "RM";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "11")
                                    status = "AM";
                                else if (dt.Rows[0]["Refill"].ToString().Trim() == "" || dt.Rows[0]["Refill"].ToString().Trim() == "0")
                                    status = "ZR";
                                else if (!ClsGeneral.IsNumeric(dt.Rows[0]["Refill"].ToString().Trim()))
                                    status = "ZR";
                                else if (Convert.ToDouble(dt.Rows[0]["Refill"].ToString().Trim()) <= 0)
                                    status = "ZR";
                                else
                                {
                                    // Refills remain at this point, so only the expiry date
                                    // decides between "EX" (expiry before today) and "IP".
                                    if (Convert.ToDateTime(dt.Rows[0]["Refill_Exp_Date"].ToString().Trim()).Date < DateTime.Now.Date)
                                    {
                                        status = "EX";
                                    }
                                    else
                                        status = "IP";
                                }
                            }
                            catch { status = "IE"; }
                            // Names are lowercased, and hyphens are stripped from all three phone
                            // numbers. The fill_date conversion here sits outside the inner try,
                            // so a fill_date that does not convert sends the whole reply to the
                            // outer catch as "IE", and no queue row is written.
                            ackmessage = "{ \"transactionType\": \"" + trn + "\", \"phoneNumber\": \"" + dt.Rows[0]["Phone"].ToString().Replace("-", "").Trim() + "\", \"firstName\": \"" + dt.Rows[0]["FName"].ToString().ToLower().Trim() + "\", \"lastName\": \"" + dt.Rows[0]["LName"].ToString().ToLower().Trim() + "\", \"lastPrescriptionFillDate\": \"" + Convert.ToDateTime(dt.Rows[0]["fill_date"].ToString().Trim()).ToString("yyyyMMdd") + "\", \"supplyDays\": " + dt.Rows[0]["Days"].ToString().Trim() + ", \"status\": \"" + status + "\", \"numberOfRefillsAvailable\": " + dt.Rows[0]["Refill"].ToString().Trim() + ", \"rxNumber\": \"" + dt.Rows[0]["RxNo"].ToString().Trim() + "\", \"oldRxNumber\": \"\",  \"canDeliver\": true, \"preferredLanguage\": \"ENG\",  \"messagingPreference\": \"CALL\",   \"homePhoneNumber\": \"\", \"mobilePhoneNumber\": \"" + dt.Rows[0]["Cell_Phone"].ToString().Replace("-", "").Trim() + "\", \"workPhoneNumber\": \"" + dt.Rows[0]["Work_Phone"].ToString().Replace("-", "").Trim() + "\" }";
                        }
                        else
                        {
                            ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"NF\" }";
                        }
                    }
                }
                else if (trn.ToLower().Trim() == "RefillRxNumber".ToLower().Trim())
                {
                    // These keys are read in order, and one catch covers all four. A missing key
                    // leaves that field and every field after it empty.
                    try
                    {
                        sendRefillRequestToPrescriber = jb["sendRefillRequestToPrescriber"].ToString().Trim();
                        callBackPhoneNumber = jb["callBackPhoneNumber"].ToString().Trim();
                        callBackPhoneNumberType = jb["callBackPhoneNumberType"].ToString().Trim();
                        updatePhoneNumberInPatientProfile = jb["updatePhoneNumberInPatientProfile"].ToString().Trim();
                    }
                    catch { }
                    if (rxnum == "")
                    {
                        ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"NV\" }";
                    }
                    else
                    {
                        string status = "OK";
                        // This is the same newest-record lookup as the Verify branch, so the
                        // status codes keep the same meaning.
                        DataTable dt = DB.GetData("select rx.Status,rx.due_date,rx.Refill_Exp_Date,rx.RxStatus,rx.Dispense_Status,rx.RxPrintID RxNo,rx.RecordID RxID,pt.Phone,pt.FName,pt.LName,rx.fill_date,rx.Days,rx.Refills_Display Refill,pt.Work_Phone,pt.Cell_Phone " +
                                                "from rx_process rx " +
                                                "left outer join RX_Patient pt on pt.RecordID=rx.patientid " +
                                                "where rx.recordid in (select top 1 Recordid from rx_process where (rxgroupid='" + rxnum.Replace("'", "").Replace("-", "") + "' or rxsearchid='" + rxnum.Replace("'", "").Replace("-", "") + "') order by recordid desc)");
                        if (dt.Rows.Count > 0)
                        {
                            try
                            {
                                if (dt.Rows[0]["Status"].ToString().Trim() == "0")
                                    status = "EX";
                                else if (dt.Rows[0]["RxStatus"].ToString().Trim() == "6")
                                    status = "H";
                                else if ((DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["fill_date"].ToString().Trim()).Date).TotalDays > 14 && (DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["due_date"].ToString().Trim()).Date).TotalDays < 0)
                                {
                                    status = "TS";
                                }
                                else if ((DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["due_date"].ToString().Trim()).Date).TotalDays > 4)
                                {
                                    status = "OK";
                                }
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "1")
                                    status = "AP";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "2")
                                    status = "RP";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "3")
                                    status = "AD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "4")
                                    status = "RD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "5")
                                    status = "RD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "9")
                                    status = "OD";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "10")
                                    status = "RM";
                                else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "11")
                                    status = "AM";
                                else if (dt.Rows[0]["Refill"].ToString().Trim() == "" || dt.Rows[0]["Refill"].ToString().Trim() == "0")
                                    status = "ZR";
                                else if (!ClsGeneral.IsNumeric(dt.Rows[0]["Refill"].ToString().Trim()))
                                    status = "ZR";
                                else if (Convert.ToDouble(dt.Rows[0]["Refill"].ToString().Trim()) <= 0)
                                    status = "ZR";
                                else
                                {
                                    if (Convert.ToDateTime(dt.Rows[0]["Refill_Exp_Date"].ToString().Trim()).Date < DateTime.Now.Date)
                                    {
                                        status = "EX";
                                    }
                                    else
                                        status = "IP";
                                }
                            }
                            catch { status = "IE"; }
                            // Refill requests get only the transaction type and status, not the
                            // patient details.
                            ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"" + status + "\" }";
                        }
                        else
                        {
                            ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"NF\" }";
                        }
                    }
                    // "Pickup" is stored as this request's preference. A later DeliverRxNumber for
                    // the same rx number rewrites it.
                    preference = "Pickup";
                }
                else if (trn.ToLower().Trim() == "DeliverRxNumber".ToLower().Trim())
                {
                    // Unlike the two branches above, this status cascade has no inner try. A date
                    // that does not convert therefore gives an outer-catch "IE" reply, and both
                    // the preference update and the queue insert are skipped.
                    if (rxnum == "")
                    {
                        ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"NV\" }";
                    }
                    else
                    {
                        // This is the same lookup as the other branches, with the rx number
                        // stripped of quotes and hyphens.
                        DataTable dt = DB.GetData("select rx.Status,rx.due_date,rx.Refill_Exp_Date,rx.RxStatus,rx.Dispense_Status,rx.RxPrintID RxNo,rx.RecordID RxID,pt.Phone,pt.FName,pt.LName,rx.fill_date,rx.Days,rx.Refills_Display Refill,pt.Work_Phone,pt.Cell_Phone " +
                                                "from rx_process rx " +
                                                "left outer join RX_Patient pt on pt.RecordID=rx.patientid " +
                                                "where rx.recordid in (select top 1 Recordid from rx_process where (rxgroupid='" + rxnum.Replace("'", "").Replace("-", "") + "' or rxsearchid='" + rxnum.Replace("'", "").Replace("-", "") + "') order by recordid desc)");
                        if (dt.Rows.Count > 0)
                        {
                            string status = "OK";
                            if (dt.Rows[0]["Status"].ToString().Trim() == "0")
                                status = "EX";
                            else if (dt.Rows[0]["RxStatus"].ToString().Trim() == "6")
                                status = "H";
                            else if ((DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["fill_date"].ToString().Trim()).Date).TotalDays > 14 && (DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["due_date"].ToString().Trim()).Date).TotalDays < 0)
                            {
                                status = "TS";
                            }
                            else if ((DateTime.Now.Date - Convert.ToDateTime(dt.Rows[0]["due_date"].ToString().Trim()).Date).TotalDays > 4)
                            {
                                status = "OK";
                            }
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "1")
                                status = "AP";
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "2")
                                status = "RP";
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "3")
                                status = "AD";
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "4")
                                status = "RD";
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "5")
                                status = "RD";
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "9")
                                status = "OD";
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "10")
                                status = "RM";
                            else if (dt.Rows[0]["Dispense_Status"].ToString().Trim() == "11")
                                status = "AM";
                            else if (dt.Rows[0]["Refill"].ToString().Trim() == "" || dt.Rows[0]["Refill"].ToString().Trim() == "0")
                                status = "ZR";
                            else if (!ClsGeneral.IsNumeric(dt.Rows[0]["Refill"].ToString().Trim()))
                                status = "ZR";
                            else if (Convert.ToDouble(dt.Rows[0]["Refill"].ToString().Trim()) <= 0)
                                status = "ZR";
                            else
                            {
                                if (Convert.ToDateTime(dt.Rows[0]["Refill_Exp_Date"].ToString().Trim()).Date < DateTime.Now.Date)
                                {
                                    status = "EX";
                                }
                                else
                                    status = "IP";
                            }
                            // Only the transaction type and status are returned, as in the refill
                            // branch.
                            ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"" + status + "\" }";
                        }
                        else
                        {
                            ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"NF\" }";
                        }
                    }
                    preference = "Deliver";
                    try
                    {
                        // Marks earlier refill rows for the same rx number as Deliver. The number
                        // here has only quotes removed, not hyphens, which matches how the insert
                        // below stores rxNumber. A failure is ignored so the reply is still sent.
                        DB.ExecuteQuery("update rx_NexiptelQ set Preference='Deliver' where transactionType='RefillRxNumber' and rxNumber='" + rxnum.Replace("'", "") + "'");
                    }
                    catch { }
                }
                else
                    ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"Invalid Request\" }";

                // Every request that reaches this point is recorded, including unknown types,
                // which get an empty preference. A failed insert is logged but leaves the reply
                // unchanged.
                try
                {
                    // Single quotes are removed from the request fields but doubled in the
                    // response, so a reply holding a name like O'Neil is stored with its quote
                    // intact inside the SQL literal.
                    string insert_Q = "insert into rx_NexiptelQ(Preference,Notes,transactionType,rxNumber,sendRefillRequestToPrescriber,callBackPhoneNumber,callBackPhoneNumberType,updatePhoneNumberInPatientProfile,Request,Response,CreatedDate) values('" +
                                        preference + "','" + nte.Replace("'", "") + "','" + trn.Replace("'", "") + "','" + rxnum.Replace("'", "") + "','" + sendRefillRequestToPrescriber.Replace("'", "") + "','" + callBackPhoneNumber.Replace("'", "") + "','" + callBackPhoneNumberType.Replace("'", "") + "','" + updatePhoneNumberInPatientProfile.Replace("'", "") + "','" + msg.Replace("'", "") + "','" + ackmessage.Replace("'", "''") + "',getdate())";
                    DB.ExecuteQuery(insert_Q);
                }
                catch (Exception ex)
                {
                    Errorlog.WriteError("NexiptelService", "SaveNexiptelMessage", ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                // This replaces any reply built so far, so a failure after a branch has finished
                // still answers "IE".
                ackmessage = "{ \"transactionType\": \"" + trn + "\", \"status\": \"IE\" }";
                Errorlog.WriteError("NexiptelService", "SaveNexiptelMessage" + "  - " + msg, ex.Message, ex);
            }
        }
        /// <summary>
        /// BirthdayWish
        /// </summary>
        public void SendNexiptelOutgoingMessage(string MsgType)
        {
            // Sends outgoing Nexiptel messages using the first row of Rx_NexiptelSetting. It stops
            // quietly if that row is missing, not active ("1"), or has no apiKey or URL. Only the
            // BirthdayWish type does any work, and every failure is swallowed.
            try
            {
                DataTable dt = DB.GetData("select * from Rx_NexiptelSetting");
                if (dt.Rows.Count <= 0)
                    return;
                if (dt.Rows[0]["Active"].ToString().Trim() != "1")
                    return;
                if (dt.Rows[0]["apiKey"].ToString().Trim() == "")
                    return;
                if (dt.Rows[0]["Url"].ToString().Trim() == "")
                    return;
                string apikey = dt.Rows[0]["apiKey"].ToString().Trim();
                string url = dt.Rows[0]["Url"].ToString().Trim();
                string jsonRequest = "";
                // The incoming type is lowercased and compared with the lowercase literal, so case
                // is ignored. Every other value sends nothing.
                if (MsgType.ToLower().Trim() == "BirthdayWish".ToLower())
                {
                    // Selects active patients flagged for NexIpTel who have a non-empty phone
                    // after hyphen removal and whose birth day and month match today's date on the
                    // database server.
                    DataTable dtpatients = DB.GetData("select RecordID,LName,FName,Pname,replace(phone,'-','') Phone,SMS,dob,day(dob),month(dob) from RX_Patient where isnull(NexIpTel,0)=1 and ISNULL(status,0)=1 and replace(phone,'-','')!='' and day(dob)=day(GETDATE()) and month(dob)=month(GETDATE()) order by PName");
                    if (dtpatients.Rows.Count > 0)
                    {
                        string pid = "";
                        string p_lname = "";
                        string p_fname = "";
                        string p_phone = "";
                        // Each patient gets a separate request with its own catch, so one bad row
                        // does not stop the rest.
                        foreach (DataRow dr in dtpatients.Rows)
                        {
                            try
                            {
                                // The request is cleared for each patient so a failed build never
                                // resends the previous patient's JSON.
                                jsonRequest = "";
                                pid = dr["RecordID"].ToString().Trim();
                                p_lname = dr["LName"].ToString().ToLower().Trim();
                                p_fname = dr["FName"].ToString().ToLower().Trim();
                                p_phone = dr["Phone"].ToString().Trim().Replace("-", "");


                                // One request carrying a single-element outgoingRequests array.
                                // Names are lowercased, and lastPrescriptionFillDate holds today's
                                // date in yyyyMMdd form.
                                jsonRequest = "{ \"apiKey\": \"" + apikey + "\", \"outgoingRequests\": [ { \"transactionType\": \"BirthdayWish\", \"phoneNumber\": \"" + p_phone + "\",  \"firstName\": \"" + p_fname + "\", \"lastName\": \"" + p_lname + "\", \"preferredLanguage\": \"ENG\",   \"lastPrescriptionFillDate\": \"" + DateTime.Now.ToString("yyyyMMdd") + "\"} ] }";
                                PostNexiptelRequest(jsonRequest, url);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Posts the JSON to the given URL through the PostjsonRequest method of the generated
        /// web-service client. Exceptions are dropped, so the caller never learns whether the post
        /// succeeded.
        /// </summary>
        private void PostNexiptelRequest(string jsonString,string Url)
        {
            try
            {
                GarvaRen.SureScriptWebRef.SurescriptsWebService service = new GarvaRen.SureScriptWebRef.SurescriptsWebService();                
                service.PostjsonRequest(Url, jsonString);
            }
            catch (Exception ex)
            {

            }
        }
        #endregion


        /// <summary>
        /// Exports the prescriptions not yet sent to NimbleRx as a CSV, uploads it by SFTP, and
        /// sets the NimbleRx flag on the uploaded rows only if the upload succeeds. Results and
        /// errors go to Rx_DailyActivityLog rather than being thrown.
        /// </summary>
        private void UploadDataToNimbleRxServer()
        {
            try
            {
                DataTable dt = DB.GetData("select * from NimbleRx_setting");
                if (dt.Rows.Count <= 0) return;
                // Nothing is exported unless the first settings row has islive equal to "1".
                if (dt.Rows[0]["islive"].ToString().Trim() != "1") return;
                Cursor.Current = Cursors.WaitCursor;
                string rxSearchIds = "";
                // Selects filled rx rows whose patient has opted into NimbleRx and which are not
                // yet flagged as uploaded. Each row must have one of the listed RxStatus values,
                // status 1, and a fill date (time removed) from 200 days ago through tomorrow.
                // Rows come newest fill first, and the column aliases become the CSV header.
                DataTable dtRx = DB.GetData("select rx.RxGroupID RxNumber,dr.Drug_Name DrugName,dr.NDC_ProductID NDC,rx.Written_Date DateWritten,rx.refills RefillAuthorized,rx.Orderedqty QuantityWritten, rx.RxRefillID FillNumber," +
                        " rx.Fill_Date FillDate,rx.QtyFilled FillQuantity,rx.Days DaysSupply ,case rx.InsurancePlanId when 0 then rx.total " +
                        " else rx.copay end Copay, pt.RecordID PatientID,pt.FName PatientFirstName,pt.Lname PatientLastName,pt.DOB PatientDateofBirth,pt.Phone PatientPhoneNumber, " +
                        " pt.Address + ' ' + pt.AddressLine2 PatientAddressStreet,pt.city PatientAddressCity,m1.code PatientAddressState,pt.Zip PatientAddressZip, " +
                        " pr.NPI PrescriberNPI,pr.Fname PrescriberFirstName,pr.Lname PrescriberLastName,pr.office_phone PrescriberPhoneNumber, " +
                        " rx.QtyRem QuantityRemaining,rx.refills_display RefillsRemaining,rx.SigInfo Directions, case rx.InsurancePlanId when 0 then rx.total else rx.RxTotal  end RetailPrice, " +
                        " case rx.InsurancePlanId when 0 then '0.00' else rx.ApprovedByIns end InsurancePayment,pt.Cell_Phone PatientCellPhone, rxs.status RxStatus," +
                        " dis.Status DispenseStatus,case pt.sms when 1 then 'Yes' else 'No' end as TextMsg from rx_process rx " +
                        " left outer join RX_Patient pt on pt.RecordID=rx.PatientID left outer join RX_Prescriber pr on pr.RecordID=rx.PrescriberID " +
                        " left outer join Rx_Drug dr on dr.RecordID=rx.DrugID " +                        
                        " left join rx_master m1 on m1.recordid=pt.state " +
                        " left join mrxstatus rxs on rxs.id=rx.rxstatus " +
                        " left join mRxDeliveryStatus dis on dis.id=rx.Dispense_Status " +
                        " where rx.Recordid in ( " +
                        " select ac.RecordID from RX_Process ac left join rx_patient pt on pt.RecordID=ac.PatientID  where isnull(pt.NimbleRx,0)=1 and isnull(ac.nimblerx,0)!=1 and ac.RxStatus in (1,3,5,8,9,10,13,6) and ISNULL(ac.status, 0) = 1 " +
                        " and CONVERT(datetime,convert(varchar(20),Fill_Date,101)) between convert(datetime,'" + DateTime.Now.AddDays(-200).ToString("MM/dd/yyyy") + "') and convert(datetime,'" + DateTime.Now.AddDays(+1).ToString("MM/dd/yyyy") + "')) order by rx.Fill_Date desc");
                if (dtRx.Rows.Count > 0)
                {
                    string delimiter = ",";
                    // Build header string
                    List<string> tableText = new List<string>();
                    // i counts columns within a line so the last column ends with "\r" instead of
                    // the delimiter.
                    int i = 0;
                    // The header row lists the column aliases, each wrapped in double quotes.
                    foreach (var headerColumn in dtRx.Columns)
                    {
#pragma warning disable CA1508 // Avoid dead conditional code
                        DataColumn dc = (DataColumn)headerColumn;
#pragma warning restore CA1508 // Avoid dead conditional code
                        try
                        {
                            i++;
                            if (i == dtRx.Columns.Count)
                                tableText.Add("\"" + dc + "\"" + "\r");
                            else
                                tableText.Add("\"" + dc + "\"" + delimiter);
                        }
                        catch { }
                    }
                    // Build rows
                    i = 0;
                    // r counts the data rows processed, and that count is reported in the success
                    // log entry.
                    int r = 0;
                    foreach (DataRow dr in dtRx.Rows)
                    {
                        try
                        {

                            i = 0;
                            r++;
                            foreach (var rowColumn in dtRx.Columns)
                            {
#pragma warning disable CA1508 // Avoid dead conditional code
                                DataColumn dc = (DataColumn)rowColumn;
#pragma warning restore CA1508 // Avoid dead conditional code
                                try
                                {
                                    i++;
                                    // Each value is written in its ToString form inside double
                                    // quotes, so a DBNull becomes "".
                                    if (i == dtRx.Columns.Count)
                                        tableText.Add("\"" + dr[dc].ToString() + "\"" + "\r");
                                    else
                                        tableText.Add("\"" + dr[dc].ToString() + "\"" + delimiter);
                                }
                                catch
                                {
                                }
                            }
                            // Builds a comma-separated list of RxNumber and FillNumber joined with
                            // no separator. For example, RxNumber "1001" with FillNumber "2" gives
                            // "10012". Each entry is later matched against RxSearchID.
                            if (rxSearchIds.Trim() == "")
                                rxSearchIds = dr["RxNumber"].ToString().Trim() + dr["FillNumber"].ToString().Trim();
                            else
                                rxSearchIds = rxSearchIds + "," + dr["RxNumber"].ToString().Trim() + dr["FillNumber"].ToString().Trim();
                        }
                        catch
                        {
                        }
                    }
                    // Build string
                    StringBuilder sbBuildString = new StringBuilder();
                    // The pieces already hold their delimiters and line endings, so they are
                    // appended as they are.
                    foreach (string text in tableText)
                    {
                        sbBuildString.Append(text);
                    }

                    string csv = sbBuildString.ToString();
                    string folderPath = "C:\\BelmeRix\\NimbleRx";
                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);
                    DirectoryInfo dr1 = new DirectoryInfo(folderPath);
                    // Every existing file in the folder is deleted first, so the folder holds only
                    // the file about to be written. Files that cannot be deleted are left in
                    // place.
                    foreach (FileInfo fi1 in dr1.GetFiles())
                    {
                        try
                        {
                            fi1.Delete();
                        }
                        catch { }
                    }
                    if (csv.Trim() != "")
                    {
                        // The name is the pharmacy name with spaces changed to underscores, then
                        // the current date as MMddyyyy and the time as hhmmss. "hh" is a 12-hour
                        // value.
                        string fileName = GlobalData.GlobalVariables.PharmacyName.Trim().Replace(" ","_") + "_" + GlobalData.GlobalVariables.CurrentDate.ToString("MMddyyyy") + "_" + GlobalData.GlobalVariables.CurrentDate.ToString("hhmmss") + ".csv";
                        File.WriteAllText(folderPath + "\\" + fileName, csv);
                        // The upload's true or false result alone decides whether the rows get
                        // flagged below.
                        bool IsUploadNimbleRxFileToSftpServer = UploadNimbleRxFileToSftpServer(folderPath, fileName);
                        if (IsUploadNimbleRxFileToSftpServer)
                        {
                            // DB.GetData is used here to run the insert statement.
                            DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','Total "+r+" Rxs Uploaded to NimbleRx Server Successfully.')");

                            try
                            {
                                // Each listed id sets the NimbleRx flag on its RxSearchID match,
                                // so those rows drop out of the next export's query. Empty entries
                                // are skipped, and each update fails on its own.
                                foreach (string rxSearchId in rxSearchIds.Split(','))
                                {
                                    try
                                    {
                                        if (rxSearchId.Trim() == "")
                                            continue;
                                        DB.GetData("update RX_Process set NimbleRx=1 where RxSearchID='" + (rxSearchId.Trim()) + "'");
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                        else
                        {
                            // On failure the rows stay unflagged, so the same prescriptions are
                            // exported again on the next run.
                            DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','File Upload to NimbleRx Server Failed.')");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Single quotes in the message are doubled so it fits inside the SQL literal.
                DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','" + ex.Message.Replace("'", "''").Trim() + "')");
            }
            finally
            {
                // The wait cursor set above is reset even when the method returns early or an
                // exception is caught.
                Cursor.Current = Cursors.Arrow;
            }
        }
        /// <summary>
        /// Uploads one file to the NimbleRx SFTP host by running winscp.com with a script fed
        /// through standard input. Returns true only when the process exits with code 0 or 1.
        /// Missing settings, a missing WinSCP folder, or any exception return false.
        /// </summary>
        private bool UploadNimbleRxFileToSftpServer(string folderPath, string FileName)
        {
            try
            {
                // Settings are read again here, and the upload also requires the SFTP host, login
                // and password to be non-empty.
                DataTable dt = DB.GetData("select * from NimbleRx_setting");
                if (dt.Rows.Count <= 0)
                {
                    return false;
                }
                if (dt.Rows[0]["islive"].ToString().Trim() != "1")
                {
                    return false;
                }
                if (dt.Rows[0]["SFTPUrl"].ToString().Trim() == "")
                {
                    return false;
                }
                if (dt.Rows[0]["SFTPLogin"].ToString().Trim() == "")
                {
                    return false;
                }
                if (dt.Rows[0]["SFTPPassword"].ToString().Trim() == "")
                {
                    return false;
                }
                // The config key is looked up in upper case, as "WINSCPEXEPATH".
                string winscpFolder = ClsConfig.ConfigList["WinSCPExePath".ToUpper()].ToString();
                if (!Directory.Exists(winscpFolder))
                {
                    // A missing WinSCP folder is written to the error log and ends the upload.
                    Errorlog.WriteError("GarvaRen", "UploadNimbleRxFileToSftpServer", "WinSCP does not exist at " + winscpFolder + "\r\nPlease download at http://winscp.net/eng/download.php.");
                    return false;
                }
                if (!Directory.Exists(winscpFolder))
                {
                    winscpFolder = "C:\\BelmeRix\\winscp554";
                }
                if (!Directory.Exists(winscpFolder))
                {
                    return false;
                }

                Process p = new Process();
                p.StartInfo.FileName = winscpFolder + "\\" + "winscp.com";
                // WinSCP writes its log to a file named the same as the uploaded CSV.
                p.StartInfo.Arguments = "/log=" + FileName;
                p.StartInfo.UseShellExecute = false;
                // Redirected input carries the WinSCP commands, and redirected output is captured
                // for the failure log.
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                // Batch mode with confirmations off keeps WinSCP from waiting on prompts that
                // nobody can answer.
                p.StandardInput.WriteLine("option batch on");
                p.StandardInput.WriteLine("option confirm off");
                // The login and password are URL-escaped so characters such as '@' or ':' do not
                // break the sftp URL. The port is fixed at 22.
                p.StandardInput.WriteLine("open sftp://" + Uri.EscapeDataString(dt.Rows[0]["SFTPLogin"].ToString().Trim()) + ":" + Uri.EscapeDataString(dt.Rows[0]["SFTPPassword"].ToString().Trim()) + "@" + dt.Rows[0]["SFTPUrl"].ToString().Trim() + ":22");
                p.StandardInput.WriteLine("put " + folderPath + "\\" + FileName);
                // Closing standard input ends the script, which lets WinSCP finish and exit.
                p.StandardInput.Close();
                // Output is read to the end before WaitForExit so a full output pipe cannot stall
                // the child process while this thread waits.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                string outputerr = p.ExitCode.ToString().Trim();
                // Exit codes 0 and 1 both count as success. Any other code logs the WinSCP output
                // together with the code.
                if (outputerr == "0" || outputerr == "1")
                {
                    return true;
                }
                else
                {
                    DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','" + output.Replace("'", "''").Trim() + "\r\n " + outputerr.Replace("'", "''").Trim() + "')");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Resets the form's own cursor before logging the exception message with its
                // quotes doubled.
                this.Cursor = System.Windows.Forms.Cursors.Arrow;
                DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('GarvaRen','" + ex.Message.Replace("'", "''").Trim() + "')");
                return false;
            }

        }
        /// <summary>
        /// Enables the Vivid timer when IsVividLive is true and disables it when it is false.
        /// </summary>
        private void enableTimerForVivid()
        {
            timer_Vivid_Parata.Enabled = IsVividLive;
        }
    }
}
