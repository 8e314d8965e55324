using System;
using Microsoft.EntityFrameworkCore;
using FENLAVIA.Data.Models;

namespace FENLAVIA.Data
{
    /// <summary>
    /// Entity Framework Core database context for the Database Tool application.
    /// This context manages all database operations and relationships for database agents.
    /// </summary>
    public class AgentDbContext : DbContext
    {
        /// <summary>
        /// Gets the DbSet for managing Agent entities.
        /// </summary>
        public DbSet<Agent> Agents => Set<Agent>();

        /// <summary>
        /// Gets the DbSet for managing ServerInstance entities.
        /// </summary>
        public DbSet<ServerInstance> ServerInstances => Set<ServerInstance>();

        /// <summary>
        /// Gets the DbSet for managing discovered SQL Server instances (runtime cache, not persisted to history).
        /// </summary>
        public DbSet<DiscoveredSqlServerInstance> DiscoveredSqlServerInstances => Set<DiscoveredSqlServerInstance>();

        /// <summary>
        /// Gets the DbSet for managing Database entities.
        /// </summary>
        public DbSet<Database> Databases => Set<Database>();

        /// <summary>
        /// Gets the DbSet for managing DatabaseImage entities.
        /// </summary>
        public DbSet<DatabaseImage> DatabaseImages => Set<DatabaseImage>();

        /// <summary>
        /// Gets the DbSet for managing DatabaseClone entities.
        /// </summary>
        public DbSet<DatabaseClone> DatabaseClones => Set<DatabaseClone>();

        /// <summary>
        /// Gets the DbSet for tracking database clone reset events.
        /// </summary>
        public DbSet<DatabaseCloneResetEvent> DatabaseCloneResetEvents => Set<DatabaseCloneResetEvent>();

        /// <summary>
        /// Gets the DbSet for storing clone history (permanent record of all deleted clones).
        /// </summary>
        public DbSet<DatabaseCloneHistory> DatabaseCloneHistories => Set<DatabaseCloneHistory>();

        /// <summary>
        /// Gets the DbSet for storing detailed operation logs in the database (must be enabled in Settings).
        /// </summary>
        public DbSet<OperationLog> OperationLogs => Set<OperationLog>();

        /// <summary>
        /// Gets the DbSet for storing GraphQL request/response logs from database agents (must be enabled in Settings).
        /// </summary>
        public DbSet<AgentRequestLog> AgentRequestLogs => Set<AgentRequestLog>();

        /// <summary>
        /// Gets the DbSet for SQL script sets.
        /// </summary>
        public DbSet<SqlScriptSet> SqlScriptSets => Set<SqlScriptSet>();

        /// <summary>
        /// Gets the DbSet for SQL scripts.
        /// </summary>
        public DbSet<SqlScript> SqlScripts => Set<SqlScript>();

        /// <summary>
        /// Gets the DbSet for imported databases (offline VHDX images).
        /// </summary>
        public DbSet<ImportedDatabase> ImportedDatabases => Set<ImportedDatabase>();

        /// <summary>
        /// Gets the DbSet for backup files.
        /// </summary>
        public DbSet<BackupFile> BackupFiles => Set<BackupFile>();

        /// <summary>
        /// Gets the DbSet for agent folders.
        /// </summary>
        public DbSet<AgentFolder> AgentFolders => Set<AgentFolder>();

        /// <summary>
        /// Gets the DbSet for agent folder defaults.
        /// </summary>
        public DbSet<AgentFolderDefault> AgentFolderDefaults => Set<AgentFolderDefault>();

        /// <summary>
        /// Gets the DbSet for folder path presets (common paths shared across agents).
        /// </summary>
        public DbSet<FolderPathPreset> FolderPathPresets => Set<FolderPathPreset>();

        /// <summary>
        /// Gets the DbSet for backup environments (subsets of the backup root for isolation).
        /// </summary>
        public DbSet<BackupEnvironment> BackupEnvironments => Set<BackupEnvironment>();

        /// <summary>
        /// Gets the DbSet for backup folder presets.
        /// </summary>
        public DbSet<BackupFolderPreset> BackupFolderPresets => Set<BackupFolderPreset>();

        /// <summary>
        /// Gets the DbSet for users.
        /// </summary>
        public DbSet<User> Users => Set<User>();

        /// <summary>
        /// Gets the DbSet for groups.
        /// </summary>
        public DbSet<Group> Groups => Set<Group>();

