/*
 * Runs socket listeners for inbound HL7-style feeds and an IVR link, plus a timer-driven scheduler
 * for daily database and messaging jobs. Each Start*Server method is a blocking accept loop meant
 * for its own thread, handing every accepted connection to a per-connection handler thread. Each
 * listener shares a status string and a lock_ flag with its timer: the timer sets both before
 * starting the thread, and the server's finally clears both so a later tick can start it again.
 * timer_DrugPriceUpdate_Tick walks fixed time-of-day windows, and its drug update runs
 * AutomaticDrugUpdate_Once, then UpdateLexiSecondaryAndIngedientFromMasterDrugDB, then
 * UpdateSecondaryDrugData, tracking progress in a DrugDBUpdateStatus row.
 */
using System;
using GarvaRen.Class;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Management;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.ServiceModel;
using Amazon;
using Amazon.S3;
using System.Data.SqlClient;
using static GarvaRen.frmBelmeRixService;
using IVR;

namespace GarvaRen
{
    public partial class frmBelmeRixService : Form , ServiceReference1.IHLSServiceCallback
    {
        /// <summary>
        /// Thread entry for one accepted connection; the TcpClient arrives boxed as object because
        /// ParameterizedThreadStart passes an object. It reads one message, shows it on lblYardi,
        /// stores it through SaveMessage and writes SaveMessage's reply back on the same stream,
        /// then always closes the client in finally.
        /// </summary>
        private void getYardiMessage(object YardiClientSocket)
        {
            string chk = null;
            object lockThis = new object();
            lock (lockThis)
            {
                NetworkStream nwStreamYardi = null;
                try
                {
                    nwStreamYardi = ((TcpClient)(YardiClientSocket)).GetStream();
                    int bytesRead = 0;
                    // Fixed 10025-byte receive buffer; the read size passed to ReadMessage is
                    // clamped to it below.
                    byte[] bytesToRead = new byte[10025];
                    // The read size is the socket's ReceiveBufferSize but never more than the
                    // buffer: a ReceiveBufferSize of 65536 becomes 10025, one of 8192 stays 8192,
                    // and zero or a negative value falls back to 10025.
                    bytesRead = ((TcpClient)(YardiClientSocket)).ReceiveBufferSize;
                    if (bytesRead <= 0 || bytesRead > bytesToRead.Length) bytesRead = bytesToRead.Length;
                    // A null result from ReadMessage becomes "", so the Replace and Contains calls
                    // below cannot throw on null.
                    chk = ReadMessage((TcpClient)(YardiClientSocket), bytesToRead, bytesRead, IsWholeHL7) ?? "";

                    // This runs on a worker thread, so the label update is marshalled to the UI
                    // thread; BeginInvoke queues it without waiting.
                    BeginInvoke((MethodInvoker)delegate { lblYardi.Text = "Yardi : " + chk; });

                    // NUL padding from the fixed buffer is stripped first; a message made only of
                    // NULs counts as empty and gets no save and no reply.
                    if (chk.Replace("\0", "") != "")
                    {
                        // A message carrying an MSA segment with the AA code is a positive HL7
                        // acknowledgement, so it is neither stored nor answered.
                        if (chk.Contains("MSA|AA|") == false)
                        {
                            string outmsg = "";

                            // SaveMessage fills outmsg through the ref parameter, and that string
                            // is the reply written back to the sender.
                            SaveMessage(chk.Replace("\0", ""), ref outmsg);

                            // ASCII encoding turns any character above 127 in the reply into '?'.
                            Byte[] sendBytes = Encoding.ASCII.GetBytes(outmsg);

                            nwStreamYardi.Write(sendBytes, 0, sendBytes.Length);

                            nwStreamYardi.Flush();
                        }
                    }
                }
                catch (Exception ex)
                {
                    nwStreamYardi.Flush();
                    // The error is logged; the finally block still closes the client.
                    Errorlog.WriteError("YardiService", "getYardiMessage", ex.Message, ex);
                }
                finally
                {
                    ((TcpClient)(YardiClientSocket)).Close();
                }
            }
        }

        /// <summary>
        /// Same receive, store and reply flow as getYardiMessage, but the received text is shown on
        /// lblQuickMar.
        /// </summary>
        private void getQuickMarMessage(object QuickMarClientSocket)
        {
            string chk = null;
            object lockThis = new object();
            lock (lockThis)
            {
                NetworkStream nwStreamQuickmar = null;
                try
                {
                    nwStreamQuickmar = ((TcpClient)(QuickMarClientSocket)).GetStream();
                    int bytesRead = 0;
                    // Same 10025-byte buffer and ReceiveBufferSize clamp as the other handler.
                    byte[] bytesToRead = new byte[10025];
                    bytesRead = ((TcpClient)(QuickMarClientSocket)).ReceiveBufferSize;
                    if (bytesRead <= 0 || bytesRead > bytesToRead.Length) bytesRead = bytesToRead.Length;
                    chk = ReadMessage((TcpClient)(QuickMarClientSocket), bytesToRead, bytesRead, IsWholeHL7) ?? "";

                    BeginInvoke((MethodInvoker)delegate { lblQuickMar.Text = "QuickMar : " + chk; });

                    // NUL-only or empty reads produce no save and no reply; acknowledgements
                    // containing MSA|AA| are skipped the same way.
                    if (chk.Replace("\0", "") != "")
                    {
                        if (chk.Contains("MSA|AA|") == false)
                        {
                            string outmsg = "";

                            SaveMessage(chk.Replace("\0", ""), ref outmsg);

                            Byte[] sendBytes = Encoding.ASCII.GetBytes(outmsg);

                            nwStreamQuickmar.Write(sendBytes, 0, sendBytes.Length);

                            nwStreamQuickmar.Flush();
                        }
                    }
                }
                catch (Exception ex)
                {
                    nwStreamQuickmar.Flush();
                    Errorlog.WriteError("YardiService", "getYardiMessage", ex.Message, ex);
                }
                finally
                {
                    ((TcpClient)(QuickMarClientSocket)).Close();
                }
            }
        }

