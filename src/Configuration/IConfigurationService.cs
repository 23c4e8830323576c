using Service.Configuration.Enums;

namespace Service.Configuration
{
    /// <summary>
    /// The kiosk's settings, handed in by the program that uses this library.
    /// </summary>
    public interface IConfigurationService
    {
        string GetValue(SettingNames name);
        T GetValue<T>(SettingNames name, T defaultValue);
    }
}
