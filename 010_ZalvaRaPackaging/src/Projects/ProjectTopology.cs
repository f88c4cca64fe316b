namespace ZalvaRa.Packaging.Projects;

using System.Text.Json.Serialization;

/// <summary>
/// The pool section of an owner-level packager project.
/// </summary>
public sealed class ProjectPool
{
    /// <summary>
    /// The document must contain "cidr"; a missing member fails parsing, and the empty default only
    /// covers construction in code.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("cidr")]
    public string Cidr { get; set; } = string.Empty;

    /// <summary>
    /// Start, End and Excluded may be omitted, and null values are left out when writing.
    /// </summary>
    [JsonPropertyName("start")]
    public string? Start { get; set; }

    [JsonPropertyName("end")]
    public string? End { get; set; }

    [JsonPropertyName("excluded")]
    public string? Excluded { get; set; }
}

/// <summary>
/// The router section of an owner-level packager project. All members are
/// required document members.
/// </summary>
public sealed class ProjectRouter
{
    /// <summary>
    /// These defaults apply to instances built in code; when parsing, every router member is
    /// required, so a document never falls back to them.
    /// </summary>
    public const string DefaultInterfaceName = "zalvara";
    public const int DefaultListenPort = 51820;
    public const string DefaultLanList = "LAN";

    [JsonRequired]
    [JsonPropertyName("createInterface")]
    public bool CreateInterface { get; set; }

    [JsonRequired]
    [JsonPropertyName("interfaceName")]
    public string InterfaceName { get; set; } = DefaultInterfaceName;

    /// <summary>
    /// Strict number handling means the port must be a JSON number, so "51820" as a string is
    /// rejected.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("listenPort")]
    public int ListenPort { get; set; } = DefaultListenPort;

    [JsonRequired]
    [JsonPropertyName("routerAddress")]
    public string RouterAddress { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("lanList")]
    public string LanList { get; set; } = DefaultLanList;
}
