/*
 * Lists the database engines the model can name, each with a display label.
 */
namespace FENLAVIA.Data.Models;

public enum DatabaseType
{
    /// <summary>
    /// No member has an explicit number, so SqlServer is 0 and SQLite is 4, and reordering them
    /// changes those values.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Display(Name = "SQL Server")]
    SqlServer,

    [System.ComponentModel.DataAnnotations.Display(Name = "Oracle")]
    Oracle,
    [System.ComponentModel.DataAnnotations.Display(Name = "MySQL")]
    MySQL,
    [System.ComponentModel.DataAnnotations.Display(Name = "PostgreSQL")]
    PostgreSQL,
    [System.ComponentModel.DataAnnotations.Display(Name = "SQLite")]
    SQLite
}
