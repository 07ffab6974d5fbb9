using PublishingERP.Presentation;

namespace PublishingERP.Desktop;

public partial class App
{
    /// <summary>
    /// Fixed values make the pairing screen render the same way on every run; only the device name
    /// varies.
    /// </summary>
    internal static PhonePairViewModel PhonePair(string device) => new("سمير نبيل",
        () => ("RenderPairCodeAbCdEfGhIjKlMnOpQrSt", 30), _ => device,
        // A scan of it opens the cloud's own pairing screen.
        code => "https://cloud.erp-vendor.example/scan#pair=" + code,
        false);
}
