using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin.Json
{
    /// <summary>
    /// Настройки JSON-сериализации/десериализации.
    /// </summary>
    public static class JsonSettings
    {
        /// <summary>
        /// Настройки используемые в плагине по умолчанию.
        /// </summary>
        public static readonly JsonSerializerSettings Default = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Возвращает настройки с modified formatting.
        /// </summary>
        /// <param name="settings">Настройки.</param>
        /// <param name="formatting">Форматирование.</param>
        /// <returns>Настройки с modified formatting.</returns>
        public static JsonSerializerSettings WithFormatting(this JsonSerializerSettings settings,
            Formatting formatting)
        {
            // The copy constructor keeps the other fields, including the converters, and changes
            // only Formatting.
            return new JsonSerializerSettings(settings) { Formatting = formatting };
        }

        /// <summary>
        /// Возвращает настройки с modified ReferenceLoopHandling.
        /// </summary>
        /// <param name="settings">Настройки.</param>
        /// <param name="referenceLoopHandling">Форматирование.</param>
        /// <returns>Настройки с modified ReferenceLoopHandling.</returns>
        public static JsonSerializerSettings WithReferenceLoopHandling(this JsonSerializerSettings settings,
            ReferenceLoopHandling referenceLoopHandling)
        {
            return new JsonSerializerSettings(settings) { ReferenceLoopHandling = referenceLoopHandling };
        }

        /// <summary>
        /// Возвращает настройки с modified NullValueHandling.
        /// </summary>
        /// <param name="settings">Настройки.</param>
        /// <param name="nullValueHandling">Форматирование.</param>
        /// <returns>Настройки с modified NullValueHandling.</returns>
        public static JsonSerializerSettings WithNullValueHandling(this JsonSerializerSettings settings,
            NullValueHandling nullValueHandling)
        {
            return new JsonSerializerSettings(settings) { NullValueHandling = nullValueHandling };
        }

        /// <summary>
        /// Возвращает настройки с modified конвертером.
        /// </summary>
        /// <param name="settings">Настройки.</param>
        /// <param name="converter">Конвертер.</param>
        /// <returns>Настройки с modified конвертером.</returns>
        public static JsonSerializerSettings WithConverter(this JsonSerializerSettings settings,
            JsonConverter converter)
        {
            // Adds to the converters copied from settings, so calling it twice adds a second
            // converter.
            return new JsonSerializerSettings(settings) { Converters = { converter } };
        }

        /// <summary>
        /// Возвращает настройки с modified сохранения перечисления в атрибутах или в строках.
        /// </summary>
        /// <param name="settings">Настройки.</param>
        /// <returns>Настройки сохранения перечисления в строках.</returns>
        public static JsonSerializerSettings WithEnumAsString(this JsonSerializerSettings settings)
        {
            return WithConverter(settings, new StringEnumConverter());
        }
    }
}
