/*
 * Builds a PDMP dispensing file from one pharmacy row and the selected prescriptions.
 * GenerateRequest parses the ids, reads the pharmacy and prescriptions on one connection, builds
 * the segment strings and adds the TP and TT counts. It then writes the file, and inserts
 * rx_pmpprocess rows only after that, so a failed write records nothing. Segment, Text, Digits and
 * Date format the elements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace HLS.PMP
{
    /// <summary>
    /// Writes the controlled-substance dispensing report that a state PDMP takes, in the ASAP
    /// format: TH, IS, then PHA for the pharmacy, PAT/DSP/PRE for each prescription, TP and TT.
    /// </summary>
    public class PMBProcess
    {
        private readonly string connection;

        public PMBProcess(string connectionString)
        {
            connection = connectionString;
        }

        /// <summary>
        /// Writes the report of the RXv_Process records whose ids are listed (comma-separated;
        /// "0" gives the zero report for the period) to folder + fileName, where fileName comes in
        /// as the date (yyyyMMdd) and leaves as the name written. Each Rx reported is recorded in
        /// rx_pmpprocess. isProduction marks the file P(roduction) or T(est).
        /// </summary>
        public void GenerateRequest(string version, string recordIds, DateTime fromDate, DateTime toDate, bool isProduction, string folder, ref string fileName)
        {
            // A non-numeric id throws FormatException. Zeros are dropped, so "0" gives an empty
            // list and the zero report. For example, "12, 0,7" becomes [12, 7].
            List<int> ids = recordIds.Split(',').Select(id => int.Parse(id.Trim())).Where(id => id != 0).ToList();
            using (SqlConnection con = new SqlConnection(connection))
            {
                // Rows[0] throws if no RX_Pharmacy row has a status other than 2; the state is
                // empty when rx_master has no match.
                DataRow pharmacy = Query(con, "select top 1 p.NPI,p.NCPDP,p.DEA,p.Name,p.Address,p.City,isnull(m.Code,'') State,p.Zip,p.Phone from RX_Pharmacy p left join rx_master m on m.recordid=p.state where p.status != 2").Rows[0];
                // One named parameter per id keeps the values out of the SQL text; [12, 7] gives
                // "in (@id0,@id1)".
                string names = string.Join(",", ids.Select((id, i) => "@id" + i));
                // No ids means no query; the empty table's Rows.Count is 0, which selects the zero
                // report.
                DataTable rxs = ids.Count == 0 ? new DataTable() : Query(con,
                    "select Rx.Recordid,Rx.rxprintid,Rx.Written_Date,Rx.refills,Rx.fill_date,Rx.RxRefillID,Rx.QtyFilled,Rx.Days,Rx.DEA_Number," +
                    "pa.LName,pa.FName,pa.Address,pa.city,isnull(ms.Code,'') State,pa.zip,pa.phone,pa.dob," +
                    "pr.NPI,pr.Lname PrLName,pr.Fname PrFName,dr.NDC_ProductID " +
                    "from RXv_Process Rx left join RX_Patient pa on pa.recordid=Rx.PatientID left join rx_master ms on ms.recordid=pa.state " +
                    "left join RX_Prescriber pr on pr.recordid=Rx.PrescriberID left join rx_drug dr on dr.RecordID=Rx.DrugID " +
                    "where Rx.Recordid in (" + names + ") order by Rx.RxsearchID desc",
                    ids.Select((id, i) => new SqlParameter("@id" + i, id)).ToArray());

                // The same value goes into TH and TT, so the header and trailer carry one control
                // number.
                string controlNumber = DateTime.Now.ToString("HHmmssfff");
                List<string> segments = new List<string>
                {
                    Segment("TH", version, controlNumber, "01", "", DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("HHmmss"), isProduction ? "P" : "T", "", "~"),
                    Segment("IS", Text(pharmacy["NCPDP"]), Text(pharmacy["Name"]), "#" + fromDate.ToString("yyyyMMdd") + "#-#" + toDate.ToString("yyyyMMdd") + "#"),
                    Segment("PHA", Text(pharmacy["NPI"]), Text(pharmacy["NCPDP"]), Text(pharmacy["DEA"]), Text(pharmacy["Name"]), Text(pharmacy["Address"]), "", Text(pharmacy["City"]), Text(pharmacy["State"]), Text(pharmacy["Zip"]), Digits(pharmacy["Phone"]))
                };
                // The zero report is one PAT/DSP/PRE group with REPORT ZERO as the patient name
                // and the period's end date in the fill-date position.
                if (rxs.Rows.Count == 0)
                {
                    segments.Add(Segment("PAT", "", "", "", "", "", "", "REPORT", "ZERO"));
                    segments.Add(Segment("DSP", "", "", "", "", toDate.ToString("yyyyMMdd")));
                    segments.Add(Segment("PRE"));
                }
                foreach (DataRow rx in rxs.Rows)
                {
                    segments.Add(Segment("PAT", "", "", "", "", "", "", Text(rx["LName"]), Text(rx["FName"]), "", "", "", Text(rx["Address"]), "", Text(rx["city"]), Text(rx["State"]), Text(rx["zip"]), Digits(rx["phone"]), Date(rx["dob"])));
                    segments.Add(Segment("DSP", "00", Text(rx["rxprintid"]), Date(rx["Written_Date"]), Text(rx["refills"]), Date(rx["fill_date"]), Text(rx["RxRefillID"]), "01", Digits(rx["NDC_ProductID"]), Text(rx["QtyFilled"]), Text(rx["Days"]), "01"));
                    segments.Add(Segment("PRE", Text(rx["NPI"]), Text(rx["DEA_Number"]), "", "", Text(rx["PrLName"]), Text(rx["PrFName"])));
                }
                // With one Rx the list holds TH, IS, PHA, PAT, DSP and PRE (6), so TP carries 5:
                // every segment except TH. After TP is added, the count is 7, so TT carries 7+1 =
                // 8, which includes TT itself.
                segments.Add(Segment("TP", (segments.Count - 1).ToString()));
                segments.Add(Segment("TT", controlNumber, (segments.Count + 1).ToString()));

                // The date passed in becomes "<NCPDP>_<date>.dat". folder is concatenated
                // directly, so it must end with a path separator.
                fileName = Text(pharmacy["NCPDP"]) + "_" + fileName + ".dat";
                // Segments are joined with no line breaks because each already ends in ~; an
                // existing file of that name is overwritten.
                File.WriteAllText(folder + fileName, string.Concat(segments));

                // Opened only here, because the earlier Fill calls open and close the connection
                // themselves.
                con.Open();
                foreach (DataRow rx in rxs.Rows)
                {
                    SqlCommand sent = new SqlCommand("insert into rx_pmpprocess(RXID,FileName,CreatedDate) values(@rxid,@file,getdate())", con);
                    sent.Parameters.AddWithValue("@rxid", rx["Recordid"]);
                    sent.Parameters.AddWithValue("@file", fileName);
                    sent.ExecuteNonQuery();
                }
            }
        }

        private static DataTable Query(SqlConnection con, string sql, params SqlParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(sql, con);
            command.Parameters.AddRange(parameters);
            DataTable table = new DataTable();
            new SqlDataAdapter(command).Fill(table);
            return table;
        }

        private static string Segment(string id, params string[] elements)
        {
            // Elements are joined with *, so Segment("TP","5") is "TP*5~". Empty elements keep
            // their position as adjacent asterisks. With no elements the result is "PRE*~".
            return id + (elements.Length == 0 ? "*" : "*" + string.Join("*", elements)) + "~";
        }

        /// <summary>Element text: trimmed, without the separators * and ~.</summary>
        private static string Text(object value)
        {
            return value.ToString().Replace("*", "").Replace("~", "").Trim();
        }

        private static string Digits(object value)
        {
            // Keeps digits only, e.g. "(12) 3-45" becomes "12345".
            return new string(value.ToString().Where(char.IsDigit).ToArray());
        }

        private static string Date(object value)
        {
            // DBNull or blank gives ""; any other value must convert to a date, or Convert throws.
            return value == DBNull.Value || value.ToString().Trim() == "" ? "" : Convert.ToDateTime(value).ToString("yyyyMMdd");
        }
    }
}
