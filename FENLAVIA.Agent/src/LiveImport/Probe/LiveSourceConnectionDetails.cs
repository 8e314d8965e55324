/*
 * Holds the browser-supplied live SQL source settings; its custom member printing makes ToString
 * show every field but mask the password.
 */
using System.Text;

namespace FENLAVIA.Agent.Services.LiveImport.Probe;

/// <summary>
/// Description of the live SQL source as the browser provided it.
/// </summary>
public sealed record LiveSourceConnectionDetails(string Server, int Port, string DatabaseName, LiveSourceAuthMode AuthMode, string Username, string Password)
{
    /// <summary>
    /// The record's ToString calls this; returning true tells it members were written, so it adds a
    /// space before the closing brace.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Server = ");
        builder.Append(Server);
        builder.Append(", Port = ");
        builder.Append(Port.ToString());
        builder.Append(", DatabaseName = ");
        builder.Append(DatabaseName);
        builder.Append(", AuthMode = ");
        builder.Append(AuthMode.ToString());
        builder.Append(", Username = ");
        builder.Append(Username);
        builder.Append(", Password = ");
        // A null password prints nothing; any other value, even empty, prints as three asterisks,
        // hiding length and content.
        builder.Append(Password is null ? null : "***");
        return true;
    }
}
