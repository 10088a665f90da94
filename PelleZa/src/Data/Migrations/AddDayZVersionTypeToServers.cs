/*
 * Adds a required integer DayZVersionType column to Servers on upgrade and drops it on downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelleZa.Data.Migrations
{
    public class AddDayZVersionTypeToServers : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows that already exist receive 0, since a non-nullable column needs a value for
            // them.
            migrationBuilder.AddColumn<int>(
                name: "DayZVersionType",
                table: "Servers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DayZVersionType",
                table: "Servers");
        }
    }
}
