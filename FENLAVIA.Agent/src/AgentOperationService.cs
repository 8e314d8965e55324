/*
 * Tracks agent operations in an in-memory dictionary keyed by integer id, and runs named
 * background jobs by passing them to executor services resolved from the DI container.
 * StartBackgroundOperationAsync registers a "queued" entry and returns its id at once. On the
 * thread pool it then marks the entry "in progress", finds the handler by name, and finishes with
 * CompleteOperationAsync or FailOperationAsync. Executors write progress back through
 * UpdateOperationProgressAsync, while callers poll GetOperation or GetAllOperations to read the
 * same shared Operation objects. The handler table is built lazily on the first background run.
 */
using FENLAVIA.Agent.Models;
using FENLAVIA.Agent.Services.Operations;
using FENLAVIA.Utilities;
using System.Collections.Concurrent;
using System.Text.Json;

namespace FENLAVIA.Agent.Services
{
    /// <summary>
    /// Serves both as the operation registry and as the progress reporter, so executors write
    /// progress into the same entries that pollers read.
    /// </summary>
    public class AgentOperationService : IAgentOperationService, IAgentOperationProgressReporter
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<AgentOperationService> _logger;
        /// <summary>
        /// Holds every operation started through this instance; status updates and background tasks
        /// change these entries in place.
        /// </summary>
        private readonly ConcurrentDictionary<int, Operation> _operations = new();
        /// <summary>
        /// Changed only through Interlocked.Increment, so concurrent starts get distinct ids.
        /// </summary>
        private int _nextOperationId = 1;
        /// <summary>
        /// Maps an operation name to a handler that takes the operation id and the raw parameters;
        /// the Lazy wrapper runs BuildOperationHandlers once, on the first lookup.
        /// </summary>
        private readonly Lazy<IReadOnlyDictionary<string, Func<int, object?, Task<object?>>>> _operationHandlers;

        public AgentOperationService(IServiceProvider serviceProvider, ILogger<AgentOperationService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            // Building the table on demand means the GetRequiredService calls wait until a
            // background operation runs.
            _operationHandlers = new Lazy<IReadOnlyDictionary<string, Func<int, object?, Task<object?>>>>(BuildOperationHandlers);
        }

        /// <summary>
        /// Only registers the entry as queued and runs nothing, so a caller that uses it directly
        /// must close the entry itself with CompleteOperationAsync or FailOperationAsync.
        /// </summary>
        public Task<int> StartOperationAsync(string name, object? parameters = null)
        {
            // Interlocked.Increment returns the incremented value, so two concurrent callers never
            // receive the same id.
            var id = Interlocked.Increment(ref _nextOperationId);
            var operation = new Operation
            {
                Id = id,
                Name = name,
                Status = "queued",
                StartedUtc = DateTime.UtcNow,
                Parameters = parameters
            };

            _operations[id] = operation;
            _logger.LogInformation("Operation {OperationId} '{Name}' queued", id, name);
            return Task.FromResult(id);
        }

