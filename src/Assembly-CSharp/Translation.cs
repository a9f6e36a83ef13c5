/*
 * Keeps one lazily created table of localized strings for the device language and answers lookups
 * from it, falling back to the key itself when a string is missing. The first access to instance
 * picks the language from the system setting, loads and merges bundled JSON tables from Resources,
 * then starts a remote patch. In the patch, the cloud config names a patch config that lists table
 * folders; the file for the language is downloaded from each folder and merged over the bundled
 * strings. Patch expiry is checked on each access to instance, and onUpdateTranslationTable fires
 * when a patch changed an entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
///  Singleton class for localized string.
///  Auto-Loads at runtime from /Resources/Translation/
/// </summary>
public class Translation
{
    private static Translation _instance = null;
    private static DownloadCache cache = null;
    /// <summary>
    /// Holds the same 18 codes that SetupLanguage can return.
    /// </summary>
    public static string[] ValidLanguages = { "en", "cs", "zh-CN", "ja", "fr", "de", "ko", "it", "ru", "zh-TW", "sv", "da", "vi", "id", "th", "es", "no", "pt-PT" };
    private Dictionary<string, string> lookupTable;

    /// <summary>
    /// Stays MinValue until a patch attempt sets an expiry, which keeps patchExpired false in the
    /// meantime.
    /// </summary>
    private static DateTime patchContentExpires = DateTime.MinValue;
    /// <summary>
    /// True while a patch is in flight, so accesses to instance do not start a second one.
    /// </summary>
    private static bool patching = false;

    public static Action onUpdateTranslationTable;

    private readonly string _Language;
    public static string Language { get { return instance._Language; } }

    private readonly CultureInfo _CultureInfo;
    public static CultureInfo CultureInfo { get { return instance._CultureInfo; } }

    Translation()
    {
        _Language = SetupLanguage();
        _CultureInfo = CultureInfo.CreateSpecificCulture(_Language);
        cache = new DownloadCache("translations");
    }

    public static bool isEnglish { get { return Language == "en"; } }

    /// <summary>
    /// Every static helper goes through this getter, so any lookup may start a new patch once the
    /// previous one has expired. The patch runs asynchronously, and the current table is returned
    /// at once.
    /// </summary>
    public static Translation instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new Translation();
                _instance.BuildTranslationTable();
            }

            if (patchExpired)
            { _instance.PatchTranslationTable(); }

            return _instance;
        }
    }

    public static bool Has(string key)
    {
        if (instance == null) { return false; }
        if (instance.lookupTable == null) { return false; }
        return instance.lookupTable.ContainsKey(key);
    }

    public static string Get(string key)
    {
        if (instance == null) { return key; }
        if (instance.lookupTable == null) { return key; }
        string result = string.Empty;
        if (instance.lookupTable.TryGetValue(key, out result))
        {
            return result;
        }
        else
        {
            return key; // we will fallback onto the key here as things like dimension keys for map names will actually show the key. We believe we should show something rather then nothing when a translation is missing.
        }
    }

    /// <summary>
    /// Only strings with the prefix are translated: "t9n:menu.play" becomes Get("menu.play"),
    /// "Play" is returned unchanged, and null becomes an empty string.
    /// </summary>
    public static string Str(string input)
    {
        if (input == null) { return string.Empty; }
        const string key = "t9n:";
        if (DraranorString.StartsWith(input, key))
        {
            return Get(input.Substring(key.Length));
        }
        else
        {
            return input;
        }
    }

    private Dictionary<string, string> TextAssetToTable(string filepath)
    {
        var asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>(filepath);
        if (asset != null)
        {
            return JsonToTable(asset.ToString());
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the text is not a JSON object. Values that are not strings are kept as
    /// null entries rather than dropped.
    /// </summary>
    private static Dictionary<string, string> JsonToTable(string js)
    {
        var dict = MiniJSON.Json.Deserialize(js) as Dictionary<string, object>;
        if (dict == null) { return null; }
        var result = new Dictionary<string, string>(dict.Count);
        foreach (var kvp in dict)
        {
            var key = kvp.Key;
            var str = kvp.Value as string;
            result.Add(key, str);
        }

        return result;
    }

    /// <summary>
    /// Uses the common table as a base and merges the game's table over it, so game entries
    /// override common ones with the same key; without a common table, the game table is used
    /// alone. When neither exists, the whole load restarts in English, extra files included. The
    /// extra common files and then the extra game files are merged last, each overriding earlier
    /// entries.
    /// </summary>
    private void LoadTranslationTable(string language)
    {
        lookupTable = TextAssetToTable("Common/Translation/" + language);
        if (lookupTable == null)
        {
            lookupTable = TextAssetToTable(Global.ResourceRoot + "/Translation/" + language);
        }
        else
        {
            var gameTransTable = TextAssetToTable(Global.ResourceRoot + "/Translation/" + language);
            if (gameTransTable != null)
            {
                UpdateTranslationTable(gameTransTable, lookupTable);
            }
        }

        if (lookupTable == null && language != "en")
        {
            LoadTranslationTable("en");
            return;
        }

        var commonExtraFiles = Global.instance.GetAdditionalCommonTranslationFiles();
        if (commonExtraFiles != null)
        {
            foreach (var path in commonExtraFiles)
            {
                var commonFile = TextAssetToTable("Common/Translation/" + path + "/" + language);
                if (commonFile != null)
                {
                    UpdateTranslationTable(commonFile, lookupTable);
                }
            }
        }

        var gameExtraFiles = Global.instance.GetAdditionalTranslationFiles();
        if (gameExtraFiles != null)
        {
            foreach (var path in gameExtraFiles)
            {
                var gameExtraFile = TextAssetToTable(Global.ResourceRoot + "/Translation/" + path + "/" + language);
                if (gameExtraFile != null)
                {
                    UpdateTranslationTable(gameExtraFile, lookupTable);
                }
            }
        }
    }

    private void ClearTranslationTable()
    {
        if (lookupTable != null)
        { lookupTable.Clear(); }
    }

    /// <summary>
    /// Merges newTable into oldTable in place and reports whether anything differed. Old {a:x} with
    /// new {a:y, b:z} replaces a, adds b and returns true; new {a:x} returns false.
    /// </summary>
    private static bool UpdateTranslationTable(Dictionary<string, string> newTable, Dictionary<string, string> oldTable)
    {
        var changed = false;
        foreach (var kvp in newTable)
        {
            var newValue = kvp.Value;
            var key = kvp.Key;
            string oldValue;
            if (oldTable.TryGetValue(key, out oldValue))
            {
                if (oldValue != newValue)
                {
                    oldTable[key] = newValue;
                    changed = true;
                }
            }
            else
            {
                oldTable.Add(key, newValue);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Bundled strings load synchronously; the remote patch starts afterwards and arrives later.
    /// </summary>
    public void BuildTranslationTable()
    {
        ClearTranslationTable();
        LoadTranslationTable(Language);
        PatchTranslationTable();
    }

    /// <summary>
    /// True only when an expiry has been set, no patch is running and that time has passed.
    /// </summary>
    public static bool patchExpired { get { return patchContentExpires != DateTime.MinValue && !patching && DateTime.UtcNow > patchContentExpires; } }

    private void PatchTranslationTable()
    {
        // Each early return below clears this flag; otherwise it is cleared when the last table
        // download returns, or right away when no download was started.
        patching = true;
        CloudConfig.GetCurrent((config) => {
            if (config == null || string.IsNullOrEmpty(config.translationPatchConfigUri))
            {
                // Without a patch config, the next attempt comes after one hour, as with the other
                // failures below.
                patchContentExpires = DateTime.UtcNow.AddHours(1);
                patching = false;
                return;
            }

            string configUri = config.translationPatchConfigUri;
            cache.FetchText(configUri, (t1) => {
                if (string.IsNullOrEmpty(t1))
                {
                    patchContentExpires = DateTime.UtcNow.AddHours(1);
                    patching = false;
                    return;
                }

                // The cache's expiry for the config decides when to patch next, but it is held to
                // at least five minutes from now.
                var info = cache.GetFileInfo(configUri, true);
                patchContentExpires = info.expiry;
                DateTime minExpireTime = DateTime.UtcNow.AddMinutes(5);
                if (patchContentExpires < minExpireTime)
                { patchContentExpires = minExpireTime; }

                var dict = MiniJSON.Json.Deserialize(t1) as Dictionary<string, object>;
                if (dict == null)
                {
                    patchContentExpires = DateTime.UtcNow.AddHours(1);
                    patching = false;
                    return;
                }

                object tablesObj;
                string[] tablePaths = null;
                // The config must have a Tables list of folder paths. A missing value or one that
                // is not a list counts as a failure.
                if (dict.TryGetValue("Tables", out tablesObj))
                {
                    var tablesList = tablesObj as List<object>;
                    if (tablesList == null)
                    {
                        patchContentExpires = DateTime.UtcNow.AddHours(1);
                        patching = false;
                        return;
                    }

                    // Entries that are not strings become null and are skipped below.
                    tablePaths = tablesList.ConvertAll<string>((it) => (it as string)).ToArray();
                }

                if (tablePaths == null)
                {
                    patchContentExpires = DateTime.UtcNow.AddHours(1);
                    patching = false;
                    return;
                }

                var tablesJs = new string[tablePaths.Length];
                // Counts outstanding downloads. Skipped paths are subtracted at once, so the last
                // real download knows it is last.
                int requestsPending = tablePaths.Length;

                for (int i = 0; i < tablePaths.Length; ++i)
                {
                    var tablePath = tablePaths[i];
                    if (string.IsNullOrEmpty(tablePath))
                    {
                        requestsPending--;
                        tablesJs[i] = null;
                        continue;
                    }

                    // Copies the loop index so that each callback writes to its own slot.
                    int index = i;
                    cache.FetchText(tablePath + "/" + Language + ".json", (t2) => {
                        tablesJs[index] = t2;
                        // Tables are merged only after every download has returned, and in list
                        // order, so a later table overrides an earlier one on shared keys
                        // whichever download finished first. Empty or unparsable downloads are
                        // skipped.
                        if (--requestsPending <= 0)
                        {
                            bool changed = false;
                            for (int ti = 0; ti < tablesJs.Length; ++ti)
                            {
                                var js = tablesJs[ti];
                                if (string.IsNullOrEmpty(js)) { continue; }

                                var table = JsonToTable(js);
                                if (table == null) { continue; }
                                changed |= UpdateTranslationTable(table, this.lookupTable);
                            }

                            patching = false;
                            // Listeners such as TranslationText read their strings again only when
                            // some value actually changed.
                            if (changed && onUpdateTranslationTable != null)
                            {
                                onUpdateTranslationTable();
                            }
                        }
                    });
                }

                // Covers the case where the list was empty or every path was empty, when no
                // download callback will clear the flag.
                if (requestsPending <= 0)
                {
                    patching = false;
                }
            });
        });
    }

    /// <summary>
    /// Get current system language and fall back to English if no translation table exist. Maps out simplified Chinese to zh-CN
    /// for easier logic
    /// </summary>
    /// <remarks>
    /// Note Portuguese translations have a country specific code attached.
    /// </remarks>
    private string SetupLanguage()
    {
        // Any system language not listed falls back to English. Portuguese maps to the pt-PT code.
        switch (UnityEngine.Application.systemLanguage)
        {
            case UnityEngine.SystemLanguage.English:
                return "en";
            case UnityEngine.SystemLanguage.Czech:
                return "cs";
            case UnityEngine.SystemLanguage.ChineseSimplified:
                return "zh-CN";
            case UnityEngine.SystemLanguage.Japanese:
                return "ja";
            case UnityEngine.SystemLanguage.French:
                return "fr";
            case UnityEngine.SystemLanguage.German:
                return "de";
            case UnityEngine.SystemLanguage.Korean:
                return "ko";
            case UnityEngine.SystemLanguage.Italian:
                return "it";
            case UnityEngine.SystemLanguage.Russian:
                return "ru";
            case UnityEngine.SystemLanguage.ChineseTraditional:
                return "zh-TW";
            case UnityEngine.SystemLanguage.Swedish:
                return "sv";
            case UnityEngine.SystemLanguage.Danish:
                return "da";
            case UnityEngine.SystemLanguage.Vietnamese:
                return "vi";
            case UnityEngine.SystemLanguage.Indonesian:
                return "id";
            case UnityEngine.SystemLanguage.Thai:
                return "th";
            case UnityEngine.SystemLanguage.Spanish:
                return "es";
            case UnityEngine.SystemLanguage.Norwegian:
                return "no";
            case UnityEngine.SystemLanguage.Portuguese:
                return "pt-PT";
            default:
                return "en";
        }
    }

    /// <summary>
    /// The key is translated first, then formatted with the language's culture, so numeric
    /// arguments follow that locale; with fr, for example, the decimal separator is a comma.
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        return string.Format(instance._CultureInfo, Get(key), args);
    }
}
