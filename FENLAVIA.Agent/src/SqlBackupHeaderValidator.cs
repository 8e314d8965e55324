using System.IO;
using System.Text;

namespace FENLAVIA.Agent.Services {
/// <summary>
    /// Information extracted from a SQL Server backup file header via RESTORE HEADERONLY.
    /// </summary>
    public class BackupHeaderInfo {
        /// <summary>
        /// SQL Server version that created the backup (formatted as "Major.Minor.Build").
        /// </summary>
        public string? SqlServerVersion { get; set; }
        /// <summary>
        /// Database name contained in the backup.
        /// </summary>
        public string? DatabaseName { get; set; }
        /// <summary>
        /// Date/time when the backup was created (in UTC, if available).
        /// </summary>
        public DateTime? BackupDate { get; set; }
        /// <summary>
        /// Type of backup (Database, Log, Differential, etc.).
        /// </summary>
        public string? BackupType { get; set; }
        /// <summary>
        /// Type code of backup (1=Database, 2=Log, 4=File, 5=Differential).
        /// </summary>
        public int? BackupTypeCode { get; set; }
        /// <summary>
        /// Backup start date/time (in UTC).
        /// </summary>
        public DateTime? BackupStartDateUtc { get; set; }
        /// <summary>
        /// Backup finish date/time (in UTC).
        /// </summary>
        public DateTime? BackupFinishDateUtc { get; set; }
        /// <summary>
        /// First log sequence number (LSN) of the backup.
        /// </summary>
        public decimal? FirstLsn { get; set; }
        /// <summary>
        /// Last log sequence number (LSN) of the backup.
        /// </summary>
        public decimal? LastLsn { get; set; }
        /// <summary>
        /// Checkpoint log sequence number (LSN) of the backup.
        /// </summary>
        public decimal? CheckpointLsn { get; set; }
        /// <summary>
        /// Database backup log sequence number (LSN) of the backup.
        /// </summary>
        public decimal? DatabaseBackupLsn { get; set; }
        /// <summary>
        /// Fork point log sequence number (LSN) of the backup.
        /// </summary>
        public decimal? ForkPointLsn { get; set; }
        /// <summary>
        /// Recovery fork ID (GUID as string).
        /// </summary>
        public string? RecoveryForkId { get; set; }
        /// <summary>
        /// Whether the header information was successfully extracted.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// Total space required to restore the database (sum of all file sizes), in bytes.
        /// </summary>
        public long? RequiredSpaceBytes { get; set; }
    }
/// <summary>
    /// Validator for SQL Server backup files.
    /// Validates backup file format by checking SQL Server backup signatures in the file header.
    ///
    /// SQL Server backup files have a specific format and signature that can be validated
    /// by examining the file header. This validator performs basic file format validation
    /// to ensure uploaded files are legitimate SQL Server backup files.
    /// </summary>
    public class SqlBackupHeaderValidator : ISqlBackupHeaderValidator {
        private readonly ILogger<SqlBackupHeaderValidator> _logger;
        // SQL Server backup file signature
        // SQL Server backup files (BAK) are created using VDI (Virtual Device Interface)
        // The TAPE format signature appears at the start of the file header
        private static readonly byte[] SQL_BACKUP_SIGNATURE = Encoding.ASCII.GetBytes("TAPE");
        // SQL Server backup file header size (typically 512 bytes, but can vary)
        private const int HEADER_SIZE = 512;
        // Offset in file where magic number is located (file types are at start of file)
        private const int SIGNATURE_OFFSET = 0;
        public SqlBackupHeaderValidator(ILogger<SqlBackupHeaderValidator> logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Validates whether the specified file path points to a valid SQL Server backup file.
        /// Checks the file header for SQL Server backup signatures.
        /// </summary>
        /// <param name="filePath">Path to the file to validate</param>
        /// <returns>True if the file appears to be a valid SQL Server backup; otherwise false</returns>
        public bool IsValidSqlServerBackup(string filePath) {
            // Null, empty and whitespace-only paths are rejected before any file system call, so
            // File.Exists and FileInfo never see them.
            if (string.IsNullOrWhiteSpace(filePath)) {
                _logger.LogWarning("File path is null or empty");
                return false;
            }
            try {
                if (!File.Exists(filePath)) {
                    _logger.LogWarning("File does not exist: {FilePath}", filePath);
                    return false;
                }
                var fileInfo = new FileInfo(filePath);
                // A file shorter than HEADER_SIZE is refused before it is opened, so the later
                // checks can assume a full 512-byte buffer.
                if (fileInfo.Length < HEADER_SIZE) {
                    _logger.LogDebug("File too small to be a SQL Server backup: {FilePath} ({Size} bytes)", filePath, fileInfo.Length);
                    return false;
                }
                // Read the file header
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fileStream);
                // ReadBytes returns fewer bytes than asked when the stream ends early, for example
                // if the file shrank after the length check, so the length is checked again below.
                var headerBytes = reader.ReadBytes(HEADER_SIZE);
                if (headerBytes.Length < HEADER_SIZE) {
                    _logger.LogDebug("Could not read full header from file: {FilePath}", filePath);
                    return false;
                }
                // Check for SQL Server backup signature
                if (!CheckSignature(headerBytes)) {
                    _logger.LogDebug("File does not have SQL Server backup signature: {FilePath}", filePath);
                    return false;
                }
                // Perform additional validation on header structure
                if (!ValidateBackupHeader(headerBytes)) {
                    _logger.LogDebug("File header structure does not match SQL Server backup format: {FilePath}", filePath);
                    return false;
                }
                _logger.LogDebug("File validated as SQL Server backup: {FilePath}", filePath);
                return true;
            }
            catch (UnauthorizedAccessException ex) {
                _logger.LogWarning("Access denied while validating backup file {FilePath}: {Error}",
                    filePath, ex.Message);
                return false;
            }
            catch (IOException ex) {
                _logger.LogWarning("IO error while validating backup file {FilePath}: {Error}",
                    filePath, ex.Message);
                return false;
            }
            catch (Exception ex) {
                _logger.LogWarning("Unexpected error while validating backup file {FilePath}: {Error}",
                    filePath, ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Extracts header information from a SQL Server backup file using direct file header parsing.
        /// Use SqlBackupRestoreHeaderService for full RESTORE HEADERONLY parsing including required space calculation.
        /// </summary>
        /// <param name="filePath">Path to the backup file</param>
        /// <returns>BackupHeaderInfo if file is valid; null if file is invalid or cannot be read</returns>
        public BackupHeaderInfo? GetBackupHeaderInfo(string filePath) {
            // The same preconditions as IsValidSqlServerBackup apply here, but every rejection
            // returns null instead of false.
            if (string.IsNullOrWhiteSpace(filePath)) {
                _logger.LogWarning("File path is null or empty");
                return null;
            }
            try {
                if (!File.Exists(filePath)) {
                    _logger.LogWarning("File does not exist: {FilePath}", filePath);
                    return null;
                }
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length < HEADER_SIZE) {
                    _logger.LogDebug("File too small to be a SQL Server backup: {FilePath} ({Size} bytes)", filePath, fileInfo.Length);
                    return null;
                }
                // Read the file header
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fileStream);
                var headerBytes = reader.ReadBytes(HEADER_SIZE);
                if (headerBytes.Length < HEADER_SIZE) {
                    _logger.LogDebug("Could not read full header from file: {FilePath}", filePath);
                    return null;
                }
                // Check for SQL Server backup signature
                if (!CheckSignature(headerBytes) || !ValidateBackupHeader(headerBytes)) {
                    _logger.LogDebug("File is not a valid SQL Server backup: {FilePath}", filePath);
                    return null;
                }
                // Extract basic information from header
                var info = new BackupHeaderInfo {
                    IsValid = true
                };
                // Try to extract database name from header
                // The database name is typically stored in the header, but exact location may vary
                if (headerBytes.Length >= 134) {
                    try {
                        // This is a best-effort extraction - actual location may vary by backup type
                        var startOffset = 132; // Common starting point for database name
                        var nameLength = Math.Min(256, headerBytes.Length - startOffset);
                        var nameBytes = new byte[nameLength];
                        Array.Copy(headerBytes, startOffset, nameBytes, 0, nameLength);
                        // Database names are typically null-terminated strings
                        var nullIndex = 0;
                        // The scan moves in 2-byte steps and stops at the first pair of zero
                        // bytes, which is a UTF-16 null character. If no terminator is found it
                        // stops at 256, the end of the buffer.
                        while (nullIndex + 1 < nameBytes.Length && (nameBytes[nullIndex] != 0 || nameBytes[nullIndex + 1] != 0)) {
                            nullIndex += 2;
                        }
                        // nullIndex is 0 only when the first character is already a null. In that
                        // case the whole buffer is decoded and trimmed, and a name is kept only if
                        // something other than nulls is left.
                        if (nullIndex > 0) {
                            // Extract Unicode string
                            info.DatabaseName = Encoding.Unicode.GetString(nameBytes, 0, nullIndex);
                        }
                        else {
                            // Decode the whole buffer and trim trailing nulls
                            var str = Encoding.Unicode.GetString(nameBytes).TrimEnd('\0');
                            if (!string.IsNullOrEmpty(str)) {
                                info.DatabaseName = str;
                            }
                        }
                    }
                    catch (Exception ex) {
                        _logger.LogDebug("Could not extract database name from backup header: {Error}", ex.Message);
                        // If decoding throws, the name becomes the literal "Unknown" rather than
                        // null, so callers cannot tell a failed decode from a database of that
                        // name.
                        info.DatabaseName = "Unknown";
                    }
                }
                // IsValid is true even when DatabaseName is null. All other fields stay null
                // because this path only reads the raw header.
                return info;
            }
            catch (Exception ex) {
                _logger.LogWarning("Error extracting backup header info from {FilePath}: {Error}",
                    filePath, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Checks if the file header contains SQL Server backup signature.
        /// SQL Server backup files (BAK) are created using VDI (Virtual Device Interface).
        /// The TAPE format signature appears at the start of the file header.
        /// </summary>
        /// <param name="headerBytes">First 512 bytes of the file</param>
        /// <returns>True if signature matches</returns>
        private bool CheckSignature(byte[] headerBytes) {
            // A buffer shorter than the signature is rejected here, which keeps the indexed loop
            // below within bounds.
            if (headerBytes.Length < SQL_BACKUP_SIGNATURE.Length) {
                return false;
            }
            // Check if TAPE signature matches at the beginning of the file
            // SQL Server backup files created via VDI use TAPE format
            for (int i = 0; i < SQL_BACKUP_SIGNATURE.Length; i++) {
                // The comparison is exact and case-sensitive on the first four ASCII bytes,
                // starting at offset 0.
                if (headerBytes[i] != SQL_BACKUP_SIGNATURE[i]) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Validates the backup header structure.
        /// This performs basic validation of SQL Server backup header format.
        /// Note: Full BAK header validation is complex.
        /// </summary>
        /// <param name="headerBytes">First 512 bytes of the file</param>
        /// <returns>True if header structure appears valid</returns>
        private bool ValidateBackupHeader(byte[] headerBytes) {
            try {
                // Check if header is not all zeros (would indicate corrupted or empty file)
                // TAPE format files have metadata after the signature, so header won't be all zeros
                if (headerBytes.Length >= 20) {
                    var allZeros = true;
                    // Check bytes after TAPE signature (offset 16-19 typically contains metadata)
                    for (int i = 16; i < 20; i++) {
                        if (headerBytes[i] != 0) {
                            allZeros = false;
                            break;
                        }
                    }
                    if (allZeros) {
                        _logger.LogDebug("Header contains suspicious zero pattern");
                        // Don't fail here, zeros might be in reserved areas
                    }
                }
                // The only path to false is an exception, so in practice the signature alone
                // decides whether a file passes.
                return true;
            }
            catch (Exception ex) {
                _logger.LogDebug("Error during header structure validation: {Error}", ex.Message);
                return false;
            }
        }
    }
}
