/*
 * Merges pt-BR translation JSON files from the plugin folder into MSU's raw token table, then adds
 * two version-guarded fixes. Awake does the loading through reflection and finishes by calling
 * InstallFormattingCompatibility. That method patches MSU's formatting-dictionary builder so the
 * Bandit tranquilizer token's index moves from 1 to 0. It also defers a subscription to the items
 * config until the game finishes loading. Config changes only set the refreshPending flag, and
 * LateUpdate consumes it to re-run MSU's token formatting once for pt-BR. OnDestroy removes the
 * subscriptions and the Harmony patch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using SimpleJSON;

namespace Torrenix.Starstorm2PtBr
{
    /// <summary>
    /// Soft dependencies make BepInEx load this plugin after MSU and Starstorm 2 when they are
    /// installed, without requiring them.
    /// </summary>
    [BepInDependency("com.TeamMoonstorm.MSU", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.TeamMoonstorm.Starstorm2", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("com.Torrenix.Starstorm2_ptBR_LanguagePack", "Starstorm2 pt-BR LanguagePack", "1.0.8")]
    public class Starstorm2PtBrLoader : BaseUnityPlugin
    {
        private const string BanditToken = "SS2_BANDIT_TRANQ_GUN_DESC";
        private const BindingFlags StaticMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Static because FixBanditIndex is a static Harmony prefix with no instance Logger; it
        /// stays null unless the patch is installed.
        /// </summary>
        private static ManualLogSource compatibilityLog;

        private Harmony formattingPatch;
        private FieldInfo configFiles;
        private MethodInfo refreshLanguage;
        private ConfigFile itemsConfig;
        /// <summary>
        /// Holds 0 or 1; it is an int so Interlocked.Exchange can set and clear it atomically.
        /// </summary>
        private int refreshPending;

        /// <summary>
        /// Each MSU member is looked up by name, and a missing one silently skips the patch or the
        /// refresh hook rather than failing.
        /// </summary>
        private void InstallFormattingCompatibility(Assembly msu)
        {
            Type formatTokenManager = msu.GetType("MSU.FormatTokenManager");
            MethodInfo createFormattingDictionary = formatTokenManager?.GetMethod(
                "CreateFormattingDictionary", StaticMembers);

            // The patch applies only when MSU is exactly 2.6.3 and Starstorm 2 is 0.6.46, 0.6.48,
            // 0.6.49 or 0.6.50; any other pair, or no Starstorm 2 at all, is left untouched.
            if (createFormattingDictionary != null &&
                Chainloader.PluginInfos.ContainsKey("com.TeamMoonstorm.Starstorm2") &&
                Chainloader.PluginInfos["com.TeamMoonstorm.MSU"].Metadata.Version == new Version(2, 6, 3) &&
                (Chainloader.PluginInfos["com.TeamMoonstorm.Starstorm2"].Metadata.Version == new Version(0, 6, 46) ||
                    Chainloader.PluginInfos["com.TeamMoonstorm.Starstorm2"].Metadata.Version == new Version(0, 6, 48) ||
                    Chainloader.PluginInfos["com.TeamMoonstorm.Starstorm2"].Metadata.Version == new Version(0, 6, 49) ||
                    Chainloader.PluginInfos["com.TeamMoonstorm.Starstorm2"].Metadata.Version == new Version(0, 6, 50)))
            {
                compatibilityLog = Logger;
                formattingPatch = new Harmony("com.Torrenix.Starstorm2_ptBR_LanguagePack.formatting");
                // A prefix runs before CreateFormattingDictionary, so the token's index is
                // corrected before the dictionary is built from it.
                formattingPatch.Patch(createFormattingDictionary,
                    prefix: new HarmonyMethod(typeof(Starstorm2PtBrLoader).GetMethod(
                        nameof(FixBanditIndex), StaticMembers)));
            }

            refreshLanguage = formatTokenManager?.GetMethod(
                "AddTokensFromLanguageFileLoaderAndFormatThem", StaticMembers);
            configFiles = msu.GetType("MSU.Config.ConfigSystem")?.GetField(
                "_identifierToConfigFile", StaticMembers);

            // Reading the config table is postponed to onLoadFinished, when the items config is
            // expected to be registered.
            if (refreshLanguage != null && configFiles != null)
            {
                RoR2Application.onLoadFinished += ObserveItemConfig;
            }
        }

        /// <summary>
        /// __0 is Harmony's name for the patched method's first argument. Exactly one matching
        /// token with index 1 is changed to 0. For example, [other(2), Bandit(1)] sets Bandit to 0.
        /// A match with index 0 or another value, a missing property, or a second match all return
        /// without changing anything.
        /// </summary>
        private static void FixBanditIndex(IEnumerable __0)
        {
            object recognized = null;
            PropertyInfo formattingIndex = null;

            foreach (object token in __0)
            {
                Type tokenType = token.GetType();
                object languageToken = tokenType.GetProperty(
                    "languageToken", InstanceMembers)?.GetValue(token);
                // The static Equals is null-safe and compares the boxed string by value.
                if (!Equals(languageToken, BanditToken)) continue;

                PropertyInfo property = tokenType.GetProperty("formattingIndex", InstanceMembers);
                if (property == null || Equals(property.GetValue(token), 0)) return;
                if (!Equals(property.GetValue(token), 1) || recognized != null) return;

                recognized = token;
                formattingIndex = property;
            }

            if (recognized == null) return;
            // Applied only after the loop, so a duplicate found later can still cancel the change.
            formattingIndex.SetValue(recognized, 0);
            compatibilityLog?.LogInfo(
                "Restored the Starstorm 2 Bandit tranquilizer damage argument to index 0.");
        }

        private void ObserveItemConfig()
        {
            // Unsubscribes itself so the handler attaches at most once.
            RoR2Application.onLoadFinished -= ObserveItemConfig;

            // The field is static, so the target object is null.
            IDictionary configuration = configFiles.GetValue(null) as IDictionary;
            itemsConfig = configuration?["SS2.Items"] as ConfigFile;
            if (itemsConfig != null)
            {
                itemsConfig.SettingChanged += OnItemSettingChanged;
            }
            else
            {
                Logger.LogWarning(
                    "Starstorm 2 item configuration was unavailable for automatic text refresh.");
            }
        }

        /// <summary>
        /// Only raises the flag, so several changes in one frame cause a single refresh in
        /// LateUpdate.
        /// </summary>
        private void OnItemSettingChanged(object sender, SettingChangedEventArgs args)
        {
            Interlocked.Exchange(ref refreshPending, 1);
        }

        private void LateUpdate()
        {
            // Exchange clears the flag and returns its old value. The flag is also cleared when
            // pt-BR isn't active, so that change never triggers a later refresh.
            if (Interlocked.Exchange(ref refreshPending, 0) == 0) return;

            Language language = Language.currentLanguage;
            if (language == null || language.name != "pt-BR") return;

            try
            {
                // Reflection wraps thrown errors, and GetBaseException reports the innermost
                // message.
                refreshLanguage.Invoke(null, new object[] { language });
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "Could not refresh Starstorm 2 item descriptions: " + ex.GetBaseException().Message);
            }
        }

        private void OnDestroy()
        {
            // Removing a handler that was already removed has no effect, so this is harmless after
            // ObserveItemConfig ran.
            RoR2Application.onLoadFinished -= ObserveItemConfig;
            if (itemsConfig != null)
            {
                itemsConfig.SettingChanged -= OnItemSettingChanged;
            }
            // Removes only patches made under this Harmony id; it is null when the version check
            // did not match.
            formattingPatch?.UnpatchSelf();
        }

        /// <summary>
        /// Any early return or caught exception here also skips InstallFormattingCompatibility, so
        /// no fixes are installed without the tokens.
        /// </summary>
        private void Awake()
        {
            try
            {
                string pluginDir = Path.GetDirectoryName(Info.Location);
                if (string.IsNullOrEmpty(pluginDir))
                {
                    Logger.LogError("Could not resolve plugin directory.");
                    return;
                }

                string[] jsonFiles = FindJsonFiles(pluginDir);
                if (jsonFiles.Length == 0)
                {
                    Logger.LogWarning(
                        "No pt-BR JSON language files found in: " + pluginDir);
                    return;
                }

                Type loaderType = FindMsuLanguageFileLoaderType();
                if (loaderType == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader type not found. Dynamic pt-BR tokens could not be registered.");
                    return;
                }

                FieldInfo rawTokenDataField = loaderType.GetField(
                    "_languageNameToRawTokenData", StaticMembers);

                if (rawTokenDataField == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader._languageNameToRawTokenData field not found.");
                    return;
                }

                Dictionary<string, Dictionary<string, string>> langDictionary =
                    rawTokenDataField.GetValue(null) as Dictionary<string, Dictionary<string, string>>;

                if (langDictionary == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader._languageNameToRawTokenData is null.");
                    return;
                }

                Dictionary<string, string> tokenDict;
                // Creates the pt-BR table when it is absent or null, and writes into the existing
                // one otherwise.
                if (!langDictionary.TryGetValue("pt-BR", out tokenDict) || tokenDict == null)
                {
                    tokenDict = new Dictionary<string, string>();
                    langDictionary["pt-BR"] = tokenDict;
                }

                // Sorting makes overwrites deterministic: if a.json and B.json both define a key,
                // B.json's value wins because case-insensitive order places a first.
                Array.Sort(jsonFiles, StringComparer.OrdinalIgnoreCase);

                int totalEntries = 0;
                int loadedFiles = 0;

                for (int i = 0; i < jsonFiles.Length; i++)
                {
                    string jsonPath = jsonFiles[i];
                    JSONNode root = JSON.Parse(File.ReadAllText(jsonPath, Encoding.UTF8));
                    if (root == null)
                    {
                        Logger.LogWarning(
                            "Failed to parse JSON file: " + Path.GetFileName(jsonPath));
                        continue;
                    }

                    // Only the top-level "strings" object is read; files without it are skipped
                    // and not counted.
                    JSONNode strings = root["strings"];
                    if (strings == null || !strings.IsObject)
                    {
                        Logger.LogWarning(
                            "Missing 'strings' object in JSON file: " + Path.GetFileName(jsonPath));
                        continue;
                    }

                    loadedFiles++;
                    foreach (string key in strings.Keys)
                    {
                        tokenDict[key] = strings[key].Value;
                        // Counts every write, including keys overwritten by later files, so the
                        // total can exceed the number of distinct tokens.
                        totalEntries++;
                    }
                }

                Logger.LogInfo("Registered " + totalEntries.ToString() + " pt-BR entries from " + loadedFiles.ToString() + " JSON files into MSU LanguageFileLoader (dynamic FormatToken active).");
                InstallFormattingCompatibility(loaderType.Assembly);
            }
            catch (Exception e)
            {
                Logger.LogError("Error while loading Starstorm 2 pt-BR JSON files into MSU: " + e);
            }
        }

        /// <summary>
        /// Prefers any .json directly inside a pt-BR subfolder; otherwise it searches all
        /// subfolders for SS2Lang_*_pt.json. Both can return an empty array.
        /// </summary>
        private static string[] FindJsonFiles(string pluginDir)
        {
            string languageDir = Path.Combine(pluginDir, "pt-BR");
            if (Directory.Exists(languageDir))
            {
                return Directory.GetFiles(languageDir, "*.json", SearchOption.TopDirectoryOnly);
            }

            return Directory.GetFiles(pluginDir, "SS2Lang_*_pt.json", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Tries the assembly-qualified name first, then scans loaded assemblies and returns the
        /// first match.
        /// </summary>
        private static Type FindMsuLanguageFileLoaderType()
        {
            Type direct = Type.GetType("MSU.LanguageFileLoader, MSU.Runtime", false);
            if (direct != null) return direct;

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type candidate = assemblies[i].GetType("MSU.LanguageFileLoader", false);
                    if (candidate != null) return candidate;
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
