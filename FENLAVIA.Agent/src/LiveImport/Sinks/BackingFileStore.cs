/*
 * Serves exactly one file from a `FileStream` as an SMB file store with a single root directory,
 * for use with SMBLibrary's server. `CreateFile` accepts the empty path as the root and the
 * configured file name in any letter case; every other name is reported as not found. File handles
 * carry no state of their own, so all open handles share one stream. `_sync` serialises every
 * position change, read, write, truncate and length query. Writes and file closes are forwarded to
 * the callbacks supplied by the owner. Metadata, directory listings and volume information are
 * built on each request from the stream length and the construction time.
 */
using System.Collections.Generic;
using SMBLibrary;
using SMBLibrary.Server;
using FileAttributes = SMBLibrary.FileAttributes;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// Most requests other than data I/O are either answered with fixed values or refused with
/// `STATUS_NOT_SUPPORTED`, so clients see a plain disk holding one file.
/// </summary>
internal sealed class BackingFileStore : INTFileStore
{
    /// <summary>
    /// Reported only as the access flags in `FileAllInformation`; no request is checked against it.
    /// </summary>
    private const AccessMask FileAllAccess = (AccessMask)0x001F01FF;

    /// <summary>
    /// Held in normalised form, so `CreateFile` compares like with like and listings show the name
    /// without leading separators.
    /// </summary>
    public string BackingFileName { get; }

    /// <summary>
    /// Nothing in this class disposes the stream, including a file close, so the stream's lifetime
    /// stays with whoever passed it in.
    /// </summary>
    private readonly FileStream _backing;
    /// <summary>
    /// Receives the byte count of each `WriteFile` call.
    /// </summary>
    private readonly Action<int> _onBytesWritten;
    private readonly Action? _onFileClosed;
    /// <summary>
    /// Fixed once per instance and reused as the file, directory and volume creation time, so these
    /// never change between queries.
    /// </summary>
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    /// <summary>
    /// Guards the stream's position and length as well as `_created`, since SMB requests can arrive
    /// on several threads.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Only ever set to true, by the first successful open of the backing name, after which
    /// dispositions treat the file as existing.
    /// </summary>
    private bool _created;

    public BackingFileStore(string backingFileName, FileStream backing, Action<int> onBytesWritten, Action? onFileClosed = null)
    {
        // Normalised here with the same routine `CreateFile` applies to incoming paths, so both
        // sides of the name comparison are in the same form.
        BackingFileName = NormaliseName(backingFileName);
        _backing = backing;
        _onBytesWritten = onBytesWritten;
        _onFileClosed = onFileClosed;
    }

