/*
 * Builds a daily report of controlled-substance prescriptions, uploads it to a prescription
 * monitoring program over FTP or SFTP, and sends birthday text messages to patients.
 * UploadPDMPReport first copies the first non-deleted pharmacy row into the shared GlobalData
 * variables, whose pharmacy name later signs every email. It then reads settings from
 * RX_Miscellaneous and RX_PhrmRxProsessing, and stops with an email and log entries when the host,
 * user name, password or upload folder is blank. Next it archives and empties the local report
 * folder, collects the matching prescription record IDs, and has PMBProcess.GenerateRequest write
 * the file. Upload_FTP_PdmpReport or UploadSFTPPdmpReport then sends that file, chosen by
 * PDMPUploadMethod, and the result is mailed. sentPatientDOBMessage uses the DOBSentStart flag and
 * the Rx_SentSMS table so the same patient is not texted twice on one day.
 */
using System;
using GarvaRen.Class;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.ServiceModel;
using GarvaRen.ServiceReference1;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Security;
using System.Net.Mail;
using System.Net;
using IVR;
using System.Linq;
using Newtonsoft.Json;
using Amazon;
using HLS.PMP;

namespace GarvaRen
{
    public partial class frmBelmeRixService : Form, IHLSServiceCallback
    {

        #region Uploading PDMP

