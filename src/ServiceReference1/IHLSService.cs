#pragma warning disable 1591

namespace GarvaRen.ServiceReference1 {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference1.IHLSService", CallbackContract=typeof(ServiceReference1.IHLSServiceCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IHLSService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHLSService/Connect", ReplyAction="http://tempuri.org/IHLSService/ConnectResponse")]
        bool Connect(GarvaRen.ServiceReference1.Client client);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IHLSService/AlertToAllClients")]
        void AlertToAllClients(string msg, string ID);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IHLSService/Say")]
        void Say(GarvaRen.ServiceReference1.Message msg);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IHLSService/Whisper")]
        void Whisper(GarvaRen.ServiceReference1.Message msg, GarvaRen.ServiceReference1.Client receiver);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHLSService/SendMessage", ReplyAction="http://tempuri.org/IHLSService/SendMessageResponse")]
        bool SendMessage(GarvaRen.ServiceReference1.Message msg, string NCPDPID);
        
        /// <summary>
        /// Executes any query against the db.
        /// </summary>
        /// <param name="Query">The Query to be executed.</param>
        /// <returns>A Datatable containing the fetched results, if any.</returns>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHLSService/ExecuteQuery", ReplyAction="http://tempuri.org/IHLSService/ExecuteQueryResponse")]
        System.Data.DataTable ExecuteQuery(string Query);
        
        /// <summary>
        /// Gets data for a Client app, when the db query is ready with all parameters.
        /// </summary>
        /// <param name="Query">The Query to be executed.</param>
        /// <returns>A Datatable containing the fetched results, if any.</returns>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHLSService/GetClientData", ReplyAction="http://tempuri.org/IHLSService/GetClientDataResponse")]
        System.Data.DataTable GetClientData(string Query, string NCPDP);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHLSService/GetInterStoreClientData", ReplyAction="http://tempuri.org/IHLSService/GetInterStoreClientDataResponse")]
        string GetInterStoreClientData(string MsgType, string TransferToNCPDP, string TransferUser, string RecordID, string ClientNCPDP);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHLSService/GetClients", ReplyAction="http://tempuri.org/IHLSService/GetClientsResponse")]
        GarvaRen.ServiceReference1.Client[] GetClients(bool IsJaltadexClient, string GroupName);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IHLSService/IsWriting")]
        void IsWriting(GarvaRen.ServiceReference1.Client client);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHLSService/SendFile", ReplyAction="http://tempuri.org/IHLSService/SendFileResponse")]
        bool SendFile(GarvaRen.ServiceReference1.FileMessage fileMsg, GarvaRen.ServiceReference1.Client receiver);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, IsTerminating=true, Action="http://tempuri.org/IHLSService/Disconnect")]
        void Disconnect(GarvaRen.ServiceReference1.Client client, bool IsRefreshClients);
    }
}

#pragma warning restore 1591
