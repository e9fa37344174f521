/*
 * Saves objects to JSON files and reads them back, each time by a full-text write or read of the
 * whole file. Both write overloads serialize first and write second, and the read method reads the
 * text and then deserializes it. Errors are logged under this class's name and are rethrown only
 * when throwException is true. An empty path, however, always throws ArgumentNullException.
 */
using System;
using System.IO;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Newtonsoft.Json;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin.Json
{
    internal static class JsonFileHelper
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(JsonFileHelper));
        /// <summary>
        /// Built from the plugin defaults, which ignore reference loops and null values, with
        /// indented output added; WithFormatting returns a copy, so JsonSettings.Default itself
        /// stays unindented.
        /// </summary>
        private static readonly JsonSerializerSettings _defaultSerializerSettings =
            JsonSettings.Default.WithFormatting(Formatting.Indented);

        /// <summary>
        /// Сериализация и запись в файл
        /// </summary>
        /// <param name="filePath">Полный путь к файлу</param>
        /// <param name="data">Данные для записи</param>
        /// <param name="log">Логировать результат</param>
        /// <param name="serializerSettings">Параметры сериализации</param>
        /// <param name="throwException">Выбросить исключения после их перехвата?</param>
        public static void SerializeToFile(string filePath, object data, bool log = false,
            JsonSerializerSettings serializerSettings = null, bool throwException = false)
        {
            // This check comes before any try block, so a null or empty path throws even when
            // throwException is false.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            string serializedData = null;

            if (serializerSettings == null)
            {
                serializerSettings = _defaultSerializerSettings;
            }

            try
            {
                // Goes through JsonExtensions.ToJson, which keeps the non-null settings given
                // here; a null data object still serializes, to the text null.
                serializedData = data.ToJson(serializerSettings);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on serilize data for save in file '{filePath}'", ex);

                if (throwException)
                {
                    // A bare throw rethrows the same exception with its original stack trace.
                    throw;
                }

                // Returning here leaves any existing file untouched.
                return;
            }

            // Reached only when serializing succeeded, so a failure never empties the file.
            try
            {
                // Creates the file or replaces its whole content; the folder must already exist.
                File.WriteAllText(filePath, serializedData);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on write serilized data '{serializedData}' to file '{filePath}'", ex);

                if (throwException)
                {
                    throw;
                }
            }

            // The info line carries the full serialized text, so large objects make large log
            // entries.
            if (log)
            {
                _logger.Info($"Data '{serializedData}' saved to file '{filePath}'");
            }
        }
        /// <summary>
        /// Сериализация и запись в файл
        /// </summary>
        /// <typeparam name="T">Тип данных для записи</typeparam>
        /// <param name="filePath">Полный путь к файлу</param>
        /// <param name="data">Данные для записи</param>
        /// <param name="log">Логировать результат</param>
        /// <param name="serializerSettings">Параметры сериализации</param>
        /// <param name="throwException">Выбросить исключения после их перехвата?</param>
        public static void SerializeToFile<T>(string filePath, T data, bool log = false,
            JsonSerializerSettings serializerSettings = null, bool throwException = false)
            where T : class
        {
            // Follows the same steps as the object overload above; the class constraint only
            // limits T to reference types.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            string serializedData = null;

            if (serializerSettings == null)
            {
                serializerSettings = _defaultSerializerSettings;
            }

            try
            {
                serializedData = data.ToJson(serializerSettings);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on serilize data for save in file '{filePath}'", ex);

                if (throwException)
                {
                    throw;
                }

                return;
            }

            try
            {
                File.WriteAllText(filePath, serializedData);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on write serilized data '{serializedData}' to file '{filePath}'", ex);

                if (throwException)
                {
                    throw;
                }
            }

            if (log)
            {
                _logger.Info($"Data '{serializedData}' saved to file '{filePath}'");
            }
        }

        /// <summary>
        /// Чтение из файла и десериализация
        /// </summary>
        /// <typeparam name="T">Тип возвращаемых данных</typeparam>
        /// <param name="filePath">Полный путь к файлу</param>
        /// <param name="serializerSettings">Параметры десериализации</param>
        /// <param name="throwException">Выбросить исключения после их перехвата?</param>
        /// <returns>Результат десериализации или null в случае ошибки</returns>
        public static T DeserializeFromFile<T>(string filePath, JsonSerializerSettings serializerSettings = null,
            bool throwException = false) where T : class
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // A missing file yields null with nothing logged, even when throwException is true, so
            // callers cannot tell it apart from an empty file.
            if (!File.Exists(filePath))
            {
                return null;
            }

            string fileContent = null;

            if(serializerSettings == null)
            {
                serializerSettings = _defaultSerializerSettings;
            }

            try
            {
                // When reading fails and the error is not rethrown, fileContent stays null, and
                // the check below turns that into a null result.
                fileContent = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on read data from file '{filePath}'", ex);

                if (throwException)
                {
                    throw;
                }
            }

            // Stops here before deserializing, so an empty file gives null rather than a parser
            // error.
            if(string.IsNullOrEmpty(fileContent))
            {
                return null;
            }

            // The class constraint on T is what allows null as the starting value.
            T result = null;

            try
            {
                // Read with the same settings as the file was written with.
                result = JsonConvert.DeserializeObject<T>(fileContent, serializerSettings);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on deserialize data from file '{filePath}' to object '{typeof(T).Name}'", ex);

                if (throwException)
                {
                    throw;
                }
            }

            // Null comes back when deserialization failed without rethrowing, and also when the
            // file holds the JSON literal null.
            return result;
        }
    }
}
