/*
 * Typed lookup of configuration values by key, with a caller-supplied default for each value type.
 */
using System;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IConfigService
    {
        string Get(string key, string defaultValue);

        TimeSpan Get(string key, TimeSpan defaultValue);

        bool Get(string key, bool defaultValue);

        int Get(string key, int defaultValue);
    }
}
