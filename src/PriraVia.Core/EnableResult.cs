using System.Text.Json;

namespace PriraVia.Core;

/// <summary>Why an enable request failed.</summary>
public enum EnableResult
{
    /// <summary>Loaded and running.</summary>
    Enabled,

    /// <summary>The license key is missing or invalid.</summary>
    LicenseRequired,

    /// <summary>The extension exists but didn't start.</summary>
    StartFailed,

    /// <summary>No such extension.</summary>
    NotFound,
}
