/*
 * EF Core migration that adds two columns to both the Servers and ServerGroups tables, a nullable
 * integer and a non-null flag, and drops them again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelleZa.Data.Migrations
{
    /// <summary>
    /// Adds mod fix behavior settings to Servers and ServerGroups tables.
    /// </summary>
    public class AddModFixBehaviorSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows that already exist get NULL here.
            migrationBuilder.AddColumn<int?>(
                name: "FixModsBehaviorOverride",
                table: "Servers",
                type: "INTEGER",
                nullable: true);

            // The bool is stored as INTEGER; because it is non-null, the default of false fills
            // rows that already exist.
            migrationBuilder.AddColumn<bool>(
                name: "AutoLaunchAfterFix",
                table: "Servers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Mirrors the two Servers columns, with the same types, nullability and default.
            migrationBuilder.AddColumn<int?>(
                name: "FixModsBehaviorOverride",
                table: "ServerGroups",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "AutoLaunchAfterFix",
                table: "ServerGroups",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Reverses Up by dropping all four columns, which discards any values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "FixModsBehaviorOverride",
                table: "Servers");

            migrationBuilder.DropColumn(
                name: "AutoLaunchAfterFix",
                table: "Servers");

            migrationBuilder.DropColumn(
                name: "FixModsBehaviorOverride",
                table: "ServerGroups");

            migrationBuilder.DropColumn(
                name: "AutoLaunchAfterFix",
                table: "ServerGroups");
        }
    }
}
