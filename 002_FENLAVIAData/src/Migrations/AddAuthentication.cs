using Microsoft.EntityFrameworkCore.Migrations;

namespace FENLAVIA.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddAuthentication : Migration
    {
        /// <summary>
        /// Reverses this migration's schema additions. Tables are dropped before columns, and
        /// within the tables, dependents go first, so no foreign key still points at a table being
        /// removed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AuditLogs is dropped first, before Users, so any reference it holds to a user row is
            // gone by then.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            // GroupFunctions and UserGroups are dropped before SystemFunctions, Groups and Users
            // because they link those tables.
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

            // Dropping these columns discards their stored values. Running Up again recreates them
            // empty.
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

            // DatabaseClones keeps no edition column here, unlike ImportedDatabases and
            // ServerInstances.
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
