/*
 * The DayZ branch a server or launch profile runs on. The numbers are stored in the database and
 * fixed by the schema upgrade's backfill (1 for Experimental, 2 for Internal).
 */
namespace PelleZa.Services;

public enum DayZVersionType
{
    Retail = 0,
    Experimental = 1,
    Internal = 2,
}
