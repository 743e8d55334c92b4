using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace IVR
{
    /// <summary>
    /// Answers the phone system's HL7 request about a prescription: the Rx number is read from
    /// RXE-15 (or ORC-2), the prescription is looked up as the Nexiptel listener does, the request
    /// is recorded in Rx_IVRReceivedMsg, and the answer is an HL7 ACK whose MSA-3 is the status.
    /// </summary>
    public class TransactionFunction
    {
        private static readonly Dictionary<string, string> DispenseStatusCodes = new Dictionary<string, string>
        {
            { "1", "AP" }, { "2", "RP" }, { "3", "AD" }, { "4", "RD" }, { "5", "RD" }, { "9", "OD" }, { "10", "RM" }, { "11", "AM" }
        };

        public string connection = "";

        public string GetRequest(string hl7)
        {
            string[] msh = ReadSegment(hl7, "MSH");
            string rxNumber = Field(ReadSegment(hl7, "RXE"), 15);
            if (rxNumber == "") rxNumber = Field(ReadSegment(hl7, "ORC"), 2);
            rxNumber = rxNumber.Split('^')[0].Replace("-", "").Trim();

            using (SqlConnection con = new SqlConnection(connection))
            {
                string status = "NV";
                if (rxNumber != "")
                {
                    SqlCommand find = new SqlCommand("select rx.Status,rx.due_date,rx.Refill_Exp_Date,rx.RxStatus,rx.Dispense_Status,rx.fill_date,rx.Refills_Display Refill from rx_process rx where rx.recordid in (select top 1 Recordid from rx_process where (rxgroupid=@rx or rxsearchid=@rx) order by recordid desc)", con);
                    find.Parameters.AddWithValue("@rx", rxNumber);
                    DataTable rx = new DataTable();
                    new SqlDataAdapter(find).Fill(rx);
                    status = rx.Rows.Count == 0 ? "NF" : RxStatus(rx.Rows[0]);
                }

                string ack = Acknowledge(msh, status);
                SqlCommand record = new SqlCommand("insert into Rx_IVRReceivedMsg(RxNumber,Status,ReceivedMsg,AckMessage,CreatedDate) values(@rx,@status,@msg,@ack,getdate())", con);
                record.Parameters.AddWithValue("@rx", rxNumber);
                record.Parameters.AddWithValue("@status", status);
                record.Parameters.AddWithValue("@msg", hl7);
                record.Parameters.AddWithValue("@ack", ack);
                con.Open();
                record.ExecuteNonQuery();
                return ack;
            }
        }

        /// <summary>
        /// The status codes the phone systems know, in the order the Nexiptel listener tests them.
        /// A value that can't be read leaves the status reached so far.
        /// </summary>
        private static string RxStatus(DataRow rx)
        {
            string status = "OK";
            try
            {
                string dispenseStatus = rx["Dispense_Status"].ToString().Trim();
                double refills;
                if (rx["Status"].ToString().Trim() == "0") status = "EX";
                else if (rx["RxStatus"].ToString().Trim() == "6") status = "H";
                else if (DaysSince(rx["fill_date"]) > 14 && DaysSince(rx["due_date"]) < 0) status = "TS";
                else if (DaysSince(rx["due_date"]) > 4) status = "OK";
                else if (DispenseStatusCodes.ContainsKey(dispenseStatus)) status = DispenseStatusCodes[dispenseStatus];
                else if (!double.TryParse(rx["Refill"].ToString().Trim(), out refills) || refills <= 0) status = "ZR";
                else status = DaysSince(rx["Refill_Exp_Date"]) > 0 ? "EX" : "IP";
            }
            catch
            {
            }
            return status;
        }

        private static double DaysSince(object date)
        {
            return (DateTime.Now.Date - Convert.ToDateTime(date.ToString().Trim()).Date).TotalDays;
        }

        /// <summary>
        /// The fields of the first segment of that name (index n is field n; for MSH, MSH-n is
        /// index n-1), or an empty array.
        /// </summary>
        public static string[] ReadSegment(string hl7, string name)
        {
            return hl7.Trim('\x0b', '\x1c').Split('\r', '\n')
                .Select(segment => segment.Trim('\x0b', '\x1c'))
                .Where(segment => segment.StartsWith(name + "|"))
                .Select(segment => segment.Split('|'))
                .FirstOrDefault() ?? new string[0];
        }

        /// <summary>Field index of a segment ReadSegment gave, or "" where it has none.</summary>
        public static string Field(string[] fields, int index)
        {
            return index < fields.Length ? fields[index] : "";
        }

        /// <summary>
        /// The HL7 acknowledgement of a message whose MSH fields are given: MSH with sender and
        /// receiver swapped, then MSA|AA|control id of MSH-10, and the text in MSA-3 when there is one.
        /// </summary>
        public static string Acknowledge(string[] msh, string text)
        {
            return "MSH|^~\\&|" + Field(msh, 4) + "|" + Field(msh, 5) + "|" + Field(msh, 2) + "|" + Field(msh, 3) + "|"
                + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK|" + DateTime.Now.Ticks + "|P|" + Field(msh, 11) + "\r"
                + "MSA|AA|" + Field(msh, 9) + (text == "" ? "" : "|" + text) + "\r";
        }
    }
}
