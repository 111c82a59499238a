// Stand-in for the MSU library: its raw token table, format tokens and config registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RoR2;

namespace MSU
{
    public static class LanguageFileLoader
    {
        /// <summary>Raw token text by language name, then by token.</summary>
        public static readonly Dictionary<string, Dictionary<string, string>> _languageNameToRawTokenData =
            new Dictionary<string, Dictionary<string, string>>();
    }

    /// <summary>Fills argument formattingIndex of a token's text with a value read when the text is formatted.</summary>
    public class FormatToken
    {
        private readonly Func<object> getValue;

        public FormatToken(string languageToken, int formattingIndex, Func<object> getValue)
        {
            this.languageToken = languageToken;
            this.formattingIndex = formattingIndex;
            this.getValue = getValue;
        }

        public string languageToken { get; }
        public int formattingIndex { get; set; }

        public object GetValue() => getValue();
    }

    public static class FormatTokenManager
    {
        public static readonly List<FormatToken> FormatTokens = new List<FormatToken>();

        /// <summary>For each language token, its values placed by formattingIndex.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<string, object[]> CreateFormattingDictionary(IEnumerable tokens)
        {
            Dictionary<string, object[]> formatting = new Dictionary<string, object[]>();
            foreach (FormatToken token in tokens)
            {
                formatting.TryGetValue(token.languageToken, out object[] values);
                if (values == null || values.Length <= token.formattingIndex)
                {
                    Array.Resize(ref values, token.formattingIndex + 1);
                }
                values[token.formattingIndex] = token.GetValue();
                formatting[token.languageToken] = values;
            }
            return formatting;
        }

        /// <summary>Writes the language's raw tokens into it, those with format tokens formatted.</summary>
        public static void AddTokensFromLanguageFileLoaderAndFormatThem(Language language)
        {
            if (!LanguageFileLoader._languageNameToRawTokenData.TryGetValue(language.name, out Dictionary<string, string> tokens))
            {
                return;
            }

            Dictionary<string, object[]> formatting = CreateFormattingDictionary(FormatTokens);
            foreach (KeyValuePair<string, string> token in tokens)
            {
                language.SetStringByToken(token.Key, formatting.TryGetValue(token.Key, out object[] values)
                    ? string.Format(token.Value, values)
                    : token.Value);
            }
        }
    }
}

namespace MSU.Config
{
    public static class ConfigSystem
    {
        public static readonly Dictionary<string, ConfigFile> _identifierToConfigFile = new Dictionary<string, ConfigFile>();
    }
}
