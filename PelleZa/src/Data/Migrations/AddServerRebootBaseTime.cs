/*
 * Adds a nullable text column RebootBaseTimeLocal to Servers using raw SQL, which leaves it NULL
 * for every row that already exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelleZa.Data.Migrations
{
    public class AddServerRebootBaseTime : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
                ALTER TABLE Servers ADD COLUMN RebootBaseTimeLocal TEXT NULL;
            ");
        }

        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
