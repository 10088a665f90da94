/*
 * Lookup of LanguageInfo records: the full list, a list matching search text, or a single entry by
 * code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PelleZa.Data.Models;

namespace PelleZa.Services.Localization
{
    public interface ILanguageInfoService
    {
        Task<List<LanguageInfo>> GetAllLanguagesAsync();

        Task<List<LanguageInfo>> SearchLanguagesAsync(string searchText);

        Task<LanguageInfo> GetLanguageByCodeAsync(string code);
    }
}
