/*
 * Runs two TCP listeners on this form: one for HL7-style messages under the Vivid names and one
 * for XML messages under the ScriptPro names. A UI timer tick starts each listener on a background
 * thread, and the next tick restarts it after it stops. Each accepted connection gets its own
 * thread, which reads one message through ReadMessage and passes the text to a save method that
 * builds an acknowledgment and writes database records. The thread then sends the ack back and
 * closes the socket. The lock_Vivid/lock_ScriptPro flags and the VividStatus/ScriptProStatus
 * strings are shared by timer and listener threads; the tick sets them, and the listener's finally
 * block (or a failed tick) clears them. Vivid messages can also mark a prescription verified and
 * store base64 images as JPEG files with thumbnails.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.IO.Ports;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.NetworkInformation;

using System.Windows.Forms;
using GarvaRen.Class;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using GarvaRen.ServiceReference1;
using System.Drawing;


namespace GarvaRen

{
    public partial class frmBelmeRixService : Form, IHLSServiceCallback
    {

        #region START-VIVIDSERVERS
        /// <summary>
        /// Accept loop for the Vivid listener, run on the thread created by
        /// timer_Vivid_Parata_Tick. It returns only after an exception, so its finally block is
        /// what lets the timer start a fresh listener.
        /// </summary>
        void StartVividServer()
        {
            TcpListener VividServerSocket = null;
            try
            {

                try
                {
                    if (VividServerSocket != null)
                    {
                        VividServerSocket.Stop();
                        VividServerSocket = null;
                    }
                }
                catch { }

                // A malformed VividRecvIP throws here and is logged before anything binds. The
                // listener below binds to all local interfaces, not just this address.
                IPAddress ipaddr = IPAddress.Parse(VividRecvIP.Trim());
                VividServerSocket = new TcpListener(IPAddress.Any, VividRecvPortNo);
                VividStatus = "starting at " + VividRecvPortNo;

                VividServerSocket.Start();
                VividStatus = "Listening at " + VividRecvIP + ":" + VividRecvPortNo;
                // Each accepted client goes to gettVividMessage on a new foreground thread, so a
                // slow client does not hold up further accepts.
                while (true)
                {
                    TcpClient clientSocket = VividServerSocket.AcceptTcpClient();
                    Thread clientThread = new Thread(new ParameterizedThreadStart(gettVividMessage));
                    clientThread.Start(clientSocket);
                }
            }
            catch (Exception ex)
            {
                Class.Errorlog.WriteError("VividService", "StartVividServer", ex.Message, ex);
            }
            finally
            {
                // Stopping the listener frees the port. Clearing VividStatus and lock_Vivid is
                // what timer_Vivid_Parata_Tick checks before starting a new listener.
                if (VividServerSocket != null)
                {
                    VividServerSocket.Stop();
                    VividServerSocket = null;
                }

                VividStatus = "";
                lock_Vivid = false;
            }

        }
        #endregion

        #region Vivid
        /// <summary>
        /// Handles one Vivid connection: it reads a single message, saves it, writes the ack and
        /// closes the client, so a sender must reconnect for each message.
        /// </summary>
        private void gettVividMessage(Object VividClientSocket)
        {
            try
            {
                string data = null;
                object obj = new object();
                lock (obj)
                {
                    NetworkStream VividNetworkStream = null;
                    string clientData = "";
                    try
                    {
                        VividNetworkStream = ((TcpClient)VividClientSocket).GetStream();
                        int VividbufferSize = 0;
                        byte[] buffer = new byte[9999999];
                        VividbufferSize = ((TcpClient)VividClientSocket).ReceiveBufferSize;
                        // ReadMessage is given IsWholeHL7 to decide when the received text forms a
                        // complete message; a null result is treated as empty.
                        clientData = ReadMessage((TcpClient)VividClientSocket, buffer, VividbufferSize, IsWholeHL7);
                        data = clientData ?? "";
                        // Null characters are stripped before the emptiness check, so a read that
                        // yielded only padding sends no ack and writes no record.
                        if (data.Replace("\0", "") != "")
                        {
                            
                            Class.Errorlog.TextLog(DateTime.Now.ToString() + "Vivid : " + data.Replace("\0", ""));
                            string ackmsg = "";
                            SaveVividMessage(data.Replace("\0", ""), ref ackmsg);

                            // The ack from SaveVividMessage already carries its framing characters
                            // and is sent as ASCII bytes.
                            Byte[] sendBytes = Encoding.ASCII.GetBytes(ackmsg);
                            VividNetworkStream.Write(sendBytes, 0, sendBytes.Length);
                            VividNetworkStream.Flush();

                        }
                    }
                    catch (Exception ex)
                    {
                        VividNetworkStream.Flush();
                        // The text read so far is added to the error log so the failing input can
                        // be seen.
                        Class.Errorlog.WriteError("VividService", "gettVividMessage", ex.Message + "\r\n " + clientData, ex);
                    }
                    finally
                    {
                        ((TcpClient)VividClientSocket).Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Class.Errorlog.WriteError("VividService", "gettVividMessage-VividServerStream", ex.Message, ex);
            }

        }
        /// <summary>
        /// Parses a Vivid message, applies its effects to the database and returns a framed
        /// acknowledgment through ackmessage. AckCode starts as AA and becomes AE if the parsing
        /// block throws. In either case the ack is built and the message is logged to
        /// Rx_VividReceivedMsg.
        /// </summary>
        private void SaveVividMessage(string msg, ref string ackmessage)
        {

            try
            {
                string MsgType = "";
                string Action = "";
                string NDC = "";
                string Drugname = "";
                string RxID = "0";
                string MsgVersion = "";
                string PatientLastName = "";
                string imagefilename = "";
                string Status = "";
                string AckCode = "AA";

                try
                {
                    // Carriage returns become the literal token <CR>, so the message is one line
                    // when split and stored.
                    msg = msg.Replace("\r", "<CR>").Replace("\0x0D", "<CR>");

                    // Only the text after the first "ZUI" is used, up to any next "ZUI". A message
                    // without it still gets an AA ack and a log row with RxID "0".
                    string[] MSH = msg.Split(new string[] { "ZUI" }, StringSplitOptions.None);
                    if (MSH.Length > 1)
                    {
                        // Fields are pipe-separated, and index 0 is whatever sits between "ZUI"
                        // and the first pipe. For example, "ZUI|111|Drug|42|LAST|a|b|done" splits
                        // into eight fields: NDC 111, RxID 42, last name LAST and Status done.
                        string[] CMDS = MSH[1].Split('|');
                        if (CMDS.Length > 7)
                        {
                            // Single quotes are doubled so each value can sit inside a quoted SQL
                            // literal in the statements below.
                            NDC = CMDS[1].Replace("'", "''");
                            Drugname = CMDS[2].Replace("'", "''");
                            RxID = CMDS[3].Replace("'", "''");
                            PatientLastName = CMDS[4].Replace("'", "''");
                            MsgType = "ZUI";
                            // Action repeats the Rx ID field and is stored in the Msg_ID column of
                            // the log row.
                            Action = CMDS[3].Replace("'", "''");
                            Status = CMDS[7].Replace("'", "''");
                            // A status of "done", in any letter case, marks the RX_Process record
                            // as verified and product verified by user '1' on the current date. It
                            // also adds two ttransactions rows, one for product verification and
                            // one for pharmacist verification.
                            if (Status.ToLower() == "done")
                            {
                                //VERIFY RX ALSO
                                DB.GetData("Update RX_Process set VerifiedDate='" + GlobalData.GlobalVariables.CurrentDate + "', VerifiedBy='1', IsVerified=1, ProductVerifiedDate='" + GlobalData.GlobalVariables.CurrentDate + "',ProductVerifiedByRPH='1', ProductVerifiedBy='1', IsProductVerify=1, ProductRemarks='Product Verified From VividQ' where RecordID='" + RxID + "'");
                                DB.GetData("Insert into ttransactions (rphid,TransID,RefID,[Desc],CreatedDate,CreatedBy) values('1',53,'" + RxID + "','RX Auto Product Verified by VIVID',getdate(),'1')");
                                DB.GetData("Insert into ttransactions (rphid,TransID,RefID,[Desc],CreatedDate,CreatedBy) values('1',46,'" + RxID + "','RX Auto RPH Verified by VIVID',getdate(),'1')");
                            }
                           
                            // The optional ninth field carries images; the storage folder is
                            // looked up only when it is non-empty.
                            string ImgData = CMDS.Length > 8 ? CMDS[8].Replace("'", "''") : "";
                            if (ImgData != "")
                            {
                                string imagefilenameFORRX = "";
                                //HERE READING RX IMAGES
                                DataTable dt1 = DB.GetData("SELECT ScanRxPath FROM RX_PhrmRxProsessing where [status]!=2");
                                if (dt1.Rows.Count > 0)
                                {
                                    string dir = dt1.Rows[0]["ScanRxPath"].ToString().Trim();
                                    try
                                    {
                                        if (!System.IO.Directory.Exists(dir))
                                            System.IO.Directory.CreateDirectory(dir);
                                    }
                                    catch { }

                                    // Images are separated by '^'. The listed prefixes are removed
                                    // from each part before base64 decoding. A part that fails to
                                    // decode, load or save is skipped without affecting the
                                    // others.
                                    string[] parts = ImgData.Split(new string[] { "^" }, StringSplitOptions.None);
                                    foreach (string part in parts)
                                    {
                                        try
                                        {
                                            string rpart = part.Replace("1B1&1C1&", "")
                                                .Replace("1B2&1C1:&", "")
                                                .Replace("1B3&1C1&", "")
                                                .Replace("1B3&1C2&", "")
                                                .Replace("1B1&1C2&", "");

                                            // Names take the form "<generated
                                            // id>-MMddyyyyHHmmss.jpg", using the global current
                                            // date.
                                            imagefilename = ClsGeneral.GenerateUniqueIntegerID().ToString().Trim() + "-" + GlobalData.GlobalVariables.CurrentDate.ToString("MMddyyyyHHmmss") + ".jpg";
                                            byte[] ImageBytes = Convert.FromBase64String(rpart);
                                            if (ImageBytes.Length > 0)
                                            {
                                                MemoryStream ImageMS = new MemoryStream(ImageBytes, 0, ImageBytes.Length);
                                                ImageMS.Write(ImageBytes, 0, ImageBytes.Length);
                                                ImageMS.Position = 0;
                                                Image ScanImgg = Image.FromStream(ImageMS);
                                                // The image is rotated 90 degrees clockwise before
                                                // being saved, so both the full JPEG and its thumb_
                                                // copy are stored rotated.
                                                ScanImgg.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                                ScanImgg.Save(dir + "\\" + imagefilename, System.Drawing.Imaging.ImageFormat.Jpeg);

                                                // The name is recorded before the thumbnail is made,
                                                // so a thumbnail failure still leaves the full image
                                                // listed. Names accumulate with a trailing comma,
                                                // e.g. "a.jpg,b.jpg,".
                                                imagefilenameFORRX += imagefilename + ",";
                                                GenerateThumbNail(ScanImgg, dir + "\\thumb_" + imagefilename, 100, false);
                                                ScanImgg.Dispose();
                                                ImageMS.Dispose();
                                            }
                                        }
                                        catch
                                        { }

                                    }
                                }
                                // New names are appended to any existing ScanRx list, so "x.jpg"
                                // plus "a.jpg," becomes "x.jpg,a.jpg,". Nothing is written if the
                                // record is not found.
                                if (imagefilenameFORRX != "")
                                {
                                    DataTable dtrx = DB.GetData("select ScanRx from RX_Process where RecordID='" + RxID + "'");
                                    if (dtrx.Rows.Count > 0)
                                    {
                                        string ImgFiles = dtrx.Rows[0]["ScanRx"].ToString().Trim();
                                        if (ImgFiles != "")
                                            ImgFiles = ImgFiles + "," + imagefilenameFORRX;
                                        else
                                            ImgFiles = imagefilenameFORRX;

                                        //update record
                                        DB.GetData("Update RX_Process set ScanRx= '" + ImgFiles + "' where RecordID='" + RxID + "'");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception escaping the parsing and update steps above turns the ack into
                    // AE. The code below still builds the ack and logs the message.
                    AckCode = "AE";
                    Class.Errorlog.WriteError("VividService", "SaveVividMessage", ex.Message + "\r\n\r\n" + msg, ex);
                }

                // The header names BelmeRix as sender and VIVID as receiver, with a freshly
                // generated control ID and version 2.3.1. The MSA segment carries AckCode and the
                // current timestamp.
                string ackHeader = "MSH|^~\\&|BelmeRix||VIVID||"
                    + GlobalData.GlobalVariables.CurrentDate.ToString("yyyyMMddHHmmss")
                    + "||RDE^O01|" + ClsGeneral.GenerateUniqueIntegerID().ToString()
                    + "|P|2.3.1|||||USA|ASCII|en^English|";
                ackmessage = "MSA|" + AckCode + "|" + GlobalData.GlobalVariables.CurrentDate.ToString("yyyyMMddHHmmss") + "||";
                // Framing order is: start character, header, MLLP_LAST_END_CHARACTER, MSA segment,
                // MLLP_LAST_END_CHARACTER, and finally character code 28.
                ackmessage = (char)MLLP_START_CHARACTER + ackHeader + (char)MLLP_LAST_END_CHARACTER + ackmessage + (char)MLLP_LAST_END_CHARACTER + (char)28;

                // imagefilename holds only the last image saved, or is empty. Status is stored in
                // the RequestType column. If this insert fails, the outer handler logs it, and the
                // ack already assigned is still sent.
                string logStr3 = "insert into Rx_VividReceivedMsg(VividImageFileName,NDC,Patient,RxNo,RxID,ReceivedMsg,AckMessage,CreatedDate,Version,Msg_ID,MsgType,RequestType) values('" + imagefilename + "','" + NDC + "','" + PatientLastName + "','" + RxID + "','" + RxID + "','" + msg.Replace("'", "''").Trim() + "','" + ackmessage.Replace("'", "''").Trim() + "',getdate(),'" + MsgVersion.Replace("'", "''").Trim() + "','" + Action.Replace("'", "''").Trim() + "','" + MsgType.Replace("'", "''").Trim() + "','" + Status.Replace("'", "''").Trim() + "')";
                DB.ExecuteQuery(logStr3);

            }
            catch (Exception ex)
            {
                Class.Errorlog.WriteError("VividService", "SaveVividMessage", ex.Message + "\r\n\r\n" + msg, ex);
            }
        }


        /// <summary>
        /// Saves a thumbnail whose shorter side equals width while keeping the aspect ratio. With
        /// width 100, 3000x4000 gives 100x133, 4000x3000 gives 133x100 and a square gives 100x100.
        /// Exceptions reach the caller; in SaveVividMessage the per-image catch absorbs them.
        /// </summary>
        public void GenerateThumbNail(Image image, string destinationfile, int width, bool isDispose)
        {

            try { Class.MemoryManagement.FlushMemory(); }
            catch
            { }
            Image.GetThumbnailImageAbort callback = null;
            Image thumbImage = null;

            try
            {
                int originalW = image.Width;
                int originalH = image.Height;

                int resizedW = width;
                int resizedH;

                if (originalH > originalW)
                {
                    resizedH = (int)((double)originalH / originalW * resizedW);
                }
                else
                {
                    resizedH = resizedW;
                    resizedW = (int)((double)originalW / originalH * resizedH);
                }

                // GetThumbnailImage needs an abort callback; this one always returns false, so the
                // thumbnail is never abandoned.
                callback = new System.Drawing.Image.GetThumbnailImageAbort(() => { return false; });

                using (thumbImage = image.GetThumbnailImage(resizedW, resizedH,
                                    callback, IntPtr.Zero))
                {
                    thumbImage.Save(destinationfile);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (thumbImage != null)
                    thumbImage.Dispose();
            }

            try { Class.MemoryManagement.FlushMemory(); }
            catch
            { }
        }

        /// <summary>
        /// Starts the Vivid listener when none is running. It returns early while lock_Vivid is set
        /// or VividStatus is non-empty, which holds for as long as a listener thread lives.
        /// StartVividServer's finally clears both, so a later tick restarts the listener.
        /// </summary>
        private void timer_Vivid_Parata_Tick(object sender, EventArgs e)
        {
            if (lock_Vivid)
                return;
            if (VividStatus != "")
                return;
            // This is a substring match against getcurrentIP(). On a mismatch the timer is
            // switched off and the label says so, and no further starts are tried until the timer
            // is enabled again.
            if (!getcurrentIP().Contains(VividRecvIP))
            {
                timer_Vivid_Parata.Enabled = false;
                lblVividParata.Text = VividServiceName + " : IP Not Matched ";
                return;
            }

            Thread StartThreadLocal = null;
            try
            {
                lock_Vivid = true;

                if (VividStatus == "" && IsVividLive == true && VividRecvIP != "" && VividRecvPortNo != 0)
                {
                    VividStatus = "Starting";
                    StartThreadLocal = new Thread(new ThreadStart(StartVividServer));
                    StartThreadLocal.IsBackground = true;
                    StartThreadLocal.Start();
                }

                enableTimerForVivid();
                VividStatus = "Listening at " + VividRecvIP + ":" + VividRecvPortNo;
                lblVividParata.Text = VividServiceName + " : " + VividStatus;

            }
            catch (Exception ex)
            {
                // A failed tick aborts any thread it started and clears both markers so the next
                // tick can retry.
                if (StartThreadLocal != null) { StartThreadLocal.Abort(); }
                VividStatus = "";
                lock_Vivid = false;
                Class.Errorlog.WriteError("Vivid-Parata-Timer", "timer_Vivid_Parata_Tick", ex.Message, ex);
            }

        }


        #endregion


        /// <summary>
        /// The ScriptPro timer runs only while IsScriptProLive is true.
        /// </summary>
        private void enableTimerForScriptPro()
        {
            timer_ScriptPro_Parata.Enabled = IsScriptProLive;
        }

        /// <summary>
        /// Same accept loop as the Vivid listener, using the ScriptPro settings and
        /// gettScriptProMessage.
        /// </summary>
        void StartScriptProServer()
        {
            TcpListener ScriptProServerSocket = null;
            try
            {
                try
                {
                    if (ScriptProServerSocket != null)
                    {
                        ScriptProServerSocket.Stop();
                        ScriptProServerSocket = null;
                    }
                }
                catch { }
                IPAddress ipaddr = IPAddress.Parse(ScriptProRecvIP.Trim());
                ScriptProServerSocket = new TcpListener(IPAddress.Any, ScriptProRecvPortNo);
                ScriptProStatus = "starting at " + ScriptProRecvPortNo;

                ScriptProServerSocket.Start();
                ScriptProStatus = "Listening at " + ScriptProRecvIP + ":" + ScriptProRecvPortNo;
                while (true)
                {
                    TcpClient clientSocket = ScriptProServerSocket.AcceptTcpClient();
                    Thread clientThread = new Thread(new ParameterizedThreadStart(gettScriptProMessage));
                    clientThread.Start(clientSocket);
                }
            }
            catch (Exception ex)
            {
                // Failures whose message reports the socket address already in use are not logged.
                // A port held by another listener therefore ends this attempt quietly, and a later
                // tick tries again.
                if (!ex.Message.ToLower().Contains("Only one usage of each socket address".ToLower()))
                {
                    Class.Errorlog.WriteError("ScriptProService", "StartScriptProServer", ex.Message, ex);
                }
            }
            finally
            {
                if (ScriptProServerSocket != null)
                {
                    ScriptProServerSocket.Stop();
                    ScriptProServerSocket = null;
                }

                // Clearing these lets timer_ScriptPro_Parata_Tick start a new listener.
                ScriptProStatus = "";
                lock_ScriptPro = false;
            }
        }

        /// <summary>
        /// Handles one ScriptPro connection like gettVividMessage, but with a fixed 10025-byte
        /// buffer, and IsWholeXml decides when the XML is complete.
        /// </summary>
        private void gettScriptProMessage(Object ScriptProClientSocket)
        {

            string data = null;
            object obj = new object();
            lock (obj)
            {
                NetworkStream ScriptProNetworkStream = null;
                try
                {
                    ScriptProNetworkStream = ((TcpClient)ScriptProClientSocket).GetStream();
                    int ScriptProbufferSize = 0;
                    byte[] buffer = new byte[10025];
                    ScriptProbufferSize = ((TcpClient)ScriptProClientSocket).ReceiveBufferSize;
                    // The read size is clamped to the buffer: a ReceiveBufferSize of 65536 becomes
                    // 10025, and a zero or negative size also falls back to 10025.
                    if (ScriptProbufferSize <= 0 || ScriptProbufferSize > buffer.Length) ScriptProbufferSize = buffer.Length;
                    data = ReadMessage((TcpClient)ScriptProClientSocket, buffer, ScriptProbufferSize, IsWholeXml) ?? "";
                    if (data.Replace("\0", "") != "")
                    {
                        string ackmsg = "";
                        // If SaveScriptProMessage fails before building the ack, ackmsg stays
                        // empty and zero bytes are written before the socket closes.
                        SaveScriptProMessage(data.Replace("\0", ""), ref ackmsg);

                        Byte[] sendBytes = Encoding.ASCII.GetBytes(ackmsg);
                        ScriptProNetworkStream.Write(sendBytes, 0, sendBytes.Length);
                        ScriptProNetworkStream.Flush();

                    }
                }
                catch (Exception ex)
                {
                    ScriptProNetworkStream.Flush();
                    Class.Errorlog.WriteError("ScriptProService", "gettScriptProMessage", ex.Message, ex);
                }
                finally
                {
                    ((TcpClient)ScriptProClientSocket).Close();
                }
            }
        }



        /// <summary>
        /// Reads Message_ID, Message_Type and Status from the first Message_Header element. It
        /// returns an XML ACK that echoes Message_ID and logs the exchange to
        /// Rx_ScriptProReceivedMsg.
        /// </summary>
        private void SaveScriptProMessage(string msg, ref string ackmessage)
        {

            try
            {
                string MessageID = "";
                string MessageType = "";

                string Status = "";
                string MsgVersion = "";
                string RxID = "0";

                System.Xml.XmlDataDocument xmldoc = new System.Xml.XmlDataDocument();
                // With no resolver, external DTDs and entities referenced by the message are not
                // fetched.
                xmldoc.XmlResolver = null;
                try
                {
                    xmldoc.LoadXml(msg);
                    XmlNodeList xmlnode = xmldoc.GetElementsByTagName("Message_Header");
                    XmlNode ReadNode;
                    ReadNode = xmlnode.Item(0);
                    // Child names are upper-cased before comparison, so tag matching ignores case,
                    // and other children are skipped. Without a Message_Header element, ReadNode
                    // is null and the resulting exception skips both the ack and the log row.
                    foreach (XmlNode xn in ReadNode.ChildNodes)
                    {
                        string Nodename = xn.Name.ToUpper().Trim();
                        if (Nodename == "Message_ID".ToUpper())
                        {
                            MessageID = xn.InnerText.Trim();
                        }
                        else if (Nodename == "Message_Type".ToUpper())
                        {
                            MessageType = xn.InnerText.Trim();

                        }
                        else if (Nodename == "Status".ToUpper())
                        {
                            Status = xn.InnerText.Trim();
                        }


                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }


                // The ack always reports Accept, whatever Status was received. RxID stays "0" and
                // Version stays empty in the log row.
                ackmessage = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><XML xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Message_Header><Message_ID>"
                    + MessageID
                    + "</Message_ID><Message_Type>ACK</Message_Type></Message_Header><Ack_For_Message_ID /><Status>Accept</Status></XML>";
                string logStr3 = "insert into Rx_ScriptProReceivedMsg(RxID,ReceivedMsg,AckMessage,CreatedDate,Version,Msg_ID,MsgType,RequestType) values('" + RxID + "','" + msg.Replace("'", "''").Trim() + "','" + ackmessage.Replace("'", "''").Trim() + "',getdate(),'" + MsgVersion.Replace("'", "''").Trim() + "','" + MessageID.Replace("'", "''").Trim() + "','" + MessageType.Replace("'", "''").Trim() + "','" + Status.Replace("'", "''").Trim() + "')";
                DB.ExecuteQuery(logStr3);

            }
            catch (Exception ex)
            {
                Class.Errorlog.WriteError("ScriptProService", "SaveScriptProMessage", ex.Message, ex);
            }
        }

        /// <summary>
        /// Mirrors timer_Vivid_Parata_Tick for the ScriptPro listener, with lock_ScriptPro and
        /// ScriptProStatus marking a running listener.
        /// </summary>
        private void timer_ScriptPro_Parata_Tick(object sender, EventArgs e)
        {
            if (lock_ScriptPro)
                return;
            if (ScriptProStatus != "")
                return;
            if (!getcurrentIP().Contains(ScriptProRecvIP))
            {
                timer_ScriptPro_Parata.Enabled = false;
                lblScriptProParata.Text = ScriptProServiceName + " : IP Not Matched ";
                return;
            }

            Thread StartThreadLocal = null;
            try
            {
                lock_ScriptPro = true;

                if (ScriptProStatus == "" && IsScriptProLive == true && ScriptProRecvIP != "" && ScriptProRecvPortNo != 0)
                {
                    ScriptProStatus = "Starting";
                    StartThreadLocal = new Thread(new ThreadStart(StartScriptProServer));
                    StartThreadLocal.IsBackground = true;
                    StartThreadLocal.Start();
                }
                enableTimerForScriptPro();
                ScriptProStatus = "Listening at " + ScriptProRecvIP + ":" + ScriptProRecvPortNo;
                lblScriptProParata.Text = ScriptProServiceName + " : " + ScriptProStatus;
            }
            catch (Exception ex)
            {
                if (StartThreadLocal != null) { StartThreadLocal.Abort(); }
                ScriptProStatus = "";
                lock_ScriptPro = false;
                Class.Errorlog.WriteError("ScriptPro-Timer", "timer_ScriptPro_Parata_Tick", ex.Message, ex);
            }

        }
    }
}
