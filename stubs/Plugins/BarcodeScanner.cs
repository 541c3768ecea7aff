// Stand-in for the BarcodeScanner plug-in: the namespace only (QRScanner.cs imports it and uses nothing).
namespace BarcodeScanner
{
    internal class Placeholder
    {
    }
}
