/*
 * Lists the barcode formats EAN-8 and EAN-13, plus None.
 */
namespace CloudBridgeClient.Models;

public enum BarcodeFormat
{
    None,
    EAN_8,
    EAN_13
}
