/*
 * Describes a settings object as JSON by reflecting over its public properties. For each property,
 * BuildPropertyCollection gathers a JSON name, a display name from UiPropertyAttribute, a type
 * label from GetPropertyType, a maximum input length from GetMaxLength and enum choices from
 * GetAvailableValues. Non-null class values other than strings are described recursively, so the
 * output nests PropertyCollections inside Value. No state is kept between calls.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;

namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme;

public static class SettingsSerializer
{
    public static string ConvertToObjectDescription<T>(T value, JsonSerializerOptions? jsonOptions = null)
        where T : class
    {
        // Throws ArgumentNullException for a null value; when jsonOptions is null the serializer
        // defaults apply, so member names stay as declared, such as Properties and Type.
        ArgumentNullException.ThrowIfNull(value, nameof(value));

        return JsonSerializer.Serialize(BuildPropertyCollection(value), jsonOptions);
    }

    private static PropertyCollection BuildPropertyCollection(object value)
    {
        // Uses the runtime type rather than T, so properties declared on derived classes are
        // included.
        var propertyInfos = value.GetType().GetProperties();
        var propertyCollection = new PropertyCollection
        {
            Properties = new Dictionary<string, PropertyData>()
        };

        foreach (var propertyInfo in propertyInfos)
        {
            // The key is the JsonPropertyName if one is set, else the CLR name; Dictionary.Add
            // throws if two properties end up with the same key.
            string propertyNameJsonFormat = propertyInfo.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                ?? propertyInfo.Name;

            string? propertyNameUiFormat = propertyInfo
                .GetCustomAttribute<UiPropertyAttribute>()
                ?.LocalizedName;

            object? propertyValue = propertyInfo.GetValue(value);

            string propertyJsonType = GetPropertyType(propertyInfo);
            object[]? availableValues = GetAvailableValues(propertyInfo);

            object? data;

            // A null class value stays null instead of becoming an empty nested collection.
            if (propertyValue is not null && IsComplexType(propertyInfo.PropertyType))
            {
                data = BuildPropertyCollection(propertyValue);
            }
            else
            {
                data = propertyValue;
            }

            int? maxLength = GetMaxLength(propertyInfo.PropertyType);

            var prop = new PropertyData
            {
                Type = propertyJsonType,
                Value = data,
                DisplayName = propertyNameUiFormat,
                MaxLength = maxLength,
                AvailableValues = availableValues
            };

            propertyCollection.Properties.Add(propertyNameJsonFormat, prop);
        }

        return propertyCollection;
    }

    private static int? GetMaxLength(Type type)
    {
        // Nullable wrappers are unwrapped first, so int? gives the same length as int. The result
        // is the character count of the longest text form: int.MinValue "-2147483648" gives 11 and
        // byte 255 gives 3. Types without a case, such as string, give null. Enum types report
        // their underlying integer code, so an int-based enum also gets 11.
        return Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type) switch
        {
            TypeCode.Byte => byte.MaxValue.ToString().Length,
            TypeCode.SByte => sbyte.MinValue.ToString().Length,
            TypeCode.Int16 => short.MinValue.ToString().Length,
            TypeCode.UInt16 => ushort.MaxValue.ToString().Length,
            TypeCode.Int32 => int.MinValue.ToString().Length,
            TypeCode.UInt32 => uint.MaxValue.ToString().Length,
            TypeCode.Int64 => long.MinValue.ToString().Length,
            TypeCode.UInt64 => ulong.MaxValue.ToString().Length,
            TypeCode.Single => float.MinValue.ToString("R").Length,
            TypeCode.Double => double.MinValue.ToString("R").Length,
            TypeCode.Decimal => decimal.MinValue.ToString("R").Length,
            TypeCode.Boolean => 1,
            _ => null
        };
    }

    private static bool IsNumericPrimitive(Type type)
    {
        // Only exact types match, so a Nullable<T> property does not count as numeric here.
        return type == typeof(byte) ||
            type == typeof(sbyte) ||
            type == typeof(short) ||
            type == typeof(ushort) ||
            type == typeof(int) ||
            type == typeof(uint) ||
            type == typeof(long) ||
            type == typeof(ulong) ||
            type == typeof(float) ||
            type == typeof(double) ||
            type == typeof(decimal);
    }

    private static bool IsNullableType(PropertyInfo property, out Type? nullableType)
    {
        if (property.PropertyType.IsGenericType &&
            property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            nullableType = property.PropertyType.GetGenericArguments()[0];
            return true;
        }

        nullableType = null;
        return false;
    }

    private static string GetPropertyType(PropertyInfo property)
    {
        // Checks run in order: enums, then numerics, then a non-Default ControlBehavior, else the
        // lowercased type name. For example, bool gives "boolean" and Password gives "password".
        if (property.PropertyType.IsEnum)
        {
            return "string";
        }

        if (IsNumericPrimitive(property.PropertyType))
        {
            return "number";
        }

        UiPropertyAttribute? attr = property.GetCustomAttribute<UiPropertyAttribute>();

        if (attr is not null)
        {
            if (attr.ControlBehavior is not ControlBehavior.Default)
            {
                return attr.ControlBehavior.ToString().ToLower();
            }

            return property.PropertyType.Name.ToLower();
        }

        return property.PropertyType.Name.ToLower();
    }

    private static object[]? GetAvailableValues(PropertyInfo property)
    {
        // Enum values are boxed into an object array in the order GetEnumValues returns them; with
        // default options they serialize as numbers.
        if (property.PropertyType.IsEnum)
        {
            var values = property.PropertyType.GetEnumValues();
            var index = 0;
            var availableValues = new object[values.Length];
            foreach (var enumValue in values)
            {
                availableValues[index] = enumValue;
                ++index;
            }
            return availableValues;
        }

        return null;
    }

    private static bool IsComplexType(Type type)
    {
        // Strings are classes but are treated as simple values.
        return type.IsClass && type != typeof(string);
    }
}
