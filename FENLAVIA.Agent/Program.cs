using System.Security.Cryptography.X509Certificates;
using FENLAVIA.Agent.Endpoints;
using FENLAVIA.Agent.Options;
using FENLAVIA.Agent.Services;
using FENLAVIA.Agent.Services.Discovery;
using FENLAVIA.Agent.Services.LiveImport;
using FENLAVIA.Agent.Services.LiveImport.Policy;
using FENLAVIA.Agent.Services.LiveImport.Probe;
using FENLAVIA.Agent.Services.LiveImport.Safety;
using FENLAVIA.Agent.Services.LiveImport.Sinks;
using FENLAVIA.Agent.Services.LiveImport.Tls;
using FENLAVIA.Agent.Services.Operations;
using FENLAVIA.Utilities;
using Microsoft.Extensions.Options;

// Configuration is read from the program's folder, where enrollment writes appsettings.json back.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

var port = builder.Configuration.GetValue("Agent:Port", 5055);
var useHttps = builder.Configuration.GetValue<bool>("Agent:UseHttps");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(port, listen =>
{
    if (useHttps)
    {
        listen.UseHttps(kestrel.ApplicationServices.GetRequiredService<IAgentCertificateProvider>().Certificate);
    }
}));

var services = builder.Services;
services.AddControllers();
services.AddEndpointsApiExplorer();
services.AddSwaggerGen();

// One instance stores operations and receives the executors' progress.
services.AddSingleton<AgentOperationService>();
services.AddSingleton<IAgentOperationService>(sp => sp.GetRequiredService<AgentOperationService>());
services.AddSingleton<IAgentOperationProgressReporter>(sp => sp.GetRequiredService<AgentOperationService>());

// The executors are resolved together from the root provider on the first job.
services.AddSingleton<IDiscoveryOperationExecutor, DiscoveryOperationExecutor>();
services.AddSingleton<IScriptOperationExecutor, ScriptOperationExecutor>();
services.AddSingleton<ICloneOperationExecutor, CloneOperationExecutor>();
services.AddSingleton<ILiveImportOperationExecutor, LiveImportOperationExecutor>();
services.AddSingleton<IBackupOperationExecutor, BackupOperationExecutor>();
services.AddSingleton<IVirtualDiskOperationExecutor, VirtualDiskOperationExecutor>();

services.Configure<DatabaseDiscoveryConfiguration>(builder.Configuration.GetSection(DatabaseDiscoveryConfiguration.SectionName));
services.AddSingleton<IDatabaseDiscoveryService, SqlServerDiscoveryService>();
services.AddSingleton<IDatabaseDiscoveryService, MySqlDiscoveryService>();
services.AddSingleton<IDatabaseDiscoveryService, PostgreSqlDiscoveryService>();
services.AddSingleton<IDatabaseDiscoveryService, OracleDiscoveryService>();
services.AddSingleton<DatabaseDiscoveryManager>();

services.AddSingleton<ISqlBackupHeaderValidator, SqlBackupHeaderValidator>();
services.AddSingleton<ISqlBackupRestoreHeaderService, SqlBackupRestoreHeaderService>();
services.AddSingleton<IPathValidationService, PathValidationService>();

services.AddSingleton<VirtualDiskUtils>();
services.AddSingleton<IVhdxManager, VhdxManager>();
// Each call sets its own server connection on the manager's DatabaseManagement, so it is not shared.
services.AddTransient<ISqlDatabaseManager, SqlDatabaseManager>();

services.AddSingleton<IHostOsService, HostOsService>();
services.AddSingleton<IAgentCapabilityService, AgentCapabilityService>();
services.AddSingleton<VhdxImageService>();
services.AddSingleton<QcowImageService>();
services.AddSingleton<RawImageService>();
services.AddSingleton<ImageFormatServiceFactory>();
services.AddSingleton<IShadowCopyService, ShadowCopyService>();
services.AddSingleton<ShadowCopyJobHandler>();

services.AddSingleton<ILiveImportSafetyGuard, LiveImportSafetyGuard>();
services.AddSingleton<ISqlConnectionFactory, DefaultSqlConnectionFactory>();
services.AddSingleton<ILiveSourceProbeService, LiveSourceProbeService>();
services.AddTransient<ILiveImportOrchestrator, LiveImportOrchestrator>();
// Built directly: through DI the optional bucket list would arrive empty instead of the defaults.
services.AddSingleton(_ => new AdaptiveRetryPolicy());
services.Configure<S3SinkOptions>(builder.Configuration.GetSection(S3SinkOptions.SectionName));
services.AddSingleton<IAgentCertificateAuthority>(sp => AgentCertificateAuthority.CreateOrLoad(
    builder.Configuration["LiveImport:CertificateAuthority:StoragePath"] is { Length: > 0 } caPath ? caPath : Path.Combine(AppContext.BaseDirectory, "ca"),
    builder.Configuration["LiveImport:CertificateAuthority:Password"] ?? string.Empty,
    sp.GetRequiredService<ILogger<AgentCertificateAuthority>>()));

// Enrollment, check-in and the clone-audit request to the management server, once the listener is up.
services.Configure<AgentOptions>(builder.Configuration.GetSection(AgentOptions.SectionName));
services.Configure<ServerOptions>(builder.Configuration.GetSection(ServerOptions.SectionName));
services.AddSingleton<IAgentApiKeyProvider, AgentApiKeyProvider>();
services.AddSingleton<IServerLicenseMonitor, ServerLicenseMonitor>();
services.AddSingleton<ICertificateService, CertificateService>();
if (useHttps)
{
    // One certificate serves TLS and gives the thumbprint enrollment sends. Re-imported from PKCS#12
    // because Windows TLS cannot use the ephemeral key of a freshly made certificate.
    services.AddSingleton<IAgentCertificateProvider>(sp => new AgentCertificateProvider(X509CertificateLoader.LoadPkcs12(
        sp.GetRequiredService<ICertificateService>()
            .GetOrCreateCertificate(sp.GetRequiredService<IOptions<AgentOptions>>().Value.Hostname)
            .Export(X509ContentType.Pkcs12), null)));
}
// Typed clients are transient: the hosted service holds one instance for all three calls.
services.AddHttpClient<IAgentCheckInService, AgentCheckInService>();
services.AddHostedService<AgentCheckInHostedService>();

var app = builder.Build();

app.UseSwagger();
app.UseSwaggerUI();

app.MapStatusEndpoints();
app.MapOperationEndpoints();
app.MapFolderEndpoints();
app.MapLiveImportEndpoints();
app.MapImportArtifactEndpoints();
app.MapSqlDiscoveryEndpoints();
app.MapControllers();

app.Run();

/// <summary>
/// The agent's entry point; public so that tests can host it.
/// </summary>
public partial class Program
{
}
