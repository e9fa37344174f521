using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.callaTix.Json
{
    /// <summary>
    /// Shared serializer settings; each With* method returns a new copy, so Default is never
    /// changed in place.
    /// </summary>
    public static class JsonSettings
    {
        /// <summary>
        /// Поведение по умолчанию
        /// </summary>
        public static readonly JsonSerializerSettings Default = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore, // Игнорировать циклические ссылки объектов
            NullValueHandling = NullValueHandling.Ignore, // Игнорировать null-значения
            Formatting = Formatting.None // Без форматирования на выходе
        };

        /// <summary>
        /// Задает форматирование для вывода в строку
        /// </summary>
        public static JsonSerializerSettings WithFormatting(this JsonSerializerSettings settings, Formatting formatting)
        {
            // The copy constructor takes every setting from the source, then only Formatting is
            // replaced.
            return new JsonSerializerSettings(settings)
            {
                Formatting = formatting
            };
        }

        /// <summary>
        /// Настройка обработки циклических ссылок объектов
        /// </summary>
        public static JsonSerializerSettings WithReferenceLoopHandling(this JsonSerializerSettings settings, ReferenceLoopHandling referenceLoopHandling)
        {
            return new JsonSerializerSettings(settings)
            {
                ReferenceLoopHandling = referenceLoopHandling
            };
        }

        /// <summary>
        /// Настройка обработки null-значений
        /// </summary>
        public static JsonSerializerSettings WithNullValueHandling(this JsonSerializerSettings settings, NullValueHandling nullValueHandling)
        {
            return new JsonSerializerSettings(settings)
            {
                NullValueHandling = nullValueHandling
            };
        }

        /// <summary>
        /// конвертер для сериализации и десереализации объекта
        /// </summary>
        public static JsonSerializerSettings WithConverter(this JsonSerializerSettings settings, JsonConverter converter)
        {
            // The converter is added to the copied settings; calling this twice adds two
            // converters.
            return new JsonSerializerSettings(settings)
            {
                Converters = { converter }
            };
        }

        /// <summary>
        /// конвертер для сериализации и деревариализации enum свойств объекта
        /// </summary>
        public static JsonSerializerSettings WithEnumAsString(this JsonSerializerSettings settings)
        {
            // Writes enums by name instead of by number.
            return settings.WithConverter(new StringEnumConverter());
        }
    }
}