        /// <summary>
        /// Blocks in an accept loop until an exception ends it, so it must run on its own thread.
        /// Only the catch/finally path leaves it: the listener is stopped, and EldermarkStatus and
        /// lock_Eldermark are cleared so the status reads empty and the lock is free again.
        /// </summary>
        private void StartElderMarkServer()
        {
            TcpListener tcpServ = null;
            try
            {
                try
                {
                    if (tcpServ != null)
                    {
                        tcpServ.Stop();
                        tcpServ = null;
                    }
                }
                catch { }

                // The port-only TcpListener constructor listens on all local interfaces;
                // ElderMarkRecvIP appears only in the status text.
                tcpServ = new TcpListener(ElderMarkRecvPortNo);

                EldermarkStatus = "starting at " + ElderMarkRecvPortNo;
                tcpServ.Start();

                EldermarkStatus = "Listening at " + ElderMarkRecvIP + ":" + ElderMarkRecvPortNo ;

                while (true)
                {
                    // AcceptTcpClient blocks until a client connects; each connection gets its own
                    // new thread, which is a foreground thread by default.
                    TcpClient tcpClient = tcpServ.AcceptTcpClient();
                    Thread threadClient = new Thread(new ParameterizedThreadStart(getElderMarkMessage));
                    threadClient.Start(tcpClient);

                }
            }
            catch (Exception ex)
            {
                // The "address already in use" case is matched by message text and not logged;
                // because the check is on English wording, the same error under another system
                // language would be logged.
                if (ex.Message.ToLower().Contains("Only one usage of each socket address".ToLower()) == false)
                {
                    Errorlog.WriteError("ElderMarkService", "StartElderMarkServer", ex.Message, ex);
                }            
            }
            finally
            {
                if (tcpServ != null)
                {
                    tcpServ.Stop();
                    tcpServ = null;
                }

                EldermarkStatus = "";
                lock_Eldermark = false;
            }
        }

        /// <summary>
        /// Returns the first address that resolving the local host name yields and writes it to
        /// lblCurrentIP. The label is set directly, without Invoke, so callers must be on the UI
        /// thread.
        /// </summary>
        private string getcurrentIP()
        {
            IPHostEntry host;
            string localIP = "";
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                    localIP += ip.ToString() + ",";
            }

            string hostName = Dns.GetHostName(); // Retrive the Name of HOST
            localIP = Dns.GetHostByName(hostName).AddressList[0].ToString();

            lblCurrentIP.Text = "Current IP : " + localIP;

            return localIP;
        }
        /// <summary>
        /// Same accept-and-spawn pattern as StartElderMarkServer, using getYardiMessage per
        /// connection and YardiStatus/lock_Yardi as the shared state cleared in finally.
        /// </summary>
        private void StartYardiServer()
        {
            TcpListener tcpServ = null;

            try
            {
                try
                {
                    if (tcpServ != null)
                    {
                        tcpServ.Stop();
                        tcpServ = null;
                    }
                }
                catch { }

                // The parse only validates YardiRecvIP: a malformed value throws here, and
                // catch/finally reset the status and lock before anything listens. The listener
                // below binds to IPAddress.Any regardless.
                IPAddress myIP = IPAddress.Parse(YardiRecvIP.Trim());

                tcpServ = new TcpListener(IPAddress.Any, YardiPortNo);
                YardiStatus = "starting at " + YardiPortNo;
                tcpServ.Start();

                YardiStatus = "Listening at " + YardiRecvIP + ":" + YardiPortNo;
                // Unlike the QuickMar server, this one pushes its status to the label itself
                // through BeginInvoke, since it runs off the UI thread.
                BeginInvoke((MethodInvoker)delegate { lblYardi.Text = "Yardi : " + YardiStatus; });

                while (true)
                {
                    TcpClient tcpClient = tcpServ.AcceptTcpClient();
                    Thread threadClient = new Thread(new ParameterizedThreadStart(getYardiMessage));
                    threadClient.Start(tcpClient);

                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToLower().Contains("Only one usage of each socket address".ToLower()) == false)
                {
                    Errorlog.WriteError("YardiService", "StartYardiServer", ex.Message, ex);
                }               
            }
            finally
            {
                if (tcpServ != null)
                {
                    tcpServ.Stop();
                    tcpServ = null;
                }

                YardiStatus = "";
                lock_Yardi = false;
            }
        }

