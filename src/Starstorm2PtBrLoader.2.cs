/*
 * Copies pt-BR translation strings from JSON files beside the plugin into the pt-BR token table
 * that MSU's LanguageFileLoader keeps in a private static dictionary, reached through reflection.
 * Awake does the loading and, once tokens are registered, calls InstallFormattingCompatibility
 * with MSU's assembly. That method adds a Harmony prefix for the Bandit tranquilizer argument
 * index, but only for one exact MSU and Starstorm 2 version pair. It also arranges for Starstorm 2
 * item setting changes to set a flag, which LateUpdate consumes by asking MSU to reformat the
 * tokens for the active pt-BR language. OnDestroy removes the event handlers and the patch.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Torrenix.Starstorm2PtBr
{
    [BepInPlugin("com.Torrenix.Starstorm2_ptBR_LanguagePack", "Starstorm2 pt-BR LanguagePack", "1.0.6")]
    [BepInDependency("com.TeamMoonstorm.MSU", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.TeamMoonstorm.Starstorm2", BepInDependency.DependencyFlags.HardDependency)]
    public class Starstorm2PtBrLoader : BaseUnityPlugin
    {
        /// <summary>
        /// Language token whose formatting index FixBanditIndex moves from 1 back to 0.
        /// </summary>
        private const string BanditToken = "SS2_BANDIT_TRANQ_GUN_DESC";
        private const BindingFlags StaticMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Static because the Harmony prefix is static and has no instance to log through; it stays
        /// null unless the patch is installed.
        /// </summary>
        private static ManualLogSource compatibilityLog;
        /// <summary>
        /// Kept so OnDestroy can remove exactly this patch; null when the version check failed.
        /// </summary>
        private Harmony formattingPatch;
        private FieldInfo configFiles;
        private MethodInfo refreshLanguage;
        private ConfigFile itemsConfig;
        /// <summary>
        /// 1 means a refresh is due, 0 means none; set and cleared with Interlocked so several
        /// setting changes merge into one refresh.
        /// </summary>
        private int refreshPending;

        private void InstallFormattingCompatibility(Assembly msu)
        {
            Type formatTokenType = msu.GetType("MSU.FormatTokenManager");
            MethodInfo createFormatting = formatTokenType?.GetMethod(
                "CreateFormattingDictionary", StaticMembers);
            // The prefix is applied only when both installed versions match this pair exactly; any
            // other pair skips it but still gets the refresh hookup below.
            bool sameTestedPair =
                Chainloader.PluginInfos["com.TeamMoonstorm.MSU"].Metadata.Version == new Version(2, 6, 3)
                && Chainloader.PluginInfos["com.TeamMoonstorm.Starstorm2"].Metadata.Version == new Version(0, 6, 46);
            if (createFormatting != null && sameTestedPair)
            {
                compatibilityLog = Logger;
                formattingPatch = new Harmony("com.Torrenix.Starstorm2_ptBR_LanguagePack.formatting");
                formattingPatch.Patch(createFormatting, prefix: new HarmonyMethod(typeof(Starstorm2PtBrLoader)
                    .GetMethod(nameof(FixBanditIndex), StaticMembers)));
            }
            refreshLanguage = formatTokenType?.GetMethod("AddTokensFromLanguageFileLoaderAndFormatThem",
                StaticMembers);
            configFiles = msu.GetType("MSU.Config.ConfigSystem")?.GetField("_identifierToConfigFile",
                StaticMembers);
            // The config registry is read only after the game finishes loading, through
            // ObserveItemConfig.
            if (refreshLanguage != null && configFiles != null)
                RoR2Application.onLoadFinished += ObserveItemConfig;
        }

        /// <summary>
        /// Harmony prefix on CreateFormattingDictionary, where __0 is its first argument; it
        /// returns void, so the original always runs afterwards. An entry is changed only if
        /// exactly one entry carries BanditToken and its index is 1. It leaves everything unchanged
        /// if a matching entry has index 0, lacks a formattingIndex property or has another value,
        /// or if a second match turns up. Example: one Bandit entry at index 1 becomes 0; two
        /// Bandit entries at index 1 stop at the second and stay as they are.
        /// </summary>
        private static void FixBanditIndex(IEnumerable __0)
        {
            object bandit = null;
            PropertyInfo formattingProperty = null;
            foreach (object entry in __0)
            {
                Type entryType = entry.GetType();
                PropertyInfo tokenProperty = entryType.GetProperty("languageToken", InstanceMembers);
                if (!Equals(tokenProperty?.GetValue(entry), BanditToken)) continue;
                PropertyInfo currentIndex = entryType.GetProperty("formattingIndex", InstanceMembers);
                if (currentIndex == null || Equals(currentIndex.GetValue(entry), 0)) return;
                if (!Equals(currentIndex.GetValue(entry), 1) || bandit != null) return;
                bandit = entry;
                formattingProperty = currentIndex;
            }
            // No Bandit entry was seen, so there is nothing to change.
            if (bandit == null) return;
            formattingProperty.SetValue(bandit, 0);
            compatibilityLog?.LogInfo("Restored the Starstorm 2 Bandit tranquilizer damage argument to index 0.");
        }

        private void ObserveItemConfig()
        {
            // Unsubscribes itself so the lookup and handler attachment happen once.
            RoR2Application.onLoadFinished -= ObserveItemConfig;
            IDictionary identifiers = configFiles.GetValue(null) as IDictionary;
            // A missing "SS2.Items" entry, or one that is not a ConfigFile, leaves itemsConfig
            // null and logs the warning below.
            itemsConfig = identifiers?["SS2.Items"] as ConfigFile;
            if (itemsConfig != null)
                itemsConfig.SettingChanged += OnItemSettingChanged;
            else
                Logger.LogWarning("Starstorm 2 item configuration was unavailable for automatic text refresh.");
        }

        private void OnItemSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Only marks the work; the refresh itself runs in LateUpdate.
            Interlocked.Exchange(ref refreshPending, 1);
        }

        private void LateUpdate()
        {
            // Reads and clears the flag in one step, so three setting changes before a frame still
            // cause one refresh.
            if (Interlocked.Exchange(ref refreshPending, 0) == 0) return;
            Language language = Language.currentLanguage;
            // The flag is already cleared at this point, so a change made while another language
            // is active never triggers a refresh later.
            if (language == null || language.name != "pt-BR") return;
            try
            {
                // The static MSU method receives the current Language object as its only argument.
                refreshLanguage.Invoke(null, new object[] { language });
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException from Invoke and reports
                // the real error.
                Logger.LogWarning("Could not refresh Starstorm 2 item descriptions: "
                    + ex.GetBaseException().Message);
            }
        }

        private void OnDestroy()
        {
            RoR2Application.onLoadFinished -= ObserveItemConfig;
            if (itemsConfig != null) itemsConfig.SettingChanged -= OnItemSettingChanged;
            formattingPatch?.UnpatchSelf();
        }

        /// <summary>
        /// Each failed step logs and returns early, so formatting compatibility is installed only
        /// after tokens were registered. Any exception lands in the outer catch and stops the
        /// remaining files.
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
                    Logger.LogWarning("No pt-BR JSON language files found in: " + pluginDir);
                    return;
                }

                Type loaderType = FindMsuLanguageFileLoaderType();
                if (loaderType == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader type not found. Dynamic pt-BR tokens could not be registered.");
                    return;
                }

                FieldInfo rawTokenDataField = loaderType.GetField("_languageNameToRawTokenData", StaticMembers);
                if (rawTokenDataField == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader._languageNameToRawTokenData field not found.");
                    return;
                }

                Dictionary<string, Dictionary<string, string>> rawTokenData =
                    rawTokenDataField.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                if (rawTokenData == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader._languageNameToRawTokenData is null.");
                    return;
                }

                const string language = "pt-BR";
                Dictionary<string, string> languageTokens;
                // Creates and stores the pt-BR table when MSU has none, so entries added below are
                // visible to MSU.
                if (!rawTokenData.TryGetValue(language, out languageTokens) || languageTokens == null)
                {
                    languageTokens = new Dictionary<string, string>();
                    rawTokenData[language] = languageTokens;
                }

                // Order decides overrides: later files overwrite earlier keys. If "a.json" and
                // "B.json" both define K, B's value wins, because case-insensitive ordinal order
                // puts a first.
                Array.Sort(jsonFiles, StringComparer.OrdinalIgnoreCase);

                int added = 0;
                int parsedFiles = 0;
                foreach (string file in jsonFiles)
                {
                    JSONNode node = JSON.Parse(File.ReadAllText(file, System.Text.Encoding.UTF8));
                    // Files that parse to nothing are skipped and do not count toward parsedFiles.
                    if (node == null)
                    {
                        Logger.LogWarning("Failed to parse JSON file: " + Path.GetFileName(file));
                        continue;
                    }

                    JSONNode stringsNode = node["strings"];
                    if (stringsNode == null || !stringsNode.IsObject)
                    {
                        Logger.LogWarning("Missing 'strings' object in JSON file: " + Path.GetFileName(file));
                        continue;
                    }

                    parsedFiles++;

                    // added counts every key written, overwrites included, so it can exceed the
                    // number of distinct tokens.
                    foreach (string key in stringsNode.Keys)
                    {
                        languageTokens[key] = stringsNode[key].Value;
                        added++;
                    }
                }

                Logger.LogInfo(string.Format(
                    "Registered {0} pt-BR entries from {1} JSON files into MSU LanguageFileLoader (dynamic FormatToken active).",
                    added,
                    parsedFiles
                ));

                InstallFormattingCompatibility(loaderType.Assembly);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error while loading Starstorm 2 pt-BR JSON files into MSU: " + ex);
            }
        }

        /// <summary>
        /// A "pt-BR" subfolder takes precedence, and only its top-level .json files are used;
        /// without it, the whole plugin tree is searched for the SS2Lang_*_pt.json pattern.
        /// </summary>
        private static string[] FindJsonFiles(string pluginDir)
        {
            string direct = Path.Combine(pluginDir, "pt-BR");
            if (Directory.Exists(direct))
            {
                return Directory.GetFiles(direct, "*.json", SearchOption.TopDirectoryOnly);
            }

            return Directory.GetFiles(pluginDir, "SS2Lang_*_pt.json", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Tries the assembly-qualified name first, then scans every loaded assembly. Assemblies
        /// that throw during lookup are skipped, and null is returned when none define the type.
        /// </summary>
        private static Type FindMsuLanguageFileLoaderType()
        {
            Type directType = Type.GetType("MSU.LanguageFileLoader, MSU.Runtime", false);
            if (directType != null)
            {
                return directType;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type found = assemblies[i].GetType("MSU.LanguageFileLoader", false);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch
                {
                    // Ignore malformed or reflection-restricted assemblies.
                }
            }

            return null;
        }
    }
}