    public NTStatus CreateFile(
        out object handle,
        out FileStatus fileStatus,
        string path,
        AccessMask desiredAccess,
        FileAttributes fileAttributes,
        ShareAccess shareAccess,
        CreateDisposition createDisposition,
        CreateOptions createOptions,
        SecurityContext securityContext)
    {
        // An empty or null path, or one made only of separators such as "\\", normalises to "" and
        // opens the root directory.
        var incoming = NormaliseName(path);

        if (incoming.Length == 0)
        {
            handle = new DirectoryHandle();
            fileStatus = FileStatus.FILE_OPENED;
            return NTStatus.STATUS_SUCCESS;
        }

        // Case-insensitive, matching how Windows clients treat names; any other name fails before
        // the lock is taken.
        if (!string.Equals(incoming, BackingFileName, StringComparison.OrdinalIgnoreCase))
        {
            handle = null;
            fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
            return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
        }

        lock (_sync)
        {
            // Read and updated under the same lock, so two racing creates cannot both see the file
            // as absent.
            var exists = _created;
            // For example, `FILE_OPEN_IF` on the first open gives `FILE_CREATED`, and on later
            // opens gives `FILE_OPENED`.
            fileStatus = createDisposition switch
            {
                CreateDisposition.FILE_CREATE       => exists ? FileStatus.FILE_EXISTS    : FileStatus.FILE_CREATED,
                CreateDisposition.FILE_OPEN         => exists ? FileStatus.FILE_OPENED    : FileStatus.FILE_DOES_NOT_EXIST,
                CreateDisposition.FILE_OPEN_IF      => exists ? FileStatus.FILE_OPENED    : FileStatus.FILE_CREATED,
                CreateDisposition.FILE_OVERWRITE    => exists ? FileStatus.FILE_OVERWRITTEN : FileStatus.FILE_DOES_NOT_EXIST,
                CreateDisposition.FILE_OVERWRITE_IF => exists ? FileStatus.FILE_OVERWRITTEN : FileStatus.FILE_CREATED,
                CreateDisposition.FILE_SUPERSEDE    => FileStatus.FILE_SUPERSEDED,
                _                                   => FileStatus.FILE_OPENED
            };

            // `FILE_OPEN` and `FILE_OVERWRITE` need an existing file, so before the first create
            // they fail and `_created` stays false.
            if (createDisposition == CreateDisposition.FILE_OPEN && !exists)
            {
                handle = null;
                return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
            }

            if (createDisposition == CreateDisposition.FILE_OVERWRITE && !exists)
            {
                handle = null;
                return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
            }

            // These dispositions empty the existing stream in place rather than replacing it, so
            // the same `FileStream` keeps serving later handles.
            if (createDisposition == CreateDisposition.FILE_OVERWRITE_IF ||
                createDisposition == CreateDisposition.FILE_OVERWRITE    ||
                createDisposition == CreateDisposition.FILE_SUPERSEDE)
            {
                _backing.SetLength(0);
            }

            _created = true;
        }

        // A fresh marker object is returned on each open; handles are told apart only by type,
        // never by identity.
        handle = new FileHandle();
        return NTStatus.STATUS_SUCCESS;
    }

    public NTStatus CloseFile(object handle)
    {
        // The root handle has nothing to flush. A file close flushes buffers without a
        // flush-to-disk request, leaves the stream open and reports the close to the sink.
        if (handle is FileHandle)
        {
            lock (_sync) { _backing.Flush(); }
            // Invoked after the lock is released, once for every file-handle close, so a client
            // that opens the file several times triggers it several times.
            _onFileClosed?.Invoke();
        }
        return NTStatus.STATUS_SUCCESS;
    }

    public NTStatus ReadFile(out byte[] data, object handle, long offset, int maxCount)
    {
        if (handle is not FileHandle)
        {
            data = null;
            return NTStatus.STATUS_INVALID_HANDLE;
        }

        lock (_sync)
        {
            // For example, with offset 100, length 150 and `maxCount` 4096, `available` is 50 and
            // 50 bytes are returned.
            var available = _backing.Length - offset;
            if (offset >= _backing.Length)
            {
                data = Array.Empty<byte>();
                return NTStatus.STATUS_END_OF_FILE;
            }

            // The cast to int cannot overflow, because the minimum is never larger than
            // `maxCount`.
            var toRead = (int)Math.Min(maxCount, available);
            var buffer = new byte[toRead];
            _backing.Position = offset;
            var total = 0;
            // Loops because a single `Read` may return fewer bytes than asked; a zero return stops
            // it early.
            while (total < toRead)
            {
                var n = _backing.Read(buffer, total, toRead - total);
                if (n == 0) break;
                total += n;
            }
            // If the stream ended early, only the bytes actually read are copied out, so the
            // caller never sees a zero-padded tail.
            data = total == toRead ? buffer : buffer.AsSpan(0, total).ToArray();
            return NTStatus.STATUS_SUCCESS;
        }
    }

    public NTStatus WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
    {
        if (handle is not FileHandle)
        {
            numberOfBytesWritten = 0;
            return NTStatus.STATUS_INVALID_HANDLE;
        }

        lock (_sync)
        {
            // Seeking and writing under one lock keeps concurrent writes at different offsets from
            // using each other's position.
            _backing.Position = offset;
            _backing.Write(data, 0, data.Length);
        }

        numberOfBytesWritten = data.Length;
        // Called outside the lock with the full request size, so rewriting the same range counts
        // its bytes again.
        _onBytesWritten(data.Length);
        return NTStatus.STATUS_SUCCESS;
    }