        /// <summary>
        /// Started by timer_QuickMar_Tick on a background thread; it accepts until an exception,
        /// handing each client to getQuickMarMessage, and its finally clears QuickMarStatus and
        /// lock_QuickMar so the next tick can restart it.
        /// </summary>
        private void StartQuickMarServer()
        {
            TcpListener tcpServ = null;

            try
            {
                try
                {
                    if (tcpServ != null)
                    {
                        tcpServ.Stop();
                        tcpServ = null;
                    }
                }
                catch { }

                // Only checks that QuickMarkRecvIP parses; binding below is on all interfaces.
                IPAddress myIP = IPAddress.Parse(QuickMarkRecvIP.Trim());

                tcpServ = new TcpListener(IPAddress.Any, QuickMarkRecvPortNo);
                QuickMarStatus = "starting at " + QuickMarkRecvPortNo;
                tcpServ.Start();

                QuickMarStatus = "Listening at " + QuickMarkRecvIP + ":" + QuickMarkRecvPortNo;

                while (true)
                {
                    TcpClient tcpClient = tcpServ.AcceptTcpClient();
                    Thread threadClient = new Thread(new ParameterizedThreadStart(getQuickMarMessage));
                    threadClient.Start(tcpClient);

                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToLower().Contains("Only one usage of each socket address".ToLower()) == false)
                {
                    Errorlog.WriteError("YardiService", "StartYardiServer", ex.Message, ex);
                }            
            }
            finally
            {
                if (tcpServ != null)
                {
                    tcpServ.Stop();
                    tcpServ = null;
                }

                QuickMarStatus = "";
                lock_QuickMar = false;
            }
        }



