using System;
using System.Reflection;
using System.Runtime.Serialization;

using RestSharp.Extensions;

using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace Cyvatra.Libraries.CSharp.EnumBinding
{
    /// <summary>
    /// The strategies TryParse calls: each takes the source member's number, name or label and
    /// looks it up in TTarget through EnumBinder, so conversion matches as binding does.
    /// </summary>
    public static partial class EnumConverter
    {
        private static bool TryParseViaValue<TSource, TTarget>( TSource value, out TTarget parsed )
            => Found( Binder<TTarget>().TryParseViaValue( ((Enum)(object)value!).ToString( "D" ), out var result ),
                result, out parsed );

        private static bool TryParseViaName<TSource, TTarget>( TSource value, out TTarget parsed )
            => Found( Binder<TTarget>().TryParseViaName( value!.ToString()!, out var result ), result, out parsed );

        /// <summary>
        /// A source member without the attribute, or an undefined source value, matches nothing.
        /// </summary>
        private static bool TryParseViaDescriptionAttribute<TSource, TTarget>( TSource value, out TTarget parsed )
        {
            object? result = null;
            var label = Field( value )?.GetAttribute<DescriptionAttribute>()?.Description;
            return Found( null != label && Binder<TTarget>().TryParseViaDescriptionAttribute( label, out result ),
                result, out parsed );
        }

        private static bool TryParseViaEnumMemberAttribute<TSource, TTarget>( TSource value, out TTarget parsed )
        {
            object? result = null;
            var label = Field( value )?.GetAttribute<EnumMemberAttribute>()?.Value;
            return Found( null != label && Binder<TTarget>().TryParseViaEnumMemberAttribute( label, out result ),
                result, out parsed );
        }

        private static EnumBinder Binder<TTarget>() => new EnumBinder( typeof( TTarget ), false, EnumBinding.Any );

        private static FieldInfo? Field<TSource>( TSource value ) => typeof( TSource ).GetField( value!.ToString()! );

        private static bool Found<TTarget>( bool found, object? result, out TTarget parsed )
        {
            parsed = found ? (TTarget)result! : default!;
            return found;
        }
    }
}
