using System.IO;
using Newtonsoft.Json;

namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// Settings of type T kept as JSON in one file.
    /// </summary>
    public abstract class SettingsPersistenceBase<T> where T : class
    {
        private readonly string filePath;

        protected SettingsPersistenceBase(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// The file's settings, or null when there is no file.
        /// </summary>
        public T Load()
        {
            return File.Exists(filePath) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath)) : null;
        }

        public T LoadOrDefault()
        {
            return Load() ?? Default();
        }

        /// <summary>
        /// Creates the file's folder when it is missing and overwrites the file.
        /// </summary>
        public void Save(T settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        protected abstract T Default();
    }
}
