/*
 * Tests the network listeners the service form opens, one port per outside system. A single shown
 * form is shared through the ListenerForm fixture, and its timers start the listeners. Each test
 * waits for a port, sends a message the way that system frames it (HL7 between start and end
 * bytes, a four-byte length prefix, XML or JSON), and reads the reply until the listener closes
 * the connection. It then checks the reply against the rows the listener stored in the local
 * database and the status labels on the form.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using GarvaRen;
using GarvaRen.Class;
using Xunit;

namespace GarvaRen.Tests
{
    /// <summary>
    /// The form as Program.Main makes it, with the listeners its timers start. A listener keeps its
    /// port for the life of the process, so tests/run runs these tests in a process of their own.
    /// </summary>
    public class ListenerForm : IDisposable
    {
        /// <summary>
        /// The one form the whole test class shares through IClassFixture.
        /// </summary>
        public readonly frmBelmeRixService Form;

        /// <summary>
        /// Runs once for the test class.
        /// </summary>
        public ListenerForm()
        {
            // A listener's thread may not touch the form's controls.
            Control.CheckForIllegalCrossThreadCalls = true;
            // The form is shown after the cross-thread check is switched on, so any listener
            // thread that touches a control throws instead of going unnoticed.
            Form = Forms.Start();
        }

        /// <summary>Lets the timers run until the port answers on 127.0.0.1.</summary>
        public void WaitForPort(int port)
        {
            // Each round pumps events so the form's timers can fire, then tries to connect. A
            // successful connect disposes the client and returns. A refused one waits 200 ms, so
            // about 150 tries fit in the 30 seconds before the timeout.
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            throw new TimeoutException("nothing listens on " + port);
        }

        public void Dispose()
        {
            // Disposing the form once all the tests of the class have run.
            Form.Dispose();
        }
    }

    [Trait("Category", "Listeners")]
    public class ListenerTests : IClassFixture<ListenerForm>
    {
        /// <summary>
        /// The port each outside system's listener uses. The IVR port comes just below the others.
        /// </summary>
        const int ElderMark = 8531, Yardi = 8532, QuickMar = 8533, Parata = 8534, ScriptPro = 8535, Vivid = 8536, Nexiptel = 8537, IVR = 8530;
        readonly ListenerForm listeners;

        public ListenerTests(ListenerForm listeners)
        {
            this.listeners = listeners;
        }

        /// <summary>
        /// Sends a message as the other system does, in the pieces given with a pause between them,
        /// and returns the answer ("" when none comes). The listener closes the connection after it.
        /// </summary>
        string Exchange(int port, params string[] pieces)
        {
            // Each exchange opens a new connection after the port has answered.
            listeners.WaitForPort(port);
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                for (int i = 0; i < pieces.Length; i++)
                {
                    // The 300 ms pause lets each piece arrive as a separate read, so the listener
                    // has to join them into one message.
                    if (i > 0) System.Threading.Thread.Sleep(300);
                    // ASCII turns each character into one byte.
                    byte[] data = Encoding.ASCII.GetBytes(pieces[i]);
                    stream.Write(data, 0, data.Length);
                }
                StringBuilder answer = new StringBuilder();
                byte[] buffer = new byte[100000];
                // The read timeout makes a listener that never closes throw IOException after 5
                // seconds. That leaves closed false, and the assertion below fails.
                stream.ReadTimeout = 5000;
                bool closed = false;
                try
                {
                    // Reads until Read returns 0, the sign that the listener has closed its end.
                    for (int read; !(closed = (read = stream.Read(buffer, 0, buffer.Length)) == 0); )
                        answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
                catch (IOException)
                {
                }
                Assert.True(closed, "the listener on " + port + " left the connection open");
                return answer.ToString();
            }
        }

        static DataTable Rows(string query)
        {
            return DB.GetData(query);
        }

        [Theory]
        [InlineData(ElderMark)]
        [InlineData(Yardi)]
        [InlineData(QuickMar)]
        public void EmarMessagesAreStoredAndAcknowledged(int port)
        {
            // Clears the stored messages, so that the single row checked at the end comes from
            // this test.
            DB.GetData("delete from Rx_EmarReceivedMsg");
            string id = "MSG" + port;

            // The message comes in two pieces.
            string answer = Exchange(port, "\x0bMSH|^~\\&|EMAR|FAC1|PHARMACY|MAIN|20261214093000||RDE^O11|" + id + "|P|2.3\rPID|1||1001||Lee^Ann\r", "ORC|NW|1001\r\x1c\r");
            // The acknowledgement carries AA and the incoming message's control id.
            Assert.Contains("\rMSA|AA|" + id + "\r", answer);
            // The reply is framed the same way, with sender and receiver swapped.
            Assert.StartsWith("\x0bMSH|^~\\&|PHARMACY|MAIN|EMAR|FAC1|", answer);

            // An acknowledgement sent back to the listener is not answered.
            Assert.Equal("", Exchange(port, "MSH|^~\\&|EMAR|FAC1|PHARMACY|MAIN|20261214093000||ACK|A1|P|2.3\rMSA|AA|" + id + "\r"));

            // Single() shows that the acknowledgement sent back was not stored as a message.
            DataRow row = Rows("select Msg_ID, MsgType, Version, AckMessage, ReceivedMsg from Rx_EmarReceivedMsg").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { id, "RDE^O11", "2.3" }, row.ItemArray.Take(3).ToArray());
            // The stored acknowledgement is exactly the text sent back.
            Assert.Equal(answer, row["AckMessage"]);
            Assert.Contains("ORC|NW|1001", (string)row["ReceivedMsg"]);
        }

        static string LengthPrefixed(string message)
        {
            // The length is big-endian over four characters and counts those four as well. A
            // 96-character message gives 100, sent as 0, 0, 0, 100.
            int length = message.Length + 4;
            return new string(new[] { (char)(length >> 24), (char)((length >> 16) & 255), (char)((length >> 8) & 255), (char)(length & 255) }) + message;
        }

        [Fact]
        public void TheIvrAnswersWithTheStatusOfTheRx()
        {
            DB.GetData("delete from rx_process; delete from Rx_IVRReceivedMsg");
            // One rx whose group and search ids are 1001.
            DB.GetData("insert into rx_process (rxgroupid, rxsearchid, Status, rxstatus, Dispense_Status, fill_date, due_date, Refills_Display) values ('1001', '1001', 1, 3, 2, getdate(), dateadd(day, 30, getdate()), '2')");

            string answer = Exchange(IVR, LengthPrefixed("MSH|^~\\&|IVR|PHONE|PHARMACY|MAIN|20261214093000||RDE^O11|IVR1|P|2.3\rORC|RF|1001\r"));
            // The reply carries its own length prefix, and the prefix is right for the rest of the
            // reply.
            Assert.Equal(LengthPrefixed(answer.Substring(4)), answer);
            // A known rx is answered RP.
            Assert.Contains("\rMSA|AA|IVR1|RP\r", answer);

            // An unknown rx is answered NF.
            Assert.Contains("\rMSA|AA|IVR2|NF\r", Exchange(IVR, LengthPrefixed("MSH|^~\\&|IVR|PHONE|PHARMACY|MAIN|20261214093000||RDE^O11|IVR2|P|2.3\rORC|RF|9999\r")));

            // Both requests are stored with the status sent back.
            Assert.Equal(new[] { "1001 RP", "9999 NF" }, Rows("select RxNumber + ' ' + Status from Rx_IVRReceivedMsg order by RecordID").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray());
        }

        [Fact]
        public void ParataMessagesAreStoredAndAcknowledged()
        {
            DB.GetData("delete from rx_automationreceivedmsg");
            // Deletes the error log, so that the entry checked below comes from the bad message
            // alone.
            File.Delete(Errorlog.LogFile);

            // The message is split inside the header.
            string answer = Exchange(Parata, "<Parata><Msg_Header><Version>6.6</Version><Msg_ID>P100</Msg_ID>", "<MsgType>RX</MsgType><RequestType>FILL</RequestType></Msg_Header></Parata>");
            Assert.Equal("<Msg_Header> <Version>6.6</Version> <Msg_ID>P100</Msg_ID> <MsgType>ACK</MsgType> </Msg_Header>", answer);

            // XML that doesn't parse gets no answer and is logged.
            Assert.Equal("", Exchange(Parata, "<Parata><Msg_Header>"));
            Assert.Contains("AutomationService | SaveAutomationMessage | ", File.ReadAllText(Errorlog.LogFile));

            // Only the message that parsed is stored, together with its reply.
            DataRow row = Rows("select Msg_ID, MsgType, RequestType, Version, AckMessage from rx_automationreceivedmsg").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "P100", "RX", "FILL", "6.6", answer }, row.ItemArray);
            // The label shows the IP from the form's private field and the Parata port.
            Assert.Equal("Automation - Parata : Listening at " + Forms.Field(listeners.Form, "AutomationRecvIP") + ":" + Parata, Forms.Text(listeners.Form, "lblAutomationParata"));
        }

        [Fact]
        public void ScriptProMessagesAreStoredAndAcknowledged()
        {
            DB.GetData("delete from Rx_ScriptProReceivedMsg");

            string answer = Exchange(ScriptPro, "<XML><Message_Header><Message_ID>S100</Message_ID><Message_Type>RX</Message_Type><Status>Done</Status></Message_Header></XML>");
            Assert.Contains("<Message_Header><Message_ID>S100</Message_ID><Message_Type>ACK</Message_Type></Message_Header>", answer);
            // LoadXml throws if the reply is not well-formed XML.
            new XmlDocument().LoadXml(answer);

            // Status is stored as the request type.
            DataRow row = Rows("select Msg_ID, MsgType, RequestType, AckMessage from Rx_ScriptProReceivedMsg").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "S100", "RX", "Done", answer }, row.ItemArray);
            Assert.Equal("ScriptPro : Listening at " + Forms.Field(listeners.Form, "ScriptProRecvIP") + ":" + ScriptPro, Forms.Text(listeners.Form, "lblScriptProParata"));
        }

        [Fact]
        public void NexiptelRequestsAreAnsweredWithTheRxStatusAndQueued()
        {
            DB.GetData("delete from rx_process; delete from rx_NexiptelQ; delete from RX_Patient");
            DB.GetData("insert into RX_Patient (FName, LName, phone) values ('Ann', 'Lee', '512-555-0111')");
            // One rx, 1001, for a patient whose phone number is written with dashes.
            DB.GetData("insert into rx_process (PatientID, rxgroupid, rxsearchid, RxPrintID, Status, rxstatus, Dispense_Status, fill_date, due_date, Days, Refills_Display) " +
                "select RecordID, '1001', '1001', '1001', 1, 3, 1, getdate(), dateadd(day, 30, getdate()), 30, '2' from RX_Patient");

            string verify = Exchange(Nexiptel, "{ \"transactionType\": \"VerifyRxNumber\", \"rxNumber\": \"1001\" }");
            // The reply gives the phone number as digits only and the first name in lower case.
            Assert.Contains("\"phoneNumber\": \"5125550111\", \"firstName\": \"ann\"", verify);
            // The number of refills is sent as a JSON number, not as text.
            Assert.Contains("\"status\": \"AP\", \"numberOfRefillsAvailable\": 2, \"rxNumber\": \"1001\"", verify);
            // The refill request is sent in two pieces.
            Assert.Equal("{ \"transactionType\": \"RefillRxNumber\", \"status\": \"AP\" }", Exchange(Nexiptel, "{ \"transactionType\": \"RefillRxNumber\", \"rxNumber\": \"1001\", ", "\"callBackPhoneNumber\": \"5125550111\" }"));
            Assert.Equal("{ \"transactionType\": \"DeliverRxNumber\", \"status\": \"AP\" }", Exchange(Nexiptel, "{ \"transactionType\": \"DeliverRxNumber\", \"rxNumber\": \"1001\" }"));
            // An empty rx number is answered NV, and an unknown one NF.
            Assert.Equal("{ \"transactionType\": \"VerifyRxNumber\", \"status\": \"NV\" }", Exchange(Nexiptel, "{ \"transactionType\": \"VerifyRxNumber\", \"rxNumber\": \"\" }"));
            Assert.Equal("{ \"transactionType\": \"VerifyRxNumber\", \"status\": \"NF\" }", Exchange(Nexiptel, "{ \"transactionType\": \"VerifyRxNumber\", \"rxNumber\": \"9999\" }"));

            // Every request is queued, the invalid and unknown ones too. Only the refill and
            // deliver requests carry the Deliver preference.
            Assert.Equal(new[] { "VerifyRxNumber 1001 ", "RefillRxNumber 1001 Deliver", "DeliverRxNumber 1001 Deliver", "VerifyRxNumber  ", "VerifyRxNumber 9999 " },
                Rows("select transactionType + ' ' + rxNumber + ' ' + Preference from rx_NexiptelQ order by RecordID").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray());
        }

        static string Jpeg(Color color)
        {
            // Returns a solid 40 by 20 JPEG of the given color, Base64-encoded.
            using (Bitmap image = new Bitmap(40, 20))
            using (MemoryStream data = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(image)) g.Clear(color);
                image.Save(data, ImageFormat.Jpeg);
                return Convert.ToBase64String(data.ToArray());
            }
        }

        [Fact]
        public void VividVerifiesTheRxSavesItsImagesAndAcknowledges()
        {
            DB.GetData("delete from rx_process; delete from ttransactions; delete from Rx_VividReceivedMsg");
            // The rx starts unverified, with no scanned images.
            DB.GetData("insert into rx_process (rxgroupid, IsVerified, ScanRx) values ('1001', 0, '')");
            string rxId = DB.GetData("select RecordID from rx_process").Rows[0][0].ToString();

            // The ZUI segment carries the NDC, the rx id and the request type. Its images are
            // separated by ^, each with &-separated parts ending in the Base64 data. The second
            // image's data arrives in a second piece.
            string answer = Exchange(Vivid, "\x0bMSH|^~\\&|VIVID||BelmeRix||20261214093000||RDE^O01|V1|P|2.3.1\rZUI|00071015523|LIPITOR|" + rxId + "|Lee|1|1|done|1B1&1C1&" + Jpeg(Color.Red) + "^1B3&1C2&",
                Jpeg(Color.Blue) + "|\r\x1c\r");
            Assert.Contains("MSA|AA|", answer);

            DataRow rx = Rows("select IsVerified, IsProductVerify, ProductRemarks, ScanRx from rx_process").Rows[0];
            // The rx is marked verified and product-verified, with a remark naming the source.
            Assert.Equal(new object[] { 1, 1, "Product Verified From VividQ" }, rx.ItemArray.Take(3).ToArray());
            // ScanRx lists the saved file names, each followed by a comma.
            string[] images = rx["ScanRx"].ToString().TrimEnd(',').Split(',');
            Assert.Equal(2, images.Length);
            string folder = (string)DB.GetData("select ScanRxPath from RX_PhrmRxProsessing").Rows[0][0];
            foreach (string image in images)
            {
                // Each saved image is 20 by 40, the 40 by 20 sent turned a quarter turn. A
                // thumbnail is saved next to it.
                using (Image saved = Image.FromFile(folder + "\\" + image))
                    Assert.Equal(new Size(20, 40), saved.Size);
                Assert.True(File.Exists(folder + "\\thumb_" + image));
            }
            // Two transaction rows are written for the rx, in the order 53, then 46.
            Assert.Equal(new[] { 53, 46 }, Rows("select TransID from ttransactions where RefID=" + rxId + " order by RecordID").Rows.Cast<DataRow>().Select(r => (int)r[0]).ToArray());
            Assert.Equal(new object[] { "00071015523", rxId, "done" }, Rows("select NDC, RxID, RequestType from Rx_VividReceivedMsg").Rows[0].ItemArray);
            Assert.Equal("Vivid : Listening at " + Forms.Field(listeners.Form, "VividRecvIP") + ":" + Vivid, Forms.Text(listeners.Form, "lblVividParata"));
        }
    }
}
