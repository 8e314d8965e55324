// Builds AgentDbContext, the management server's data model, on the SQL Server provider and prints
// the script that creates its tables. The connection string is never opened, so no server is needed.
using FENLAVIA.Data;
using Microsoft.EntityFrameworkCore;

var options = new DbContextOptionsBuilder<AgentDbContext>()
    .UseSqlServer("Server=localhost;Database=FENLAVIA;Trusted_Connection=True")
    .Options;
using var context = new AgentDbContext(options);
Console.WriteLine(context.Database.GenerateCreateScript());
