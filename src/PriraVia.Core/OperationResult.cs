namespace PriraVia.Core;

/// <summary>How an install, update or uninstall went; Message tells the user why when Ok is false.</summary>
public sealed record OperationResult(bool Ok, string Message = "");
