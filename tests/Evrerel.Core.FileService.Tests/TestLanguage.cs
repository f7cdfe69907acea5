/*
 * Returns "T:" plus the key, so tests can assert which message was raised.
 */
using Evrerel.Core.Language;

namespace Evrerel.Core.FileService.Tests
{
    public class TestLanguage : IMultiLanguageService
    {
        public string Translate(string key)
        {
            return "T:" + key;
        }
    }
}