        /// <summary>
        /// Listens with a raw Socket bound to the first address that IVRIPAddress resolves to, not
        /// to all interfaces. Each accepted socket goes to getIVRMessage on its own thread, and the
        /// finally clears IVRStatus and lock_ivrTimmer and closes the listening socket.
        /// </summary>
        private void StartIVRServer()
        {
            Socket IVRReceiveServerLocal = null;
            try
            {
                IVRStatus = "Starting to " + IVRIPAddress + ":" + IVRPortAddress;

                IPHostEntry ipHostInfo = Dns.Resolve(IVRIPAddress);
                IPAddress ipAddress = ipHostInfo.AddressList[0];
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, IVRPortAddress);

                if (IVRReceiveServerLocal != null)
                {
                    IVRReceiveServerLocal.Close();
                    IVRReceiveServerLocal = null;
                }


                IVRReceiveServerLocal = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IVRReceiveServerLocal.Bind(localEndPoint);
                // Up to 10 pending connections may queue before Accept picks them up.
                IVRReceiveServerLocal.Listen(10);

                IVRStatus = "Listening to " + IVRIPAddress + ":" + IVRPortAddress;

                while (true)
                {
                    // Accept blocks until a caller connects; the loop ends only through an
                    // exception.
                    Socket handler = IVRReceiveServerLocal.Accept();

                    Thread threadClient = new Thread(new ParameterizedThreadStart(getIVRMessage));
                    threadClient.Start(handler);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToLower().Contains("Only one usage of each socket address".ToLower()) == false)
                {
                    Errorlog.WriteError("ivr", "StartIVRServer", ex.Message, ex);
                }            
            }
            finally
            {
                IVRStatus = "";
                lock_ivrTimmer = false;

                if (IVRReceiveServerLocal != null)
                {
                    IVRReceiveServerLocal.Close();
                    IVRReceiveServerLocal = null;
                }
            }
        }




        /// <summary>
        /// Serves one request on a length-prefixed framing: a 4-byte big-endian length that counts
        /// the prefix itself, then an ASCII payload. The payload goes to
        /// TransactionFunction.GetRequest, and the reply is framed the same way and sent back
        /// before the socket is shut down.
        /// </summary>
        private void getIVRMessage(object handler)
        {
            object lockThis = new object();
            lock (lockThis)
            {
                TransactionFunction oconverter = null;

                try
                {
                    byte[] lip = new byte[4];
                    //Receive length of incomming message
                    int recvLength = ((Socket)handler).Receive(lip);

                    // Big-endian decode: bytes 00 00 01 2C give 0 + 0 + 256 + 44 = 300.
                    Int32 len = lip[3] + (lip[2] << 8) + (lip[1] << 16) + (lip[0] * 16777216);
                    // The length includes the 4 prefix bytes, so a prefix of 300 means 296 payload
                    // bytes follow; a prefix below 4 is rejected just below.
                    Int32 rec_length = len - 4;
                    if (rec_length < 0)
                    {
                        throw new InvalidDataException("Invalid message length: " + len);
                    }

                    //Receive all information iteratively
                    string hl7str;
                    using (MemoryStream HL7msg = new MemoryStream())
                    {
                        // Reads in chunks of up to 8192 bytes and never asks for more than
                        // remains, so bytes after this message are not consumed: a 20000-byte
                        // payload arrives as 8192, 8192 and 3616.
                        byte[] chunk = new byte[8192];
                        int total = rec_length;
                        while (total > 0)
                        {
                            recvLength = ((Socket)handler).Receive(chunk, 0, Math.Min(total, chunk.Length), SocketFlags.None);
                            // A zero-byte receive means the peer closed; the loop stops and
                            // whatever arrived so far is processed.
                            if (recvLength == 0) break;
                            HL7msg.Write(chunk, 0, recvLength);
                            total -= recvLength;
                        }

                        // GetBuffer can return an array larger than the data written, so only
                        // Length bytes are decoded.
                        hl7str = System.Text.Encoding.ASCII.GetString(HL7msg.GetBuffer(), 0, (int)HL7msg.Length);
                    }

                    // A new converter is created for every connection, and the connection string
                    // is read from the DBCONFIG config entry each time.
                    if (oconverter == null) oconverter = new TransactionFunction();
                    oconverter.connection = ClsGeneral.DecodePassword(ClsConfig.ConfigList["DBCONFIG"].ToString());
                    string HL7backmsg = oconverter.GetRequest(hl7str);


                    //Send back a confirmation to finish
                    byte[] byData = System.Text.Encoding.ASCII.GetBytes(HL7backmsg);


                    // The reply length also counts the 4 prefix bytes: a 296-byte reply is
                    // announced as 300.
                    Int32 lenVal = byData.Length + 4;


                    // The length is split into big-endian bytes by repeated division: 300 gives
                    // 300/16777216 = 0, then 300/65536 = 0, then 300/256 = 1 with 44 left, so the
                    // prefix is 00 00 01 2C.
                    lip[0] = Convert.ToByte(lenVal / 16777216);

                    lenVal = lenVal - (lip[0] * 16777216);

                    lip[1] = Convert.ToByte(lenVal / 65536);

                    lenVal = lenVal - (lip[1] * 65536);

                    lip[2] = Convert.ToByte(lenVal / 256);

                    lenVal = lenVal - (lip[2] * 256);

                    lip[3] = Convert.ToByte(lenVal);

                    ((Socket)handler).Send(lip);

                    ((Socket)handler).Send(byData);



                    //Close the connections
                    ((Socket)handler).Shutdown(SocketShutdown.Both);
                    ((Socket)handler).Close();
                }
                catch (Exception ex)
                {
                    // Errors are logged, and the finally block closes the socket whether or not
                    // the reply was sent.
                    Errorlog.WriteError("IVR", "getIVRMessage", ex.Message, ex);
                }
                finally
                {
                    ((Socket)handler).Close();
                }
            }
        }



        /// <summary>
        /// Only hides the window; the listeners and timers keep running.
        /// </summary>
        private void btnHide_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void timer_RunSushoo_Tick(object sender, EventArgs e)
        {
         
        }

        /// <summary>
        /// Each tick copies QuickMarStatus, which the server thread writes, into the label, then
        /// starts the QuickMar listener only if it is not already starting or running.
        /// </summary>
        private void timer_QuickMar_Tick(object sender, EventArgs e)
        {
            lblQuickMar.Text = "QuickMar : " + QuickMarStatus ;

            // A raised lock or a non-empty status means a server thread is starting or listening;
            // both are cleared only by StartQuickMarServer's finally.
            if (lock_QuickMar) return;
            if (QuickMarStatus != "") return;
            // Calling getcurrentIP here also refreshes lblCurrentIP on each tick that reaches this
            // point.
            if (getcurrentIP().Contains(QuickMarkRecvIP) == false)
            {
            }

            if (lock_QuickMar) return;

            Thread ThreadStartServer = null;

            try
            {
                // The lock is raised before the thread starts, so later ticks return early until
                // the server's finally releases it.
                lock_QuickMar = true;
                // The listener is started only when the feature is live and both the receive IP
                // and port are configured.
                if (QuickMarStatus == "" && IsQuickMarLive == true  && QuickMarkRecvIP != "" && QuickMarkRecvPortNo != 0)
                {
                    // Setting the status to "starting" right away makes the status check above
                    // block further starts before the thread sets its own text.
                    QuickMarStatus = "starting";
                    ThreadStartServer = new Thread(StartQuickMarServer);
                    // Background thread, so a blocked accept loop does not keep the process alive
                    // on exit.
                    ThreadStartServer.IsBackground = true;
                    ThreadStartServer.Start();
                    
                }

                enableTimerForQuickMar();
            }
            catch(Exception ex)
            {
                // If anything after creating the thread fails, the thread is aborted and the
                // status and lock are reset, so a later tick can try again.
                if (ThreadStartServer != null)
                {
                    ThreadStartServer.Abort();
                }

                QuickMarStatus = "";
                lock_QuickMar = false;

                Errorlog.WriteError("QuickMar", "timer_QuickMar_Tick", ex.Message, ex);
            }
        }

        /// <summary>
        /// Heartbeat plus scheduler: each tick checks a series of time-of-day windows and runs the
        /// jobs whose window contains the current time. Jobs run on every tick inside their window,
        /// so each one is repeated until the window closes unless it guards itself. Most windows
        /// skip Sundays, and flagDrugPriceUpdateLockTimer stops a tick from starting while a
        /// previous run is still in progress.
        /// </summary>
        private void timer_DrugPriceUpdate_Tick(object sender, EventArgs e)
        {
            try
            {
                // The heartbeat write comes before the busy check, so the timestamp updates on
                // every tick, even while an earlier run is still working.
                DB.GetData("update rx_countrx set ClientConnectRunningTimer=getdate()");
            }
            catch{}

            if (flagDrugPriceUpdateLockTimer == true)
            {
                return;
            }
            try
            {
                flagDrugPriceUpdateLockTimer = true;

                // Window bounds are rebuilt from today's date on each check.
                DateTime FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 9, 0, 0);
                DateTime EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 0, 0);
                DateTime dt = DateTime.Now;


                // Bounds are strict: at exactly 09:00:00 the jobs are skipped, at 09:00:01 they
                // run. DayOfWeek.ToString gives the enum name, so "sunday" matches under any
                // culture.
                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    try
                    {

                        MemoryManagement.FlushMemory();
                        GetVendorDrugPriceData();
                        MemoryManagement.FlushMemory();

                        DatabaseUpdate_Automatic();
                        MemoryManagement.FlushMemory();

                        ODBPriceUpdate();
                        MemoryManagement.FlushMemory();
                    }
                    catch { }
                }

                // Customer messaging jobs run between 10:00 and 18:00, except Sunday.
                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 10, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 0, 0);
                dt = DateTime.Now;

                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    try
                    {
                        MemoryManagement.FlushMemory();
                        sentWillCallMessage();
                        MemoryManagement.FlushMemory();

                        sentPatientDOBMessage();
                        MemoryManagement.FlushMemory();

                        sentPramotionalMessage();
                        MemoryManagement.FlushMemory();

                        sendCustomerReviewMessage();
                        MemoryManagement.FlushMemory();
                    }
                    catch { }
                }

                // Drug catalogue sync runs between 06:30 and 18:30; AutomaticDrugUpdate_Once
                // itself returns early while a sync is marked as in progress.
                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 6, 30, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 30, 0);
                dt = DateTime.Now;

                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    try
                    {
                        AutomaticDrugUpdate_Once();
                        MemoryManagement.FlushMemory();
                    }
                    catch { }
                }


                // Cloud backup runs between 18:00 and 20:50, except Sunday.
                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 20, 50, 0);
                dt = DateTime.Now;

                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    try
                    {
                        MemoryManagement.FlushMemory();
                        AutoBackupToCloud();
                        MemoryManagement.FlushMemory();
                    }
                    catch { }
                }



                // Three kinds of outgoing phone messages go out between 09:30 and 11:30.
                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 9, 30, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 11, 30, 0);
                dt = DateTime.Now;

                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    try
                    {
                        MemoryManagement.FlushMemory();
                        SendNexiptelOutgoingMessage("BirthdayWish");
                        SendNexiptelOutgoingMessage("PrescriptionDueForRefill");
                        SendNexiptelOutgoingMessage("PrescriptionReadyForPickup");
                        MemoryManagement.FlushMemory();
                    }
                    catch { }
                }


                // Five upload windows follow (09-10, 11-12, 13-14, 15-16, 17-18:30). These calls
                // have no local try, so an exception jumps to the outer catch and skips the rest
                // of this tick, including the barcode, price, report and ledger steps.
                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 9, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 10, 0, 0);
                dt = DateTime.Now;

                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    MemoryManagement.FlushMemory();
                    UploadDataToNimbleRxServer();
                    MemoryManagement.FlushMemory();
                }

                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 11, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 12, 0, 0);
                dt = DateTime.Now;
                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    MemoryManagement.FlushMemory();
                    UploadDataToNimbleRxServer();
                    MemoryManagement.FlushMemory();
                }

                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 13, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 14, 0, 0);
                dt = DateTime.Now;
                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    MemoryManagement.FlushMemory();
                    UploadDataToNimbleRxServer();
                    MemoryManagement.FlushMemory();
                }


                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 15, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 16, 0, 0);
                dt = DateTime.Now;
                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    MemoryManagement.FlushMemory();
                    UploadDataToNimbleRxServer();
                    MemoryManagement.FlushMemory();
                }

                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 17, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 30, 0);
                dt = DateTime.Now;
                if (dt > FromTime && dt < EndTime && dt.DayOfWeek.ToString().ToLower().Trim() != "sunday")
                {
                    MemoryManagement.FlushMemory();
                    UploadDataToNimbleRxServer();
                    MemoryManagement.FlushMemory();
                }

                // Runs on every tick, whatever the time.
                UpdateBarcode();

                try
                {
                    // An empty MedispanUpdateDate triggers SaveMedispanPriceDataToDrugDB(true), a
                    // date before today triggers (false), and today's date triggers nothing; an
                    // unparseable date is swallowed by the catch.
                    DataTable dtMedispan = DB.GetData("select top 1 MedispanUpdateDate from RX_Pharmacy");
                    if (dtMedispan.Rows.Count > 0)
                    {
                        MemoryManagement.FlushMemory();
                        if (dtMedispan.Rows[0]["MedispanUpdateDate"].ToString().Trim() == "")
                            SaveMedispanPriceDataToDrugDB(true);
                        else if (Convert.ToDateTime(dtMedispan.Rows[0]["MedispanUpdateDate"]).Date < DateTime.Now.Date)
                            SaveMedispanPriceDataToDrugDB(false);
                        MemoryManagement.FlushMemory();
                    }
                }
                catch { }

                FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 21, 0, 0);
                EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 0, 0);
                dt = DateTime.Now;
                // This window runs on any day, Sunday included, and PDMPUploadDate limits it to
                // once per day. The date is recorded before the upload, so a failed upload is not
                // retried until the next day.
                if (dt > FromTime && dt < EndTime && PDMPUploadDate != DateTime.Now.Date)
                {
                    PDMPUploadDate = DateTime.Now.Date;
                    MemoryManagement.FlushMemory();
                    UploadPDMPReport(false);
                    MemoryManagement.FlushMemory();
                }

                try
                {
                    // Between 23:30 and 23:58 the newest open ledger row with Description 3 is
                    // marked closed. Each tick closes one row, so repeated ticks close
                    // successively older open rows.
                    FromTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 30, 0);
                    EndTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 58, 0);
                    dt = DateTime.Now;
                    if (dt > FromTime && dt < EndTime )
                    {
                        DataTable dtCheck = DB.GetData("select * from POS_CashLedger where Description=3 and isnull(IsDailyBatchClosed,0)!=1 order by RecordID desc");
                        if (dtCheck.Rows.Count > 0)
                        {
                            DB.GetData("update POS_CashLedger set DailyBatchClosedDate=getdate(),IsDailyBatchClosed = 1 where recordid=" + dtCheck.Rows[0]["RecordID"].ToString().Trim()
                                 );
                        }

                    }

                }
                catch { }       
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("GarvaRen", "timer_DrugPriceUpdate_Tick", ex.Message, ex);
            }
            finally
            {
                // Always released, even after an exception, so the next tick can run.
                flagDrugPriceUpdateLockTimer = false;
            }
        }

        /// <summary>
        /// Pulls pending SQL statements for this pharmacy from the web service and runs them on the
        /// local database, marking each one as executed on the remote side. Pharmacy name, NCPDP
        /// and the service credentials are refreshed from the local tables first. Any failure is
        /// logged or swallowed, and the method returns true in every case.
        /// </summary>
        public bool DatabaseUpdate_Automatic()
        {
            DataTable dtExecute;
            string Email = "";
            try
            {

                dtExecute = null;

                DataTable dt = DB.GetData("Select * from RX_Pharmacy");
                if (dt.Rows.Count > 0)
                {
                    PharmacyName = dt.Rows[0]["Name"].ToString().ToUpper();
                    NCPDP = dt.Rows[0]["NCPDP"].ToString().ToUpper();
                }

                DataTable dtWebService = DB.GetData("select * from mModuleConfig where ModuleName = 'HLSWebService'");
                if (dtWebService.Rows.Count > 0)
                {
                    // The service username and password are read from the servicestimeinterval and
                    // otherInfo columns of the module row.
                    HLSWebServiceUsername = dtWebService.Rows[0]["servicestimeinterval"].ToString();
                    HLSWebServicePassword = dtWebService.Rows[0]["otherInfo"].ToString();
                }

                // isnull makes a missing IsTestingEnv value count as 0.
                DataTable dtConfig = DB.GetData("Select top 1 *,isnull(IsTestingEnv,0) IsTesting   from RX_Miscellaneous");
                if (dtConfig.Rows.Count > 0)
                {
                    Email = dtConfig.Rows[0]["DatabaseUpdateEmail"].ToString();
                }


                // Remote queries are fetched only when a config row exists and its IsTesting value
                // has the string form "0"; otherwise nothing is run.
                if (dtConfig.Rows.Count > 0 && dtConfig.Rows[0]["IsTesting"].ToString() == "0")
                {
                    if (HLSServiceRef == null) HLSServiceRef = new GarvaRen.HLSWebRef.HLSWebService();
                    dtExecute = HLSServiceRef.GetDataEzMar(ClsGeneral.EncodePassword("select Q.Query,E.* from dbo.LandaLorDBExecuted E left join LandaLorDBQueries Q on Q.Recordid = E.QueryID where isnull(E.isexecuted,0) = 0 and  isnull(E.Active,0) = 1 and E.ncpdp = " + NCPDP + " order by Q.Recordid "), HLSWebServiceUsername, HLSWebServicePassword);
                }

                // A null result becomes an empty table, so the row check below needs no null
                // check.
                if (dtExecute == null) dtExecute = new DataTable();
                if (dtExecute.Rows.Count > 0)
                {
                    try
                    {


                        // Queries run in Q.Recordid order, and each is marked executed only after
                        // it succeeds locally, so a failure leaves it and every later one pending
                        // for the next call.
                        foreach (DataRow dr in dtExecute.Rows)
                        {
                            try
                            {
                                // Line endings are normalized before running: existing CRLF pairs
                                // are swapped for a placeholder so the single-character
                                // replacements do not split them, and a bare LF ends up as CRLF.
                                // For example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
                                DB.GetData(dr["Query"].ToString().Replace("\r\n", "<$br$>").Replace("\r", "\r\n").Replace("\n", "\r\n").Replace("<$br$>", "\r\n"));

                                if (HLSServiceRef == null) HLSServiceRef = new GarvaRen.HLSWebRef.HLSWebService();
                                HLSServiceRef.GetDataEzMar(ClsGeneral.EncodePassword("update LandaLorDBExecuted set executeddate = getdate(), isexecuted = 1 where  NCPDP =" + NCPDP + " and  queryid = " + dr["queryid"].ToString()), HLSWebServiceUsername, HLSWebServicePassword);
                            }
                            catch (Exception ex)
                            {
                                // Rethrowing ends the loop, so the remaining queries are not run
                                // on this call.
                                throw ex;
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        Errorlog.WriteError("AutoUpdator", "AutoUpdator_Load", ex.Message, ex);
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Syncs drug records changed on the central database since the last recorded update. The
        /// newest DrugDBUpdateStatus row supplies that date and an in-progress flag. When changed
        /// records exist, they are fetched and handed to
        /// UpdateLexiSecondaryAndIngedientFromMasterDrugDB. It returns true on every path.
        /// </summary>
        private bool AutomaticDrugUpdate_Once()
        {
            DateTime LastUpdatedDate = default(DateTime);
            try
            {

                long Dcount = 0;
                DataTable dtDBStatus = DB.GetData("Select top 1 * from DrugDBUpdateStatus order by id desc");
                if (dtDBStatus.Rows.Count > 0)
                {
                    // While the newest row is marked as updating, the call returns without
                    // syncing. If that row was created on a different day than the database
                    // server's current date, every row's flag is cleared, so a later call can
                    // proceed.
                    if (Convert.ToInt32(dtDBStatus.Rows[0]["IsUpdating"]) == 1)
                    {
                        DateTime CreatedDT = Convert.ToDateTime(dtDBStatus.Rows[0]["CreatedDT"].ToString());
                        if (Convert.ToDateTime(DB.GetData("Select Getdate()").Rows[0][0].ToString()).Date != CreatedDT.Date)
                        {
                            DB.GetData("Update DrugDBUpdateStatus set Isupdating = 0 ");
                        }
                        return true;
                    }
                    LastUpdatedDate = Convert.ToDateTime(dtDBStatus.Rows[0]["LastUpdatedDate"].ToString());
                }

                // LastUpdatedDate still holds default(DateTime), equal to MinValue, when no status
                // row exists; the install date is used then, or the created date if that column
                // cannot be read.
                if (LastUpdatedDate.Date == DateTime.MinValue.Date)
                {
                    try
                    {
                        LastUpdatedDate = Convert.ToDateTime(DB.GetData("Select SwInstalledDate from RX_PhrmRxProsessing").Rows[0][0].ToString());
                    }
                    catch
                    {
                        LastUpdatedDate = Convert.ToDateTime(DB.GetData("Select Createddate from RX_PhrmRxProsessing").Rows[0][0].ToString());
                    }
                }



                // The credentials are loaded from the module config only when either one is empty.
                if (HLSWebServiceUsername == "" || HLSWebServicePassword == "")
                {
                    DataTable dtWebService = DB.GetData("select * from mModuleConfig where ModuleName = 'HLSWebService'");
                    if (dtWebService.Rows.Count > 0)
                    {
                        HLSWebServiceUsername = dtWebService.Rows[0]["servicestimeinterval"].ToString();
                        HLSWebServicePassword = dtWebService.Rows[0]["otherInfo"].ToString();
                    }
                }


                if (HLSServiceRef == null) HLSServiceRef = new GarvaRen.HLSWebRef.HLSWebService();
                // The date is sent as Year-Month-Day without zero padding and compared by day with
                // strict greater-than, so records modified on LastUpdatedDate itself are not
                // counted.
                DataTable dtCount = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("select count(DrugId) from MasterDrugDB where recordstatus=2 and convert(datetime, convert(varchar(50),LastModified,101)) > convert(datetime,convert(varchar(50),'" + LastUpdatedDate.Year + "-" + LastUpdatedDate.Month + "-" + LastUpdatedDate.Day + "',101))"), HLSWebServiceUsername, HLSWebServicePassword);

                if (dtCount != null)
                {
                    if (dtCount.Rows.Count > 0)
                    {
                        // Only a positive count leads to fetching the full records.
                        Dcount = Convert.ToInt64(dtCount.Rows[0][0]);

                        if (Dcount > 0)
                        {
                            try
                            {
                                // Same date and status filter as the count, returning the full
                                // drug columns with the class codes mapped to display labels.
                                DataTable dtMaster = HLSServiceRef.GetDrugData(ClsGeneral.EncodePassword("select DrugId,DrugNDCID as 'NDC#',Lexi_Drug_ID,Lexi_Genproduct_ID,DrugName,case DrugClass when 'R' then 'Regular' when 'CI' then 'C1' when 'CII' then 'C2' when 'CIII' then 'C3' when 'CIV' then 'C4' when 'CV' then 'C5' when 'CVI' then 'C6' end AS 'Class',DrugDosageForm as 'DosageForm',ROUND(DrugPackageSize,2) as 'PkzSize',DrugStrength as 'Strength',DrugManufacturer as 'Manufacturer',DrugRoute as 'Route',ImagePath,DrugImage,MonoGraphImage,isnull(MonographSpanish,'') as 'MonographSpanish',DrugImprint,BackID,DrugColour,isnull(DrugFColour,'') as 'DrugFColour',isnull(DrugBColour,'') as 'DrugBColour',DrugShape,DrugEducation,DrugInteraction,ROUND(isnull(DrugAwp_Price,'0'),2) as 'AWPPrice',AWPUpdatedDate,ROUND(isnull(DrugMcd_Price,'0'),2) as 'DrugMcd_Price',ROUND(isnull(DrugDirect_Price,'0'),2) as 'DirectPrice',WholeSaleUpdatedDate,GenericStatus,GenericCode,TherapeuticClass,RxIndicator,isnull(SideEffect,'') as 'SideEffect',CreatedDate,RecordStatus,LastModified from MasterDrugDB where convert(datetime, convert(varchar(50),LastModified,101)) > convert(datetime,convert(varchar(50),'" + LastUpdatedDate.Year + "-" + LastUpdatedDate.Month + "-" + LastUpdatedDate.Day + "',101))  and (recordstatus=2)"), HLSWebServiceUsername, HLSWebServicePassword);

                                if (dtMaster != null)
                                {
                                    UpdateLexiSecondaryAndIngedientFromMasterDrugDB(dtMaster);
                                }
                            }
                            catch (Exception ex)
                            {
                                Errorlog.WriteError("frmBelmeRixService", "UpdateLexiSecondaryAndIngedientFromMasterDrugDB", ex.Message, ex);
                            }
                        }
                    }

                }


            }
            catch (Exception ex)
            {
                Errorlog.WriteError("frmBelmeRixService", "AutomaticDrugUpdate_123", ex.Message, ex);
            }
            return true;
        }

        /// <summary>
        /// Records one status row for this batch marked as updating, refreshes generic and
        /// ingredient data for each row's Lexi_Drug_ID, then clears the flag and removes every
        /// other status row. The secondary tables are refreshed afterwards even when dtMaster is
        /// null or empty.
        /// </summary>
        public void UpdateLexiSecondaryAndIngedientFromMasterDrugDB(DataTable dtMaster)
        {
            try
            {

                if (HLSWebServiceUsername.Trim() == "" || HLSWebServicePassword.Trim() == "")
                {
                    DataTable dtWebService = DB.GetData("select * from mModuleConfig where ModuleName = 'HLSWebService'");
                    if (dtWebService.Rows.Count > 0)
                    {
                        HLSWebServiceUsername = dtWebService.Rows[0]["servicestimeinterval"].ToString();
                        HLSWebServicePassword = dtWebService.Rows[0]["otherInfo"].ToString();
                    }
                }
                


                if (dtMaster != null)
                {
                    if (dtMaster.Rows.Count > 0)
                    {
                        // The batch date comes from the first row's lastmodified value and becomes
                        // the LastUpdatedDate that AutomaticDrugUpdate_Once reads next time.
                        DateTime ResUpdatedDate = Convert.ToDateTime(dtMaster.Rows[0]["lastmodified"].ToString().Trim());
                        string updateID = "0";

                        try
                        {
                            // Deleting before inserting keeps a single row per batch date;
                            // Scope_Identity returns the ID of the new row.
                            DataTable dt = DB.GetData("delete from DrugDBUpdateStatus where LastUpdatedDate = '" + ResUpdatedDate.Date.ToString("MM-dd-yyyy") + "';insert into DrugDBUpdateStatus values('" + dtMaster.Rows.Count + "','" + ResUpdatedDate.Date.ToString("MM-dd-yyyy") + "','1',getdate());Select Scope_Identity()");
                            if (dt.Rows.Count > 0)
                            {
                                updateID = dt.Rows[0][0].ToString();
                            }
                        }
                        catch { }

                        string drugId;
                        // A failing drug is swallowed, so one bad row does not stop the others.
                        foreach (DataRow dr in dtMaster.Rows)
                        {
                            try
                            {
                                drugId = dr["Lexi_Drug_ID"].ToString().Trim();
                                // Rows with a blank drug ID are skipped.
                                if (drugId == "")
                                {
                                    continue;
                                }
                                LexiUpdateGenericIngediant(drugId);

                            }
                            catch { }
                        }
                        try
                        {
                            // If the insert's ID was not obtained, updateID stays "0" and only the
                            // flag is cleared, with no rows deleted; otherwise only the new row
                            // remains.
                            DB.GetData("update DrugDBUpdateStatus set IsUpdating=0 where LastUpdatedDate = '" + ResUpdatedDate.Date.ToString("MM-dd-yyyy") + "'" + (updateID != "0" ? ";Delete from DrugDBUpdateStatus where ID not in (" + updateID + ")" : ""));
                        }
                        catch { }
                    }
                }
                // Runs whether or not any master rows were processed.
                UpdateSecondaryDrugData();

            }
            catch (Exception ex)
            {
                Errorlog.WriteError("frmBelmeRixService", "ReteriveDrugFromMasterDB", ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the list of secondary tables, each with its TableName and QueryData, and passes
        /// every entry to UpdateLocalDbSecondaryTables in turn. An exception is logged and skips
        /// the remaining tables.
        /// </summary>
        private void UpdateSecondaryDrugData()
        {
            try
            {
                DataTable dtTableList = GetSecondaryTables("select * from MasterDrugDB_SecondaryTables");

                if (dtTableList != null)
                {
                    foreach (DataRow dr in dtTableList.Rows)
                    {
                        UpdateLocalDbSecondaryTables(dr["TableName"].ToString().Trim(), dr["QueryData"].ToString().Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                Errorlog.WriteError("frmBelmeRixService", "UpdateSecondaryDrugData", ex.Message, ex);
            }
        }
    }
}
