/*
 * Declares one public completion-handler delegate, a separate type from the same-named delegate in
 * SureScriptWebRef.
 */
#pragma warning disable 1591

namespace GarvaRen.GARLADORWebRef {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.5420")]
    public delegate void eRefillGetPharmacyDataCompletedEventHandler(object sender, eRefillGetPharmacyDataCompletedEventArgs e);
}

#pragma warning restore 1591
