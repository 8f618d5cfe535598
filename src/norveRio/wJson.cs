using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Json;

namespace norveRio
{
    /// <summary>
    /// System.Text.Json with public fields included and names as declared. Every call reports
    /// failure through its result instead of throwing; a JSON null counts as a failure.
    /// </summary>
    public static class wJson
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
        };

        private static readonly JsonSerializerOptions indentedOptions = new JsonSerializerOptions(options)
        {
            WriteIndented = true,
        };

        public static string? serialize(object value, bool indented)
        {
            try
            {
                return JsonSerializer.Serialize(value, indented ? indentedOptions : options);
            }
            catch
            {
                return null;
            }
        }

        public static bool serializeFile(object value, bool indented, string path)
        {
            string? json = serialize(value, indented);

            if (json == null)
            {
                return false;
            }

            try
            {
                File.WriteAllText(path, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool deserialize<T>([NotNullWhen(true)] out T? value, string? json)
        {
            return deserialize(out value, json == null ? null : Encoding.UTF8.GetBytes(json));
        }

        public static bool deserialize<T>([NotNullWhen(true)] out T? value, byte[]? utf8)
        {
            value = default;

            if (utf8 == null)
            {
                return false;
            }

            try
            {
                value = JsonSerializer.Deserialize<T>(utf8, options);
            }
            catch
            {
            }

            return value != null;
        }

        public static bool deserializeFile<T>([NotNullWhen(true)] out T? value, string path)
        {
            value = default;

            try
            {
                return deserialize(out value, File.ReadAllText(path));
            }
            catch
            {
                return false;
            }
        }
    }
}
