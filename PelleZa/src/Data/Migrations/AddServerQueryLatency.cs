/*
 * Adds a QueryLatencyMs integer column to Servers through raw SQL, and rows that already exist
 * start at 0.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelleZa.Data.Migrations
{
    public class AddServerQueryLatency : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With no NOT NULL clause, the column accepts nulls, unlike DayZVersionType.
            migrationBuilder.Sql(@"
                ALTER TABLE Servers ADD COLUMN QueryLatencyMs INTEGER DEFAULT 0;
            ");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
