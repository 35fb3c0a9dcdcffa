namespace QSnapCraft.Licensing;

/// <summary>
/// The products whose activation codes this program recognises by their prefix.
/// </summary>
public static class ProductCatalog
{
    public sealed record Entry(string Prefix, string Product);

    private static readonly Entry[] Entries =
    {
        new(LicenseGuard.ProductPrefix, "界面尺"),
    };

    /// <summary>The entry whose prefix the key starts with, ignoring case; <c>null</c> when none does.</summary>
    public static Entry? Identify(string key)
    {
        return Entries.FirstOrDefault(entry => key.StartsWith(entry.Prefix, StringComparison.OrdinalIgnoreCase));
    }
}
