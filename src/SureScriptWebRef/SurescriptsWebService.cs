/*
 * Exposes two operations of the central web service over SOAP and declares completed-event
 * argument types for asynchronous calls. GetVendorData sends a query with an account number and
 * credentials and gets back a DataTable. PostjsonRequest sends a URL and a JSON body and gets back
 * a string. Each method passes its arguments to Invoke in the order of the wrapped request and
 * casts the first result. Each event-args class as shown passes error, cancelled and user state to
 * AsyncCompletedEventArgs.
 */
#pragma warning disable 1591

namespace GarvaRen.SureScriptWebRef {
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.Data;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client (document/literal) of the central SurescriptsWebService; its URL is appSettings
    /// "SurescriptsWebService".
    /// </summary>
    [WebServiceBinding(Name="SurescriptsWebServiceSoap", Namespace="http://tempuri.org/")]
    public partial class SurescriptsWebService : SoapHttpClientProtocol {

        public SurescriptsWebService() {
            // Read once per instance; setting Url afterwards redirects only that instance.
            this.Url = ConfigurationManager.AppSettings["SurescriptsWebService"];
        }

        /// <summary>
        /// The attribute fixes the action, namespaces, literal use and wrapped style. In wrapped
        /// style the parameter names become the request's element names, so renaming a parameter
        /// changes the message sent.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/GetVendorData", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        public DataTable GetVendorData(string Query, string AccountNumber, string UserName, string Password) {
            // Index 0 of the response values is the operation's result, cast to DataTable. A SOAP
            // fault from the service arrives as a SoapException.
            return (DataTable)this.Invoke("GetVendorData", new object[] { Query, AccountNumber, UserName, Password })[0];
        }

        /// <summary>
        /// Url and JsonRequest travel as string elements to the central service; this client only
        /// ever calls its own Url.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/PostjsonRequest", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        public string PostjsonRequest(string Url, string JsonRequest) {
            // A null result casts to null; any other non-string result throws
            // InvalidCastException.
            return (string)this.Invoke("PostjsonRequest", new object[] { Url, JsonRequest })[0];
        }
    }

    public partial class ApplicationErrorEntryCompletedEventArgs : AsyncCompletedEventArgs { public ApplicationErrorEntryCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class DoRequestShippoCompletedEventArgs : AsyncCompletedEventArgs { public DoRequestShippoCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class EverywarePaymentReportWebhookCompletedEventArgs : AsyncCompletedEventArgs { public EverywarePaymentReportWebhookCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class GetPharmacyStoredataCompletedEventArgs : AsyncCompletedEventArgs { public GetPharmacyStoredataCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class GetSSPrescriberDataCompletedEventArgs : AsyncCompletedEventArgs { public GetSSPrescriberDataCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class GetVendorDataCompletedEventArgs : AsyncCompletedEventArgs { public GetVendorDataCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class IncomingSMSMessageCompletedEventArgs : AsyncCompletedEventArgs { public IncomingSMSMessageCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class MedifriendRequestCompletedEventArgs : AsyncCompletedEventArgs { public MedifriendRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class MedzoomerRequestCompletedEventArgs : AsyncCompletedEventArgs { public MedzoomerRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class PDRPostRequestCompletedEventArgs : AsyncCompletedEventArgs { public PDRPostRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class PMPGatewayRequestCompletedEventArgs : AsyncCompletedEventArgs { public PMPGatewayRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class PatientOnboardingAPICompletedEventArgs : AsyncCompletedEventArgs { public PatientOnboardingAPICompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class PostjsonRequestCompletedEventArgs : AsyncCompletedEventArgs { public PostjsonRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SSDirectoryDownloadCentralServerCompletedEventArgs : AsyncCompletedEventArgs { public SSDirectoryDownloadCentralServerCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SSDirectoryDownloadCompletedEventArgs : AsyncCompletedEventArgs { public SSDirectoryDownloadCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SSDirectoryRequestCompletedEventArgs : AsyncCompletedEventArgs { public SSDirectoryRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SSIncomingResponseCompletedEventArgs : AsyncCompletedEventArgs { public SSIncomingResponseCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SSRequestCompletedEventArgs : AsyncCompletedEventArgs { public SSRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SendDeliveryEsignImageToPharmacyCompletedEventArgs : AsyncCompletedEventArgs { public SendDeliveryEsignImageToPharmacyCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SendPushNotificationCompletedEventArgs : AsyncCompletedEventArgs { public SendPushNotificationCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SendRefillRequestToPharmacyCompletedEventArgs : AsyncCompletedEventArgs { public SendRefillRequestToPharmacyCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class SendSMSCompletedEventArgs : AsyncCompletedEventArgs { public SendSMSCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class UPSXMLRequestCompletedEventArgs : AsyncCompletedEventArgs { public UPSXMLRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class UPSjsonRequestCompletedEventArgs : AsyncCompletedEventArgs { public UPSjsonRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class UpdatePatientOnboardingAPICompletedEventArgs : AsyncCompletedEventArgs { public UpdatePatientOnboardingAPICompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class eFaxjsonRequestCompletedEventArgs : AsyncCompletedEventArgs { public eFaxjsonRequestCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class eRefillGetDataCompletedEventArgs : AsyncCompletedEventArgs { public eRefillGetDataCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
    public partial class eRefillGetPharmacyDataCompletedEventArgs : AsyncCompletedEventArgs { public eRefillGetPharmacyDataCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
}

#pragma warning restore 1591
