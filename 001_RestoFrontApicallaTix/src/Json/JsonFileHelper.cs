/*
 * Saves objects to files as JSON and loads them back, using an indented copy of
 * JsonSettings.Default when no settings are given. Each step's failure is logged and, unless
 * throwException is true, swallowed. A save that fails to serialize writes nothing, and a load
 * that fails at any step returns null. A null or empty path throws ArgumentNullException whatever
 * throwException says.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.callaTix.Json;
using static Resto.Front.Api.PyrusTaskServiceWindowPlugin.Json.JsonExtensions;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;

namespace Resto.Front.Api.callaTix.Json
{
    internal static class JsonFileHelper
    {
        private static readonly PluginLogger _logger = new PluginLogger("JsonFileHelper");
        /// <summary>
        /// WithFormatting copies the settings, so JsonSettings.Default itself stays unindented for
        /// HTTP bodies.
        /// </summary>
        private static readonly JsonSerializerSettings _defaultSerializerSettings = JsonSettings.Default
            .WithFormatting(Formatting.Indented);

        /// <summary>
        /// Сохраняет объект в файл в формате JSON
        /// </summary>
        /// <param name="filePath">Путь к файлу</param>
        /// <param name="data">Данные</param>
        /// <param name="log">Логировать</param>
        /// <param name="serializerSettings">Настройк сериализатора</param>
        /// <param name="throwException">Выбрасывать ошибку</param>
        public static void SerializeToFile(string filePath, object data, bool log = false, JsonSerializerSettings serializerSettings = null, bool throwException = false)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            string json = null;
            // Null settings mean the indented defaults, so files written and read here without
            // explicit settings use the same configuration.
            serializerSettings ??= _defaultSerializerSettings;

            try
            {
                // If serialization fails and is swallowed, nothing is written, so the file keeps
                // its data.
                json = data.ToJson(serializerSettings);
            }
            catch (Exception exception)
            {
                _logger.Error($"Error on serilize data for save in file '{filePath}'", exception, nameof(SerializeToFile));
                // throw; rethrows the original exception with its stack trace after logging.
                if (throwException)
                    throw;
                return;
            }

            try
            {
                // WriteAllText creates the file or overwrites it entirely, writing UTF-8.
                File.WriteAllText(filePath, json);
            }
            catch (Exception exception)
            {
                _logger.Error($"Error on write serilized data '{json}' to file '{filePath}'", exception, nameof(SerializeToFile));
                if (throwException)
                    throw;
            }

            // The info message includes the full JSON text, which can be large for big objects.
            if (log)
                _logger.Info($"Data '{json}' saved to file '{filePath}'", nameof(SerializeToFile));
        }

        /// <summary>
        /// Сохраняет объект в файл в формате JSON
        /// </summary>
        /// <param name="filePath">Путь к файлу</param>
        /// <param name="data">Данные</param>
        /// <param name="log">Логировать</param>
        /// <param name="serializerSettings">Настройк сериализатора</param>
        /// <param name="throwException">Выбрасывать ошибку</param>
        public static void SerializeToFile<T>(string filePath, T data, bool log = false, JsonSerializerSettings serializerSettings = null, bool throwException = false) where T : class
        {
            // Generic twin of the object overload; T is limited to reference types, and the steps
            // and failure handling are the same.
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            string json = null;
            serializerSettings ??= _defaultSerializerSettings;

            try
            {
                // A serialization failure here returns before the file is touched, leaving any
                // existing content in place.
                json = data.ToJson(serializerSettings);
            }
            catch (Exception exception)
            {
                _logger.Error($"Error on serilize data for save in file '{filePath}'", exception, nameof(SerializeToFile));
                if (throwException)
                    throw;
                return;
            }

            try
            {
                // Creates or fully overwrites the file, writing UTF-8.
                File.WriteAllText(filePath, json);
            }
            catch (Exception exception)
            {
                _logger.Error($"Error on write serilized data '{json}' to file '{filePath}'", exception, nameof(SerializeToFile));
                if (throwException)
                    throw;
            }

            if (log)
                _logger.Info($"Data '{json}' saved to file '{filePath}'", nameof(SerializeToFile));
        }

        /// <summary>
        /// Десериализует данные из файла в формате JSON
        /// </summary>
        /// <param name="filePath">Путь к файлу</param>
        /// <param name="serializerSettings">Настройк сериализатора</param>
        /// <param name="throwException">Выбрасывать ошибку</param>
        public static T DeserializeFromFile<T>(string filePath, JsonSerializerSettings serializerSettings = null, bool throwException = false) where T : class
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            // A missing file is not an error: it returns null without logging, even when
            // throwException is set.
            if (!File.Exists(filePath)) return null;

            string json = null;
            serializerSettings ??= _defaultSerializerSettings;

            try
            {
                json = File.ReadAllText(filePath);
            }
            catch (Exception exception)
            {
                _logger.Error($"Error on read data from file '{filePath}'", exception, nameof(DeserializeFromFile));
                // When the read fails and the error is swallowed, json stays null and the empty
                // check below returns null.
                if (throwException)
                    throw;
            }

            // An empty file also yields null without any attempt to deserialize.
            if (string.IsNullOrEmpty(json)) return null;

            T result = null;

            try
            {
                // Read with the settings resolved above, the same as the file was written with.
                result = JsonConvert.DeserializeObject<T>(json, serializerSettings);
            }
            catch (Exception exception)
            {
                _logger.Error($"Error on deserialize data from file '{filePath}' to object '{typeof(T).Name}'", exception, nameof(DeserializeFromFile));
                // When swallowed, result stays null, so the caller cannot tell a corrupt file from
                // a missing one.
                if (throwException)
                    throw;
            }

            // Also null when the file holds only the JSON literal null.
            return result;
        }
    }
}