        /// <summary>
        /// With ismissing false, the report covers controlled prescriptions filled from CurrentDate
        /// minus one day through CurrentDate. With ismissing true, it covers the last 90 days,
        /// admits rxstatus 13, and leaves out any Recordid already present in rx_pmpprocess. All
        /// exceptions end in the outer catch, so callers never see a throw.
        /// </summary>
        public void UploadPDMPReport(bool ismissing)
        {
            try
            {
                #region Store PharmacyList
                // Only row 0 of the pharmacy query is used. Any failure here is swallowed, so the
                // upload still goes ahead with whatever the globals held before.
                DataTable dtpharmtemp;
                try
                {
                    // Pharmacies with status 2 are excluded. The state join supplies both the
                    // state description and its code, and the combined Address column is built as
                    // "address , city  , code-zip".
                    dtpharmtemp = DB.GetData("select  isnull(IsLockLandalor,0) IsLockLandalor,p.RecordID,[Name] PharmacyName,p.NPI phnpi , p.Address phaddress,isnull(m.description,'') state,isnull(m.Code,'') phstate,isnull(p.city,'') phcity ,EzMarFacilityID,p.Name,zip,(p.Address + ' , ' + p.City + '  , ' + isnull(m.Code,'') + '-' + P.Zip) as Address,p.Phone PhPhone,p.Fax PhFax ,p.NCPDP,'Ph #  '+dbo.FormatPhoneNumber(p.Phone)+'   Fax #  '+dbo.FormatPhoneNumber(p.Fax) as 'Phone',DEA from rx_pharmacy p left join rx_master m on m.recordid = p.state where p.status != 2");
                    if (dtpharmtemp.Rows.Count > 0)
                    {
                        GlobalData.GlobalVariables.IsVelreVexPrint = "1";
                        GlobalData.GlobalVariables.PharmacyRID = dtpharmtemp.Rows[0]["RecordID"].ToString();
                        GlobalData.GlobalVariables.PharmacyDEA = dtpharmtemp.Rows[0]["DEA"].ToString();
                        GlobalData.GlobalVariables.PHNPI = dtpharmtemp.Rows[0]["phnpi"].ToString();
                        GlobalData.GlobalVariables.PharmacyName = dtpharmtemp.Rows[0]["Name"].ToString().ToUpper();
                        GlobalData.GlobalVariables.PharmacyCode = dtpharmtemp.Rows[0]["EzMarFacilityID"].ToString();
                        // Runs of blank lines are collapsed from five CRLFs down to two, and each
                        // double space becomes one in a single pass. For example, four CRLFs
                        // become one CRLF, while three spaces end up as two, because Replace does
                        // not rescan its own output.
                        GlobalData.GlobalVariables.PharmacyAddress = dtpharmtemp.Rows[0]["Address"].ToString().Replace("\r\n\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n", "\r\n").Replace("  ", " ").Trim();
                        GlobalData.GlobalVariables.PharmacyNCPDP = dtpharmtemp.Rows[0]["NCPDP"].ToString();
                        GlobalData.GlobalVariables.PharmacyPhone = dtpharmtemp.Rows[0]["Phone"].ToString();

                        GlobalData.GlobalVariables.PhPhone = dtpharmtemp.Rows[0]["PhPhone"].ToString();
                        GlobalData.GlobalVariables.PhFax = dtpharmtemp.Rows[0]["PhFax"].ToString();
                        GlobalData.GlobalVariables.PhZip = dtpharmtemp.Rows[0]["zip"].ToString();
                        GlobalData.GlobalVariables.PhState = dtpharmtemp.Rows[0]["PhState"].ToString();
                        GlobalData.GlobalVariables.PhStateName = dtpharmtemp.Rows[0]["state"].ToString();
                        GlobalData.GlobalVariables.PhCity = dtpharmtemp.Rows[0]["PhCity"].ToString();
                        GlobalData.GlobalVariables.PhAddress = dtpharmtemp.Rows[0]["PhAddress"].ToString().Replace("\r\n\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n", "\r\n").Replace("  ", " ").Trim();
                    }
                }
                catch { }
                #endregion


                // The first RX_Miscellaneous row holds the SMTP settings, the CC list and the
                // PdmpUploadAutoService switch. CurrentDate is the server date formatted with
                // style 101 (mm/dd/yyyy) and is shown in the success email.
                DataTable dtRxSetting = DB.GetData("select top 1 convert(varchar,getdate(),101) as CurrentDate,* from RX_Miscellaneous");
                if (dtRxSetting.Rows.Count == 0) return;
                // The automatic upload runs only when the switch is exactly "1". Any other value,
                // including blank, ends the method silently.
                if (dtRxSetting.Rows[0]["PdmpUploadAutoService"].ToString() != "1") return;


                // This object is used only for SendMail. It is built from the DBConfig
                // configuration entry after that entry passes through DecodePassword.
                var pmpMail = new HLS.PMP.ClsGeneral(ClsGeneral.DecodePassword(ClsConfig.ConfigList["DBConfig".ToUpper()].ToString()));

                // The first RX_PhrmRxProsessing row supplies the upload host, port, credentials,
                // remote folder, upload method, report version and the PMPEmail recipient. The
                // same DataTable is later handed to the upload methods.
                var dtPhrm = DB.GetData("Select top 1 convert(varchar,getdate(),112) as Date,* from RX_PhrmRxProsessing");
                if (dtPhrm.Rows.Count == 0) return;

                #region check Ftp url,username and password
                // Each settings check follows the same order: try to email PMPEmail (a mail
                // failure is swallowed), then add a Rx_DailyActivityLog row under the
                // AutoRefillLog type, write the error log, and return before any file is touched.
                if (dtPhrm.Rows[0]["PMPFTPURL"] == null || dtPhrm.Rows[0]["PMPFTPURL"] == DBNull.Value || dtPhrm.Rows[0]["PMPFTPURL"].ToString().Trim() == "")
                {
                    try
                    {
                        string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Upload Failed.<br/>Since Invalid PDMP URL saved in BelmeRix Rx Setting's<br/><br/>Date :" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;
                        pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Upload Failed", "support@vendor-support.example", dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");
                    }
                    catch { }
                    DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','Automatic PDMP Report Upload Failed.Since Invalid PDMP URL saved in BelmeRix Rx Setting')");
                    Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "Automatic PDMP Report Upload Failed.Since Invalid PDMP URL saved in BelmeRix Rx Setting.");
                    return;
                }
                #endregion

                #region Check PDMPVersion
                // A blank report version defaults to "4.2". The change is made only on the
                // in-memory row, and nothing here writes it back to the table.
                if (dtPhrm.Rows[0]["PDMPVersion"] == null || dtPhrm.Rows[0]["PDMPVersion"] == DBNull.Value || dtPhrm.Rows[0]["PDMPVersion"].ToString().Trim() == "")
                {
                    dtPhrm.Rows[0]["PDMPVersion"] = "4.2";
                }
                var PMPVER = dtPhrm.Rows[0]["PDMPVersion"].ToString();
                #endregion

                #region check Ftp username and password