        /// <summary>
        /// Marks a known operation as succeeded and stores its result; an unknown id is ignored
        /// without error, and the returned task is already complete.
        /// </summary>
        public Task CompleteOperationAsync(int operationId, object? result = null)
        {
            if (_operations.TryGetValue(operationId, out var operation))
            {
                operation.Status = "succeeded";
                operation.CompletedUtc = DateTime.UtcNow;
                operation.Result = result;
                _logger.LogInformation("Operation {OperationId} '{Name}' completed successfully", operationId, operation.Name);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Records the message and optional details on a known operation and ignores unknown ids;
        /// the details, which the background runner fills with the full exception text, are logged
        /// only at debug level and only when non-empty.
        /// </summary>
        public Task FailOperationAsync(int operationId, string errorMessage, string? errorDetails = null)
        {
            if (_operations.TryGetValue(operationId, out var operation))
            {
                operation.Status = "failed";
                operation.CompletedUtc = DateTime.UtcNow;
                operation.ErrorMessage = errorMessage;
                operation.ErrorDetails = errorDetails;
                _logger.LogError("Operation {OperationId} '{Name}' failed: {ErrorMessage}", operationId, operation.Name, errorMessage);
                if (!string.IsNullOrEmpty(errorDetails))
                {
                    _logger.LogDebug("Operation {OperationId} error details: {ErrorDetails}", operationId, errorDetails);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the stored progress snapshot as a whole rather than merging fields; unknown ids
        /// are ignored.
        /// </summary>
        public Task UpdateOperationProgressAsync(int operationId, OperationProgress progress)
        {
            if (_operations.TryGetValue(operationId, out var operation))
            {
                operation.Progress = progress;
                _logger.LogDebug("Operation {OperationId} progress updated: {FilesDiscovered} files, {PercentComplete}% complete", 
                    operationId, progress.FilesDiscovered, progress.PercentComplete);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns as soon as the entry is queued; the caller polls the returned id while the work
        /// continues on the thread pool.
        /// </summary>
        public async Task<int> StartBackgroundOperationAsync(string operationName, object? parameters = null)
        {
            var operationId = await StartOperationAsync(operationName, parameters);
            
            // Run on the thread pool so the caller is not blocked
            _ = Task.Run(async () =>
            {
                // Every exception from the handler is caught here and becomes a "failed" status,
                // including the one thrown for an unknown operation name, so nothing escapes the
                // discarded task.
                try
                {
                    // The entry was added by StartOperationAsync on the caller's thread; this
                    // moves it from queued to in progress before the handler starts.
                    if (_operations.TryGetValue(operationId, out var o))
                    {
                        o.Status = "in progress";
                        _logger.LogInformation("Background operation {OperationId} '{Name}' started", operationId, operationName);
                    }
                    
                    // Execute specific operation types
                    object? result = await ExecuteNamedOperationInBackgroundAsync(operationId, operationName, parameters);
                    
                    // Reached only when the handler returns normally; its return value becomes the
                    // operation's Result.
                    await CompleteOperationAsync(operationId, result);
                }
                catch (Exception ex)
                {
                    // ex.Message becomes the short error, and ex.ToString(), which includes the
                    // stack trace, becomes the details.
                    await FailOperationAsync(operationId, ex.Message, ex.ToString());
                }
            });

            // The id can come back before the Task.Run work has started, so a first poll may still
            // show "queued".
            return operationId;
        }

        public Operation? GetOperation(int operationId)
        {
            _operations.TryGetValue(operationId, out var operation);
            return operation;
        }

        public List<Operation> GetAllOperations()
        {
            // Sorts newest first by start time and copies the entries present at the moment of the
            // call into a new list.
            return _operations.Values.OrderByDescending(o => o.StartedUtc).ToList();
        }

        /// <summary>
        /// An unknown name throws InvalidOperationException here, so the request is accepted and
        /// queued, and the background runner then records it as failed.
        /// </summary>
        private async Task<object?> ExecuteNamedOperationInBackgroundAsync(int operationId, string operationName, object? parameters)
        {
            // Reading Value runs BuildOperationHandlers on first use; under Lazy's default
            // thread-safety mode, an exception thrown while building is cached and rethrown on
            // every later lookup.
            if (!_operationHandlers.Value.TryGetValue(operationName, out Func<int, object?, Task<object?>>? handler))
            {
                throw new InvalidOperationException($"Unknown operation: {operationName}");
            }

            return await handler(operationId, parameters);
        }

        /// <summary>
        /// Resolves each executor once and captures it in the delegates, so all later runs share
        /// those instances, while the "shadow-copy" entry resolves ShadowCopyJobHandler anew on
        /// each run. Method groups whose signature is (int, object?) are passed straight through,
        /// and the lambdas adapt methods that take only the parameters by dropping the id.
        /// </summary>
        private IReadOnlyDictionary<string, Func<int, object?, Task<object?>>> BuildOperationHandlers()
        {
            // If any executor is not registered, GetRequiredService throws and the whole table
            // fails to build, not only the affected names.
            IDiscoveryOperationExecutor discovery = _serviceProvider.GetRequiredService<IDiscoveryOperationExecutor>();
            IScriptOperationExecutor scriptOperations = _serviceProvider.GetRequiredService<IScriptOperationExecutor>();
            ICloneOperationExecutor cloneOperations = _serviceProvider.GetRequiredService<ICloneOperationExecutor>();
            ILiveImportOperationExecutor liveImportOperations = _serviceProvider.GetRequiredService<ILiveImportOperationExecutor>();
            IBackupOperationExecutor backup = _serviceProvider.GetRequiredService<IBackupOperationExecutor>();
            IVirtualDiskOperationExecutor vdisk = _serviceProvider.GetRequiredService<IVirtualDiskOperationExecutor>();

            // Lookup ignores case, so "HELLO" finds "hello", but hyphens and underscores must
            // match exactly: "delete-clone" uses a hyphen while "delete_vhdx" uses an underscore.
            return new Dictionary<string, Func<int, object?, Task<object?>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["hello"] = discovery.ExecuteHelloAsync,
                ["time"] = discovery.ExecuteTimeAsync,
                ["echo"] = discovery.ExecuteEchoAsync,
                ["delay"] = (_, parameters) => discovery.ExecuteDelayAsync(parameters),
                ["discover-sql-instances"] = discovery.DiscoverSqlInstancesAsync,
                ["discover-all-database-instances"] = discovery.DiscoverAllDatabaseInstancesAsync,
                ["discover-database-instances-by-type"] = discovery.DiscoverDatabaseInstancesByTypeAsync,
                ["verify-file-exists"] = discovery.VerifyFileExistsAsync,
                ["list-databases-on-server"] = discovery.ListDatabasesOnServerAsync,
                ["scan-backup-files"] = backup.ExecuteScanBackupFilesAsync,
                ["backup-database-to-folder"] = backup.ExecuteBackupDatabaseToFolderAsync,
                ["restore_database_to_vhdx"] = vdisk.ExecuteRestoreDatabaseToVhdxOperationWithProgressAsync,
                ["mount_vdisk"] = (_, parameters) => vdisk.ExecuteMountVdiskOperationAsync(parameters),
                ["mount_vdisk_and_attach"] = (_, parameters) => vdisk.ExecuteMountVdiskAndAttachDatabaseOperationAsync(parameters),
                ["unmount_vdisk"] = (_, parameters) => vdisk.ExecuteUnmountVdiskOperationAsync(parameters),
                ["dismount_database_image"] = (_, parameters) => vdisk.ExecuteDismountDatabaseImageOperationAsync(parameters),
                ["delete_vhdx"] = (_, parameters) => vdisk.ExecuteDeleteVhdxOperationAsync(parameters),
                ["detach_database"] = (_, parameters) => vdisk.ExecuteDetachDatabaseOperationAsync(parameters),
                ["create_database_clone"] = cloneOperations.ExecuteCreateDatabaseCloneWithProgressAsync,
                ["delete-clone"] = cloneOperations.ExecuteDeleteCloneWithProgressAsync,
                ["fetch_remote_artifact"] = liveImportOperations.ExecuteFetchRemoteArtifactAsync,
                ["execute_sql_script"] = scriptOperations.ExecuteSqlScriptAsync,
                ["apply-data-masking"] = scriptOperations.ApplyDataMaskingAsync,
                ["shadow-copy"] = (opId, parameters) => _serviceProvider.GetRequiredService<ShadowCopyJobHandler>().ExecuteAsync(opId, parameters)
            };
        }

        /// <summary>
        /// Gets a path string from loosely typed parameters in three ways: a plain string comes
        /// back unchanged, a JsonElement is searched for the first listed property, and any other
        /// object is serialized to JSON and searched the same way. Lookup is case-sensitive, so new
        /// { Path = "x" } serializes as {"Path":"x"} and matches "Path" but not "path".
        /// </summary>
        private string ExtractPathFromParameters(object? parameters, params string[] propertyNames)
        {
            // Handle string paths directly
            if (parameters is string directPath)
            {
                return directPath;
            }
            
            // Handle JsonElement objects directly ( covers scenario where parameters is a JsonElement)
            if (parameters is JsonElement jsonElement)
            {
                // Names are tried in the order given, so the earliest name present wins; with
                // names ("path", "filePath") and {"filePath":"a","path":"b"} the result is "b".
                foreach (var propertyName in propertyNames)
                {
                    if (jsonElement.TryGetProperty(propertyName, out var p))
                    {
                        // A JSON null yields null from GetString and becomes an empty string here.
                        return p.GetString() ?? "";
                    }
                }
                
                // If the root element itself is a string
                if (jsonElement.ValueKind == JsonValueKind.String)
                {
                    return jsonElement.GetString() ?? "";
                }
                
                _logger.LogWarning("JsonElement does not contain any of the expected path properties: {Properties}", string.Join(", ", propertyNames));
                // An empty string, not null, tells the caller that no path was found.
                return "";
            }
            
            // Handle other object types through JSON serialization (fallback)
            if (parameters != null)
            {
                // Serializing with default options keeps the .NET property names exactly as
                // written, which the case-sensitive lookup below depends on.
                var paramsJson = JsonSerializer.Serialize(parameters);
                _logger.LogDebug("Extracting path from parameters JSON (fallback path): {ParamJson}", paramsJson);
                
                // A failure while parsing or reading the properties falls back to the object's
                // ToString instead of propagating.
                try
                {
                    using var document = JsonDocument.Parse(paramsJson);
                    var root = document.RootElement;
                    
                    // Try to get each property name in order
                    foreach (var propertyName in propertyNames)
                    {
                        if (root.TryGetProperty(propertyName, out var property))
                        {
                            return property.GetString() ?? "";
                        }
                    }
                    
                    // If none of the expected properties found, fall back to entire parameters as string
                    return parameters.ToString() ?? "";
                }
                catch
                {
                    return parameters.ToString() ?? "";
                }
            }
            
            // Null parameters yield an empty string.
            return "";
        }

        /// <summary>
        /// Works like ExtractPathFromParameters but returns null when nothing matches, and it has
        /// no case for a plain string. A string serializes to a JSON string root, TryGetProperty
        /// throws on a non-object, and the catch leads to the final null.
        /// </summary>
        private string? ExtractPropertyFromParameters(object? parameters, params string[] propertyNames)
        {
            // Handle JsonElement objects directly
            if (parameters is JsonElement jsonElement)
            {
                foreach (var propertyName in propertyNames)
                {
                    if (jsonElement.TryGetProperty(propertyName, out var p))
                    {
                        return p.GetString();
                    }
                }
                // A JsonElement that has none of the listed names returns null without trying the
                // serialization path.
                return null;
            }
            
            // Handle other object types through JSON serialization (fallback)
            if (parameters != null)
            {
                var paramsJson = JsonSerializer.Serialize(parameters);
                try
                {
                    using var document = JsonDocument.Parse(paramsJson);
                    var root = document.RootElement;
                    
                    foreach (var propertyName in propertyNames)
                    {
                        if (root.TryGetProperty(propertyName, out var p))
                        {
                            // In this branch a non-string value makes GetString throw inside the
                            // try, so the error is logged and null is returned.
                            return p.GetString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged only at debug level, and the method then returns null as
                    // if no property had matched.
                    _logger.LogDebug("Error parsing property from parameters: {Error}", ex.Message);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Reads a flag from the first listed property found, and returns defaultValue when the
        /// parameters are null, no name matches, or the value can't be read as a boolean.
        /// </summary>
        private bool ExtractBoolFromParameters(object? parameters, bool defaultValue, params string[] propertyNames)
        {
            if (parameters is JsonElement jsonElement)
            {
                foreach (var propertyName in propertyNames)
                {
                    if (jsonElement.TryGetProperty(propertyName, out var p))
                    {
                        // JSON true and false map directly, and a string counts when bool.TryParse
                        // accepts it, which ignores case, so "TRUE" gives true; "yes", 1 or null
                        // fall back to defaultValue.
                        return p.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.String when bool.TryParse(p.GetString(), out var b) => b,
                            _ => defaultValue
                        };
                    }
                }
                // Once a JsonElement has been searched without a match, the default is returned
                // without trying the serialization path.
                return defaultValue;
            }
            
            if (parameters != null)
            {
                // Other objects take a JSON round trip so the same ValueKind rules apply, for
                // example to an anonymous object with a bool member.
                var json = JsonSerializer.Serialize(parameters);
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    
                    foreach (var propertyName in propertyNames)
                    {
                        if (root.TryGetProperty(propertyName, out var p))
                        {
                            return p.ValueKind switch
                            {
                                JsonValueKind.True => true,
                                JsonValueKind.False => false,
                                JsonValueKind.String when bool.TryParse(p.GetString(), out var b) => b,
                                _ => defaultValue
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A parse failure is logged at debug level and the default is returned.
                    _logger.LogDebug("Error parsing bool from parameters: {Error}", ex.Message);
                }
            }
            
            return defaultValue;
        }

        /// <summary>
        /// Gets the ID of the first in-progress operation as a fallback for progress context
        /// </summary>
        private int GetCurrentOperationId()
        {
            // Find the first in-progress operation
            return _operations.Values
                .Where(op => op.Status == "in progress")
                .FirstOrDefault()?.Id ?? 0;
        }
    }
}
