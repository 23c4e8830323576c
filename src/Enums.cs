/*
 * Lists the barcode scanner models that can be named, with None first.
 */
namespace Service.Device.Enums
{
    public enum barcodeScannerTypes
    {
        None,
        NewlandFM430,
        MotorolaSymbol,
        Jadak,
    }
}
