namespace Evrerel.Core.Language
{
    /// <summary>
    /// Registered by the app that uses the library.
    /// </summary>
    public interface IMultiLanguageService
    {
        string Translate(string key);
    }
}
