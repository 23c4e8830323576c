namespace Service.Language
{
    /// <summary>
    /// The kiosk's texts by key, handed in by the program that uses this library.
    /// </summary>
    public interface ILanguageService
    {
        string GetValue(string key);
    }
}
