using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.MarkupConverter
{
    /// <summary>
    /// Reads an on/off setting for the converters. Only used while the IConfigService in this
    /// project has no bool overload (the one of 001 has, and its instance method takes precedence).
    /// </summary>
    public static class ConfigServiceExtensions
    {
        public static bool Get(this IConfigService configService, string key, bool defaultValue)
        {
            return bool.TryParse(configService.Get(key, (string)null), out var value) ? value : defaultValue;
        }
    }
}
