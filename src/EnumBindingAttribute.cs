/*
 * Validates that an enum value, or each element of a sequence of enums or nullable enums, is a
 * declared member of its enum. Its Flags also choose the binding strategies when the provider or
 * the JSON converter finds the attribute. IsValid picks the check from the declared type of the
 * member named in the validation context, or from the value's runtime type when there is no member
 * name. It then dispatches to per-shape helpers that all rest on ValidateEnumProperty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;




namespace Cyvatra.Libraries.CSharp.EnumBinding
{
    [AttributeUsage( AttributeTargets.Enum |
                     AttributeTargets.Property |
                     AttributeTargets.Field |
                     AttributeTargets.Parameter,
        AllowMultiple = false,
        Inherited = true
    )]
    public class EnumBindingAttribute : ValidationAttribute
    {
        public EnumBindingAttribute( EnumBinding flags = EnumBinding.Any ) => Flags = flags;
        public EnumBinding Flags { get; }

        protected override ValidationResult? IsValid( object? value, ValidationContext context )
        {
            Type? type = null;
            Type? parsedType = null;
            // With no member name, the value itself decides the check, so a null value here has no
            // type and throws.
            if (string.IsNullOrWhiteSpace( context.MemberName )) {
                type = value?.GetType();
                if (null == type)
                    throw new ArgumentException( "Bad value type." );
                if (EnumBinderHelper.IsEnum( type ))
                    return ValidateEnumProperty( value, context, type );
                if (EnumBinderHelper.IsNullableEnum( type, out parsedType ))
                    return ValidateNullableEnumProperty( value, context, parsedType! );
                throw new NotImplementedException( "Some magix with enum binding. Bad type passed." );
            }

            var memberInfos = context.ObjectType.GetMember( context.MemberName );
            // MVC validates an action parameter with the bound value itself (a bare object when it
            // is null) as the instance, so no member has its name: such a value is checked by its
            // own type, and null, which only a nullable parameter binds, passes.
            if (memberInfos.Length < 1)
                return null == value ? ValidationResult.Success : IsValid( value, new ValidationContext( value ) );

            // Only properties are supported: if the first member found by that name is not a
            // property, validation throws.
            var propertyInfo = memberInfos[ 0 ] as PropertyInfo;
            if (null == propertyInfo)
                throw new ArgumentException( $"Attribute {nameof( EnumBindingAttribute )} must be set to properties." );
            type = propertyInfo.PropertyType;
            // The four shapes are disjoint, so their order does not change the outcome; any other
            // property type fails validation.
            if (EnumBinderHelper.IsEnum( type ))
                return ValidateEnumProperty( value, context, type );
            if (EnumBinderHelper.IsNullableEnum( type, out parsedType ))
                return ValidateNullableEnumProperty( value, context, parsedType! );
            if (EnumBinderHelper.IsEnumerableEnum( type, out parsedType ))
                return ValidateEnumerableEnumProperty( value, context, parsedType! );
            if (EnumBinderHelper.IsEnumerableNullableEnum( type, out parsedType ))
                return ValidateEnumerableNullableEnumProperty( value, context, parsedType! );


            return Fail( context );
        }

        /// <summary>
        /// Equals on boxed enums needs the same enum type and value. An undefined number cast to
        /// the enum, such as (Color)99, therefore fails, and for a [Flags] enum so does an
        /// undeclared combination like 1|2.
        /// </summary>
        private ValidationResult? ValidateEnumProperty( object? value, ValidationContext context, Type type )
        {
            var enumValues = Enum.GetValues( type );
            foreach (var enumValue in enumValues) {
                if (enumValue.Equals( value ))
                    return ValidationResult.Success;
            }
            return Fail( context );
        }

        private ValidationResult? ValidateNullableEnumProperty( object? value, ValidationContext context, Type type )
        {
            if (null == value)
                return ValidationResult.Success;
            return ValidateEnumProperty( value, context, type );
        }

        /// <summary>
        /// A null collection passes; otherwise the first failing element decides the result, and
        /// later elements are not checked.
        /// </summary>
        private ValidationResult? ValidateEnumerableEnumProperty( object? values, ValidationContext context,
            Type type )
        {
            if (null == values)
                return ValidationResult.Success;

            var enumerable = values as System.Collections.IEnumerable;
            foreach (var value in enumerable) {
                var result = ValidateEnumProperty( value, context, type );
                if (ValidationResult.Success != result)
                    return result;
            }

            return ValidationResult.Success;
        }

        /// <summary>
        /// Null elements pass, since each goes through the nullable check.
        /// </summary>
        private ValidationResult? ValidateEnumerableNullableEnumProperty( object? values, ValidationContext context,
            Type type )
        {
            if (null == values)
                return ValidationResult.Success;

            var enumerable = values as System.Collections.IEnumerable;
            foreach (var value in enumerable) {
                var result = ValidateNullableEnumProperty( value, context, type );
                if (ValidationResult.Success != result)
                    return result;
            }

            return ValidationResult.Success;
        }

        /// <summary>
        /// The result carries ErrorMessage as set on the attribute, with no member names attached.
        /// </summary>
        private ValidationResult? Fail( ValidationContext context ) => new ValidationResult( ErrorMessage );
    }
}
