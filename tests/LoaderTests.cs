/*
 * Runs the loader the way the game would, calling Awake, LateUpdate and OnDestroy by name through
 * reflection, and checks the pt-BR table, the log and the formatting patch. Host clears the static
 * plug-in, MSU and language tables first, so each test starts from the same state. Host then
 * writes JSON files into a fresh temporary folder and captures console output as the log. Dispose
 * undoes all of this, and only after it does OnDestroy run, so every test needs its Host in a
 * using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MSU;
using MSU.Config;
using RoR2;
using Torrenix.Starstorm2PtBr;
using Xunit;

namespace Starstorm2PtBr.Tests
{
    /// <summary>
    /// Plays the host around one plug-in: a plug-in folder, the registered plug-ins, the MSU tables,
    /// the Starstorm 2 item settings and the Bandit format token, and the captured log.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string Bandit = "SS2_BANDIT_TRANQ_GUN_DESC";
        /// <summary>
        /// Each Host gets its own temporary folder, and Dispose deletes it with everything in it.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly StringWriter Log = new StringWriter();
        public readonly ConfigEntry<int> Damage;
        public readonly FormatToken BanditToken;
        /// <summary>
        /// A test can swap this to change what the Bandit token yields, for example to make the
        /// refresh throw.
        /// </summary>
        public Func<object> BanditValue;
        /// <summary>
        /// Counts each time formatting reads the Bandit token's value; Start resets it to 0, so
        /// later counts cover only refreshes.
        /// </summary>
        public int Formatted;
        /// <summary>
        /// Saved before the console is redirected, so Dispose can put it back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Created on the first Call, so a test can write its files before the loader exists.
        /// </summary>
        private Starstorm2PtBrLoader plugin;

        public Host(string msu = "2.6.3", string starstorm = "0.6.50", bool items = true)
        {
            // The registry, the MSU tables and the current language are static and outlive a test,
            // so they are reset before this test's values go in.
            Chainloader.PluginInfos.Clear();
            LanguageFileLoader._languageNameToRawTokenData.Clear();
            FormatTokenManager.FormatTokens.Clear();
            ConfigSystem._identifierToConfigFile.Clear();
            Language.currentLanguage = null;
            Chainloader.PluginInfos["com.TeamMoonstorm.MSU"] = new PluginInfo { Metadata = new BepInPlugin("com.TeamMoonstorm.MSU", "MSU", msu) };
            // A null version leaves Starstorm 2 unregistered, one of the cases in which the patch
            // stays off.
            if (starstorm != null) Chainloader.PluginInfos["com.TeamMoonstorm.Starstorm2"] = new PluginInfo { Metadata = new BepInPlugin("com.TeamMoonstorm.Starstorm2", "Starstorm 2", starstorm) };
            ConfigFile itemsConfig = new ConfigFile();
            Damage = itemsConfig.Bind("Bandit", "Damage", 250);
            // With items false the SS2.Items identifier is missing, which makes the loader log its
            // warning.
            if (items) ConfigSystem._identifierToConfigFile["SS2.Items"] = itemsConfig;
            BanditValue = () => Damage.Value;
            // The wrapper counts every read before it defers to BanditValue; index 1 is the slot
            // the patch moves.
            BanditToken = new FormatToken(Bandit, 1, () => { Formatted++; return BanditValue(); });
            FormatTokenManager.FormatTokens.Add(BanditToken);
            // Redirected last, so the log holds only what the loader writes.
            Console.SetOut(Log);
        }

        public void Write(string path, string text)
        {
            string file = Path.Combine(Folder, path);
            // Creates nested folders such as deep/er, so nested paths need no separate setup.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// Throws KeyNotFoundException when Awake registered no pt-BR table.
        /// </summary>
        public Dictionary<string, string> PtBr => LanguageFileLoader._languageNameToRawTokenData["pt-BR"];

        public void Call(string message)
        {
            // No dll is written; the tests show the loader finds files in this folder regardless.
            plugin ??= new Starstorm2PtBrLoader { Info = new PluginInfo { Location = Path.Combine(Folder, "Starstorm2PtBr.dll") } };
            typeof(Starstorm2PtBrLoader).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        /// <summary>Awake on one pt-BR file with the Bandit text, then the game finishes loading in pt-BR.</summary>
        public void Start()
        {
            // The text uses {0}, so it shows the damage only once the patch has moved the value
            // from index 1 to 0, giving "dano 250%".
            Write("pt-BR/ss2.json", "{\"strings\": {\"" + Bandit + "\": \"dano {0}%\"}}");
            Call("Awake");
            RoR2Application.FinishLoading();
            Language.currentLanguage = new Language("pt-BR");
            Formatted = 0;
        }

        public void Dispose()
        {
            // Runs OnDestroy only if a loader exists, so its patch and subscriptions do not carry
            // into the next test.
            if (plugin != null) Call("OnDestroy");
            Console.SetOut(console);
            Directory.Delete(Folder, true);
        }
    }

    public class LoaderTests
    {
        private static bool Patched => Harmony.HasAnyPatches("com.Torrenix.Starstorm2_ptBR_LanguagePack.formatting");

        /// <summary>
        /// Builds MSU's per-token value arrays; a value at index 0 gives { 250 }, and one left at
        /// index 1 gives { null, 300 }.
        /// </summary>
        private static Dictionary<string, object[]> Formatting() =>
            FormatTokenManager.CreateFormattingDictionary(FormatTokenManager.FormatTokens);

        [Fact]
        public void AwakeMergesTheJsonFilesIntoThePtBrTable()
        {
            using Host host = new Host();
            // An entry already in the table must survive, showing that Awake merges into it rather
            // than replacing it.
            LanguageFileLoader._languageNameToRawTokenData["pt-BR"] = new Dictionary<string, string> { ["KEPT"] = "mantido" };
            host.Write("pt-BR/ss2.json", "{\"strings\": {\"A\": \"um\", \"B\": \"dois\"}}");

            host.Call("Awake");

            Assert.Equal(new Dictionary<string, string> { ["KEPT"] = "mantido", ["A"] = "um", ["B"] = "dois" }, host.PtBr);
            Assert.Contains("Registered 2 pt-BR entries from 1 JSON files", host.Log.ToString());
        }

        [Fact]
        public void ThePatchMovesTheBanditValueToIndexZero()
        {
            using Host host = new Host();
            host.Start();

            Assert.Equal(new object[] { 250 }, Formatting()[Host.Bandit]);
            Assert.Contains("Bandit tranquilizer damage argument to index 0", host.Log.ToString());
        }

        [Fact]
        public void SettingChangesInPtBrRefreshTheTextsOnceAtTheNextLateUpdate()
        {
            using Host host = new Host();
            host.Start();

            // Two changes before one LateUpdate must cause one refresh, and the second LateUpdate
            // must do none: Formatted is 1 and the text shows 400.
            host.Damage.Value = 300;
            host.Damage.Value = 400;
            host.Call("LateUpdate");
            host.Call("LateUpdate");

            Assert.Equal(1, host.Formatted);
            Assert.Equal("dano 400%", Language.currentLanguage.GetLocalizedStringByToken(Host.Bandit));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OnDestroyRemovesThePatchAndTheSubscriptions(bool loaded)
        {
            using Host host = new Host();
            host.Write("pt-BR/ss2.json", "{\"strings\": {\"A\": \"um\"}}");
            host.Call("Awake");
            // OnDestroy is checked both before and after the load event has fired.
            if (loaded) RoR2Application.FinishLoading();
            Assert.True(Patched);

            host.Call("OnDestroy");
            // After OnDestroy, raising the load event, changing a setting and LateUpdate must do
            // nothing: Formatted stays 0, and the value stays at index 1.
            RoR2Application.FinishLoading();
            Language.currentLanguage = new Language("pt-BR");
            host.Damage.Value = 300;
            host.Call("LateUpdate");

            Assert.False(Patched);
            Assert.Equal(0, host.Formatted);
            Assert.Equal(new object[] { null, 300 }, Formatting()[Host.Bandit]);
        }

        [Theory]
        [InlineData(true, "pasta")]
        [InlineData(false, "aninhado")]
        public void APtBrFolderIsPreferredOverLanguageFilesInAllSubfolders(bool folder, string expected)
        {
            using Host host = new Host();
            // With a pt-BR folder, its file wins. Without one, the nested SS2Lang_items_pt.json is
            // read and deep/other.json is not.
            if (folder) host.Write("pt-BR/any.json", "{\"strings\": {\"A\": \"pasta\"}}");
            host.Write("deep/er/SS2Lang_items_pt.json", "{\"strings\": {\"A\": \"aninhado\"}}");
            host.Write("deep/other.json", "{\"strings\": {\"A\": \"ignorado\"}}");

            host.Call("Awake");

            Assert.Equal(expected, host.PtBr["A"]);
        }

        [Fact]
        public void FilesAreTakenInCaseInsensitiveOrderAndEveryWriteIsCounted()
        {
            using Host host = new Host();
            // Case-insensitive order reads a.json before B.json, so B's value for A wins. All
            // three writes count, the overwrite included.
            host.Write("pt-BR/B.json", "{\"strings\": {\"A\": \"B\"}}");
            host.Write("pt-BR/a.json", "{\"strings\": {\"A\": \"a\", \"C\": \"c\"}}");

            host.Call("Awake");

            Assert.Equal("B", host.PtBr["A"]);
            Assert.Contains("Registered 3 pt-BR entries from 2 JSON files", host.Log.ToString());
        }

        [Fact]
        public void FilesThatAreNotJsonOrHaveNoStringsObjectAreSkippedWithAWarning()
        {
            using Host host = new Host();
            // Cut-off JSON fails to parse, an array is not a strings object, and a file without
            // strings lacks one; only ok.json is registered.
            host.Write("pt-BR/broken.json", "{\"strings\": ");
            host.Write("pt-BR/list.json", "{\"strings\": [\"A\"]}");
            host.Write("pt-BR/none.json", "{\"A\": \"um\"}");
            host.Write("pt-BR/ok.json", "{\"strings\": {\"B\": \"dois\"}}");

            host.Call("Awake");

            string log = host.Log.ToString();
            Assert.Contains("Failed to parse JSON file: broken.json", log);
            Assert.Contains("Missing 'strings' object in JSON file: list.json", log);
            Assert.Contains("Missing 'strings' object in JSON file: none.json", log);
            Assert.Contains("Registered 1 pt-BR entries from 1 JSON files", log);
            Assert.Equal(new[] { "B" }, host.PtBr.Keys);
        }

        [Fact]
        public void NoFilesGiveAWarningAndNoPatch()
        {
            using Host host = new Host();
            // A pt-BR.json file at the top of the folder is not found, so the loader warns with
            // the folder path and applies no patch.
            host.Write("pt-BR.json", "{\"strings\": {\"A\": \"um\"}}");

            host.Call("Awake");

            Assert.Contains("[Warning: Starstorm2 pt-BR LanguagePack] No pt-BR JSON language files found in: " + host.Folder, host.Log.ToString());
            Assert.False(Patched);
        }

        [Theory]
        [InlineData("2.6.4", "0.6.50")]
        [InlineData("2.6.3", "0.6.47")]
        [InlineData("2.6.3", null)]
        public void ThePatchIsLeftOffForOtherVersionsButTextsStillRefresh(string msu, string starstorm)
        {
            using Host host = new Host(msu, starstorm);
            // With MSU 2.6.4, Starstorm 2 0.6.47 or no Starstorm 2, the patch stays off. The index
            // stays 1, yet Formatted reaches 1, so the text still refreshes.
            host.Start();
            host.Damage.Value = 300;
            host.Call("LateUpdate");

            Assert.False(Patched);
            Assert.Equal(1, host.BanditToken.formattingIndex);
            Assert.Equal(1, host.Formatted);
        }

        [Fact]
        public void BanditTokensAtIndexZeroDuplicatedOrWithoutAnIndexAreLeftUnchanged()
        {
            // FixBanditIndex is static and is called directly on hand-built token lists.
            MethodInfo fix = typeof(Starstorm2PtBrLoader).GetMethod("FixBanditIndex", BindingFlags.Static | BindingFlags.NonPublic);
            FormatToken atZero = new FormatToken(Host.Bandit, 0, () => 1);
            FormatToken first = new FormatToken(Host.Bandit, 1, () => 1);
            FormatToken second = new FormatToken(Host.Bandit, 1, () => 1);
            FormatToken afterNoIndex = new FormatToken(Host.Bandit, 1, () => 1);

            // The three lists hold a Bandit token already at index 0, two Bandit tokens at index
            // 1, and an entry without formattingIndex ahead of the token. In each case every index
            // stays as it was.
            fix.Invoke(null, new object[] { new List<FormatToken> { atZero, first } });
            fix.Invoke(null, new object[] { new List<FormatToken> { first, second } });
            fix.Invoke(null, new object[] { new List<object> { new { languageToken = Host.Bandit }, afterNoIndex } });

            Assert.Equal(new[] { 0, 1, 1, 1 }, new[] { atZero.formattingIndex, first.formattingIndex, second.formattingIndex, afterNoIndex.formattingIndex });
        }

        [Fact]
        public void ChangesMadeWhileAnotherLanguageIsActiveAreNotRefreshedLater()
        {
            using Host host = new Host();
            host.Start();
            // A change made while English is active, followed by a switch back to pt-BR, must not
            // cause a later refresh, so Formatted stays 0.
            Language.currentLanguage = new Language("en");

            host.Damage.Value = 300;
            host.Call("LateUpdate");
            Language.currentLanguage = new Language("pt-BR");
            host.Call("LateUpdate");

            Assert.Equal(0, host.Formatted);
        }

        [Fact]
        public void AMissingItemsConfigGivesAWarning()
        {
            using Host host = new Host(items: false);
            host.Start();

            Assert.Contains("Starstorm 2 item configuration was unavailable for automatic text refresh.", host.Log.ToString());
        }

        [Fact]
        public void ARefreshThatThrowsGivesAWarning()
        {
            using Host host = new Host();
            host.Start();
            // The exception's message must appear in the warning, and the refresh must not fail
            // LateUpdate.
            host.BanditValue = () => throw new InvalidOperationException("sem valor");

            host.Damage.Value = 300;
            host.Call("LateUpdate");

            Assert.Contains("Could not refresh Starstorm 2 item descriptions: sem valor", host.Log.ToString());
        }
    }
}
