/*
 * Adds two nullable Servers columns, LastRebootAt as text and RebootIntervalMinutes as integer,
 * each in its own raw SQL statement, so rows that already exist hold NULL in both.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelleZa.Data.Migrations
{
    public class AddServerRebootTracking : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
                ALTER TABLE Servers ADD COLUMN LastRebootAt TEXT NULL;
            ");
            migrationBuilder.Sql(@"
                ALTER TABLE Servers ADD COLUMN RebootIntervalMinutes INTEGER NULL;
            ");
        }

        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
