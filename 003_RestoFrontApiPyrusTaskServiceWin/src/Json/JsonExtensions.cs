using Newtonsoft.Json;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin.Json
{
    /// <summary>
    /// Набор обобщённых методов расширения для (де)сериализации в формат JSON.
    /// </summary>
    public static class JsonExtensions
    {
        /// <summary>
        /// Shared instance; any change to it would affect every call that passes no settings.
        /// </summary>
        private static JsonSerializerSettings _defaultSettings = JsonSettings.Default;

        /// <summary>
        /// Сериализация объекта в строку JSON.
        /// </summary>
        /// <param name="obj">Объект для сериализации</param>
        /// <param name="serializeSettings">Дополнительные настройки сериализатора</param>
        /// <returns>Объект в строке в формате JSON.</returns>
        public static string ToJson(this object obj, JsonSerializerSettings serializeSettings = null)
        {
            if (serializeSettings == null)
                serializeSettings = _defaultSettings;
            return JsonConvert.SerializeObject(obj, serializeSettings);
        }

        /// <summary>
        /// Сериализация объекта в строку JSON.
        /// </summary>
        /// <param name="obj">Объект для сериализации</param>
        /// <param name="enumAsString">Признак, перечисления сохраняются в атрибутах или в строках.</param>
        /// <param name="indented">Признак, что будет задано Formatting.Indented.</param>
        /// <param name="serializeSettings">Дополнительные настройки сериализатора (необязательно)</param>
        /// <returns>Объект в строке в формате JSON.</returns>
        public static string ToJson(this object obj, bool enumAsString, bool indented,
            JsonSerializerSettings serializeSettings = null)
        {
            if (serializeSettings == null)
                serializeSettings = _defaultSettings;

            // Each With method builds a new settings object, so neither the caller's settings nor
            // the defaults are changed.
            if (enumAsString)
                serializeSettings = JsonSettings.WithEnumAsString(serializeSettings);

            // Turns on indented output.
            if (indented)
                serializeSettings = JsonSettings.WithFormatting(serializeSettings, Formatting.Indented);

            return JsonConvert.SerializeObject(obj, serializeSettings);
        }

        /// <summary>
        /// Десериализация строки JSON в объект .NET.
        /// </summary>
        /// <typeparam name="T">Тип, на который нужно привести данные.</typeparam>
        /// <param name="json">Строка в формате JSON.</param>
        /// <param name="serializerSettings">Дополнительные настройки сериализатора (необязательно)</param>
        /// <returns>Строка JSON.</returns>
        public static T FromJson<T>(this string json, JsonSerializerSettings serializerSettings = null)
        {
            // With null settings the plugin defaults apply, including NullValueHandling.Ignore.
            if (serializerSettings == null)
                serializerSettings = _defaultSettings;
            return JsonConvert.DeserializeObject<T>(json, serializerSettings);
        }
    }
}
