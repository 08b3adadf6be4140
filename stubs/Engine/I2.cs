// Stand-in for I2 Localization: one language, with the game's terms in a table the game fills.
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static Dictionary<string, string> Terms = new Dictionary<string, string>();

        // A missing term gives null, as I2 does; the RTL and parameter options have nothing to do in one left-to-right language.
        public static string GetTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true,
            bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
            => Term != null && Terms.TryGetValue(Term, out var text) ? text : null;
    }
}
