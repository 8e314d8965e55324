/*
 * Extends the schema in two steps, as an Entity Framework Core migration. Up first adds nullable
 * descriptive columns and one required DatabaseType column to the existing ServerInstances,
 * ImportedDatabases and DatabaseClones tables. It then creates users, groups and functions, joins
 * them many-to-many through UserGroups and GroupFunctions, adds an AuditLogs table, and finally
 * creates the indexes. Each of the six new tables has an identity Id key and a RowVersion column.
 * Down undoes Up in reverse dependency order: dependent tables first, then the tables they point
 * to, then the added columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace FENLAVIA.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddAuthentication : Migration
    {
        /// <summary>
        /// Adds the database type and version columns, then creates the user, group, function and
        /// audit tables with their keys and indexes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so existing ServerInstances rows get NULL
            // and no backfill is needed. The other nvarchar(max) columns added here work the same
            // way.
            migrationBuilder.AddColumn<string>(
                name: "ConnectionStringTemplate",
                table: "ServerInstances",
                type: "nvarchar(max)",
                nullable: true);

            // Existing rows get 0, which is DatabaseType.SqlServer.
            migrationBuilder.AddColumn<int>(
                name: "DatabaseType",
                table: "ServerInstances",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "Edition",
                table: "ServerInstances",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InstanceProperties",
                table: "ServerInstances",
                type: "nvarchar(max)",
                nullable: true);

            // Port is a nullable int, so existing rows hold NULL rather than 0, which keeps "no
            // port set" apart from a real value.
            migrationBuilder.AddColumn<int>(
                name: "Port",
                table: "ServerInstances",
                type: "int",
                nullable: true);

            // These four nullable columns describe the source of each ImportedDatabases row. All
            // existing rows start with NULL in each of them.
            migrationBuilder.AddColumn<string>(
                name: "SourceDatabaseEdition",
                table: "ImportedDatabases",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceDatabaseType",
                table: "ImportedDatabases",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceDatabaseVersion",
                table: "ImportedDatabases",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceProperties",
                table: "ImportedDatabases",
                type: "nvarchar(max)",
                nullable: true);

            // DatabaseClones gets paired source and target columns for type and version, all
            // nullable.
            migrationBuilder.AddColumn<string>(
                name: "SourceDatabaseType",
                table: "DatabaseClones",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceDatabaseVersion",
                table: "DatabaseClones",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetDatabaseType",
                table: "DatabaseClones",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetDatabaseVersion",
                table: "DatabaseClones",
                type: "nvarchar(max)",
                nullable: true);

            // The identity annotation "1, 1" means seed 1 and step 1, so the first inserted user
            // gets Id 1 and the next gets 2. SQL Server writes a new rowversion value on every
            // insert and update, which shows whether a row changed since it was read.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Username = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    Email = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ExternalProvider = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ExternalProviderId = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Name is required and limited to 200 characters. Its uniqueness comes from
            // IX_Groups_Name further down, not from this table definition.
            migrationBuilder.CreateTable(
                name: "Groups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Groups", x => x.Id);
                });

            // Has the same shape as Groups: an identity key, a required name of up to 200
            // characters and a rowversion.
            migrationBuilder.CreateTable(
                name: "SystemFunctions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemFunctions", x => x.Id);
                });

            // The link tables and AuditLogs are created after the tables they reference.
            migrationBuilder.CreateTable(
                name: "UserGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    GroupId = table.Column<int>(type: "int", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The key is a surrogate Id rather than the user/group pair.
                    // IX_UserGroups_UserId_GroupId enforces the pair instead, so adding the same
                    // membership twice fails at that index.
                    table.PrimaryKey("PK_UserGroups", x => x.Id);
                    // Deleting a group also deletes every membership row that points to it.
                    table.ForeignKey(
                        name: "FK_UserGroups_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user also deletes every membership row for that user.
                    table.ForeignKey(
                        name: "FK_UserGroups_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links groups to system functions, following the same pattern as UserGroups: a
            // surrogate key plus a unique pair index added below.
            migrationBuilder.CreateTable(
                name: "GroupFunctions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GroupId = table.Column<int>(type: "int", nullable: false),
                    SystemFunctionId = table.Column<int>(type: "int", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupFunctions", x => x.Id);
                    // Deleting a group removes its function grants along with it.
                    table.ForeignKey(
                        name: "FK_GroupFunctions_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a system function removes every grant of it to any group.
                    table.ForeignKey(
                        name: "FK_GroupFunctions_SystemFunctions_SystemFunctionId",
                        column: x => x.SystemFunctionId,
                        principalTable: "SystemFunctions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserId is nullable so an entry can have no user. The SetNull rule below also depends
            // on this.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TimestampUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    Operation = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                    // Deleting a user keeps that user's audit rows and sets their UserId to NULL,
                    // so the log history outlives the account.
                    table.ForeignKey(
                        name: "FK_AuditLogs_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Each username may occur only once. Whether "Bob" and "bob" count as the same depends
            // on the column's collation.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);

            // SQL Server lets a plain unique index hold only one NULL. The filter leaves NULL
            // emails out of the index, so any number of users can have no email while non-null
            // emails stay unique.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Email",
                table: "Users",
                column: "Email",
                unique: true,
                filter: "[Email] IS NOT NULL");

            // The pair must be unique only when both parts are set. For example, two users with
            // NULL provider and id, or with a provider but NULL id, do not collide.
            migrationBuilder.CreateIndex(
                name: "IX_Users_ExternalProvider_ExternalProviderId",
                table: "Users",
                columns: new[] { "ExternalProvider", "ExternalProviderId" },
                unique: true,
                filter: "ExternalProvider IS NOT NULL AND ExternalProviderId IS NOT NULL");

            // Group names are unique across the table.
            migrationBuilder.CreateIndex(
                name: "IX_Groups_Name",
                table: "Groups",
                column: "Name",
                unique: true);

            // System function names are unique across the table.
            migrationBuilder.CreateIndex(
                name: "IX_SystemFunctions_Name",
                table: "SystemFunctions",
                column: "Name",
                unique: true);

            // The unique pair index below starts with UserId, so it cannot serve lookups by
            // GroupId alone. This index covers those lookups, such as listing a group's members or
            // finding rows to cascade when a group is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_UserGroups_GroupId",
                table: "UserGroups",
                column: "GroupId");

            // Enforces one membership row per user and group. Because it starts with UserId, it
            // also serves lookups by user.
            migrationBuilder.CreateIndex(
                name: "IX_UserGroups_UserId_GroupId",
                table: "UserGroups",
                columns: new[] { "UserId", "GroupId" },
                unique: true);

            // Allows one grant per group and function pair. Because it starts with GroupId, it
            // also serves "functions of a group" lookups.
            migrationBuilder.CreateIndex(
                name: "IX_GroupFunctions_GroupId_SystemFunctionId",
                table: "GroupFunctions",
                columns: new[] { "GroupId", "SystemFunctionId" },
                unique: true);

            // Serves lookups by function alone, which the pair index above cannot serve, including
            // cascades when a function is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_GroupFunctions_SystemFunctionId",
                table: "GroupFunctions",
                column: "SystemFunctionId");

            // Because Operation comes first, this index serves queries for one operation over a
            // time range.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_Operation_TimestampUtc",
                table: "AuditLogs",
                columns: new[] { "Operation", "TimestampUtc" });

            // Serves time-range queries that do not filter by operation.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_TimestampUtc",
                table: "AuditLogs",
                column: "TimestampUtc");

            // Serves lookups by user, and the SetNull update when a user is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_UserId",
                table: "AuditLogs",
                column: "UserId");
        }

        /// <summary>
        /// Tables that hold foreign keys are dropped before the tables they reference, because SQL
        /// Server refuses to drop a table that is still referenced.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "GroupFunctions");

            migrationBuilder.DropTable(
                name: "UserGroups");

            migrationBuilder.DropTable(
                name: "SystemFunctions");

            migrationBuilder.DropTable(
                name: "Groups");

            migrationBuilder.DropTable(
                name: "Users");

            // Columns are dropped after the tables, and any values stored in them are lost.
            // Running Up again gives every ServerInstances row DatabaseType 0.
            migrationBuilder.DropColumn(
                name: "ConnectionStringTemplate",
                table: "ServerInstances");

            migrationBuilder.DropColumn(
                name: "DatabaseType",
                table: "ServerInstances");

            migrationBuilder.DropColumn(
                name: "Edition",
                table: "ServerInstances");

            migrationBuilder.DropColumn(
                name: "InstanceProperties",
                table: "ServerInstances");

            migrationBuilder.DropColumn(
                name: "Port",
                table: "ServerInstances");

            // Dropping these removes the source details recorded for each imported database.
            migrationBuilder.DropColumn(
                name: "SourceDatabaseEdition",
                table: "ImportedDatabases");

            migrationBuilder.DropColumn(
                name: "SourceDatabaseType",
                table: "ImportedDatabases");

            migrationBuilder.DropColumn(
                name: "SourceDatabaseVersion",
                table: "ImportedDatabases");

            migrationBuilder.DropColumn(
                name: "SourceProperties",
                table: "ImportedDatabases");

            // Dropping these removes the source and target type and version recorded for each
            // clone.
            migrationBuilder.DropColumn(
                name: "SourceDatabaseType",
                table: "DatabaseClones");

            migrationBuilder.DropColumn(
                name: "SourceDatabaseVersion",
                table: "DatabaseClones");

            migrationBuilder.DropColumn(
                name: "TargetDatabaseType",
                table: "DatabaseClones");

            migrationBuilder.DropColumn(
                name: "TargetDatabaseVersion",
                table: "DatabaseClones");
        }
    }
}
