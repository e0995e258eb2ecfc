/*
 * Supplies an EnumBinder to MVC for models typed as an enum or nullable enum, and returns null for
 * other types so that later providers are asked. Flags come from, in order of precedence, an
 * EnumBindingAttribute among the model's metadata attributes, one on the enum type, or the
 * provider's default.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;

using RestSharp.Extensions;

namespace Cyvatra.Libraries.CSharp.EnumBinding
{
    internal class EnumBinderProvider : IModelBinderProvider
    {
        private readonly EnumBinding _defaultFlags;
        internal EnumBinderProvider( EnumBinding defaultFlags ) => _defaultFlags = defaultFlags;

        IModelBinder? IModelBinderProvider.GetBinder( ModelBinderProviderContext? context )
        {
            if (null == context)
                throw new ArgumentNullException( nameof( context ) );

            var type = context.Metadata.ModelType;
            if (EnumBinderHelper.IsEnum( type ))
                return PrepareEnumBinder( context, type, false );

            // For Nullable<TEnum> the binder works on TEnum and also accepts null.
            if (EnumBinderHelper.IsNullableEnum( type, out var underlyingType ))
                return PrepareEnumBinder( context, underlyingType!, true );

            return null;
        }

        private IModelBinder? PrepareEnumBinder( ModelBinderProviderContext context, Type type, bool nullable )
        {
            IModelBinder? enumBinder = new EnumBinder( type, nullable, _defaultFlags );
            // Without DefaultModelMetadata no attributes are checked, and the default flags apply.
            if (context.Metadata is DefaultModelMetadata metadata) {
                var enumValidationAttributeType = typeof( EnumBindingAttribute );
                var enumValidationAttribute
                    = metadata.Attributes?.Attributes.FirstOrDefault( a => (enumValidationAttributeType == a.GetType()) );

                if (null != enumValidationAttribute && enumValidationAttribute is EnumBindingAttribute validationAttribute)
                    enumBinder = new EnumBinder( type, nullable, validationAttribute.Flags );
                else {
                    var enumBinderAttribute = type.GetAttribute<EnumBindingAttribute>();
                    if (null != enumBinderAttribute)
                        enumBinder = new EnumBinder( type, nullable, enumBinderAttribute.Flags );
                }
            }
            return enumBinder;
        }
    }
}
