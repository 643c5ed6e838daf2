/*
 * Service contract for looking up text by LanguageEntry key, optionally upper-cased, and for
 * reading, changing or resetting the current language.
 */
using Bririlix.Configuration;
using Bririlix.Database;
using UCBMonitorService;

namespace Bririlix.Services
{
    public interface iLanguageService : iService
    {
        string GetValue(LanguageEntry keyName, bool toUpper = false);

        ISOLanguage GetCurrentLanguage();

        LanguageType GetCurrentLanguageType();

        void ChangeLanguage(ISOLanguage language);

        void ResetLanguages();
    }
}
