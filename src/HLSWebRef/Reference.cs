#pragma warning disable 1591

namespace GarvaRen.HLSWebRef {
    using System.Configuration;
    using System.Data;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client (document/literal) of the central HLSWebService; its URL is appSettings
    /// "HLSWebService".
    /// </summary>
    [WebServiceBinding(Name="HLSWebServiceSoap", Namespace="http://tempuri.org/")]
    public partial class HLSWebService : SoapHttpClientProtocol {

        public HLSWebService() {
            this.Url = ConfigurationManager.AppSettings["HLSWebService"];
        }

        [SoapDocumentMethod("http://tempuri.org/GetDataEzMar", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        public DataTable GetDataEzMar(string Query, string UserName, string Password) {
            // Invoke returns the response values in order, and index 0 is the operation's result.
            // A result of another type throws InvalidCastException here.
            return (DataTable)this.Invoke("GetDataEzMar", new object[] { Query, UserName, Password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetDrugData", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        public DataTable GetDrugData(string Query, string UserName, string Password) {
            return (DataTable)this.Invoke("GetDrugData", new object[] { Query, UserName, Password })[0];
        }
    }
}

#pragma warning restore 1591