    public NTStatus FlushFileBuffers(object handle)
    {
        // Unlike `CloseFile`, this also asks the OS to flush to the disk, and it accepts any
        // handle, including the root.
        lock (_sync) { _backing.Flush(true); }
        return NTStatus.STATUS_SUCCESS;
    }

    public NTStatus GetFileInformation(out FileInformation result, object handle, FileInformationClass informationClass)
    {
        long length;
        bool isDir;
        if (handle is DirectoryHandle)
        {
            length = 0;
            isDir = true;
        }
        else if (handle is FileHandle)
        {
            // The stream length is the only live value; timestamps other than creation are set to
            // the current time on every query.
            lock (_sync) { length = _backing.Length; }
            isDir = false;
        }
        else
        {
            result = null;
            return NTStatus.STATUS_INVALID_HANDLE;
        }

        var attrs = isDir ? FileAttributes.Directory : FileAttributes.Normal;
        result = informationClass switch
        {
            FileInformationClass.FileBasicInformation => new FileBasicInformation
            {
                CreationTime = _createdUtc,
                LastAccessTime = DateTime.UtcNow,
                LastWriteTime = DateTime.UtcNow,
                ChangeTime = DateTime.UtcNow,
                FileAttributes = attrs
            },
            FileInformationClass.FileStandardInformation => new FileStandardInformation
            {
                AllocationSize = length,
                EndOfFile = length,
                NumberOfLinks = 1,
                DeletePending = false,
                Directory = isDir
            },
            FileInformationClass.FileNetworkOpenInformation => new FileNetworkOpenInformation
            {
                CreationTime = _createdUtc,
                LastAccessTime = DateTime.UtcNow,
                LastWriteTime = DateTime.UtcNow,
                ChangeTime = DateTime.UtcNow,
                AllocationSize = length,
                EndOfFile = length,
                FileAttributes = attrs
            },
            FileInformationClass.FileAttributeTagInformation => new FileAttributeTagInformation
            {
                FileAttributes = attrs,
                ReparsePointTag = 0
            },
            FileInformationClass.FileEaInformation => new FileEaInformation { EaSize = 0 },
            FileInformationClass.FileInternalInformation => new FileInternalInformation { IndexNumber = 1 },
            FileInformationClass.FileNameInformation => new FileNameInformation
            {
                FileName = isDir ? "\\" : "\\" + BackingFileName
            },
            FileInformationClass.FileAlternateNameInformation => new FileAlternateNameInformation
            {
                FileName = string.Empty
            },
            FileInformationClass.FilePositionInformation => new FilePositionInformation { CurrentByteOffset = 0 },
            FileInformationClass.FileAllInformation => new FileAllInformation
            {
                BasicInformation = new FileBasicInformation
                {
                    CreationTime = _createdUtc,
                    LastAccessTime = DateTime.UtcNow,
                    LastWriteTime = DateTime.UtcNow,
                    ChangeTime = DateTime.UtcNow,
                    FileAttributes = attrs
                },
                StandardInformation = new FileStandardInformation
                {
                    AllocationSize = length,
                    EndOfFile = length,
                    NumberOfLinks = 1,
                    Directory = isDir
                },
                InternalInformation = new FileInternalInformation { IndexNumber = 1 },
                EaInformation = new FileEaInformation { EaSize = 0 },
                AccessInformation = new FileAccessInformation { AccessFlags = FileAllAccess },
                PositionInformation = new FilePositionInformation { CurrentByteOffset = 0 },
                ModeInformation = new FileModeInformation { FileMode = 0 },
                AlignmentInformation = new FileAlignmentInformation { AlignmentRequirement = 0 },
                NameInformation = new FileNameInformation
                {
                    FileName = isDir ? "\\" : "\\" + BackingFileName
                }
            },
            _ => null
        };
        // Classes not listed in the switch produce null and return `STATUS_INVALID_INFO_CLASS`.
        return result is null ? NTStatus.STATUS_INVALID_INFO_CLASS : NTStatus.STATUS_SUCCESS;
    }