        /// <summary>
        /// Gets the DbSet for user-group associations.
        /// </summary>
        public DbSet<UserGroup> UserGroups => Set<UserGroup>();

        /// <summary>
        /// Gets the DbSet for system functions.
        /// </summary>
        public DbSet<SystemFunction> SystemFunctions => Set<SystemFunction>();

        /// <summary>
        /// Gets the DbSet for group-function associations.
        /// </summary>
        public DbSet<GroupFunction> GroupFunctions => Set<GroupFunction>();

        /// <summary>
        /// Gets the DbSet for audit logs.
        /// </summary>
        public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

        /// <summary>
        /// Gets the DbSet for password reset tokens.
        /// </summary>
        public DbSet<PasswordResetToken> PasswordResetTokens => Set<PasswordResetToken>();

        /// <summary>
        /// Gets the DbSet for dashboard widgets.
        /// </summary>
        public DbSet<Widget> Widgets => Set<Widget>();

        /// <summary>
        /// Gets the DbSet for user widget associations.
        /// </summary>
        public DbSet<UserWidget> UserWidgets => Set<UserWidget>();

        /// <summary>
        /// Gets the DbSet for widget translations.
        /// </summary>
        public DbSet<WidgetTranslation> WidgetTranslations => Set<WidgetTranslation>();

        /// <summary>
        /// Gets the DbSet for licenses.
        /// </summary>
        public DbSet<License> Licenses => Set<License>();

        /// <summary>
        /// Gets the DbSet for license validations.
        /// </summary>
        public DbSet<LicenseValidation> LicenseValidations => Set<LicenseValidation>();

        /// <summary>
        /// Gets the DbSet for license usage snapshots (historical usage tracking).
        /// </summary>
        public DbSet<LicenseUsageSnapshot> LicenseUsageSnapshots => Set<LicenseUsageSnapshot>();

        /// <summary>
        /// Gets the DbSet for production backups.
        /// </summary>
        public DbSet<ProductionBackup> ProductionBackups => Set<ProductionBackup>();

        /// <summary>
        /// Gets the DbSet for backup schedules.
        /// </summary>
        public DbSet<BackupSchedule> BackupSchedules => Set<BackupSchedule>();

        /// <summary>
        /// Gets the DbSet for data masking operation logs.
        /// </summary>
        public DbSet<DataMaskingLog> DataMaskingLogs => Set<DataMaskingLog>();
        /// <summary>
        /// Gets the DbSet for AgentJob entities.
        /// </summary>
        public DbSet<AgentJob> AgentJobs => Set<AgentJob>();

        /// <summary>
        /// Gets the DbSet for AgentEnrollment entities (bootstrap tokens).
        /// </summary>
        public DbSet<AgentEnrollment> AgentEnrollments => Set<AgentEnrollment>();

        /// <summary>
        /// Gets the DbSet for AgentSqlCredential entities (cached SQL login).
        /// </summary>
        public DbSet<AgentSqlCredential> AgentSqlCredentials => Set<AgentSqlCredential>();

        /// <summary>
        /// Gets the DbSet for UserImportFilter entities (per-user import filter settings).
        /// </summary>
        public DbSet<UserImportFilter> UserImportFilters => Set<UserImportFilter>();

        /// <summary>
        /// Gets the DbSet for ShadowCopyJob entities.
        /// </summary>
        public DbSet<ShadowCopyJob> ShadowCopyJobs => Set<ShadowCopyJob>();

        /// <summary>
        /// Gets the DbSet for ShadowCopySchedule entities.
        /// </summary>
        public DbSet<ShadowCopySchedule> ShadowCopySchedules => Set<ShadowCopySchedule>();

        /// <summary>
        /// Gets the DbSet for ShadowCopyAuditLog entities.
        /// </summary>
        public DbSet<ShadowCopyAuditLog> ShadowCopyAuditLogs => Set<ShadowCopyAuditLog>();

