using System.Collections.Generic;

namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// The settings, kept in memory. A key is read from the registry the first time it is asked
    /// for, and Save writes every key back.
    /// </summary>
    public class LocalData
    {
        public static readonly LocalData Release = new LocalData();

        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        private LocalData()
        {
        }

        public bool TryGetValue(string key, out string value)
        {
            if (!this._values.TryGetValue(key, out value))
            {
                value = RegistryHelper.ReadValue(key);
                this._values[key] = value;
            }
            return !string.IsNullOrEmpty(value);
        }

        public string Read(string key)
        {
            string value;
            this.TryGetValue(key, out value);
            return value;
        }

        public void Write(string key, string value)
        {
            this._values[key] = value;
        }

        public void Save()
        {
            foreach (var pair in this._values)
            {
                RegistryHelper.WriteValue(pair.Key, pair.Value);
            }
        }
    }
}
