// Stand-in for the game (Risk of Rain 2): the load event and the language table the plug-in uses.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLoadFinished;

        /// <summary>The game raises onLoadFinished once its content has loaded.</summary>
        public static void FinishLoading()
        {
            onLoadFinished?.Invoke();
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(string name)
        {
            this.name = name;
        }

        public static Language currentLanguage { get; set; }
        public string name { get; }

        public void SetStringByToken(string token, string value)
        {
            strings[token] = value;
        }

        public string GetLocalizedStringByToken(string token)
        {
            return strings.TryGetValue(token, out string value) ? value : token;
        }
    }
}
