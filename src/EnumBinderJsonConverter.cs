/*
 * Reads enum and nullable enum values for Newtonsoft.Json by building an EnumBinder for each read
 * and reusing its TryParseValue. JSON bodies therefore accept the same value, name and attribute
 * texts as route and query values. Since CanWrite is false, writing is left to the serializer's
 * default handling.
 */
using System;
using Newtonsoft.Json;


using RestSharp.Extensions;

namespace Cyvatra.Libraries.CSharp.EnumBinding
{
    internal class EnumBinderJsonConverter : JsonConverter
    {
        private readonly EnumBinding _defaultFlags;

        internal EnumBinderJsonConverter( EnumBinding defaultFlags ) => _defaultFlags = defaultFlags;

        public override bool CanRead => true;
        public override bool CanWrite => false;

        public override bool CanConvert( Type objectType )
        {
            if (EnumBinderHelper.IsEnum( objectType ))
                return true;
            if (EnumBinderHelper.IsNullableEnum( objectType, out _ ))
                return true;
            return false;
        }

        public override object? ReadJson( JsonReader reader,
            Type objectType,
            object? existingValue,
            JsonSerializer serializer )
        {
            // A JSON null yields null only for Nullable<TEnum>; a plain enum rejects it.
            if (JsonToken.Null == reader.TokenType) {
                if (EnumBinderHelper.IsNullableEnum( objectType, out _ ))
                    return null;
                throw new JsonException( "Enum value can't be null." );
            }
            // Numbers and strings both go through their text form, so 2 and "2" bind alike.
            // Floats, booleans and other tokens fall through to the final throw.
            if (JsonToken.Integer == reader.TokenType || JsonToken.String == reader.TokenType) {
                var rawValue = reader.Value?.ToString();
                var binder = PrepareBinder( objectType );

                if (binder.TryParseValue( rawValue, out var parsed ))
                    return parsed;

                throw new JsonException( $"Can't bind value \"{rawValue}\"." );
            }

            throw new JsonException( "Can't parse fraction." );
        }

        private EnumBinder PrepareBinder( Type objectType )
        {
            var type = objectType;
            var nullable = false;
            // This branch throws only for types that CanConvert rejects.
            if (!EnumBinderHelper.IsEnum( type )) {
                if (EnumBinderHelper.IsNullableEnum( objectType, out var underlyingType )) {
                    type = underlyingType!;
                    nullable = true;
                }
                else {
                    throw new JsonException( "Enum value can't be null." );
                }
            }
            // An EnumBindingAttribute on the enum type overrides the converter's default flags.
            var binderFlags = _defaultFlags;

            var enumBinderAttribute = type.GetAttribute<EnumBindingAttribute>();
            if (null != enumBinderAttribute)
                binderFlags = enumBinderAttribute.Flags;



            return new EnumBinder( type, nullable, binderFlags );
        }

        public override void WriteJson( JsonWriter writer, object? value, JsonSerializer serializer ) =>
            throw new NotSupportedException();
    }
}
