/*
 * Keeps every setting in memory as text, in a map from section name to entry name to value. Start
 * fills that map from the XML file. SaveConfig writes it back, and so does Stop when the service
 * was built with saveOnStop. Get and Set touch only memory, under one lock, so nothing reaches the
 * disk until SaveConfig or Stop. Until Start has loaded the file, every Get returns its default.
 * Reset empties the map and deletes the file.
 */
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model.Configuration;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace com.daldator.eqall.core.Services
{
    /// <summary>
    /// The program settings, kept in one XML file under the storage path: one element per section
    /// holding one element per entry. A section or entry name that is an alias of another (the
    /// same enum value) is stored under the name declared first, so a setting written under one
    /// name is read back under the other.
    /// </summary>
    public class XmlConfigurationService : IConfigurationService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(XmlConfigurationService));
        private const string FileName = "Configuration.xml";

        private readonly ServiceManagerBase _manager;
        private readonly bool _saveOnStop;
        /// <summary>
        /// Outer keys are section names and inner keys are entry names, both taken from KeyName;
        /// booleans are stored as their text.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();
        private readonly object _lock = new object();

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;

        /// <param name="saveOnStop">Write the settings to the file when the service stops, so
        /// values Set without a SaveConfig are kept as well.</param>
        public XmlConfigurationService(ServiceManagerBase manager, bool saveOnStop)
        {
            _manager = manager;
            _saveOnStop = saveOnStop;
        }

        /// <summary>
        /// Built on each use from the manager's storage path, so Load, SaveConfig and Reset all use
        /// the same file.
        /// </summary>
        private string FilePath => _manager.BuildStoragePath(FileName);

        public bool IsStopped { get; private set; } = true;

        public bool Start()
        {
            IsStopped = false;
            Load();
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Stop()
        {
            IsStopped = true;
            if (_saveOnStop)
            {
                SaveConfig();
            }
            ServiceStopped?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public string Get(ConfSection section, ConfEntry entry, string defaultValue)
        {
            lock (_lock)
            {
                Dictionary<string, string> values;
                string value;
                // Both lookups go through KeyName, so an alias reaches the same stored value as
                // the name it stands for.
                if (_sections.TryGetValue(KeyName(section), out values) && values.TryGetValue(KeyName(entry), out value))
                {
                    return value;
                }
            }
            // Reached when either the section or the entry is missing; a stored empty string is
            // returned as it is.
            return defaultValue;
        }

        public bool Get(ConfSection section, ConfEntry entry, bool defaultValue)
        {
            bool value;
            // A missing entry passes null, which TryParse rejects, so it gets the default; so does
            // any text other than true or false, in any case.
            return bool.TryParse(Get(section, entry, null), out value) ? value : defaultValue;
        }

        public void Set(ConfSection section, ConfEntry entry, string value)
        {
            lock (_lock)
            {
                Dictionary<string, string> values;
                if (!_sections.TryGetValue(KeyName(section), out values))
                {
                    values = new Dictionary<string, string>();
                    _sections[KeyName(section)] = values;
                }
                // A null value is kept as an empty string, so a later Get returns "" instead of
                // its default.
                values[KeyName(entry)] = value ?? string.Empty;
            }
        }

        public void Set(ConfSection section, ConfEntry entry, bool value)
        {
            // Stores "True" or "False", which the boolean Get parses back.
            Set(section, entry, value.ToString());
        }

        public bool SaveConfig()
        {
            try
            {
                XElement root;
                lock (_lock)
                {
                    // The tree is built under the lock, but the file is written outside it, so a
                    // slow disk does not hold up Get and Set.
                    root = new XElement("Configuration",
                        _sections.Select(s => new XElement(s.Key, s.Value.Select(e => new XElement(e.Key, e.Value)))));
                }
                root.Save(FilePath);
                return true;
            }
            catch (Exception ex)
            {
                // A failed write leaves the in-memory settings as they were and returns false.
                LOG.Error($"Failed to save configuration to {FilePath}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Forgets every setting and deletes the file.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _sections.Clear();
            }
            try
            {
                // Memory is already empty, so a failed delete only leaves the old file, which the
                // next Load reads again.
                File.Delete(FilePath);
            }
            catch (Exception ex)
            {
                LOG.Error($"Failed to delete configuration {FilePath}: {ex.Message}");
            }
        }

        private void Load()
        {
            lock (_lock)
            {
                // Cleared first so that a missing or unreadable file leaves no earlier values
                // behind.
                _sections.Clear();
                if (!File.Exists(FilePath))
                {
                    return;
                }
                try
                {
                    foreach (var section in XElement.Load(FilePath).Elements())
                    {
                        // A section element that occurs twice replaces the earlier one, while a
                        // repeated entry inside one section makes ToDictionary throw.
                        _sections[section.Name.LocalName] = section.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error($"Failed to read configuration {FilePath}, defaults are used: {ex.Message}");
                    // A partly read file is dropped entirely, so every Get falls back to its
                    // default.
                    _sections.Clear();
                }
            }
        }

        /// <summary>
        /// The first declared name of the value, so that aliases share one key.
        /// </summary>
        private static string KeyName<T>(T value) where T : struct
        {
            // Looks through the enum's public static fields for one whose value equals the
            // argument and takes its name. An undefined value finds no field, and First throws.
            return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
                .First(f => f.GetValue(null).Equals(value)).Name;
        }
    }
}
