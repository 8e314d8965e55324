namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// Configuration for the S3-API-compatible sink.  Bind from
/// <c>appsettings.json</c> under <c>LiveImport:Sinks:S3</c>.
/// </summary>
public sealed class S3SinkOptions
{
    /// <summary>
    /// Section path the options bind from; the same path appears in the BYO cert loader's error
    /// messages, so both must change together.
    /// </summary>
    public const string SectionName = "LiveImport:Sinks:S3";

    /// <summary>
    /// When true, the sink loads its TLS identity from
    /// <see cref="CertPath"/> / <see cref="KeyPath"/> (BYO cert).
    /// </summary>
    public bool UseByoCert { get; set; }

    /// <summary>
    /// Path to the PEM-encoded certificate file (the public chain).  Only
    /// consulted when <see cref="UseByoCert"/> is true.
    /// </summary>
    public string? CertPath { get; set; }

    /// <summary>
    /// Path to the matching PEM-encoded private key file.  Only consulted
    /// when <see cref="UseByoCert"/> is true.
    /// </summary>
    public string? KeyPath { get; set; }
}
