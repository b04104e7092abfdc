// Stand-in for EO.Pdf's Runtime, which no package registry here serves. No key is valid for it, so
// it always runs as an unlicensed evaluation copy.
namespace EO.Pdf;

/// <summary>Licence registration of the PDF engine.</summary>
public static class Runtime
{
    /// <summary>Takes a licence key; the stand-in accepts none, so every printed page stays marked.</summary>
    public static void AddLicense(string licenseKey)
    {
    }
}
