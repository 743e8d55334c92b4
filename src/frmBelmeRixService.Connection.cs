/*
 * Loads pharmacy details, service endpoint settings and integration settings from the database
 * into form fields and global variables, then opens a duplex WCF connection that identifies the
 * client by the pharmacy's NCPDP. OnLoad reads the settings in sequence and ends by calling
 * MyConnect. MyConnect builds a new proxy only while the proxy field is null, attaches channel
 * event handlers, and reports the connection state on the form's labels, tray text and buttons.
 * HandleProxy runs from those channel events and clears the proxy once the channel has closed or
 * faulted, so the next MyConnect call builds a fresh one. The remaining helpers decode Base64,
 * read properties by reflection, fill in missing barcodes and wrap a message in a one-row table.
 */
#region using

using System;
using System.Data;
using System.ServiceModel;
using System.Windows.Forms;
using System.Net;
using System.Configuration;
using System.Management;
using Newtonsoft.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using GlobalData;
using GarvaRen.ServiceReference1;
using Message = GarvaRen.ServiceReference1.Message;
using GarvaRen.Class;
using System.Linq;
#endregion
namespace GarvaRen
{
public partial class frmBelmeRixService : Form, IHLSServiceCallback
{
    public void OnLoad()
    {
        #region

        // The outer try lets any step that has no catch of its own skip every later step,
        // including the connection attempt, while the finally still clears flagLockTimer.
        try
        {
            frmStartup();
            // flagLockTimer is set here and cleared only in the finally block, so it is true for
            // exactly as long as OnLoad runs, on every exit path.
            flagLockTimer = true;

            try
            {
                // Pharmacies with status 2 are excluded, and only the first row returned is used.
                // Because isnull wraps only the state code, a null street, city or zip makes the
                // whole Address column NULL under SQL Server's default + rules. That arrives as
                // DBNull, whose text is empty.
                DataTable dta = DB.GetData("select  isnull(IsLockLandalor,0) IsLockLandalor,p.RecordID,[Name] PharmacyName,p.NPI phnpi , p.Address phaddress,isnull(m.description,'') state,isnull(m.Code,'') phstate,isnull(p.city,'') phcity ,EzMarFacilityID,p.Name,zip,(p.Address + ' , ' + p.City + '  , ' + isnull(m.Code,'') + '-' + P.Zip) as Address,p.Phone PhPhone,p.Fax PhFax ,p.NCPDP,'Ph #  '+dbo.FormatPhoneNumber(p.Phone)+'   Fax #  '+dbo.FormatPhoneNumber(p.Fax) as 'Phone',DEA from rx_pharmacy p left join rx_master m on m.recordid = p.state where p.status != 2");
                if (dta.Rows.Count > 0)
                {

                    // The globals below are assigned only when a pharmacy row exists; otherwise
                    // they keep whatever values they already had.
                    GlobalVariables.IsVelreVexPrint = "1";

                    GlobalVariables.PharmacyRID = dta.Rows[0]["RecordID"].ToString();
                    GlobalVariables.PharmacyDEA = dta.Rows[0]["DEA"].ToString();
                    GlobalVariables.PHNPI = dta.Rows[0]["phnpi"].ToString();
                    GlobalVariables.PharmacyName = dta.Rows[0]["Name"].ToString().ToUpper();
                    GlobalVariables.PharmacyCode = dta.Rows[0]["EzMarFacilityID"].ToString();
                    // The Replace chain collapses runs of CRLF: six in a row become two after the
                    // five-CRLF pass and one after the two-CRLF pass. The single space pass halves
                    // runs of spaces, so three spaces end up as two. For example "street , city  ,
                    // code-zip" becomes "street , city , code-zip".
                    GlobalVariables.PharmacyAddress = dta.Rows[0]["Address"].ToString().Replace("\r\n\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n", "\r\n").Replace("  ", " ").Trim();
                    GlobalVariables.PharmacyNCPDP = dta.Rows[0]["NCPDP"].ToString();
                    GlobalVariables.PharmacyPhone = dta.Rows[0]["Phone"].ToString();
                    GlobalVariables.PhPhone = dta.Rows[0]["PhPhone"].ToString();
                    GlobalVariables.PhFax = dta.Rows[0]["PhFax"].ToString();
                    GlobalVariables.PhZip = dta.Rows[0]["zip"].ToString();
                    GlobalVariables.PhState = dta.Rows[0]["PhState"].ToString();
                    GlobalVariables.PhStateName = dta.Rows[0]["state"].ToString();
                    GlobalVariables.PhCity = dta.Rows[0]["PhCity"].ToString();
                    // The street column gets the same CRLF and space cleanup as the combined
                    // address above.
                    GlobalVariables.PhAddress = dta.Rows[0]["PhAddress"].ToString().Replace("\r\n\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n\r\n", "\r\n").Replace("\r\n\r\n", "\r\n").Replace("  ", " ").Trim();
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and leaves the pharmacy globals partly assigned, while
                // OnLoad goes on to the endpoint settings.
                Errorlog.WriteError("BelmeRixWCFService", "OnLoad", ex.Message, ex);
            }

            // This query has no try of its own, so if it throws, the outer catch skips the eMAR,
            // IVR and connection steps.
            DataTable RxEmailSetting = DB.GetData("select * from RX_EmailSetting");
            if (RxEmailSetting.Rows.Count > 0)
            {
                try
                {
                    // If any of these three columns is missing, the catch replaces all three
                    // values, including any that were already read, with app settings and a
                    // 20-minute interval.
                    WCFHOST = RxEmailSetting.Rows[0]["WCFHost"].ToString().Trim();
                    WCFPort = RxEmailSetting.Rows[0]["WCFPort"].ToString().Trim();
                    AutoUpdateTimmerInMin = RxEmailSetting.Rows[0]["AutoUpdateTimerInMin"].ToString().Trim();
                }
                catch (Exception ex)
                {
                    // A missing IP or PORT key gives null, so ToString throws, and the outer catch
                    // then ends OnLoad before the connection attempt.
                    WCFHOST = ConfigurationSettings.AppSettings["IP"].ToString();
                    WCFPort = ConfigurationSettings.AppSettings["PORT"].ToString();
                    AutoUpdateTimmerInMin = "20";
                    Errorlog.WriteError("BelmeRixWCFService", "OnLoad", ex.Message, ex);
                }

            }

            try
            {
                // isnull supplies '' , 0 or 'false' for missing values. EmarTypePT comes from a
                // subquery on RX_Miscellaneous and is repeated on every active row.
                DataTable emari = DB.GetData("Select  recordID,Name, isnull(ElderMarkSentIP,'') ElderMarkSentIP,  isnull(ElderMarkSentPortNo,'') ElderMartSenkPortNo ,isnull(ElderMarkAutoStartTime,'') ElderMarkAutoStartTime,  isnull(ElderMarkRecvIP,'') ElderMarkRecvIP,isnull(ElderMarkRecvPortNo,0) ElderMarkRecvPortNo,isnull(IsEldermarkLive,'false') IsEldermarkLive,isnull(IsElderMarkConnected,'false') IsElderMarkConnected ,  (Select top 1  isnull(EmarTypePT,'T')  from RX_Miscellaneous ) As 'EmarTypePT' from rx_emar where Active='true';");
                foreach (DataRow dr in emari.Rows)
                {
                    // The Name is matched after its spaces are removed and it is lowercased, so
                    // spacing and case don't matter. If two active rows match the same branch, the
                    // later row's values overwrite the earlier ones. Only the second and third
                    // branches set EmarTypePT.
                    if (Convert.ToString(dr["Name"]).Replace(" ", "").ToLower() == "eldermark")
                    {
                        ElderMarkAutoUpdateTimmerInMin = Convert.ToString(dr["ElderMarkAutoStartTime"]).Trim();
                        ElderMarkRecvIP = Convert.ToString(dr["ElderMarkRecvIP"]).Trim();
                        // A non-numeric port makes Convert.ToInt32 throw. That leaves the rest of
                        // the loop and all four settings tables below unread, and the catch at the
                        // end of this block logs it.
                        ElderMarkRecvPortNo = Convert.ToInt32(dr["ElderMarkRecvPortNo"].ToString().Trim());
                        // Convert.ToBoolean accepts "true" or "false" in any case, and the isnull
                        // default of 'false' covers NULL. Any other text throws in the same way as
                        // a bad port.
                        IsEldermarkLive = Convert.ToBoolean(dr["IsEldermarkLive"].ToString().Trim());
                        IsElderMarkConnected = Convert.ToBoolean(dr["IsElderMarkConnected"].ToString().Trim());
                        Eldermarid = Convert.ToInt32(dr["recordID"].ToString().Trim());
                    }
                    else if (Convert.ToString(dr["Name"]).Replace(" ", "").ToLower() == "yardi")
                    {
                        YardiAutoUpdateTimmerInMin = Convert.ToString(dr["ElderMarkAutoStartTime"]).Trim();
                        YardiRecvIP = Convert.ToString(dr["ElderMarkRecvIP"]).Trim();
                        YardiPortNo = Convert.ToInt32(dr["ElderMarkRecvPortNo"].ToString().Trim());
                        IsYardiLive = Convert.ToBoolean(dr["IsEldermarkLive"].ToString().Trim());
                        IsYardiConnected = Convert.ToBoolean(dr["IsElderMarkConnected"].ToString().Trim());
                        YardiId = Convert.ToInt32(dr["recordID"].ToString().Trim());
                        EmarTypePT = Convert.ToString(dr["EmarTypePT"]).Trim();
                    }
                    else if (Convert.ToString(dr["Name"]).Replace(" ", "").ToLower() == "QuickMAR".ToLower())
                    {
                        QuickMarAutoUpdateTimmerInMin = Convert.ToString(dr["ElderMarkAutoStartTime"]).Trim();
                        QuickMarkRecvIP = Convert.ToString(dr["ElderMarkRecvIP"]).Trim();
                        QuickMarkRecvPortNo = Convert.ToInt32(dr["ElderMarkRecvPortNo"].ToString().Trim());
                        IsQuickMarLive = Convert.ToBoolean(dr["IsEldermarkLive"].ToString().Trim());
                        IsQuickMarConnected = Convert.ToBoolean(dr["IsElderMarkConnected"].ToString().Trim());
                        QuickMarID = Convert.ToInt32(dr["recordID"].ToString().Trim());
                        EmarTypePT = Convert.ToString(dr["EmarTypePT"]).Trim();
                    }

                }

                // Each settings table has its own catch. A failure in one is logged, leaves its
                // fields unchanged and does not stop the others.
                try
                {
                    // Only the first active row is used. If there are no rows, every automation
                    // field keeps its previous value.
                    DataTable Automation = DB.GetData("Select *  from rx_automationsetting where Active='1'");
                    if (Automation.Rows.Count > 0)
                    {
                        AutomationServiceName = Automation.Rows[0]["ServiceName"].ToString().Trim();
                        AutomationAutoUpdateTimmerInMin = Automation.Rows[0]["AutoStartTime"].ToString().Trim();
                        AutomationRecvIP = Automation.Rows[0]["ReceivingIP"].ToString().Trim();
                        // A non-numeric port throws into this block's catch. The fields assigned
                        // before it keep their new values, and the flags and ID below keep their
                        // old ones.
                        AutomationRecvPortNo = Convert.ToInt32(Automation.Rows[0]["ReceivingPortNo"].ToString().Trim());

                        // Both flags are cleared and then set from the same test. They become true
                        // only when Active's text, after trimming, is exactly "1".
                        IsAutomationLive = false; IsAutomationConnected = false;
                        if (Automation.Rows[0]["Active"].ToString().Trim() == "1") IsAutomationLive = true;
                        if (Automation.Rows[0]["Active"].ToString().Trim() == "1") IsAutomationConnected = true;
                        Automationid = Convert.ToInt32(Automation.Rows[0]["RecordID"].ToString().Trim());

                    }
                }
                catch (Exception ex)
                {
                    Errorlog.WriteError("BelmeRixWCFService", "OnLoad", ex.Message, ex);
                }

                try
                {
                    // This block follows the same pattern as the automation block: first active
                    // row only, its own catch, and the flags true only when Active reads "1".
                    DataTable MScriptPro = DB.GetData("Select *  from rx_ScriptProsetting where Active='1'");
                    if (MScriptPro.Rows.Count > 0)
                    {
                        ScriptProServiceName = MScriptPro.Rows[0]["ServiceName"].ToString().Trim();
                        ScriptProAutoUpdateTimmerInMin = MScriptPro.Rows[0]["AutoStartTime"].ToString().Trim();
                        ScriptProRecvIP = MScriptPro.Rows[0]["ReceivingIP"].ToString().Trim();
                        ScriptProRecvPortNo = Convert.ToInt32(MScriptPro.Rows[0]["ReceivingPortNo"].ToString().Trim());

                        IsScriptProLive = false; IsScriptProConnected = false;
                        if (MScriptPro.Rows[0]["Active"].ToString().Trim() == "1") IsScriptProLive = true;
                        if (MScriptPro.Rows[0]["Active"].ToString().Trim() == "1") IsScriptProConnected = true;
                        ScriptProid = Convert.ToInt32(MScriptPro.Rows[0]["RecordID"].ToString().Trim());

                    }
                }
                catch (Exception ex)
                {
                    Errorlog.WriteError("BelmeRixWCFService", "OnLoad", ex.Message, ex);
                }

                try
                {
                    // This block follows the same pattern as the automation block, with its own
                    // catch, so a bad row here does not affect the blocks before or after it.
                    DataTable MVivid = DB.GetData("Select *  from Rx_VividSetting where Active='1'");
                    if (MVivid.Rows.Count > 0)
                    {
                        VividServiceName = MVivid.Rows[0]["ServiceName"].ToString().Trim();
                        VividAutoUpdateTimmerInMin = MVivid.Rows[0]["AutoStartTime"].ToString().Trim();
                        VividRecvIP = MVivid.Rows[0]["ReceivingIP"].ToString().Trim();
                        VividRecvPortNo = Convert.ToInt32(MVivid.Rows[0]["ReceivingPortNo"].ToString().Trim());

                        IsVividLive = false; IsVividConnected = false;
                        if (MVivid.Rows[0]["Active"].ToString().Trim() == "1") IsVividLive = true;
                        if (MVivid.Rows[0]["Active"].ToString().Trim() == "1") IsVividConnected = true;
                        Vividid = Convert.ToInt32(MVivid.Rows[0]["RecordID"].ToString().Trim());

                    }
                }
                catch (Exception ex)
                {
                    Errorlog.WriteError("BelmeRixWCFService", "OnLoad", ex.Message, ex);
                }

                try
                {
                    // This block follows the same pattern as the automation block. It is the last
                    // settings table read inside the block whose failures are logged by the catch
                    // below.
                    DataTable MyNexiptel = DB.GetData("Select *  from Rx_NexiptelSetting where Active='1'");
                    if (MyNexiptel.Rows.Count > 0)
                    {
                        NexiptelServiceName = MyNexiptel.Rows[0]["ServiceName"].ToString().Trim();
                        NexiptelAutoUpdateTimmerInMin = MyNexiptel.Rows[0]["AutoStartTime"].ToString().Trim();
                        NexiptelRecvIP = MyNexiptel.Rows[0]["ReceivingIP"].ToString().Trim();
                        NexiptelRecvPortNo = Convert.ToInt32(MyNexiptel.Rows[0]["ReceivingPortNo"].ToString().Trim());

                        IsNexiptelLive = false; IsNexiptelConnected = false;
                        if (MyNexiptel.Rows[0]["Active"].ToString().Trim() == "1") IsNexiptelLive = true;
                        if (MyNexiptel.Rows[0]["Active"].ToString().Trim() == "1") IsNexiptelConnected = true;
                        Nexiptelid = Convert.ToInt32(MyNexiptel.Rows[0]["RecordID"].ToString().Trim());

                    }
                }
                catch (Exception ex)
                {
                    Errorlog.WriteError("BelmeRixWCFService", "OnLoad", ex.Message, ex);
                }
            }
            catch (Exception Exp)
            {
                // This catch is reached from the eMAR loop or a DataTable error. OnLoad then
                // continues with the IVR settings.
                Errorlog.WriteError("BelmeRixWCFService", "OnLoad", Exp.Message, Exp);
            }

            // Missing IVR values become '' or '0' in SQL. A non-numeric port leaves the port 0, so the
            // IVR listener doesn't start, and OnLoad goes on to the service connection.
            DataTable IVRset = DB.GetData("select isnull(IVRAutoRestartTime,'') IVRAutoRestartTime, isnull(IVRActive,'') IVRActive,isnull(IVRIPAddress,'') IVRIPAddress,isnull(IVRPortAddress,'0') IVRPortAddress,isnull(IVRReplyOnIPAddress,'0') IVRReplyOnIPAddress   from RX_Miscellaneous");
            if (IVRset.Rows.Count > 0)
            {
                // IVRActive is true only when its text lowercases to "true": "True" gives true,
                // while "1" or '' gives false.
                IsIVRActive = IVRset.Rows[0]["IVRActive"].ToString().ToLower() == "true" ? true : false;
                IVRIPAddress = IVRset.Rows[0]["IVRIPAddress"].ToString();
                int.TryParse(IVRset.Rows[0]["IVRPortAddress"].ToString(), out IVRPortAddress);
                // An empty restart time falls back to "1".
                IVRAutoStartTime = IVRset.Rows[0]["IVRAutoRestartTime"].ToString() == "" ? "1" : IVRset.Rows[0]["IVRAutoRestartTime"].ToString();
            }

            // This re-reads rx_Pharmacy without the status filter used earlier, so the row used
            // for the connection can differ from the one loaded into the globals.
            DataTable PharmacyCheck = DB.GetData("Select top 1 * from rx_Pharmacy");
            if (PharmacyCheck.Rows.Count > 0)
            {
                NCPDP = PharmacyCheck.Rows[0]["NCPDP"].ToString();
                // A NULL StoreName arrives as DBNull, not null, and its text is empty, so it also
                // falls back to Name.
                storename = PharmacyCheck.Rows[0]["StoreName"] != null && PharmacyCheck.Rows[0]["StoreName"].ToString() != "" ? PharmacyCheck.Rows[0]["StoreName"].ToString() : PharmacyCheck.Rows[0]["Name"].ToString();
                // A NULL GroupName arrives as DBNull, whose text is "", so the result matches the
                // null branch.
                groupname = PharmacyCheck.Rows[0]["GroupName"] == null ? "" : PharmacyCheck.Rows[0]["GroupName"].ToString();
                // The result is not acted on here; MyConnect itself updates the status labels,
                // tray text and buttons.
                if (MyConnect(NCPDP, storename, groupname))
                {

                }
            }
        }
        catch (Exception ex)
        {
            Errorlog.WriteError("BelmeRixWCFService", "OnLoad", ex.Message, ex);
        }
        finally {
            flagLockTimer = false;
        }


        #endregion


    }
    /// <summary>
    /// Invalid Base64 makes FromBase64String throw a FormatException, and a null argument throws
    /// too; this method catches neither. The bytes are read as UTF-8.
    /// </summary>
    public string DecodeFrom64(string encodedData)
    {
        byte[] encodedDataAsBytes
            = System.Convert.FromBase64String(encodedData);
        string returnValue =
           System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        return returnValue;
    }
    /// <summary>
    /// If the property doesn't exist, GetProperty returns null and GetValue then throws. The catch
    /// logs that, or a null MyCls, and returns "", so a missing property reads the same as a null
    /// value. GetValue is called twice, once for the null test and once for the value.
    /// </summary>
    private string GetPropertyValue(object MyCls, string PropertyName)
    {
        try
        {
            System.Reflection.PropertyInfo myPropInfo = MyCls.GetType().GetProperty(PropertyName);

            if (myPropInfo.GetValue(MyCls, null) == null)
            {

                return string.Empty;
            }
            else
            {
                return myPropInfo.GetValue(MyCls, null).ToString().Trim();

            }

        }
        catch (Exception ex)
        {
            Errorlog.WriteError("BelmeRixWCFService", "GetPropertyValue", ex.Message, ex);
            return string.Empty;
        }
    }
    /// <summary>
    /// Maps null to "" and trims anything else, so callers can compare the result without a null
    /// check.
    /// </summary>
    private string CheckClassInitialise(string Field)
    {
        if (Field == null)
        {
            return "";
        }
        else
        {
            return Field.Trim();
        }
    }
    #region "BelmeRix"
    /// <summary>
    /// Builds ComputerName as the host name followed by a disk serial: host "H" and serial "S" give
    /// "HS". If the host lookup fails, only the serial remains.
    /// </summary>
    private void GetID()
    {
        try
        {
            ComputerName = Dns.GetHostName();

        }
        catch (Exception ex)
        {
            Errorlog.WriteError("BelmeRixWCFService", "GetID", ex.Message, ex);
            ComputerName = "";
        }
        try
        {
            // The first instance with a non-null serial wins. If none has one, HarddiskNo keeps
            // its previous value, and the fallback below runs only when this query throws.
            ManagementClass mangnmt = new ManagementClass("Win32_PhysicalMedia");
            ManagementObjectCollection mcol = mangnmt.GetInstances();
            foreach (ManagementObject strt in mcol)
            {
                if (strt["SerialNumber"] != null)
                {
                    HarddiskNo = strt["SerialNumber"].ToString().Trim();
                    break;
                }

            }
        }
        catch (Exception ex)
        {
            Errorlog.WriteError("BelmeRixWCFService", "GetID2", ex.Message, ex);
            try
            {
                ManagementClass mangnmt = new ManagementClass("win32_diskdrive");
                ManagementObjectCollection mcol = mangnmt.GetInstances();
                // The fallback clears HarddiskNo first, so it stays empty unless the drive matched
                // below reports a serial.
                HarddiskNo = "";
                foreach (ManagementObject strt in mcol)
                {
                    // Only the drive whose DeviceID is the first physical drive path is
                    // considered.
                    if (strt["DeviceID"].ToString() == "\\\\.\\PHYSICALDRIVE0")
                    {
                        if (strt["SerialNumber"] != null)
                        {
                            HarddiskNo = strt["SerialNumber"].ToString().Trim();
                            break;
                        }

                    }
                }

            }
            catch (Exception exp)
            {
                Errorlog.WriteError("BelmeRixWCFService", "GetIDinCatch", exp.Message, exp);
            }
        }
        ComputerName += HarddiskNo;
    }
    /// <summary>
    /// Returns true only when the proxy is in the Opened state after this call. When
    /// reconnectonclose is false, it returns false without touching the proxy, labels or buttons.
    /// </summary>
    private bool MyConnect(string NCpDP, string StoreName, string GroupName)
    {
        try
        {
            // This stamps the time of each connection attempt; any error from it is ignored so the
            // attempt still proceeds.
            DB.GetData("update rx_countrx set ClientConnectRunningTimer=getdate()");
        }
        catch { }

        if (!reconnectonclose)
            return false;
        else
            try
            {
                if (proxy == null)
                {
                    try
                    {

                        // This reloads the endpoint settings so a changed host takes effect on
                        // reconnect. Unlike in OnLoad, failures here are ignored and not logged,
                        // and the previous values remain.
                        DataTable RxEmailSetting = DB.GetData("select * from RX_EmailSetting");
                        if (RxEmailSetting.Rows.Count > 0)
                        {
                            try
                            {
                                WCFHOST = RxEmailSetting.Rows[0]["WCFHost"].ToString().Trim();
                                WCFPort = RxEmailSetting.Rows[0]["WCFPort"].ToString().Trim();
                                AutoUpdateTimmerInMin = RxEmailSetting.Rows[0]["AutoUpdateTimerInMin"].ToString().Trim();
                            }
                            catch (Exception ex)
                            {
                                WCFHOST = ConfigurationSettings.AppSettings["IP"].ToString();
                                WCFPort = ConfigurationSettings.AppSettings["PORT"].ToString();
                                AutoUpdateTimmerInMin = "20";
                            }

                        }
                    }
                    catch { }

                    #region "New Connection"

                    localClient = new Client();
                    localClient.IsJaltadexClient = false;
                    localClient.Name = Dns.GetHostName();
                    // An empty host name returns false before any proxy exists and before the
                    // status labels are updated.
                    if (string.IsNullOrEmpty(localClient.Name))
                    {
                        return false;
                    }
                    localClient.NcpdpID = NCpDP;
                    localClient.PharmacyName = StoreName;
                    localClient.GroupName = GroupName;
                    localClient.SecurityCode = ClsGeneral.EncodePassword(ClsConfig.ConfigList["WCFSECURITYCODE"]);
                    // GetID runs only while ComputerName is still empty, so the disk query happens
                    // at most once per successful lookup.
                    if (ComputerName == "")
                        GetID();

                    // The ID comes from the NCPDP field set in OnLoad, not the NCpDP parameter.
                    // The two are equal when OnLoad is the caller.
                    localClient.ID = NCPDP;
                    lblClientID.Text = localClient.ID;
                    // Passing this form as the InstanceContext makes it the target of the
                    // service's callbacks through the IHLSServiceCallback methods below.
                    InstanceContext context = new InstanceContext(this);
                    proxy = new HLSServiceClient(context);
                    string path = proxy.Endpoint.ListenUri.AbsolutePath;
                    string port = proxy.Endpoint.Address.Uri.Port.ToString();
                    proxy.Endpoint.Address = new EndpointAddress("net.tcp://" + WCFHOST + ":" + port + path);


                    lblEndpoint.Text = proxy.Endpoint.Address.Uri.ToString();
                    proxy.Open();
                    // The handlers are attached after Open returns, so the Opened event of this
                    // Open is not seen by them. They take effect for later state changes, such as
                    // Closed and Faulted.
                    proxy.InnerDuplexChannel.Faulted += new EventHandler(InnerDuplexChannel_Faulted);
                    proxy.InnerDuplexChannel.Opened += new EventHandler(InnerDuplexChannel_Opened);
                    proxy.InnerDuplexChannel.Closed += new EventHandler(InnerDuplexChannel_Closed);
                    // If Connect throws, the catch below sets the proxy to null, so the next call
                    // builds everything again.
                    proxy.Connect(localClient);
                    #endregion
                }

                // This status check also runs when a proxy already existed, so a call with a live
                // proxy only refreshes the labels.
                if (proxy != null)
                {
                    ntBelmeRixService.Text = "Smart Connect (BelmeRix) - " + proxy.State;
                    // Only Opened counts as connected; any other state, such as Faulted, is shown
                    // as its name and returns false.
                    if (proxy.State == CommunicationState.Opened)
                    {
                        lblConnectionStatus.Text = "Connected";
                        Errorlog.TextLog("WCF :  Connected");
                        enablebutton(lblConnectionStatus.Text);
                        return true;

                    }
                    else
                    {
                        lblConnectionStatus.Text = proxy.State.ToString();
                        Errorlog.TextLog("WCF :  " + proxy.State.ToString());
                        enablebutton(lblConnectionStatus.Text);
                        return false;

                    }

                }
                ntBelmeRixService.Text = "Smart Connect (BelmeRix) - Disconnected";
                lblConnectionStatus.Text = "Disconnected"; Errorlog.TextLog("WCF :  Disconnected");
                enablebutton(lblConnectionStatus.Text);

                return false;
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("BelmeRixWCFService", "MyConnect", ex.Message, ex);
                // Clearing the proxy is what lets the next MyConnect call take the "new
                // connection" path.
                proxy = null;
                lblConnectionStatus.Text = "Disconnected"; Errorlog.TextLog("WCF :  Disconnected");
                ntBelmeRixService.Text = "Smart Connect (BelmeRix) - Disconnected";
                enablebutton(lblConnectionStatus.Text);
                return false;
            }


    }
    /// <summary>
    /// Status text "connected" or "opened", in any case, disables Connect and enables Disconnect.
    /// Any other text, such as "Faulted" or "Disconnected", does the reverse.
    /// </summary>
    private void enablebutton(string status)
    {
        try
        {
            if (status.ToLower().Trim() == "connected" || status.ToLower().Trim() == "opened")
            {
                btnConnect.Enabled = false; btnDisconnect.Enabled = true;
            }
            else
            {
                btnConnect.Enabled = true; btnDisconnect.Enabled = false;
            }


        }
        catch (Exception ex)
        {
            Errorlog.WriteError("BelmeRixWCFService", "enablebutton", ex.Message, ex);
        }
    }
    public void RefreshClients(Client[] clients)
    {

    }
    public void Receive(Message msg)
    {
    }
    public void ReceiveAlert(string MyString)
    {
    }
    public void ReceiveWhisper(Message msg, Client receiver)
    {
    }
    /// <summary>
    /// Closed, Opened and Faulted all go through HandleProxy, which decides from the proxy's
    /// current state rather than from which event fired.
    /// </summary>
    private void InnerDuplexChannel_Closed(object sender, EventArgs e)
    {
        HandleProxy();
    }

    private void InnerDuplexChannel_Opened(object sender, EventArgs e)
    {
        HandleProxy();
    }

    private void InnerDuplexChannel_Faulted(object sender, EventArgs e)
    {
        HandleProxy();
    }

    /// <summary>
    /// Only Closed and Faulted change anything, and both null the proxy so MyConnect will rebuild
    /// it. Every other state leaves the proxy in place.
    /// </summary>
    private void HandleProxy()
    {
        try
        {
            if (proxy != null)
            {
                switch (proxy.State)
                {
                    case CommunicationState.Closed:
                        proxy = null;
                        break;

                    case CommunicationState.Closing:
                        break;

                    case CommunicationState.Created:
                        break;

                    case CommunicationState.Faulted:
                        // A faulted channel cannot be closed normally, so Abort releases it before
                        // the reference is dropped.
                        proxy.Abort();
                        proxy = null;
                        break;

                    case CommunicationState.Opened:
                        break;

                    case CommunicationState.Opening:
                        break;

                    default:
                        break;
                }
            }

        }
        catch (Exception ex)
        {
            Errorlog.WriteError("BelmeRixWCFService", "HandleProxy", ex.Message, ex);
        }
    }
    #endregion




    #region "function"
    /// <summary>
    /// Every error is swallowed at row level and at method level, so the method never throws and a
    /// failed row keeps its old barcode.
    /// </summary>
    private void UpdateBarcode()
    {
        try
        {
            int CodeLength = 12;
            string BarCode = "";
            DataTable dtBarcode = DB.GetData("select rxprintid,Recordid from rx_process where isnull(barcode,'')='' order by recordid desc");
            if (dtBarcode.Rows.Count > 0)
            {
                foreach (DataRow Dr in dtBarcode.Rows)
                {
                    try
                    {
                        // The barcode is "RX" plus rxprintid with its dashes removed, passed to
                        // AddStringToLeft with length 12 and "0". Single quotes are doubled before
                        // the value goes into the SQL literal.
                        BarCode = ("RX" + Dr["rxprintid"].ToString().Replace("-", "").Trim()).AddStringToLeft(CodeLength, "0");
                        DB.GetData("update rx_process set barcode='" + BarCode.Replace("'", "''") + "' where recordid=" + Dr["Recordid"].ToString().Trim());
                    }
                    catch { }
                }
            }

            DataTable DupBarcode = new DataTable();
            //Update Dup
            dtBarcode = DB.GetData("select barcode,count(barcode) from rx_process group by barcode having count(barcode)>1");
            if (dtBarcode.Rows.Count > 0)
            {
                foreach (DataRow Dr in dtBarcode.Rows)
                {
                    try
                    {
                        // The lookup value has its dashes removed before matching, so a stored
                        // barcode that contains '-' finds no rows here and is left unchanged.
                        DupBarcode = DB.GetData("select Recordid,RxPrintID,Barcode from rx_process where barcode='" + Dr["Barcode"].ToString().Replace("-", "").Trim().Replace("'", "''") + "'");
                        foreach (DataRow drDup in DupBarcode.Rows)
                        {
                            try
                            {
                                // Each duplicate is rebuilt from its own rxprintid, so rows that
                                // share an rxprintid get the same barcode again and stay
                                // duplicated.
                                BarCode = ("RX" + drDup["rxprintid"].ToString().Replace("-", "").Trim()).AddStringToLeft(CodeLength, "0");
                                DB.GetData("update rx_process set barcode='" + BarCode.Replace("'", "''") + "' where recordid=" + drDup["Recordid"].ToString().Trim());
                            }
                            catch { }
                        }

                    }
                    catch { }
                }
            }

        }
        catch
        {
        }
    }
    /// <summary>
    /// Returns a one-column, one-row table named table1 that carries the message. Single quotes are
    /// stripped and the text is trimmed, so " it's done " becomes "its done". A null msg throws.
    /// </summary>
    public DataTable returnData(string msg)
    {
        DataTable dtt = new DataTable();
        dtt.TableName = "table1";
        dtt.Columns.Add("Status", typeof(string));
        DataRow dr1 = dtt.NewRow();
        dr1["Status"] = msg.Replace("'", "").Trim();
        dtt.Rows.Add(dr1);
        return dtt;

    }
    #endregion



}
}
