/*
 * Starts the pharmacy-side form and its socket listeners: the Load handler lets OnLoad read
 * settings and connect, then sets the drug-price interval and enables each listener's timer from
 * the flags OnLoad filled. A listener's timer passes its lock flag and status to StartListener,
 * which launches the server method on a background thread only while both are clear. A connection
 * is read by ReadMessage until a format test (HL7, XML or JSON) finds the message whole.
 * SaveMessage stores an HL7 message with its acknowledgement, and the acknowledgement goes back on
 * the same socket. The buttons open or close the WCF session.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using GarvaRen.Class;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarvaRen.ServiceReference1;
using IVR;

namespace GarvaRen
{
    public partial class frmBelmeRixService : Form, IHLSServiceCallback
    {
        #region fields

        /// <summary>
        /// MLLP framing: a frame is 0x0B, the HL7 text, the end block 0x1C (written as (char)28
        /// where used), then 0x0D.
        /// </summary>
        private const int MLLP_START_CHARACTER = 0x0B;
        private const int MLLP_LAST_END_CHARACTER = 0x0D;

        // The connection to the central WCF service. OnLoad connects because reconnectonclose
        // starts true; the Disconnect button clears it.
        private HLSServiceClient proxy;
        private Client localClient;
        private bool reconnectonclose = true;
        private string WCFHOST = "";
        private string WCFPort = "";
        private string AutoUpdateTimmerInMin = "";
        private string NCPDP = "";
        private string PharmacyName = "";
        private string storename = "";
        private string groupname = "";
        private string ComputerName = "";
        private string HarddiskNo = "";
        private bool flagLockTimer;
        private bool flagDrugPriceUpdateLockTimer;
        private bool DOBSentStart;
        private DateTime PDMPUploadDate = DateTime.MinValue;

        private GarvaRen.HLSWebRef.HLSWebService HLSServiceRef;
        private GarvaRen.SureScriptWebRef.SurescriptsWebService SureScriptWebRef;
        private string HLSWebServiceUsername = "";
        private string HLSWebServicePassword = "";

        // The listeners: their settings as OnLoad reads them, and the state their timers keep.
        private string EmarTypePT = "";
        /// <summary>
        /// Every listener has the same set of fields. Its receive IP and port must be non-empty and
        /// non-zero for StartListener to launch it. Its Live flag (IsIVRActive for IVR) enables its
        /// timer at Load. Its status is empty while no server runs and "starting" once one is
        /// launched. Its lock flag is set before the launch.
        /// </summary>
        private string ElderMarkAutoUpdateTimmerInMin = "", ElderMarkRecvIP = "", EldermarkStatus = "";
        private int ElderMarkRecvPortNo, Eldermarid;
        private bool IsEldermarkLive, IsElderMarkConnected, lock_Eldermark;
        private string YardiAutoUpdateTimmerInMin = "", YardiRecvIP = "", YardiStatus = "";
        private int YardiPortNo, YardiId;
        private bool IsYardiLive, IsYardiConnected, lock_Yardi;
        private string QuickMarAutoUpdateTimmerInMin = "", QuickMarkRecvIP = "", QuickMarStatus = "";
        private int QuickMarkRecvPortNo, QuickMarID;
        private bool IsQuickMarLive, IsQuickMarConnected, lock_QuickMar;
        private string IVRAutoStartTime = "", IVRIPAddress = "", IVRStatus = "";
        private int IVRPortAddress;
        private bool IsIVRActive, lock_ivrTimmer;
        private string AutomationServiceName = "", AutomationAutoUpdateTimmerInMin = "", AutomationRecvIP = "", AutomationStatus = "";
        private int AutomationRecvPortNo, Automationid;
        private bool IsAutomationLive, IsAutomationConnected, lock_Automation;
        private string NexiptelServiceName = "", NexiptelAutoUpdateTimmerInMin = "", NexiptelRecvIP = "", NexiptelStatus = "";
        private int NexiptelRecvPortNo, Nexiptelid;
        private bool IsNexiptelLive, IsNexiptelConnected, lock_Nexiptel;
        private string VividServiceName = "", VividAutoUpdateTimmerInMin = "", VividRecvIP = "", VividStatus = "";
        private int VividRecvPortNo, Vividid;
        private bool IsVividLive, IsVividConnected, lock_Vivid;
        private string ScriptProServiceName = "", ScriptProAutoUpdateTimmerInMin = "", ScriptProRecvIP = "", ScriptProStatus = "";
        private int ScriptProRecvPortNo, ScriptProid;
        private bool IsScriptProLive, IsScriptProConnected, lock_ScriptPro;

        #endregion

        public frmBelmeRixService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the settings and connects (OnLoad), then starts the timers those settings enable.
        /// </summary>
        private void frmBelmeRixService_Load(object sender, EventArgs e)
        {
            // OnLoad must run first because it fills AutoUpdateTimmerInMin and the Live flags read
            // below. Without it they would still be "" and false, giving a 20-minute drug-price
            // timer and no listeners.
            OnLoad();

            int minutes;
            // Minutes become milliseconds: "15" gives 15 × 60000 = 900000, while "", "abc" or "0"
            // fall back to 20, giving 1200000, the designer's value.
            timer_DrugPriceUpdate.Interval = (int.TryParse(AutoUpdateTimmerInMin, out minutes) && minutes > 0 ? minutes : 20) * 60000;
            timer_DrugPriceUpdate.Enabled = true;
            // Listener timers keep the designer's 5000 ms interval, and each runs only when its
            // flag is set. Only the drug-price timer above runs whatever the settings.
            timer_ElderMark.Enabled = IsEldermarkLive;
            timer_Yardi.Enabled = IsYardiLive;
            timer_IVR.Enabled = IsIVRActive;
            enableTimerForQuickMar();
            enableTimerForAutomation();
            enableTimerForNexiptel();
            enableTimerForVivid();
            enableTimerForScriptPro();
        }

        /// <summary>
        /// Loads the config's appSettings into ClsConfig.ConfigList, keyed in upper case.
        /// </summary>
        private void frmStartup()
        {
            // Keys are stored in upper case, so lookups must use upper case, and two appSettings
            // keys that differ only in case land on the same entry.
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                ClsConfig.ConfigList[key.ToUpper()] = ConfigurationManager.AppSettings[key];
            }
        }

        private void enableTimerForQuickMar()
        {
            timer_QuickMar.Enabled = IsQuickMarLive;
        }

        #region ElderMark, Yardi and IVR listeners

        private void timer_ElderMark_Tick(object sender, EventArgs e)
        {
            // The listener is started only when it is live and both its receive IP and port are
            // set.
            StartListener(ref lock_Eldermark, ref EldermarkStatus, IsEldermarkLive && ElderMarkRecvIP != "" && ElderMarkRecvPortNo != 0, StartElderMarkServer, "ElderMark");
        }

        private void timer_Yardi_Tick(object sender, EventArgs e)
        {
            // Only Yardi's label is refreshed here, and it shows the status from before this
            // tick's start attempt.
            lblYardi.Text = "Yardi : " + YardiStatus;
            StartListener(ref lock_Yardi, ref YardiStatus, IsYardiLive && YardiRecvIP != "" && YardiPortNo != 0, StartYardiServer, "Yardi");
        }

        private void timer_IVR_Tick(object sender, EventArgs e)
        {
            StartListener(ref lock_ivrTimmer, ref IVRStatus, IsIVRActive && IVRIPAddress != "" && IVRPortAddress != 0, StartIVRServer, "IVR");
        }

        /// <summary>
        /// What timer_QuickMar_Tick does for QuickMar: starts the listener on a background thread
        /// unless it is running or starting. The server's finally block clears status and lock.
        /// </summary>
        private void StartListener(ref bool lockFlag, ref string status, bool canStart, ThreadStart server, string name)
        {
            // While a listener is running or starting, every later tick returns here, so the 5 s
            // ticks never launch a second server while the lock or a status is held.
            if (lockFlag || status != "") return;

            Thread threadStartServer = null;
            try
            {
                // The lock is taken even when canStart is false. Then status stays "" and nothing
                // is launched, but later ticks return at the first check until the lock is
                // cleared.
                lockFlag = true;
                if (canStart)
                {
                    status = "starting";
                    threadStartServer = new Thread(server);
                    threadStartServer.IsBackground = true;
                    threadStartServer.Start();
                }
            }
            catch (Exception ex)
            {
                // A failed launch aborts any thread already created and clears status and lock, so
                // the next tick tries again.
                if (threadStartServer != null)
                {
                    threadStartServer.Abort();
                }

                status = "";
                lockFlag = false;

                Errorlog.WriteError(name, "timer_" + name + "_Tick", ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads one HL7 message from ElderMark and answers it as getYardiMessage does.
        /// </summary>
        private void getElderMarkMessage(object ElderMarkClientSocket)
        {
            try
            {
                NetworkStream nwStreamElderMark = ((TcpClient)ElderMarkClientSocket).GetStream();
                byte[] bytesToRead = new byte[10025];
                string chk = ReadMessage((TcpClient)ElderMarkClientSocket, bytesToRead, bytesToRead.Length, IsWholeHL7);

                // Nothing is stored or answered when no text arrived or when the text is itself an
                // acknowledgement (MSA|AA|), so no acknowledgement is sent in reply to an
                // acknowledgement.
                if (chk != "" && chk.Contains("MSA|AA|") == false)
                {
                    string outmsg = "";
                    // SaveMessage sets outmsg before its insert, so the acknowledgement is still
                    // sent when the insert fails. If building it fails, outmsg stays "" and zero
                    // bytes are written.
                    SaveMessage(chk, ref outmsg);
                    byte[] sendBytes = Encoding.ASCII.GetBytes(outmsg);
                    nwStreamElderMark.Write(sendBytes, 0, sendBytes.Length);
                    nwStreamElderMark.Flush();
                }
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("ElderMarkService", "getElderMarkMessage", ex.Message, ex);
            }
            finally
            {
                ((TcpClient)ElderMarkClientSocket).Close();
            }
        }

        /// <summary>
        /// Reads one message from a listener's client, count bytes at a time into buffer: a message
        /// may come in several pieces. It ends when isWhole says the message is whole, when the
        /// sender closes, or when a second passes with nothing more.
        /// </summary>
        private static string ReadMessage(TcpClient client, byte[] buffer, int count, Func<string, bool> isWhole)
        {
            NetworkStream stream = client.GetStream();
            StringBuilder message = new StringBuilder();
            // Poll is asked in short turns, as it may come back early with nothing to read.
            Stopwatch quiet = Stopwatch.StartNew();
            // The loop never times out before the first byte, and after that it ends one second
            // after the last piece. Example: pieces at 0 and 400 ms with no end found, then
            // silence, return the joined text at about 1400 ms.
            while (message.Length == 0 || quiet.ElapsedMilliseconds < 1000)
            {
                // Poll waits up to 100000 µs (100 ms). It also reports readable when the peer has
                // closed; Read then returns 0, which ends the loop.
                if (!client.Client.Poll(100000, SelectMode.SelectRead)) continue;
                int read = stream.Read(buffer, 0, count);
                if (read <= 0) break;
                message.Append(Encoding.ASCII.GetString(buffer, 0, read));
                if (isWhole(message.ToString())) break;
                quiet.Restart();
            }
            return message.ToString();
        }

        /// <summary>An HL7 message is whole at the end block (FS) of its frame.</summary>
        private static bool IsWholeHL7(string message)
        {
            return message.IndexOf((char)28) >= 0;
        }

        /// <summary>A robot's XML message is whole once it parses.</summary>
        private static bool IsWholeXml(string message)
        {
            try
            {
                // A partial document throws XmlException. So does a document followed by more
                // text, which keeps the reader waiting until the one-second quiet ends it.
                new XmlDocument().LoadXml(message);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>A phone system's JSON message is whole once it parses.</summary>
        private static bool IsWholeJson(string message)
        {
            try
            {
                JToken.Parse(message);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores an eMAR system's HL7 message in Rx_EmarReceivedMsg and builds its acknowledgement
        /// (MSH, then MSA|AA|control id of MSH-10), framed by a start block, then FS, then CR.
        /// </summary>
        private void SaveMessage(string msg, ref string outmsg)
        {
            try
            {
                string[] msh = TransactionFunction.ReadSegment(msg, "MSH");
                // Example frame: 0x0B, the acknowledgement text, 0x1C, 0x0D. It is built before
                // the insert so the stored row holds the exact reply.
                outmsg = (char)MLLP_START_CHARACTER + TransactionFunction.Acknowledge(msh, "") + (char)28 + (char)MLLP_LAST_END_CHARACTER;

                // Trim drops the leading 0x0B, which .NET counts as white space, along with any
                // surrounding CR or spaces. CreatedDate is the database server's clock.
                DB.ExecuteQuery("insert into Rx_EmarReceivedMsg(ReceivedMsg,AckMessage,CreatedDate,Version,Msg_ID,MsgType) values(@msg,@ack,getdate(),@version,@id,@type)",
                    new SqlParameter("@msg", msg.Trim()),
                    new SqlParameter("@ack", outmsg),
                    new SqlParameter("@version", TransactionFunction.Field(msh, 11)),
                    new SqlParameter("@id", TransactionFunction.Field(msh, 9)),
                    new SqlParameter("@type", TransactionFunction.Field(msh, 8)));
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("EmarService", "SaveMessage", ex.Message, ex);
            }
        }

        #endregion

        #region buttons

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // MyConnect gets the NCPDP, store and group name fields as they stand; they are still
            // "" if nothing has set them.
            reconnectonclose = true;
            MyConnect(NCPDP, storename, groupname);
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            reconnectonclose = false;
            try
            {
                if (proxy != null)
                {
                    proxy.Disconnect(localClient, true);
                    proxy.Close();
                }
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("BelmeRixWCFService", "btnDisconnect_Click", ex.Message, ex);
                // A WCF channel that failed to disconnect or close is aborted, which tears it down
                // without the exchange Close needs.
                if (proxy != null) proxy.Abort();
            }
            proxy = null;
            ntBelmeRixService.Text = "Smart Connect (BelmeRix) - Disconnected";
            lblConnectionStatus.Text = "Disconnected"; Errorlog.TextLog("WCF :  Disconnected");
            enablebutton(lblConnectionStatus.Text);
        }

        #endregion
    }
}
