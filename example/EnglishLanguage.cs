/*
 * Supplies English text for the message keys the file service raises, using a fixed dictionary
 * shared by all instances.
 */
using System.Collections.Generic;
using Evrerel.Core.Language;

namespace Evrerel.Core.FileService.Example
{
    public class EnglishLanguage : IMultiLanguageService
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["NotSupportFileType"] = "This file type is not supported.",
            ["NoColumnsDefined"] = "No columns are defined for the export.",
            ["UndefinedColumnType"] = "An export column has no type.",
        };

        public string Translate(string key)
        {
            // An unknown key comes back unchanged, so a missing entry shows its key instead of
            // throwing.
            return Texts.TryGetValue(key, out var text) ? text : key;
        }
    }
}
