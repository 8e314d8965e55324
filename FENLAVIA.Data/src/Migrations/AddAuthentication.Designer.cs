using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using FENLAVIA.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace FENLAVIA.Data.Migrations
{
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260410120000_AddAuthentication")]
    public partial class AddAuthentication : Migration
    {
        /// <summary>
        /// EF Core instantiates migrations by reflection, so this parameterless public constructor
        /// must stay available.
        /// </summary>
        public AddAuthentication()
        {
        }
    }
}
