/*
 * Registers the enum model binder and the JSON converter with MVC. Both are inserted at index 0,
 * so they are consulted before the built-in binder providers and converters, which could otherwise
 * claim enum types first.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;



namespace Cyvatra.Libraries.CSharp.EnumBinding
{
    public static class Extensions
    {

        public static void AddCyvatraEnumBinder( [NotNull] this MvcOptions options, EnumBinding defaultFlags = EnumBinding.Any )
        {
            options.ModelBinderProviders.Insert( 0, new EnumBinderProvider( defaultFlags ) );
        }

        public static void AddCyvatraEnumJsonConverter( [NotNull] this MvcNewtonsoftJsonOptions options, EnumBinding defaultFlags = EnumBinding.Any )
        {
            options.SerializerSettings.Converters.Insert( 0, new EnumBinderJsonConverter( defaultFlags ) );
        }
    }
}
