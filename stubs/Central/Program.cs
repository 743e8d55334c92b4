// Stand-in for the maker's central services, which can't be had here. One console program:
// - the WCF service IHLSService on net.tcp://127.0.0.1:<wcf port>/HLSService (security None):
//   Connect checks the client's security code and keeps the client; Disconnect drops it.
// - on http://127.0.0.1:<http port>/, the SOAP services HLSWebService.asmx (GetDataEzMar,
//   GetDrugData) and SurescriptsWebService.asmx (GetVendorData, PostjsonRequest). A query comes
//   encoded as the program encodes it (Base64 of UTF-8 text); it is decoded, run on the central
//   database and its rows go back as a DataTable. A user or password that the central table
//   WebServiceUser doesn't hold is refused with a SOAP fault. PostjsonRequest posts the JSON to the
//   URL it is given and returns the answer.
// - /sms, the SMS provider's API, and /phone, the phone system's outgoing API: each request is
//   appended as one line to sms.log / phone.log in the run folder. /sms answers "IsSuccess": true
//   only when APIKey, Username, MobilePhone and MessageText are all given.
//
//   mono Central.exe <wcf port> <http port> <central connection string> <run folder>
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace Central
{
    public static class Program
    {
        const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/", ServiceNamespace = "http://tempuri.org/";
        static string connectionString, runFolder;
        static readonly object logLock = new object();

        public static void Main(string[] args)
        {
            connectionString = args[2];
            runFolder = args[3];

            ServiceHost host = new ServiceHost(typeof(HLSService));
            host.AddServiceEndpoint(typeof(IHLSService), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + args[0] + "/HLSService");
            // Every pharmacy keeps its session open: more than the default few at a time.
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 1000, MaxConcurrentCalls = 1000, MaxConcurrentInstances = 1000 });
            host.Open();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Central stand-in: net.tcp on " + args[0] + ", HTTP on " + args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                new Thread(() => Serve(context)) { IsBackground = true }.Start();
            }
        }

        static void Serve(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = context.Request.Url.AbsolutePath.ToLowerInvariant();
            Console.WriteLine(DateTime.Now.ToString("s") + " " + path);
            try
            {
                if (path == "/sms" || path == "/phone")
                {
                    lock (logLock)
                        File.AppendAllText(Path.Combine(runFolder, path.Substring(1) + ".log"), body.Replace("\r", " ").Replace("\n", " ") + "\n");
                    Answer(context, 200, "application/json", path == "/sms" ? SmsAnswer(body) : "{\"status\": \"received\"}");
                }
                else if (path.EndsWith(".asmx"))
                    Soap(context, body);
                else
                    Answer(context, 404, "text/plain", "not found");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Answer(context, 500, "text/plain", ex.Message);
            }
        }

        static string SmsAnswer(string body)
        {
            Dictionary<string, object> request = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
            foreach (string field in new[] { "APIKey", "Username", "MobilePhone", "MessageText" })
            {
                object value;
                if (request == null || !request.TryGetValue(field, out value) || Convert.ToString(value).Trim() == "")
                    return "{\"IsSuccess\": false, \"Message\": \"" + field + " is required\"}";
            }
            return "{\"IsSuccess\": true, \"Message\": \"Message queued\"}";
        }

        static void Soap(HttpListenerContext context, string body)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(body);
            XmlElement call = null;
            foreach (XmlNode node in request.GetElementsByTagName("Body", SoapNamespace)[0].ChildNodes)
                if (node is XmlElement) { call = (XmlElement)node; break; }
            Dictionary<string, string> arguments = new Dictionary<string, string>();
            foreach (XmlNode node in call.ChildNodes)
                if (node is XmlElement) arguments[node.LocalName] = node.InnerText;

            string method = call.LocalName;
            try
            {
                if (method == "PostjsonRequest")
                {
                    string answer = PostJson(arguments["Url"], arguments["JsonRequest"]);
                    SoapAnswer(context, 200, w => w.WriteElementString(method + "Result", ServiceNamespace, answer), method);
                    return;
                }
                string account = "", user, password;
                if (method == "GetVendorData")
                {
                    account = Decode(arguments["AccountNumber"]);
                    user = Decode(arguments["UserName"]);
                    password = Decode(arguments["Password"]);
                }
                else if (method == "GetDrugData" || method == "GetDataEzMar")
                {
                    user = arguments["UserName"];
                    password = arguments["Password"];
                }
                else
                    throw new SoapFault("soap:Client", "Unknown method " + method);
                if (!KnownUser(account, user, password))
                    throw new SoapFault("soap:Client", "The web-service user name or password is not valid.");

                DataTable table = Query(Decode(arguments["Query"]));
                SoapAnswer(context, 200, w =>
                {
                    w.WriteStartElement(method + "Result", ServiceNamespace);
                    table.WriteXmlSchema(w);
                    table.WriteXml(w, XmlWriteMode.DiffGram);
                    w.WriteEndElement();
                }, method);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                SoapFault fault = ex as SoapFault ?? new SoapFault("soap:Server", ex.Message);
                SoapAnswer(context, 500, w =>
                {
                    w.WriteStartElement("soap", "Fault", SoapNamespace);
                    w.WriteElementString("faultcode", fault.Code);
                    w.WriteElementString("faultstring", fault.Message);
                    w.WriteEndElement();
                }, null);
            }
        }

        static void SoapAnswer(HttpListenerContext context, int status, Action<XmlWriter> content, string method)
        {
            StringBuilder text = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(text, new XmlWriterSettings { Encoding = Encoding.UTF8 }))
            {
                w.WriteStartElement("soap", "Envelope", SoapNamespace);
                w.WriteStartElement("soap", "Body", SoapNamespace);
                if (method != null) w.WriteStartElement(method + "Response", ServiceNamespace);
                content(w);
                if (method != null) w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            Answer(context, status, "text/xml; charset=utf-8", text.ToString().Replace("encoding=\"utf-16\"", "encoding=\"utf-8\""));
        }

        static void Answer(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        /// <summary>The pair the program encodes with: Base64 of UTF-8 text.</summary>
        internal static string Decode(string encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        static bool KnownUser(string account, string user, string password)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand("select count(*) from WebServiceUser where UserName = @UserName and Password = @Password and isnull(AccountNumber, '') = @AccountNumber", connection))
            {
                command.Parameters.AddWithValue("@UserName", user);
                command.Parameters.AddWithValue("@Password", password);
                command.Parameters.AddWithValue("@AccountNumber", account);
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        static DataTable Query(string query)
        {
            DataTable table = new DataTable("Table");
            using (SqlDataAdapter adapter = new SqlDataAdapter(query, connectionString))
                adapter.Fill(table);
            return table;
        }

        static string PostJson(string url, string json)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] data = Encoding.UTF8.GetBytes(json);
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }

    class SoapFault : Exception
    {
        public readonly string Code;
        public SoapFault(string code, string message) : base(message) { Code = code; }
    }

    [DataContract(Name = "Client", Namespace = "http://schemas.datacontract.org/2004/07/HLSService")]
    public class Client
    {
        [DataMember] public string ID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string NcpdpID { get; set; }
        [DataMember] public string PharmacyName { get; set; }
        [DataMember] public string GroupName { get; set; }
        [DataMember] public string SecurityCode { get; set; }
        [DataMember] public bool IsJaltadexClient { get; set; }
    }

    /// <summary>The operations of the central service that the program calls.</summary>
    [ServiceContract(Namespace = "http://tempuri.org/", CallbackContract = typeof(IHLSServiceCallback), SessionMode = SessionMode.Required)]
    public interface IHLSService
    {
        [OperationContract]
        bool Connect(Client client);

        [OperationContract(IsOneWay = true, IsTerminating = true)]
        void Disconnect(Client client, bool IsRefreshClients);
    }

    public interface IHLSServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void ReceiveAlert(string MyString);
    }

    public class HLSService : IHLSService
    {
        /// <summary>The connected clients, by ID (the pharmacy's NCPDP).</summary>
        static readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();

        public bool Connect(Client client)
        {
            string code;
            try { code = Program.Decode(client.SecurityCode ?? ""); }
            catch (FormatException) { code = ""; }
            bool accepted = code == "wcfserviceofhls";
            if (accepted)
                lock (clients) clients[client.ID ?? ""] = client;
            Console.WriteLine(DateTime.Now.ToString("s") + " Connect " + client.ID + " " + client.PharmacyName + (accepted ? " accepted" : " refused"));
            return accepted;
        }

        public void Disconnect(Client client, bool IsRefreshClients)
        {
            lock (clients) clients.Remove(client.ID ?? "");
            Console.WriteLine(DateTime.Now.ToString("s") + " Disconnect " + client.ID);
        }
    }
}
