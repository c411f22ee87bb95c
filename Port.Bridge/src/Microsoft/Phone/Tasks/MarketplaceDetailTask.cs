#pragma warning disable IDE0130
namespace Microsoft.Phone.Tasks;

public enum MarketplaceContentType { Applications = 1, Music = 2 }

public sealed class MarketplaceDetailTask
{
    public MarketplaceContentType ContentType { get; set; }

    /// <summary>
    /// Store pages cannot open; this goes to the desktop fallback.
    /// </summary>
    public void Show() => Port.Bridge.DesktopPhoneFallback.MarketplaceUnavailable("MarketplaceDetailTask.Show()");
}
