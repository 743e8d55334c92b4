#pragma warning disable 1591

namespace GarvaRen.GARLADORWebRef {
    public partial class eRefillGetPharmacyDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs { public eRefillGetPharmacyDataCompletedEventArgs(System.Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { } }
}

#pragma warning restore 1591