    public NTStatus SetFileInformation(object handle, FileInformation information)
    {
        // Requests on the root handle or an unknown handle are refused before the information type
        // is checked.
        if (handle is not FileHandle) return NTStatus.STATUS_INVALID_HANDLE;

        if (information is FileEndOfFileInformation eof)
        {
            // Truncates or extends the stream to the requested length.
            lock (_sync) { _backing.SetLength(eof.EndOfFile); }
            return NTStatus.STATUS_SUCCESS;
        }
        if (information is FileAllocationInformation)
        {
            // Allocation only reserves space; it never moves the end of file, so a preallocation
            // followed by a smaller write leaves no trailing zeros.
            return NTStatus.STATUS_SUCCESS;
        }
        // Accepted without effect, so a delete disposition leaves the file and its data in place.
        if (information is FileBasicInformation ||
            information is FilePositionInformation ||
            information is FileDispositionInformation)
        {
            return NTStatus.STATUS_SUCCESS;
        }
        // Any other information class, such as a rename, is refused.
        return NTStatus.STATUS_NOT_SUPPORTED;
    }

    public NTStatus GetFileSystemInformation(out FileSystemInformation result, FileSystemInformationClass informationClass)
    {
        // The volume is reported as NTFS on a disk, so clients treat the share as an ordinary
        // drive.
        result = informationClass switch
        {
            FileSystemInformationClass.FileFsVolumeInformation => new FileFsVolumeInformation
            {
                VolumeCreationTime = _createdUtc,
                VolumeSerialNumber = 0x12345678,
                SupportsObjects = false,
                VolumeLabel = "PelleVikSink"
            },
            FileSystemInformationClass.FileFsSizeInformation => new FileFsSizeInformation
            {
                TotalAllocationUnits = (1L << 51) - 1,
                AvailableAllocationUnits = (1L << 51) - 1,
                SectorsPerAllocationUnit = 1,
                BytesPerSector = 4096
            },
            FileSystemInformationClass.FileFsFullSizeInformation => new FileFsFullSizeInformation
            {
                TotalAllocationUnits = (1L << 51) - 1,
                CallerAvailableAllocationUnits = (1L << 51) - 1,
                ActualAvailableAllocationUnits = (1L << 51) - 1,
                SectorsPerAllocationUnit = 1,
                BytesPerSector = 4096
            },
            FileSystemInformationClass.FileFsAttributeInformation => new FileFsAttributeInformation
            {
                FileSystemAttributes = FileSystemAttributes.CasePreservedNames | FileSystemAttributes.UnicodeOnDisk,
                MaximumComponentNameLength = 255,
                FileSystemName = "NTFS"
            },
            FileSystemInformationClass.FileFsDeviceInformation => new FileFsDeviceInformation
            {
                DeviceType = DeviceType.Disk,
                Characteristics = DeviceCharacteristics.IsMounted
            },
            _ => null
        };
        return result is null ? NTStatus.STATUS_INVALID_INFO_CLASS : NTStatus.STATUS_SUCCESS;
    }

    /// <summary>
    /// Volume settings are read-only.
    /// </summary>
    public NTStatus SetFileSystemInformation(FileSystemInformation information) => NTStatus.STATUS_NOT_SUPPORTED;