        /// <summary>
        /// Initializes a new instance of the AgentDbContext class.
        /// </summary>
        /// <param name="options">The options to be used by the DbContext.</param>
        public AgentDbContext(DbContextOptions<AgentDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// Configures the model relationships and constraints.
        /// </summary>
        /// <param name="modelBuilder">The builder being used to construct the model.</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Agent configuration
            modelBuilder.Entity<Agent>()
                .HasIndex(a => new { a.Address, a.Port })
                .IsUnique();

            // A unique index on SQL Server treats NULL as one value, so without this filter only
            // one agent could lack a thumbprint. The filter text is raw SQL passed straight to the
            // provider.
            modelBuilder.Entity<Agent>()
                .HasIndex(a => a.Thumbprint)
                .IsUnique()
                .HasFilter("Thumbprint IS NOT NULL");

            // AgentEnrollment configuration (issued bootstrap tokens).
            modelBuilder.Entity<AgentEnrollment>()
                .HasIndex(e => e.TokenHash)
                .IsUnique();

            // Lookups by agent plus used time, such as finding an agent's unused tokens where
            // UsedAtUtc is NULL, can seek on this index. The agent column comes first, so queries
            // by UsedAtUtc alone cannot seek on it.
            modelBuilder.Entity<AgentEnrollment>()
                .HasIndex(e => new { e.AgentId, e.UsedAtUtc });

            // The enrollment has no navigation on Agent. Deleting an agent removes every token
            // issued for it, used or not, so a token cannot outlive its agent.
            modelBuilder.Entity<AgentEnrollment>()
                .HasOne(e => e.Agent)
                .WithMany()
                .HasForeignKey(e => e.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // UserImportFilter configuration
            modelBuilder.Entity<UserImportFilter>()
                .HasIndex(f => f.UserId)
                .IsUnique();

            // The unique UserId index limits each user to one filter row, even though the
            // relationship is declared one-to-many with no navigation on User. The row is deleted
            // with the user.
            modelBuilder.Entity<UserImportFilter>()
                .HasOne(f => f.User)
                .WithMany()
                .HasForeignKey(f => f.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            // AgentJob configuration
            modelBuilder.Entity<AgentJob>()
                .HasIndex(j => new { j.AgentId, j.Status });

            // BackupSchedule configuration
            modelBuilder.Entity<BackupSchedule>()
                .HasIndex(s => s.AgentId);

            // This serves ordering or range scans on next run time across all schedules, enabled
            // or not.
            modelBuilder.Entity<BackupSchedule>()
                .HasIndex(s => s.NextRunAtUtc);

            // Enabled comes first so a scan for due schedules seeks to the enabled rows and reads
            // them in NextRunAtUtc order. Swapping the columns would spread enabled and disabled
            // rows across the range.
            modelBuilder.Entity<BackupSchedule>()
                .HasIndex(s => new { s.IsEnabled, s.NextRunAtUtc });

            // AgentJob-Agent relationship
            modelBuilder.Entity<AgentJob>()
                .HasOne(j => j.Agent)
                .WithMany()
                .HasForeignKey(j => j.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // ShadowCopyJob configuration
            modelBuilder.Entity<ShadowCopyJob>()
                .HasIndex(j => new { j.AgentId, j.Status });

            // This supports listing shadow copy jobs by creation time, for example newest first.
            // It does not enforce uniqueness, so equal timestamps are allowed.
            modelBuilder.Entity<ShadowCopyJob>()
                .HasIndex(j => j.CreatedUtc);

            // ShadowCopyJob-Agent relationship
            modelBuilder.Entity<ShadowCopyJob>()
                .HasOne(j => j.Agent)
                .WithMany()
                .HasForeignKey(j => j.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // ShadowCopyJob-ShadowCopySchedule relationship
            modelBuilder.Entity<ShadowCopyJob>()
                .HasOne(j => j.Schedule)
                .WithMany(s => s.Jobs)
                .HasForeignKey(j => j.ShadowCopyScheduleId)
                .OnDelete(DeleteBehavior.NoAction);

            // ShadowCopySchedule configuration
            modelBuilder.Entity<ShadowCopySchedule>()
                .HasIndex(s => s.AgentId);

            // This serves ordering or range scans on next run time across all shadow copy
            // schedules.
            modelBuilder.Entity<ShadowCopySchedule>()
                .HasIndex(s => s.NextRunUtc);

            // Same shape as the backup schedule index: active flag first, then next run time, for
            // finding due shadow copy schedules.
            modelBuilder.Entity<ShadowCopySchedule>()
                .HasIndex(s => new { s.IsActive, s.NextRunUtc });

            // ShadowCopySchedule-Agent relationship
            modelBuilder.Entity<ShadowCopySchedule>()
                .HasOne(s => s.Agent)
                .WithMany()
                .HasForeignKey(s => s.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // DiscoveredSqlServerInstance configuration
            modelBuilder.Entity<DiscoveredSqlServerInstance>()
                .HasIndex(d => new { d.AgentId, d.Host, d.Port, d.InstanceName })
                .IsUnique();

            // AgentSqlCredential configuration. Unique per (AgentId, Host, Port, InstanceName);
            // the index has no filter, so rows with NULL columns take part in uniqueness too.
            modelBuilder.Entity<AgentSqlCredential>()
                .HasIndex(c => new { c.AgentId, c.Host, c.Port, c.InstanceName })
                .IsUnique()
                .HasFilter(null);

            // AgentSqlCredential-Agent relationship
            modelBuilder.Entity<AgentSqlCredential>()
                .HasOne(c => c.Agent)
                .WithMany()
                .HasForeignKey(c => c.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // DiscoveredSqlServerInstance-Agent relationship
            modelBuilder.Entity<DiscoveredSqlServerInstance>()
                .HasOne(d => d.Agent)
                .WithMany()
                .HasForeignKey(d => d.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // ServerInstance configuration
            // Unique per server name, agent and port
            modelBuilder.Entity<ServerInstance>()
                .HasIndex(s => new { s.ServerName, s.AgentId, s.Port })
                .IsUnique()
                .HasFilter(null);

            // Database configuration
            // Each database has a unique identifier at 2 levels: server and database name
            modelBuilder.Entity<Database>()
                .HasIndex(d => new { d.ServerInstanceId, d.DatabaseName })
                .IsUnique();

            // DatabaseImage configuration
            modelBuilder.Entity<DatabaseImage>()
                .HasIndex(i => i.ImagePath)
                .IsUnique();

            // Self-referencing relationship for DatabaseImage (parent/child)
            // Use Restrict to avoid cascade path conflicts
            modelBuilder.Entity<DatabaseImage>()
                .HasOne(i => i.ParentImage)
                .WithMany()
                .HasForeignKey(i => i.ParentImageId)
                .OnDelete(DeleteBehavior.Restrict);

            // DatabaseClone configuration
            modelBuilder.Entity<DatabaseClone>()
                .HasIndex(c => c.CloneDatabaseName);

            // Relationships to remaining tables
            // Use Restrict to avoid cascade path conflicts
            modelBuilder.Entity<DatabaseClone>()
                .HasOne(c => c.SourceImportedDatabase)
                .WithMany()
                .HasForeignKey(c => c.SourceImportedDatabaseId)
                .OnDelete(DeleteBehavior.Restrict);

            // A server instance that is still the target of a clone cannot be deleted. EF Core
            // throws for tracked clones, and the database rejects the delete otherwise. Clones
            // must be removed or retargeted first.
            modelBuilder.Entity<DatabaseClone>()
                .HasOne(c => c.TargetInstance)
                .WithMany()
                .HasForeignKey(c => c.TargetInstanceId)
                .OnDelete(DeleteBehavior.Restrict);

            // Deleting a script set leaves its clones in place with SqlScriptSetId set to NULL, so
            // that column must stay nullable. For tracked clones EF Core clears the value in
            // memory too.
            modelBuilder.Entity<DatabaseClone>()
                .HasOne(c => c.SqlScriptSet)
                .WithMany()
                .HasForeignKey(c => c.SqlScriptSetId)
                .OnDelete(DeleteBehavior.SetNull);

            // DatabaseCloneHistory configuration
            modelBuilder.Entity<DatabaseCloneHistory>()
                .HasIndex(h => h.CloneDatabaseName);

            // Clone history is permanent, so this index keeps range queries by completion time
            // fast as the table grows. It does not enforce uniqueness.
            modelBuilder.Entity<DatabaseCloneHistory>()
                .HasIndex(h => h.CompletedAtUtc);

            // Relationship to source imported database (with SetNull so history survives its deletion)
            modelBuilder.Entity<DatabaseCloneHistory>()
                .HasOne(h => h.SourceImportedDatabase)
                .WithMany()
                .HasForeignKey(h => h.SourceImportedDatabaseId)
                .OnDelete(DeleteBehavior.SetNull);

            // Relationship to SQL script set (if linked, it still exists in history for audit trail)
            modelBuilder.Entity<DatabaseCloneHistory>()
                .HasOne(h => h.SqlScriptSet)
                .WithMany()
                .HasForeignKey(h => h.SqlScriptSetId)
                .OnDelete(DeleteBehavior.SetNull);

            // SqlScriptSet configuration
            modelBuilder.Entity<SqlScriptSet>()
                .HasIndex(s => s.Name)
                .IsUnique()
                .HasFilter("[IsActive] = 1"); // Only enforce uniqueness on active sets

            // Scope is the leading column, so lookups by scope alone, or by scope and owner, can
            // seek. Lookups by owner alone cannot.
            modelBuilder.Entity<SqlScriptSet>()
                .HasIndex(s => new { s.Scope, s.OwnerUserName });

            // SqlScript configuration
            modelBuilder.Entity<SqlScript>()
                .HasIndex(s => new { s.SqlScriptSetId, s.ExecutionOrder })
                .IsUnique();

            // Scripts are deleted with their set. Because (SqlScriptSetId, ExecutionOrder) is
            // unique, swapping the order of two scripts in one save can collide on the index,
            // depending on the order the updates run in. Moving one script to an unused value
            // first avoids this.
            modelBuilder.Entity<SqlScript>()
                .HasOne(s => s.SqlScriptSet)
                .WithMany(ss => ss.Scripts)
                .HasForeignKey(s => s.SqlScriptSetId)
                .OnDelete(DeleteBehavior.Cascade);

            // ImportedDatabase configuration
            modelBuilder.Entity<ImportedDatabase>()
                .HasIndex(i => i.VhdxImagePath)
                .IsUnique();

            // This index is not unique; the same database name may appear in many imported images.
            // Only VhdxImagePath identifies a row.
            modelBuilder.Entity<ImportedDatabase>()
                .HasIndex(i => i.DatabaseName);

            // BackupFile configuration
            modelBuilder.Entity<BackupFile>()
                .HasIndex(b => new { b.FullPath, b.AgentId })
                .IsUnique();

            // AgentId is already the second column of the unique (FullPath, AgentId) index, which
            // cannot serve lookups by agent alone. This separate index covers that case.
            modelBuilder.Entity<BackupFile>()
                .HasIndex(b => b.AgentId);

            // This supports listing backup files by directory. It does not enforce uniqueness.
            modelBuilder.Entity<BackupFile>()
                .HasIndex(b => b.DirectoryPath);
            
            // This supports filtering one agent's backups by database and backup type in that
            // column order. A query that skips DatabaseName can use only the AgentId part.
            modelBuilder.Entity<BackupFile>()
                .HasIndex(b => new { b.AgentId, b.DatabaseName, b.BackupTypeCode });
            
            // Configure decimal properties for LSN values (SQL Server max is decimal(25,0))
            modelBuilder.Entity<BackupFile>()
                .Property(b => b.FirstLsn)
                .HasPrecision(25, 0);
            
            // Same decimal(25,0) as FirstLsn. Values wider than 25 digits cannot be stored.
            modelBuilder.Entity<BackupFile>()
                .Property(b => b.LastLsn)
                .HasPrecision(25, 0);
            
            // Same decimal(25,0) rule as the other LSN columns.
            modelBuilder.Entity<BackupFile>()
                .Property(b => b.CheckpointLsn)
                .HasPrecision(25, 0);
            
            // Same decimal(25,0) rule as the other LSN columns.
            modelBuilder.Entity<BackupFile>()
                .Property(b => b.DatabaseBackupLsn)
                .HasPrecision(25, 0);
            
            // Same decimal(25,0) rule as the other LSN columns.
            modelBuilder.Entity<BackupFile>()
                .Property(b => b.ForkPointLsn)
                .HasPrecision(25, 0);

            // AgentFolder configuration
            modelBuilder.Entity<AgentFolder>()
                .HasIndex(af => new { af.AgentId, af.FolderType, af.Path })
                .IsUnique();

            // An agent's folders are deleted with the agent. This relies on the defaults' folder
            // links being Restrict, so only one cascade path reaches the defaults table.
            modelBuilder.Entity<AgentFolder>()
                .HasOne(af => af.Agent)
                .WithMany(a => a.Folders)
                .HasForeignKey(af => af.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // AgentFolderDefaults configuration
            modelBuilder.Entity<AgentFolderDefault>()
                .HasIndex(afd => afd.AgentId)
                .IsUnique();

            // This is one-to-one with the foreign key on AgentFolderDefault, which is backed by
            // the unique AgentId index above. A second defaults row for the same agent fails on
            // insert. The row is removed with its agent.
            modelBuilder.Entity<AgentFolderDefault>()
                .HasOne(afd => afd.Agent)
                .WithOne(a => a.FolderDefaults)
                .HasForeignKey<AgentFolderDefault>(afd => afd.AgentId)
                .OnDelete(DeleteBehavior.Cascade);

            // Agent deletion already cascades to folders and to defaults. A second cascade from
            // folder to defaults would give SQL Server multiple cascade paths, which it rejects
            // when the table is created. A folder set as any of these four defaults cannot be
            // deleted until the default is cleared.
            modelBuilder.Entity<AgentFolderDefault>()
                .HasOne(afd => afd.DatabaseImagesFolder)
                .WithMany()
                .HasForeignKey(afd => afd.DatabaseImagesFolderId)
                .OnDelete(DeleteBehavior.Restrict);

            // Restrict for the same reason as the images folder. Deleting this folder needs the
            // default cleared first.
            modelBuilder.Entity<AgentFolderDefault>()
                .HasOne(afd => afd.ImageMountpointsFolder)
                .WithMany()
                .HasForeignKey(afd => afd.ImageMountpointsFolderId)
                .OnDelete(DeleteBehavior.Restrict);

            // Restrict for the same reason as the images folder. Deleting this folder needs the
            // default cleared first.
            modelBuilder.Entity<AgentFolderDefault>()
                .HasOne(afd => afd.ClonedVhdxFolder)
                .WithMany()
                .HasForeignKey(afd => afd.ClonedVhdxFolderId)
                .OnDelete(DeleteBehavior.Restrict);

            // Restrict for the same reason as the images folder. Deleting this folder needs the
            // default cleared first.
            modelBuilder.Entity<AgentFolderDefault>()
                .HasOne(afd => afd.CloneMountpointsFolder)
                .WithMany()
                .HasForeignKey(afd => afd.CloneMountpointsFolderId)
                .OnDelete(DeleteBehavior.Restrict);

            // FolderPathPreset configuration
            // Unique index per folder type and path
            modelBuilder.Entity<FolderPathPreset>()
                .HasIndex(p => new { p.FolderType, p.Path })
                .IsUnique()
                .HasFilter(null);

            // BackupEnvironment configuration
            // Index for efficient environment lookup by name
            modelBuilder.Entity<BackupEnvironment>()
                .HasIndex(e => e.Name)
                .IsUnique();

            // BackupFolderPreset configuration
            modelBuilder.Entity<BackupFolderPreset>()
                .HasOne(p => p.BackupEnvironment)
                .WithMany()
                .HasForeignKey(p => p.BackupEnvironmentId)
                .OnDelete(DeleteBehavior.Restrict);
            
            // Index for efficient lookup of presets within a backup environment
            modelBuilder.Entity<BackupFolderPreset>()
                .HasIndex(p => new { p.BackupEnvironmentId, p.SystemName, p.FolderPath })
                .IsUnique();

            // BackupFile-BackupEnvironment relationship
            modelBuilder.Entity<BackupFile>()
                .HasOne(b => b.BackupEnvironment)
                .WithMany()
                .HasForeignKey(b => b.BackupEnvironmentId)
                .OnDelete(DeleteBehavior.SetNull);

            // Deleting a backup environment keeps imported databases and sets their
            // BackupEnvironmentId to NULL. BackupFolderPreset uses Restrict instead, so an
            // environment that still has presets cannot be deleted at all.
            modelBuilder.Entity<ImportedDatabase>()
                .HasOne(i => i.BackupEnvironment)
                .WithMany()
                .HasForeignKey(i => i.BackupEnvironmentId)
                .OnDelete(DeleteBehavior.SetNull);

            // User configuration
            modelBuilder.Entity<User>()
                .HasIndex(u => u.Username)
                .IsUnique();

            // The SQL Server provider adds an IS NOT NULL filter of its own to unique indexes on
            // nullable columns. If Email is nullable, any number of users may have no email, but
            // two equal non-null emails are rejected. Elsewhere, HasFilter(null) turns that
            // automatic filter off.
            modelBuilder.Entity<User>()
                .HasIndex(u => u.Email)
                .IsUnique();

            // Unique external provider identity (e.g., GitHub user ID).
            // Filter restricts uniqueness to rows where the columns are set, so
            // username/password accounts with NULL provider fields are unaffected.
            modelBuilder.Entity<User>()
                .HasIndex(u => new { u.ExternalProvider, u.ExternalProviderId })
                .IsUnique()
                .HasFilter("ExternalProvider IS NOT NULL AND ExternalProviderId IS NOT NULL");

            // Group configuration
            modelBuilder.Entity<Group>()
                .HasIndex(g => g.Name)
                .IsUnique();

            // UserGroup configuration
            // Composite unique index prevents duplicate user-group associations
            modelBuilder.Entity<UserGroup>()
                .HasIndex(ug => new { ug.UserId, ug.GroupId })
                .IsUnique();
            
            // Associations are removed together with their user or group
            modelBuilder.Entity<UserGroup>()
                .HasOne(ug => ug.User)
                .WithMany(u => u.UserGroups)
                .HasForeignKey(ug => ug.UserId)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Deleting a group removes its memberships, but the users themselves stay.
            modelBuilder.Entity<UserGroup>()
                .HasOne(ug => ug.Group)
                .WithMany(g => g.UserGroups)
                .HasForeignKey(ug => ug.GroupId)
                .OnDelete(DeleteBehavior.Cascade);

            // SystemFunction configuration
            modelBuilder.Entity<SystemFunction>()
                .HasIndex(sf => sf.Name)
                .IsUnique();

            // GroupFunction configuration
            // Composite unique index prevents duplicate group-function associations
            modelBuilder.Entity<GroupFunction>()
                .HasIndex(gf => new { gf.GroupId, gf.SystemFunctionId })
                .IsUnique();
            
            // Associations are removed together with their group or function
            modelBuilder.Entity<GroupFunction>()
                .HasOne(gf => gf.Group)
                .WithMany(g => g.GroupFunctions)
                .HasForeignKey(gf => gf.GroupId)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Deleting a system function removes its grants to groups. Deleting a group removes
            // them as well, through the link above.
            modelBuilder.Entity<GroupFunction>()
                .HasOne(gf => gf.SystemFunction)
                .WithMany(sf => sf.GroupFunctions)
                .HasForeignKey(gf => gf.SystemFunctionId)
                .OnDelete(DeleteBehavior.Cascade);

            // AuditLog configuration
            modelBuilder.Entity<AuditLog>()
                .HasIndex(al => al.TimestampUtc);

            // This supports listing audit entries per user. Entries whose user was deleted have a
            // NULL UserId.
            modelBuilder.Entity<AuditLog>()
                .HasIndex(al => al.UserId);

            // Operation comes first, so queries for one operation over a time range can seek.
            // Time-only queries use the TimestampUtc index instead.
            modelBuilder.Entity<AuditLog>()
                .HasIndex(al => new { al.Operation, al.TimestampUtc });

            // AuditLog-User relationship (optional)
            modelBuilder.Entity<AuditLog>()
                .HasOne(al => al.User)
                .WithMany(u => u.AuditLogs)
                .HasForeignKey(al => al.UserId)
                .OnDelete(DeleteBehavior.SetNull);

            // PasswordResetToken configuration
            modelBuilder.Entity<PasswordResetToken>()
                .HasIndex(t => t.TokenHash)
                .IsUnique();

            // This supports finding a user's outstanding tokens, where UsedAtUtc is NULL, with
            // user as the leading column.
            modelBuilder.Entity<PasswordResetToken>()
                .HasIndex(t => new { t.UserId, t.UsedAtUtc });

            // A user's reset tokens are deleted with the user, so no token can point to a missing
            // account.
            modelBuilder.Entity<PasswordResetToken>()
                .HasOne(t => t.User)
                .WithMany()
                .HasForeignKey(t => t.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            // Widget configuration
            modelBuilder.Entity<Widget>()
                .HasIndex(w => w.Name)
                .IsUnique();
            
            // This index is not unique; many widgets may require the same system function. The
            // link is by name, with no foreign key to SystemFunction, so renaming a function does
            // not update widgets.
            modelBuilder.Entity<Widget>()
                .HasIndex(w => w.SystemFunctionName);

            // WidgetTranslation configuration
            modelBuilder.Entity<WidgetTranslation>()
                .HasIndex(wt => new { wt.WidgetId, wt.Culture })
                .IsUnique();
            
            // Translations go with their widget. The unique (WidgetId, Culture) index allows one
            // row per culture.
            modelBuilder.Entity<WidgetTranslation>()
                .HasOne(wt => wt.Widget)
                .WithMany(w => w.Translations)
                .HasForeignKey(wt => wt.WidgetId)
                .OnDelete(DeleteBehavior.Cascade);

            // UserWidget configuration
            modelBuilder.Entity<UserWidget>()
                .HasIndex(uw => new { uw.UserId, uw.WidgetId })
                .IsUnique();
            
            // This index is not unique, so two widgets of one user may share a DisplayOrder. Reads
            // must order by it and break ties themselves.
            modelBuilder.Entity<UserWidget>()
                .HasIndex(uw => new { uw.UserId, uw.DisplayOrder });
            
            // A user's widget layout is deleted with the user.
            modelBuilder.Entity<UserWidget>()
                .HasOne(uw => uw.User)
                .WithMany()
                .HasForeignKey(uw => uw.UserId)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Removing a widget removes it from every user's dashboard.
            modelBuilder.Entity<UserWidget>()
                .HasOne(uw => uw.Widget)
                .WithMany(w => w.UserWidgets)
                .HasForeignKey(uw => uw.WidgetId)
                .OnDelete(DeleteBehavior.Cascade);

            // License configuration
            modelBuilder.Entity<License>()
                .HasIndex(l => l.LicenseKey)
                .IsUnique();
            
            // This index is not unique; several licence rows may carry the same machine
            // fingerprint.
            modelBuilder.Entity<License>()
                .HasIndex(l => l.MachineFingerprint);
            
            // This supports finding licences by expiry time. It does not enforce uniqueness.
            modelBuilder.Entity<License>()
                .HasIndex(l => l.ExpiresAtUtc);
            
            // The active flag comes first so checks for active licences that are expiring or
            // expired seek on active rows only.
            modelBuilder.Entity<License>()
                .HasIndex(l => new { l.IsActive, l.ExpiresAtUtc });

            // LicenseValidation configuration
            modelBuilder.Entity<LicenseValidation>()
                .HasIndex(lv => lv.ValidatedAtUtc);
            
            // This supports reading one licence's validation history in time order. The standalone
            // ValidatedAtUtc index covers queries across all licences.
            modelBuilder.Entity<LicenseValidation>()
                .HasIndex(lv => new { lv.LicenseId, lv.ValidatedAtUtc });
            
            // A licence's validation records are deleted with the licence.
            modelBuilder.Entity<LicenseValidation>()
                .HasOne(lv => lv.License)
                .WithMany(l => l.LicenseValidations)
                .HasForeignKey(lv => lv.LicenseId)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure RowVersion (optimistic concurrency) for relevant entities.
            // SQLite has no native rowversion type, so the column gets an empty default value there;
            // on other providers the database generates the value.
            if (Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                // The provider name is read while the model is built, and EF Core caches the built
                // model per context type by default. A process that opens this context with SQLite
                // and with SQL Server would reuse whichever model was built first. The entities
                // listed in this branch must match the other branch exactly; an entity added to
                // only one gets a concurrency token on one provider and not the other.
                modelBuilder.Entity<DiscoveredSqlServerInstance>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                // SQLite cannot generate this value, so new rows start with the empty default. Any
                // update or delete still compares against the loaded value.
                modelBuilder.Entity<Database>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<DatabaseImage>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<DatabaseClone>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<SqlScriptSet>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<SqlScript>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<ImportedDatabase>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<AgentFolder>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<AgentFolderDefault>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<User>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<Group>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<UserGroup>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<SystemFunction>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<GroupFunction>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<AuditLog>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<Widget>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<UserWidget>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<License>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .HasDefaultValue(Array.Empty<byte>())
                    .ValueGeneratedOnAddOrUpdate();
            }
            else
            {
                // On SQL Server IsRowVersion maps to a rowversion column that the database fills
                // on every insert and update. EF Core adds the loaded value to the WHERE clause of
                // each UPDATE and DELETE. If another writer changed the row first, no row matches
                // and SaveChanges throws DbUpdateConcurrencyException. Callers must reload or
                // merge and retry.
                modelBuilder.Entity<DiscoveredSqlServerInstance>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<Database>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<DatabaseImage>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<DatabaseClone>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<SqlScriptSet>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<SqlScript>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<ImportedDatabase>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<AgentFolder>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<AgentFolderDefault>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<User>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<Group>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<UserGroup>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<SystemFunction>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<GroupFunction>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<AuditLog>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<Widget>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<UserWidget>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();

                modelBuilder.Entity<License>()
                    .Property(p => p.RowVersion)
                    .IsRowVersion()
                    .ValueGeneratedOnAddOrUpdate();
            }
        }
    }
}