                // PdmpUploadAutoService was already required to be "1" above, so the user name,
                // password and folder checks always run on this path.
                if (dtRxSetting.Rows[0]["PdmpUploadAutoService"].ToString() == "1")
                {
                    if (dtPhrm.Rows[0]["FTPUserName"] == null || dtPhrm.Rows[0]["FTPUserName"] == DBNull.Value || dtPhrm.Rows[0]["FTPUserName"].ToString().Trim() == "")
                    {
                        try
                        {
                            string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Upload Failed.<br/>Since Invalid PDMP FTP/SFTP User Name saved in BelmeRix Rx Setting's<br/><br/>Date :" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;
                            pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Upload Failed", "support@vendor-support.example", dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");
                        }
                        catch { }
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','Automatic PDMP Report Upload Failed.Since Invalid PDMP FTP/SFTP User Name saved in BelmeRix Rx Setting')");
                        Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "Automatic PDMP Report Upload Failed.<br/>Since Invalid PDMP FTP/SFTP User Name saved in BelmeRix Rx Setting.");
                        return;
                    }

                    if (dtPhrm.Rows[0]["FTPPassword"] == null || dtPhrm.Rows[0]["FTPPassword"] == DBNull.Value || dtPhrm.Rows[0]["FTPPassword"].ToString().Trim() == "")
                    {
                        try
                        {
                            string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Upload Failed.<br/>Since Invalid PDMP FTP/SFTP Password saved in BelmeRix Rx Setting's<br/><br/>Date :" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;
                            pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Upload Failed", "support@vendor-support.example", dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");
                        }
                        catch { }
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','Automatic PDMP Report Upload Failed.Since Invalid PDMP FTP/SFTP Password saved in BelmeRix Rx Setting')");
                        Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "Automatic PDMP Report Upload Failed.Since Invalid PDMP FTP/SFTP Password saved in BelmeRix Rx Setting.");
                        return;
                    }

                    // The remote folder is required because the FTP path is built from it and the
                    // SFTP script changes into it before the put.
                    if (dtPhrm.Rows[0]["PDMPUploadDir"] == null || dtPhrm.Rows[0]["PDMPUploadDir"] == DBNull.Value || dtPhrm.Rows[0]["PDMPUploadDir"].ToString().Trim() == "")
                    {
                        try
                    {
                        string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Upload Failed.<br/>Since Invalid PDMP Upload Directory saved in BelmeRix Rx Setting's<br/><br/>Date :" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;
                        pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Upload Failed", "support@vendor-support.example", dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");
                    }
                    catch { }
                    DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','Automatic PDMP Report Upload Failed.Since Invalid PDMP Upload Directory saved in BelmeRix Rx Setting')");
                    Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "Automatic PDMP Report Upload Failed.Since Invalid PDMP Upload Directory saved in BelmeRix Rx Setting.");
                    return;
                }
                }
                #endregion

                #region Copy Report to Local
                // This working folder receives the new report. Whatever it held from the previous
                // run is first copied to BarcodededRxPath\PDMP and then deleted.
                var PdmpFolder = "C:\\PDMP\\";

                try
                {
                    try
                    {
                        if (!Directory.Exists(PdmpFolder))
                        {
                            Directory.CreateDirectory(PdmpFolder);
                        }
                    }
                    catch { }

                    // If the folder could not be created, the report is written to the root of C:
                    // instead, and the archive and clean-up below leave the root's files alone.
                    if (!Directory.Exists(PdmpFolder)) PdmpFolder = "C:\\";

                    try
                    {
                        if (!Directory.Exists(GlobalData.GlobalVariables.BarcodededRxPath + "\\PDMP"))
                        {
                            Directory.CreateDirectory(GlobalData.GlobalVariables.BarcodededRxPath + "\\PDMP");
                        }
                    }
                    catch { }

                    // The archive folder is emptied before the copy, so it holds only the previous
                    // run's files. The step is skipped when the fallback root of C: is in use, so
                    // the root's files are never copied.
                    if (PdmpFolder != "C:\\" && Directory.Exists(GlobalData.GlobalVariables.BarcodededRxPath + "\\PDMP"))
                    {
                        System.IO.DirectoryInfo barSaveTxt = new DirectoryInfo(GlobalData.GlobalVariables.BarcodededRxPath + "\\PDMP");
                        foreach (System.IO.FileInfo file in barSaveTxt.GetFiles())
                        {
                            try
                            {
                                file.Delete();
                            }
                            catch { }
                        }
                        foreach (string FilePath in Directory.GetFiles(PdmpFolder))
                        {
                            try
                            {
                                // Copies overwrite any file of the same name. A file that fails to
                                // copy is skipped and is still deleted from the working folder
                                // below.
                                File.Copy(FilePath, System.IO.Path.Combine(GlobalData.GlobalVariables.BarcodededRxPath + "\\PDMP", System.IO.Path.GetFileName(FilePath)), true);
                            }
                            catch { }
                        }
                    }

                    DirectoryInfo fileinfo = new DirectoryInfo(PdmpFolder);

                    // Once this loop finishes, the working folder should hold only what
                    // GenerateRequest writes next. Any file that cannot be deleted stays behind.
                    if (PdmpFolder != "C:\\")
                    foreach (System.IO.FileInfo file in fileinfo.GetFiles())
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch { }
                    }
                }
                catch { }

                #endregion

                #region GeneratePMPReportFile
                // RecordIDStr stays "0" when no prescription matches. Otherwise it becomes a
                // comma-joined list in rxsearchid descending order; for example, rows with
                // Recordid 15, 12 and 9 give "15,12,9".
                var RecordIDStr = "0";
                // The query keeps rows whose PendingStatus is not 1 or 2, whose rxstatus is in the
                // listed set, and whose RxControlClass is '2' to '7', shown as C1 to C6 in the
                // Class column. Fill dates are compared by day only, and both ends are inclusive,
                // so with CurrentDate on day N, fills on days N-1 and N are included.
                var RxListStr = @"Select Row_Number() Over(order by Rx.RxsearchID desc ) as SNo,'' Reason,'0' invalidreason,'0' invalidrecordid,  Rx.rxprintid as 'RxID', convert(varchar(50),Rx.fill_date,101) as 'Fill Date',Rx.drug_name, Rx.Recordid, Rx.PatientID,  Rx.PrescriberID, Rx.patientname,Rx.prescribername, Rx.refills,Rx.DEA_Number as 'DEA',rx.prlname ,pa.[address] pataddress, pa.[state] patstate,pa.city patcity,pa.zip patzip,pr.[address] presaddress, pr.[state] presstate, pr.city prescity,  pr.zip preszip,mrx.Shortdesc as 'RxS', case isnull(Rx.RxControlClass,'0') WHEN '2' THEN 'C1' WHEN '3' THEN 'C2' WHEN '4' THEN 'C3' WHEN '5' THEN 'C4' WHEN '6' THEN 'C5' WHEN '7' THEN 'C6' END AS 'Class', case isnull(rx.status,0) when 1 then 'Y' else 'N' end as 'Active'  from RXv_Process Rx left join  RX_Prescriber pr on pr.recordid = rx.prescriberid left join  RX_Patient pa  on pa.recordid = rx.Patientid left join mrxstatus mrx on mrx.id=rx.rxstatus Where isnull(Rx.PendingStatus,0) not in (1,2)  and convert(int,isnull(Rx.rxstatus,'0'))  in (1,3,5,8,9,10) and  Rx.RxControlClass in('2','3','4','5','6','7') and   convert(datetime,convert(Varchar(50),Rx.fill_date,101)) between convert(datetime,convert(Varchar(50),'" + GlobalData.GlobalVariables.CurrentDate.AddDays(-1).ToString("MM/dd/yyyy") + "',101)) and convert(datetime,convert(Varchar(50),'" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "',101)) order by Rx.rxsearchid desc";
                if (ismissing)
                {
                    // Same columns as the daily query, but the window starts 90 days before
                    // CurrentDate. Rows whose Recordid already appears in rx_pmpprocess are
                    // excluded.
                    RxListStr = @"Select Row_Number() Over(order by Rx.RxsearchID desc ) as SNo,'' Reason,'0' invalidreason,'0' invalidrecordid,  Rx.rxprintid as 'RxID', convert(varchar(50),Rx.fill_date,101) as 'Fill Date',Rx.drug_name, Rx.Recordid, Rx.PatientID,  Rx.PrescriberID, Rx.patientname,Rx.prescribername, Rx.refills,Rx.DEA_Number as 'DEA',rx.prlname ,pa.[address] pataddress, pa.[state] patstate,pa.city patcity,pa.zip patzip,pr.[address] presaddress, pr.[state] presstate, pr.city prescity,  pr.zip preszip,mrx.Shortdesc as 'RxS', case isnull(Rx.RxControlClass,'0') WHEN '2' THEN 'C1' WHEN '3' THEN 'C2' WHEN '4' THEN 'C3' WHEN '5' THEN 'C4' WHEN '6' THEN 'C5' WHEN '7' THEN 'C6' END AS 'Class', case isnull(rx.status,0) when 1 then 'Y' else 'N' end as 'Active'  from RXv_Process Rx left join  RX_Prescriber pr on pr.recordid = rx.prescriberid left join  RX_Patient pa  on pa.recordid = rx.Patientid left join mrxstatus mrx on mrx.id=rx.rxstatus Where isnull(Rx.PendingStatus,0) not in (1,2)  and convert(int,isnull(Rx.rxstatus,'0'))  in (1,3,5,8,9,10,13) and Rx.Recordid not in (select RXID from rx_pmpprocess) and  Rx.RxControlClass in('2','3','4','5','6','7') and   convert(datetime,convert(Varchar(50),Rx.fill_date,101)) between convert(datetime,convert(Varchar(50),'" + GlobalData.GlobalVariables.CurrentDate.AddDays(-90).ToString("MM/dd/yyyy") + "',101)) and convert(datetime,convert(Varchar(50),'" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "',101))  order by Rx.rxsearchid desc";
                }
                var dtRxList = DB.GetData(RxListStr);
                if (dtRxList.Rows.Count > 0)
                {
                    RecordIDStr = "";
                    foreach (DataRow row in dtRxList.Rows)
                    {
                        try
                        {
                            if (RecordIDStr.Trim() == "")
                                RecordIDStr = row["Recordid"].ToString().Trim();
                            else
                                RecordIDStr = RecordIDStr + "," + row["Recordid"].ToString().Trim();
                        }
                        catch { }
                    }
                }

                // The report generator is built from the same decoded DBConfig entry as the mail
                // object.
                var pmpReport = new HLS.PMP.PMBProcess(ClsGeneral.DecodePassword(ClsConfig.ConfigList["DBConfig".ToUpper()].ToString()));

                // The server date in yyyyMMdd format seeds the file name. It is passed by ref, and
                // the name GenerateRequest leaves in it is the one uploaded from PdmpFolder.
                var sFileName = DB.GetData("Select convert(varchar,getdate(),112)").Rows[0][0].ToString();

                // In both modes the date range passed here is CurrentDate minus one day to
                // CurrentDate. The wider missing-mode window only shapes RecordIDStr at this
                // point. The file is written into PdmpFolder, which is why the uploads below join
                // PdmpFolder and sFileName.
                pmpReport.GenerateRequest(PMPVER, RecordIDStr, GlobalData.GlobalVariables.CurrentDate.AddDays(-1), GlobalData.GlobalVariables.CurrentDate, true, PdmpFolder, ref sFileName);

                #endregion

                #region Open Report and Upload PMP & Update Log

                // The method name is compared after trimming and upper-casing, so "ftp " also
                // matches. A value other than FTP or SFTP uploads nothing and sends no mail or log
                // entry.
                if (dtPhrm.Rows[0]["PDMPUploadMethod"].ToString().ToUpper().Trim() == "FTP")
                {
                    // The FTP upload takes the full local path to read the file, plus the bare
                    // name, which becomes the remote file name.
                    if (Upload_FTP_PdmpReport(PdmpFolder + sFileName, sFileName, dtPhrm))
                    {
                        // A success row is logged before the email is attempted, so a mail failure
                        // does not hide a completed upload.
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','PDMP Report Uploaded Successfully')");

                        #region Send Email to Pharmacy

                        try
                        {

                            // The success email names the file, the server send date and the same
                            // from and to dates that were passed to GenerateRequest.
                            string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Uploaded Successfully.<br/><br/>PDMP File '" + sFileName + "<br/>Sent Date : " + dtRxSetting.Rows[0]["CurrentDate"].ToString() + "<br/>From Date : " + GlobalData.GlobalVariables.CurrentDate.AddDays(-1).ToString("MM/dd/yyyy") + "<br/>To Date : " + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;

                            pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Sent", "support@vendor-support.example",
                            dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");

                        }
                        catch { }
                        #endregion


                    }
                    else
                    {

                        try
                        {
                            string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Upload Failed.<br/><br/>Date :" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;
                            pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Upload Failed", "support@vendor-support.example", dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");
                        }
                        catch { }
                        // A failed FTP upload logs only a generic message here. The details were
                        // already written to the error log by Upload_FTP_PdmpReport.
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','Automatic PDMP Report Upload Failed')");
                    }

                }
                else if (dtPhrm.Rows[0]["PDMPUploadMethod"].ToString().ToUpper().Trim() == "SFTP")
                {


                    // The SFTP upload takes only the full path, and the put command stores the
                    // file under its local name.
                    if (UploadSFTPPdmpReport(PdmpFolder + sFileName, dtPhrm))
                    {
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','PDMP Report Uploaded Successfully')");

                        #region Send Email to Pharmacy

                        try
                        {
                            string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Uploaded Successfully.<br/><br/>PDMP File '" + sFileName + "<br/>Sent Date : " + dtRxSetting.Rows[0]["CurrentDate"].ToString() + "<br/>From Date : " + GlobalData.GlobalVariables.CurrentDate.AddDays(-1).ToString("MM/dd/yyyy") + "<br/>To Date : " + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;
                            pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Sent", "support@vendor-support.example",
                            dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");
                        }
                        catch { }
                        #endregion


                    }
                    else
                    {

                        try
                        {
                            string strmsg = @"Hi,<br/><br/><br/>Automatic PDMP Report Upload Failed.<br/><br/>Date :" + GlobalData.GlobalVariables.CurrentDate.ToString("MM/dd/yyyy") + "<br/><br/><br/>Regards<br/>" + GlobalData.GlobalVariables.PharmacyName;
                            pmpMail.SendMail(dtPhrm.Rows[0]["PMPEmail"].ToString(), dtRxSetting.Rows[0]["EmailFrom"].ToString().Trim(), "PDMP Report Upload Failed", "support@vendor-support.example", dtRxSetting.Rows[0]["CCTo"].ToString().Trim(), strmsg, true, ClsGeneral.DecodePassword(dtRxSetting.Rows[0]["EmailPassword"].ToString().Trim()), dtRxSetting.Rows[0]["SMTPServer"].ToString().Trim(), dtRxSetting.Rows[0]["SMTPPort"].ToString().Trim(), "true");
                        }
                        catch { }
                        DB.GetData("insert into Rx_DailyActivityLog(LogType,Description) values('" + GlobalData.GlobalVariables.AutoRefillLog + "','Automatic PDMP Report Upload Failed')");
                    }
                }

                #endregion

            }
            catch (Exception ex)
            {
                // Anything not caught earlier, such as a missing column or a database error, is
                // recorded by its message only. No email is sent on this path.
                Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", ex.Message);
            }
        }

        /// <summary>
        /// Uploads by driving a console transfer tool through standard input: it opens the session,
        /// changes folder and puts the file. It returns true only when the tool exits with code 0,
        /// and returns false when the tool folder is missing or an exception occurs.
        /// </summary>
        public bool UploadSFTPPdmpReport(string FileName, DataTable dtFTP)
        {
            try
            {
                // WinSCPExePath must name an existing folder, and the winscp.com executable is
                // expected directly inside it.
                string endPath = ClsConfig.ConfigList["WinSCPExePath".ToUpper()].ToString();
                if (!Directory.Exists(endPath))
                {
                    Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "WinSCP does not exist at "
                                        + endPath + "\r\nPlease download at http://winscp.net/eng/download.php.");
                    return false;
                }

                // When PMPFTPPort is blank, port 22 is used. Convert.ToString turns a DBNull value
                // into an empty string, so a null column also gives 22.
                string port = "22";
                if (Convert.ToString(dtFTP.Rows[0]["PMPFTPPort"]).Trim() != null && Convert.ToString(dtFTP.Rows[0]["PMPFTPPort"]).Trim() != "")
                    port = Convert.ToString(dtFTP.Rows[0]["PMPFTPPort"]).Trim();


                var p = new Process();
                p.StartInfo.FileName = endPath + "\\winscp.com";

                // The log path is relative, so PDMP.txt is written to the working directory
                // inherited from this process.
                p.StartInfo.Arguments = "/log=" + "PDMP.txt";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;



                p.Start();
                // The batch and confirm options stop the scripted session from waiting on prompts,
                // since nobody can answer them once input is redirected.
                p.StandardInput.WriteLine("option batch on");
                p.StandardInput.WriteLine("option confirm off");
                // The user name and password are URL-escaped so characters such as @ or : do not
                // split the session address; for example, "p@ss" is sent as "p%40ss". The host and
                // port are appended as stored.
                p.StandardInput.WriteLine("open " + "sftp://" + Uri.EscapeDataString(Convert.ToString(dtFTP.Rows[0]["FTPUserName"]).Trim()) + ":" + Uri.EscapeDataString(Convert.ToString(dtFTP.Rows[0]["FTPPassword"]).Trim()) + "@"
                                          + Convert.ToString(dtFTP.Rows[0]["PMPFTPURL"]).Trim() + ":" + port);
                p.StandardInput.WriteLine("cd " + Convert.ToString(dtFTP.Rows[0]["PDMPUploadDir"]).Trim());
                p.StandardInput.WriteLine("put " + FileName.Trim());
                // Closing standard input ends the script, so the tool runs through open, cd and
                // put, then exits.
                p.StandardInput.Close();
                // This loop spins until the tool exits, with no timeout, so the caller stays
                // blocked for as long as the transfer takes.
                while (true)
                {

                    if (p.HasExited == true)
                    {
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }


                // Any nonzero exit code counts as a failure, and the tool's whole console output
                // is added to the error log.
                if (p.ExitCode.ToString() != "" && p.ExitCode.ToString().Trim() != "0")
                {

                    Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "PDMP Report Uploaded Failed..." + p.StandardOutput.ReadToEnd());
                    return false;
                }


                return true;
            }
            catch (Exception eFTP)
            {

                Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "PDMP Report Uploaded Failed...." + eFTP.Message);
                return false;
            }
        }



        /// <summary>
        /// Uploads the report with FtpWebRequest to PMPFTPURL, on port PMPFTPPort when it is set, in
        /// the folder PDMPUploadDir. Success is decided from the status text, not from the absence
        /// of an exception.
        /// </summary>
        public bool Upload_FTP_PdmpReport(string FullFileName, string FileName, DataTable dtFTP)
        {

            try
            {
                string ftpURL = dtFTP.Rows[0]["PMPFTPURL"].ToString().Trim();
                string ftpUsername = dtFTP.Rows[0]["FTPUserName"].ToString().Trim();
                string ftpPassword = dtFTP.Rows[0]["FTPPassword"].ToString().Trim();

                FtpWebRequest reqFTP;


                // The host from PMPFTPURL is the base address. A non-blank PMPFTPPort replaces the
                // port, and a non-numeric value throws and ends in the catch below. The path is
                // the folder plus "/" plus the name, so folder "in" with name "R1.txt" gives
                // in/R1.txt.
                UriBuilder ftpAddress = new UriBuilder(ftpURL);
                if (dtFTP.Rows[0]["PMPFTPPort"].ToString().Trim() != "") ftpAddress.Port = Convert.ToInt32(dtFTP.Rows[0]["PMPFTPPort"].ToString().Trim());
                ftpAddress.Path = dtFTP.Rows[0]["PDMPUploadDir"].ToString().Trim() + "/" + FileName;
                reqFTP = (FtpWebRequest)WebRequest.Create(ftpAddress.Uri);

                reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                reqFTP.Credentials = new NetworkCredential(ftpUsername, ftpPassword);
                // A timeout of -1 waits without limit, and KeepAlive false closes the control
                // connection after this one request.
                reqFTP.Timeout = -1;
                reqFTP.KeepAlive = false;

                // The file is read as text and re-encoded as UTF-8. ContentLength is set from the
                // byte count, not from the character count.
                StreamReader sourceStream = new StreamReader(FullFileName);


                byte[] fileContents = Encoding.UTF8.GetBytes(sourceStream.ReadToEnd());


                sourceStream.Close();

                reqFTP.ContentLength = fileContents.Length;

                Stream requestStream = reqFTP.GetRequestStream();


                requestStream.Write(fileContents, 0, fileContents.Length);


                requestStream.Close();

                // GetResponse completes the transfer and returns the server's final reply, which
                // is logged together with its banner.
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();


                if (response != null)
                {
                    Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "uploaded Status..!!\r\n\r\n" + response.StatusDescription + "\r\n" + response.BannerMessage.ToString());
                }
                if (response != null) response.Close();


                if (requestStream != null) requestStream.Close();

                if (reqFTP != null)
                {
                    reqFTP = null;
                }
                Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "PDMP FTP Response : " + response.StatusDescription + "\r\n" + response.BannerMessage);
                // Success is judged only from the status text, case-insensitively; for example, a
                // reply of "226 Transfer complete." returns true, and any other text returns
                // false.
                if (response.StatusDescription.ToLower().Trim().Contains("transfer complete"))
                {
                    return true;
                }
                else
                {
                    Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "PDMP Report Uploaded Failed....");
                    return false;
                }

            }
            catch (Exception edss)
            {

                Errorlog.WriteError("ProcessRxRefill", "UploadPDMPReport", "PDMP Report Uploaded Failed...." + edss.Message);
                return false;
            }
        }

        #endregion

        #region  sent SMS for patient birthday when application in starting

        /// <summary>
        /// Returns at once while DOBSentStart is set. The flag is raised only after birthdays are
        /// found, and is cleared when the loop ends or the outer catch runs. Messages go out only
        /// when the first active Rx_SMSSetting row has isbirthdaymessage "1" and a non-empty
        /// BirthdayMessage of at most 500 characters.
        /// </summary>
        private void sentPatientDOBMessage()
        {

            if (DOBSentStart) return;
            try
            {
                DataTable dtenableSMS = DB.GetData("select * from Rx_SMSSetting where Active=1");
                if (dtenableSMS.Rows.Count > 0)
                {
                    var isbirthdayMessage = dtenableSMS.Rows[0]["isbirthdaymessage"].ToString().Trim();
                    if (isbirthdayMessage != "1") return;
                    var birthdayMessage = dtenableSMS.Rows[0]["BirthdayMessage"].ToString().Trim();
                    if (birthdayMessage == "") return;
                    if (birthdayMessage.Trim().Length > 500)
                    {
                        return;
                    }
                    // Selects active patients who have SMS set to '1', a phone that is not empty
                    // once dashes are removed, and a dob whose day and month match the server's
                    // current date. A dob on 29 February therefore matches only in leap years.
                    DataTable dt = DB.GetData("select RecordID,LName,FName,Pname,replace(phone,'-','') Phone,SMS,dob,day(dob),month(dob) from RX_Patient where ISNULL(status,0)=1 and SMS='1' and replace(phone,'-','')!='' and day(dob)=day(GETDATE()) and month(dob)=month(GETDATE()) order by PName");
                    if (dt.Rows.Count > 0)
                    {
                        DOBSentStart = true;
                        string pid = "";
                        string plname = "";
                        string pfname = "";
                        string pPhone = "";
                        // This type is used both to look up earlier sends in Rx_SentSMS and as the
                        // type passed to sendSMSUsingEveryware, so the two uses must stay the same
                        // value.
                        string MessageType = "7";
                        DataTable dtSentMessage = new DataTable();
                        foreach (DataRow dr in dt.Rows)
                        {
                            try
                            {

                                pid = dr["RecordID"].ToString().Trim();
                                plname = dr["LName"].ToString().Trim();
                                pfname = dr["FName"].ToString().Trim();
                                pPhone = dr["Phone"].ToString().Trim().Replace("-", "");
                                //Check Already Sent Message
                                dtSentMessage = DB.GetData("select RecordID from Rx_SentSMS where PatientID='" + pid + "' and MessageType='" + MessageType.Trim() + "' and CONVERT(datetime,convert(varchar(20),createddate,101))=CONVERT(datetime,convert(varchar(20),getdate(),101))");
                                if (dtSentMessage.Rows.Count > 0)
                                {
                                    continue;
                                }

                                // Both names must be present, and the phone must be exactly 10
                                // characters once dashes are removed. For example, "555-123-4567"
                                // passes, while "(555) 123-4567" becomes 13 characters and is
                                // skipped.
                                if (plname != "" && pfname != "" && pPhone.Length == 10)
                                {
                                    var strerr = "";
                                    // The error text written into strerr is not read afterwards.
                                    // Exceptions for one patient are swallowed, so the remaining
                                    // patients are still processed.
                                    this.sendSMSUsingEveryware(dtenableSMS, MessageType.Trim(), pid.Trim(), "0", "0", false, "", pfname.Trim(), plname.Trim(), pPhone.Replace("-", "").Replace("'", "").Trim(), birthdayMessage.Trim(), ref strerr);
                                }
                            }
                            catch { ;}
                        }
                        DOBSentStart = false;
                    }
                }

            }
            catch
            {
                // Clearing the flag here lets a later call run again after a failure in the
                // settings or patient queries.
                DOBSentStart = false;
            }
        }
        #endregion

    }

}