    public NTStatus QueryDirectory(out List<QueryDirectoryFileInformation> result, object handle, string fileName, FileInformationClass informationClass)
    {
        result = new List<QueryDirectoryFileInformation>();
        // A listing is only possible from the root handle; the list is created first, so the out
        // parameter is never null, even on failure.
        if (handle is not DirectoryHandle) return NTStatus.STATUS_INVALID_HANDLE;

        long length;
        lock (_sync) { length = _backing.Length; }
        // The search pattern in fileName is ignored. Every listing returns only the backing file,
        // as an entry of the class the client asked for.
        QueryDirectoryFileInformation? entry = informationClass switch
        {
            FileInformationClass.FileDirectoryInformation => new FileDirectoryInformation
            {
                CreationTime = _createdUtc, LastAccessTime = DateTime.UtcNow, LastWriteTime = DateTime.UtcNow, ChangeTime = DateTime.UtcNow,
                EndOfFile = length, AllocationSize = length, FileAttributes = FileAttributes.Normal, FileName = BackingFileName
            },
            FileInformationClass.FileFullDirectoryInformation => new FileFullDirectoryInformation
            {
                CreationTime = _createdUtc, LastAccessTime = DateTime.UtcNow, LastWriteTime = DateTime.UtcNow, ChangeTime = DateTime.UtcNow,
                EndOfFile = length, AllocationSize = length, FileAttributes = FileAttributes.Normal, FileName = BackingFileName
            },
            FileInformationClass.FileIdFullDirectoryInformation => new FileIdFullDirectoryInformation
            {
                CreationTime = _createdUtc, LastAccessTime = DateTime.UtcNow, LastWriteTime = DateTime.UtcNow, ChangeTime = DateTime.UtcNow,
                EndOfFile = length, AllocationSize = length, FileAttributes = FileAttributes.Normal, FileId = 1, FileName = BackingFileName
            },
            FileInformationClass.FileBothDirectoryInformation => new FileBothDirectoryInformation
            {
                CreationTime = _createdUtc, LastAccessTime = DateTime.UtcNow, LastWriteTime = DateTime.UtcNow, ChangeTime = DateTime.UtcNow,
                EndOfFile = length, AllocationSize = length, FileAttributes = FileAttributes.Normal, ShortName = string.Empty, FileName = BackingFileName
            },
            FileInformationClass.FileIdBothDirectoryInformation => new FileIdBothDirectoryInformation
            {
                CreationTime = _createdUtc, LastAccessTime = DateTime.UtcNow, LastWriteTime = DateTime.UtcNow, ChangeTime = DateTime.UtcNow,
                EndOfFile = length, AllocationSize = length, FileAttributes = FileAttributes.Normal, ShortName = string.Empty, FileId = 1, FileName = BackingFileName
            },
            FileInformationClass.FileNamesInformation => new FileNamesInformation { FileName = BackingFileName },
            _ => null
        };
        // Classes not listed return STATUS_INVALID_INFO_CLASS with the empty list.
        if (entry is null) return NTStatus.STATUS_INVALID_INFO_CLASS;
        // The length is read under the lock, so the entry matches the file as it stood at that
        // moment.
        result.Add(entry);
        return NTStatus.STATUS_SUCCESS;
    }

    /// <summary>
    /// Byte-range locks are accepted without being recorded, so overlapping locks from different
    /// clients never conflict.
    /// </summary>
    public NTStatus LockFile(object handle, long byteOffset, long length, bool exclusiveLock) => NTStatus.STATUS_SUCCESS;
    public NTStatus UnlockFile(object handle, long byteOffset, long length) => NTStatus.STATUS_SUCCESS;

    public NTStatus GetSecurityInformation(out SecurityDescriptor result, object handle, SecurityInformation securityInformation)
    {
        result = null;
        return NTStatus.STATUS_NOT_SUPPORTED;
    }

    public NTStatus SetSecurityInformation(object handle, SecurityInformation securityInformation, SecurityDescriptor securityDescriptor)
        => NTStatus.STATUS_NOT_SUPPORTED;

    public NTStatus NotifyChange(out object ioRequest, object handle, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
    {
        ioRequest = null;
        return NTStatus.STATUS_NOT_SUPPORTED;
    }

    /// <summary>
    /// Always succeeds; `NotifyChange` never issues a request, so there is nothing to cancel.
    /// </summary>
    public NTStatus Cancel(object ioRequest) => NTStatus.STATUS_SUCCESS;

    public NTStatus DeviceIOControl(object handle, uint ctlCode, byte[] input, out byte[] output, int maxOutputLength)
    {
        output = null;
        return NTStatus.STATUS_NOT_SUPPORTED;
    }

    /// <summary>
    /// For example, "\\backup.bak " becomes "backup.bak", and null becomes "". Leading separators
    /// are trimmed before surrounding whitespace.
    /// </summary>
    private static string NormaliseName(string path)
    {
        var s = (path ?? string.Empty).Replace('\\', '/');
        return s.TrimStart('/').Trim();
    }

    /// <summary>
    /// Empty types used as handle markers; the type alone decides whether a request targets the
    /// file or the root.
    /// </summary>
    private sealed class FileHandle { }
    private sealed class DirectoryHandle { }
}
