using System.Text.Json;

namespace PriraVia.Core;

/// <summary>
/// An extension folder's manifest.json, and one entry of the catalogue, which adds Package.
/// </summary>
public sealed record ExtensionManifest
{
    /// <summary>The web defaults (camelCase names, read case-insensitively), like LicenseJson.Options.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";

    /// <summary>Compared with the catalogue's Version to offer updates.</summary>
    public Version? Version { get; init; }

    public bool IsPaid { get; init; }
    public int TrialDays { get; init; }
    public ExtensionPricing? Pricing { get; init; }

    /// <summary>Entry runs as a process for as long as the extension is on.</summary>
    public bool Background { get; init; }

    /// <summary>Entries added to Explorer's file menu while the extension is on; each runs Entry with its Args.</summary>
    public List<ContextMenuEntry>? ContextMenu { get; init; }

    /// <summary>The extension's own window: Entry started with these Args.</summary>
    public ExtensionUi? Ui { get; init; }

    /// <summary>The extension's executable, relative to its folder.</summary>
    public string Entry { get; init; } = "";

    /// <summary>
    /// Catalogue only: where the package, a zip of the extension folder, is downloaded from;
    /// absolute or relative to the catalogue's address.
    /// </summary>
    public string? Package { get; init; }
}

/// <summary>The purchase links and their displayed prices; a missing link hides its button.</summary>
public sealed record ExtensionPricing(
    string? OneTimeUrl,
    string? OneTimePrice,
    string? SubscriptionUrl,
    string? SubscriptionPrice,
    string? PassUrl,
    string? PassPrice);

public sealed record ContextMenuEntry(string Label, string? Args);

public sealed record ExtensionUi(string? Label, string? Args);
