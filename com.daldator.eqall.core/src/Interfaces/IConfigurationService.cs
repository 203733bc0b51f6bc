/*
 * Reads and writes settings addressed by a section and an entry, as text or as a flag. Each read
 * takes a fallback value, and SaveConfig reports success as a bool.
 */
using com.daldator.eqall.core.Model.Configuration;

namespace com.daldator.eqall.core.Interfaces
{
    public interface IConfigurationService : IECallservice
    {
        string Get(ConfSection section, ConfEntry entry, string defaultValue);

        bool Get(ConfSection section, ConfEntry entry, bool defaultValue);

        void Set(ConfSection section, ConfEntry entry, string value);

        void Set(ConfSection section, ConfEntry entry, bool value);

        bool SaveConfig();

        void Reset();
    }
}
