namespace Cyrebex.LicensingV3.Client.ProductInfo
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void ValidateLicenseCompletedEventHandler(object sender, ValidateLicenseCompletedEventArgs e);
}
