#pragma warning disable 1591

namespace GarvaRen.SureScriptWebRef {
    /// <summary>
    /// GeneratedCodeAttribute only marks the declaration as tool-produced so analysis tools can
    /// treat it that way; it changes nothing about how the delegate is invoked.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void ApplicationErrorEntryCompletedEventHandler(object sender, ApplicationErrorEntryCompletedEventArgs e);
    
    /// <summary>
    /// Each args type differs, so a method written for one of these delegates cannot be attached
    /// where another is expected; the mismatch is a compile error.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void DoRequestShippoCompletedEventHandler(object sender, DoRequestShippoCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void EverywarePaymentReportWebhookCompletedEventHandler(object sender, EverywarePaymentReportWebhookCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void GetPharmacyStoredataCompletedEventHandler(object sender, GetPharmacyStoredataCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void GetSSPrescriberDataCompletedEventHandler(object sender, GetSSPrescriberDataCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void GetVendorDataCompletedEventHandler(object sender, GetVendorDataCompletedEventArgs e);
    
    /// <summary>
    /// Like all delegates these are multicast: handlers combined with += run in the order added,
    /// and if one throws, those after it do not run.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void IncomingSMSMessageCompletedEventHandler(object sender, IncomingSMSMessageCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void MedifriendRequestCompletedEventHandler(object sender, MedifriendRequestCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void MedzoomerRequestCompletedEventHandler(object sender, MedzoomerRequestCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void PDRPostRequestCompletedEventHandler(object sender, PDRPostRequestCompletedEventArgs e);
    
    /// <summary>
    /// The sender parameter is typed object, so a handler that needs the raising instance must cast
    /// it, and that cast fails if the raiser is of another type.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void PMPGatewayRequestCompletedEventHandler(object sender, PMPGatewayRequestCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void PatientOnboardingAPICompletedEventHandler(object sender, PatientOnboardingAPICompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void PostjsonRequestCompletedEventHandler(object sender, PostjsonRequestCompletedEventArgs e);
    
    /// <summary>
    /// This delegate and the next one have different args types, so subscribing code must use the
    /// one whose args type matches the event it attaches to.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SSDirectoryDownloadCentralServerCompletedEventHandler(object sender, SSDirectoryDownloadCentralServerCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SSDirectoryDownloadCompletedEventHandler(object sender, SSDirectoryDownloadCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SSDirectoryRequestCompletedEventHandler(object sender, SSDirectoryRequestCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SSIncomingResponseCompletedEventHandler(object sender, SSIncomingResponseCompletedEventArgs e);
    
    /// <summary>
    /// Handlers return void, so with several handlers attached no result is collected from them;
    /// any outcome must be read from the args or from state the handler captures.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SSRequestCompletedEventHandler(object sender, SSRequestCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SendDeliveryEsignImageToPharmacyCompletedEventHandler(object sender, SendDeliveryEsignImageToPharmacyCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SendPushNotificationCompletedEventHandler(object sender, SendPushNotificationCompletedEventArgs e);
    
    /// <summary>
    /// A handler gets only sender and args, so any context it needs beyond them, such as which
    /// request it belongs to, has to come from a lambda's captured variables or an instance field.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SendRefillRequestToPharmacyCompletedEventHandler(object sender, SendRefillRequestToPharmacyCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void SendSMSCompletedEventHandler(object sender, SendSMSCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void UPSXMLRequestCompletedEventHandler(object sender, UPSXMLRequestCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void UPSjsonRequestCompletedEventHandler(object sender, UPSjsonRequestCompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void UpdatePatientOnboardingAPICompletedEventHandler(object sender, UpdatePatientOnboardingAPICompletedEventArgs e);
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void eFaxjsonRequestCompletedEventHandler(object sender, eFaxjsonRequestCompletedEventArgs e);
    
    /// <summary>
    /// The name differs from the next delegate only by the Pharmacy part, and the args types differ
    /// too, so the two are not interchangeable.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void eRefillGetDataCompletedEventHandler(object sender, eRefillGetDataCompletedEventArgs e);
    
    /// <summary>
    /// GarvaRen.GARLADORWebRef declares a delegate with this same simple name; code that imports
    /// both namespaces must qualify the name, or the compiler reports an ambiguous reference.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.9149")]
    public delegate void eRefillGetPharmacyDataCompletedEventHandler(object sender, eRefillGetPharmacyDataCompletedEventArgs e);
}

#pragma warning restore 1591
