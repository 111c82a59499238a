// Plays the host's part: the mod loader registers the plug-ins and creates this one, the game
// loads MSU and Starstorm 2, and Unity calls Awake, LateUpdate and OnDestroy by name.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MSU;
using MSU.Config;
using RoR2;
using Torrenix.Starstorm2PtBr;

const string BanditToken = "SS2_BANDIT_TRANQ_GUN_DESC";
// The plug-in folder is the first argument if one is given, or else the folder holding the
// loader's assembly.
string pluginDir = args.Length > 0 ? args[0] : Path.GetDirectoryName(typeof(Starstorm2PtBrLoader).Assembly.Location);

// The loader applies its formatting patch only for these two versions.
Chainloader.PluginInfos["com.TeamMoonstorm.MSU"] = new PluginInfo { Metadata = new BepInPlugin("com.TeamMoonstorm.MSU", "MSU", "2.6.3") };
Chainloader.PluginInfos["com.TeamMoonstorm.Starstorm2"] = new PluginInfo { Metadata = new BepInPlugin("com.TeamMoonstorm.Starstorm2", "Starstorm 2", "0.6.50") };

ConfigFile items = new ConfigFile();
ConfigEntry<float> tranquilizerDamage = items.Bind("Bandit", "Tranquilizer damage", 250f);
ConfigSystem._identifierToConfigFile["SS2.Items"] = items;
// The value sits at index 1; the loader's patch moves it to index 0.
FormatTokenManager.FormatTokens.Add(new FormatToken(BanditToken, 1, () => tranquilizerDamage.Value));

Starstorm2PtBrLoader plugin = new Starstorm2PtBrLoader
{
    Info = new PluginInfo { Location = Path.Combine(pluginDir, "Starstorm2PtBr.dll") }
};
void Call(string message) =>
    typeof(Starstorm2PtBrLoader).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

// Awake runs before the load event is raised, so the loader has subscribed by the time it fires.
Call("Awake");
RoR2Application.FinishLoading();
Language.currentLanguage = new Language("pt-BR");
// Writes the raw pt-BR tokens, the Bandit text formatted with 250.
FormatTokenManager.AddTokensFromLanguageFileLoaderAndFormatThem(Language.currentLanguage);
Console.WriteLine(Language.currentLanguage.GetLocalizedStringByToken(BanditToken));

// The change raises SettingChanged, and the next LateUpdate refreshes the text, so the second line
// shows 400.
tranquilizerDamage.Value = 400f;
Call("LateUpdate");
Console.WriteLine(Language.currentLanguage.GetLocalizedStringByToken(BanditToken));
// Removes the patch and the loader's subscriptions.
Call("OnDestroy");
