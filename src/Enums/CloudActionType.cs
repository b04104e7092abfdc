namespace CloudBridge.Enums;

/// <summary>The actions the CloudBridge server sends to a client.</summary>
public enum CloudActionType
{
    PrintPdf,
    PrintBytes,
    PrintPosLabel,
    OpenCashDrawer
}
