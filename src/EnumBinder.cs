/*
 * Binds enum and nullable enum values from MVC request values by trying up to four matching
 * strategies, chosen by an EnumBinding flag set: numeric value, member name, DescriptionAttribute
 * text and EnumMemberAttribute value. BindModelAsync reads the first raw value for the model name
 * and hands it to TryParseValue, which the JSON converter also calls directly. EnumBinderHelper
 * holds the type tests that the provider, the converter and the validation attribute use to tell
 * an enum, a nullable enum or a sequence of either.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using RestSharp.Extensions;

namespace Cyvatra.Libraries.CSharp.EnumBinding
{
    public class EnumBinder : IModelBinder
    {
        private readonly Type _type;
        private readonly bool _nullable;
        private readonly EnumBinding _flag;

        public EnumBinder( Type type, bool nullable, EnumBinding flag )
        {
            _type = type;
            _nullable = nullable;
            _flag = flag;
        }


        /// <summary>
        /// When no value is present the result is left unset, which MVC treats as the model not
        /// being bound. A present but unparsable value instead records an error under the model
        /// name and sets a failed result.
        /// </summary>
        Task IModelBinder.BindModelAsync( ModelBindingContext? bindingContext )
        {
            if (bindingContext == null)
                throw new ArgumentNullException( nameof( bindingContext ) );

            var modelName = bindingContext.ModelName;


            var valueProviderResult = bindingContext.ValueProvider.GetValue( modelName );
            if (ValueProviderResult.None == valueProviderResult)
                return Task.CompletedTask;

            bindingContext.ModelState.SetModelValue( modelName, valueProviderResult );
            var rawValue = valueProviderResult.FirstValue;
            if (TryParseValue( rawValue, out var parsed ))
                return SuccessCompleteBinding( parsed, bindingContext, modelName );
            else {
                bindingContext.ModelState.TryAddModelError( modelName, $"Can't bind value \"{rawValue}\"." );
                bindingContext.Result = ModelBindingResult.Failed();
                return Task.CompletedTask;
            }
        }


        /// <summary>
        /// Strategies run in the fixed order Value, Name, Description, EnumMember, each only if its
        /// bit is set, and the first match wins. With flags Name|Description (6), the text "1"
        /// skips the numeric check, so it binds only if a member is named or described "1".
        /// </summary>
        internal bool TryParseValue( object? rawValue, out object? parsed )
        {
            parsed = null;
            // For a nullable target, a missing value or the literal text "null" succeeds with a
            // null result. For a non-nullable target, the text "null" goes on to the strategies
            // like any other string.
            if (null == rawValue || "null" == rawValue.ToString()) {
                if (_nullable)
                    return true;
            }

            if (EnumBinding.Value == (EnumBinding.Value & _flag)) {
                if (TryParseViaValue( rawValue, out parsed ))
                    return true;
            }

            if (EnumBinding.Name == (EnumBinding.Name & _flag)) {
                if (TryParseViaName( rawValue, out parsed ))
                    return true;
            }

            if (EnumBinding.Description == (EnumBinding.Description & _flag)) {
                if (TryParseViaDescriptionAttribute( rawValue, out parsed ))
                    return true;
            }

            if (EnumBinding.EnumMember == (EnumBinding.EnumMember & _flag)) {
                if (TryParseViaEnumMemberAttribute( rawValue, out parsed ))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Only members whose value equals the parsed integer match, so undefined numbers like 99
        /// fail instead of producing an out-of-range enum. Decimal holds every enum's underlying type.
        /// </summary>
        internal bool TryParseViaValue( object value, out object? parsed )
        {
            parsed = null;
            // NumberStyles.Integer accepts surrounding white space and a leading sign but no
            // decimal point or group separators, so " 2 " parses while "2.0" and "1,000" do not.
            if (!decimal.TryParse( value.ToString(), NumberStyles.Integer, null, out decimal typedValue ))
                return false;

            var values = Enum.GetValues( _type );
            // For a [Flags] enum, a combination such as 3 fails unless a member is declared with
            // that exact value. If several members share a value, the first in GetValues order is
            // returned.
            foreach (var v in values)
                if (typedValue == Convert.ToDecimal( v )) {
                    parsed = v;
                    return true;
                }
            return false;
        }

        internal bool TryParseViaName( object value, out object? parsed )
        {
            parsed = null;
            var typedValue = value.ToString();
            var values = Enum.GetValues( _type );
            var names = Enum.GetNames( _type );
            // Each name is paired with the value at the same index, which relies on Enum.GetNames
            // and Enum.GetValues returning members in the same order.
            var i = 0;
            foreach (var t in names) {
                if (t.Equals( typedValue, StringComparison.InvariantCultureIgnoreCase )) {
                    parsed = values.GetValue( i );
                    return true;
                }
                i++;
            }
            return false;
        }

        internal bool TryParseViaDescriptionAttribute( object value, out object? parsed )
            => TryParseViaAttribute<DescriptionAttribute>( value, a => a.Description, out parsed );


        internal bool TryParseViaEnumMemberAttribute( object value, out object? parsed )
            => TryParseViaAttribute<EnumMemberAttribute>( value, a => a.Value, out parsed );

        /// <summary>
        /// Scans the enum's public fields, skipping any without attribute T or whose text from
        /// nameGetter is null, and returns the first whose text matches case-insensitively.
        /// GetValue(null) reads the static field, which is the enum member itself.
        /// </summary>
        private bool TryParseViaAttribute<T>( object value, Func<T, string?> nameGetter, out object?
            parsed ) where T : Attribute
        {
            parsed = null;
            var typedValue = value.ToString();
            var fieldInfos = _type.GetFields();
            foreach (var fieldInfo in fieldInfos) {
                var attribute = fieldInfo.GetAttribute<T>();
                if (null == attribute)
                    continue;
                var name = nameGetter( attribute );
                if (null != name && name.Equals( typedValue, StringComparison.InvariantCultureIgnoreCase )) {
                    parsed = fieldInfo.GetValue( null );
                    return true;
                }
            }
            return false;
        }

        private Task SuccessCompleteBinding( object parsed, ModelBindingContext bindingContext, string modelName )
        {
            bindingContext.Result = ModelBindingResult.Success( parsed );
            return Task.CompletedTask;
        }
    }


    internal static class EnumBinderHelper
    {
        internal static bool IsEnum( Type type ) => type.IsEnum;

        internal static bool IsNullableEnum( Type type, out Type? underlyingType )
        {
            underlyingType = Nullable.GetUnderlyingType( type );
            return null != underlyingType && IsEnum( underlyingType );
        }

        /// <summary>
        /// This check and IsEnumerableNullableEnum differ only in the element test:
        /// List&lt;Color&gt; passes this one, List&lt;Color?&gt; passes the other, and no type
        /// passes both.
        /// </summary>
        internal static bool IsEnumerableEnum( Type type, out Type? underlyingType )
        {
            var result = IsEnumerable( type, out underlyingType );
            if (!result)
                return false;
            return IsEnum( underlyingType );
        }

        internal static bool IsEnumerableNullableEnum( Type type, out Type? underlyingEnumType )
        {
            underlyingEnumType = null;
            var result = IsEnumerable( type, out var underlyingType );
            if (!result)
                return false;

            return IsNullableEnum( underlyingType, out underlyingEnumType );
        }

        /// <summary>
        /// Matches a type that is IEnumerable&lt;T&gt; itself or implements it, giving T as the
        /// element type. A string passes with char as its element, which the enum checks then
        /// reject.
        /// </summary>
        internal static bool IsEnumerable( Type type, out Type? underlyingType )
        {
            underlyingType = null;
            if (type.IsGenericType) {
                var genericTypeDefinition = type.GetGenericTypeDefinition();
                if (null != genericTypeDefinition && genericTypeDefinition == typeof( IEnumerable<> )) {
                    underlyingType = type.GetGenericArguments()[0];
                    return true;
                }
            }
            var genericIEnumerable = type.GetInterfaces()
                .Where( i => i.IsGenericType )
                .FirstOrDefault( i => i.GetGenericTypeDefinition() == typeof( IEnumerable<> ) );
            if (null != genericIEnumerable) {
                underlyingType = genericIEnumerable.GetGenericArguments()[0];
                return true;
            }
            return false;
        }
    }
}
