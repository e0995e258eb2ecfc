/*
 * Defines the flag set that selects enum matching strategies, and a converter that maps a value of
 * one enum type to another using those strategies. EnumConverter<TTarget>.Parse forwards to
 * EnumConverter.Convert. Convert checks that both types are enums, tries the enabled strategies in
 * order, and falls back to the supplied default before throwing.
 */
using System;

namespace Cyvatra.Libraries.CSharp.EnumBinding
{
    [Flags]
    public enum EnumBinding : int
    {
        Value = 1,
        Name = 2,
        Description = 4,
        EnumMember = 8,
        /// <summary>
        /// Any is the union of the four bits (1|2|4|8).
        /// </summary>
        Any = 15,
    }

    public static class EnumConverter<TTarget> where TTarget : struct
    {
        public static TTarget Parse<TSource>(TSource value, EnumBinding binding = EnumBinding.Any, TTarget? @default = null )
        {
            return EnumConverter.Convert<TSource,TTarget>( value, binding, @default );
        }
    }

    public static partial class EnumConverter
    {
        public static TTarget Convert<TSource,TTarget>(TSource value,
            EnumBinding binding = EnumBinding.Any,
            TTarget? @default = null )
            where TTarget : struct
        {
            var sType = typeof(TSource);
            // The enum check happens at run time because neither type parameter is constrained to
            // Enum.
            if (!sType.IsEnum)
                throw new ArgumentOutOfRangeException( $"{sType} is not enum." );
            var tType = typeof(TTarget);
            if(!tType.IsEnum)
                throw new ArgumentOutOfRangeException( $"{tType} is not enum." );

            // When a strategy matches, the default is ignored; the default is used only when no
            // enabled strategy matches.
            if (TryParse( value, binding,out TTarget  parsed ))
                return parsed;
            if (@default.HasValue)
                return @default.Value;

            throw new ArgumentOutOfRangeException( $"Problem with binding {value} from {sType} to {tType}." );
        }


        private static bool TryParse<TSource,TTarget>( TSource value, EnumBinding binding, out TTarget parsed )
        {
            // Uses the same order as EnumBinder.TryParseValue: Value, Name, Description,
            // EnumMember, and the first match wins.
            parsed = default;
            if (EnumBinding.Value == (EnumBinding.Value & binding)) {
                if (TryParseViaValue<TSource, TTarget>( value, out parsed ))
                    return true;
            }

            if (EnumBinding.Name == (EnumBinding.Name & binding)) {
                if (TryParseViaName<TSource, TTarget>( value, out parsed ))
                    return true;
            }

            if (EnumBinding.Description == (EnumBinding.Description & binding)) {
                if (TryParseViaDescriptionAttribute<TSource, TTarget>( value, out parsed ))
                    return true;
            }

            if (EnumBinding.EnumMember == (EnumBinding.EnumMember & binding)) {
                if (TryParseViaEnumMemberAttribute<TSource, TTarget>( value, out parsed ))
                    return true;
            }
            return false;

        }
    }
}
