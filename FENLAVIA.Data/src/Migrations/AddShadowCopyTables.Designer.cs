using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using FENLAVIA.Data;

#nullable disable

namespace FENLAVIA.Data.Migrations
{
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260522103218_AddShadowCopyTables")]
    public partial class AddShadowCopyTables : Migration
    {
    }
}
