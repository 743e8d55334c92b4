/*
 * Holds the contracts for the central messaging service. Client carries a connected pharmacy's
 * identity. IHLSServiceCallback lists the one-way calls the service pushes back. HLSServiceClient
 * forwards each IHLSService operation to its channel.
 */
#pragma warning disable 1591

namespace GarvaRen.ServiceReference1 {
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract(Name="Client", Namespace="http://schemas.datacontract.org/2004/07/HLSService")]
    public partial class Client {
        /// <summary>
        /// A DataMember without a Name is serialized under the property name, so a rename here
        /// stops the value from matching the service's field.
        /// </summary>
        [DataMember] public string ID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string NcpdpID { get; set; }
        [DataMember] public string PharmacyName { get; set; }
        [DataMember] public string GroupName { get; set; }
        [DataMember] public string SecurityCode { get; set; }
        [DataMember] public bool IsJaltadexClient { get; set; }
    }

    [DataContract(Name="Message", Namespace="http://schemas.datacontract.org/2004/07/HLSService")]
    public partial class Message {
    }

    [DataContract(Name="FileMessage", Namespace="http://schemas.datacontract.org/2004/07/HLSService")]
    public partial class FileMessage {
    }

    /// <summary>
    /// ConfigurationName ties this callback contract to its configuration entry. Each Action must
    /// match the action the service sends, or the call finds no method.
    /// </summary>
    [ServiceContract(ConfigurationName="ServiceReference1.IHLSServiceCallback")]
    public interface IHLSServiceCallback {

        /// <summary>
        /// One-way: the service does not wait for a reply, so these methods return void and nothing
        /// they throw goes back to the service.
        /// </summary>
        [OperationContract(IsOneWay=true, Action="http://tempuri.org/IHLSService/RefreshClients")]
        void RefreshClients(Client[] clients);

        [OperationContract(IsOneWay=true, Action="http://tempuri.org/IHLSService/Receive")]
        void Receive(Message msg);

        [OperationContract(IsOneWay=true, Action="http://tempuri.org/IHLSService/ReceiveAlert")]
        void ReceiveAlert(string MyString);

        [OperationContract(IsOneWay=true, Action="http://tempuri.org/IHLSService/ReceiveWhisper")]
        void ReceiveWhisper(Message msg, Client receiver);
    }

    /// <summary>
    /// The duplex client of the central service, configured by the App.config endpoint whose
    /// contract is ServiceReference1.IHLSService.
    /// </summary>
    public partial class HLSServiceClient : DuplexClientBase<IHLSService>, IHLSService {

        /// <summary>
        /// callbackInstance wraps the object that implements IHLSServiceCallback; pushed calls are
        /// delivered to it while the client is open.
        /// </summary>
        public HLSServiceClient(InstanceContext callbackInstance) : base(callbackInstance) {
        }

        /// <summary>
        /// Each method hands its arguments straight to the same operation on Channel; service
        /// faults and transport errors are thrown to the caller.
        /// </summary>
        public bool Connect(Client client) {
            return Channel.Connect(client);
        }

        public void AlertToAllClients(string msg, string ID) {
            Channel.AlertToAllClients(msg, ID);
        }

        public void Say(Message msg) {
            Channel.Say(msg);
        }

        public void Whisper(Message msg, Client receiver) {
            Channel.Whisper(msg, receiver);
        }

        public bool SendMessage(Message msg, string NCPDPID) {
            return Channel.SendMessage(msg, NCPDPID);
        }

        public System.Data.DataTable ExecuteQuery(string Query) {
            return Channel.ExecuteQuery(Query);
        }

        public System.Data.DataTable GetClientData(string Query, string NCPDP) {
            return Channel.GetClientData(Query, NCPDP);
        }

        public string GetInterStoreClientData(string MsgType, string TransferToNCPDP, string TransferUser, string RecordID, string ClientNCPDP) {
            return Channel.GetInterStoreClientData(MsgType, TransferToNCPDP, TransferUser, RecordID, ClientNCPDP);
        }

        public Client[] GetClients(bool IsJaltadexClient, string GroupName) {
            return Channel.GetClients(IsJaltadexClient, GroupName);
        }

        public void IsWriting(Client client) {
            Channel.IsWriting(client);
        }

        public bool SendFile(FileMessage fileMsg, Client receiver) {
            return Channel.SendFile(fileMsg, receiver);
        }

        /// <summary>
        /// Only sends the operation; the client object itself is not closed here.
        /// </summary>
        public void Disconnect(Client client, bool IsRefreshClients) {
            Channel.Disconnect(client, IsRefreshClients);
        }
    }
}

#pragma warning restore 1591
