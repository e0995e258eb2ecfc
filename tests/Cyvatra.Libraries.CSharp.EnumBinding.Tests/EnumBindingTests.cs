/*
 * Tests the enum binding library by hosting TestController in an in-memory test server, with the
 * binder and JSON converter registered as an app would register them. Requests go through one
 * shared client, and each test checks either the text the action returns or the error in a 400
 * response. Actions join bound values with "|", so an empty slot means null. Other tests call the
 * JSON converter, attribute validation and EnumConverter directly, without HTTP.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Xunit;

using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace Cyvatra.Libraries.CSharp.EnumBinding.Tests
{
    /// <summary>
    /// Black's description "1" is also Red's number, which lets the tests show that numbers are
    /// tried before labels.
    /// </summary>
    public enum Color { Red = 1, [Description( "leaf green" )] Green = 2, [EnumMember( Value = "sky" )] Blue = 3, [Description( "1" )] Black = 4 }

    /// <summary>
    /// The attribute on the type limits Size to names, whether it is bound from the query or read
    /// from JSON.
    /// </summary>
    [EnumBinding( EnumBinding.Name )]
    public enum Size { Small = 1, Large = 2 }

    /// <summary>
    /// High is larger than an int can hold, so this checks that numbers parse at the width of the
    /// enum's underlying type.
    /// </summary>
    public enum Level : long { Low = 1, High = 5000000000 }

    /// <summary>
    /// Paint's labels differ from Color's only in case ("Leaf Green" against "leaf green", "SKY"
    /// against "sky"), and the conversion tests expect them to match anyway.
    /// </summary>
    public enum Paint { Blue = 1, [Description( "Leaf Green" )] Leaf = 5, [EnumMember( Value = "SKY" )] Azure = 6, Red = 7 }

    public class Filter
    {
        /// <summary>
        /// Shade accepts only descriptions, so "1" binds to Black and "red" is refused. Plain has
        /// no attribute and takes the registered default.
        /// </summary>
        [EnumBinding( EnumBinding.Description )]
        public Color Shade { get; set; }

        public Color Plain { get; set; }
    }

    public class Order
    {
        [EnumBinding]
        public Color Color { get; set; }

        [EnumBinding]
        public Color? Trim { get; set; }

        [EnumBinding]
        public List<Color>? Extras { get; set; }

        /// <summary>
        /// Spares holds nullable elements and is exercised only by the validation tests.
        /// </summary>
        [EnumBinding]
        public List<Color?>? Spares { get; set; }

        /// <summary>
        /// Size has no property attribute, so the attribute on the Size type applies: "large" binds
        /// and 2 is refused.
        /// </summary>
        public Size Size { get; set; }
    }

    [ApiController]
    public class TestController : ControllerBase
    {
        [HttpGet( "query" )]
        public string Query( Color color, Color? other ) => $"{color}|{other}";

        [HttpGet( "route/{color}" )]
        public string Route( Color color ) => $"{color}";

        [HttpPost( "form" )]
        public string Form( [FromForm] Color color ) => $"{color}";

        [HttpGet( "filter" )]
        public string GetFilter( [FromQuery] Filter filter ) => $"{filter.Shade}|{filter.Plain}";

        [HttpGet( "strict" )]
        public string Strict( [EnumBinding( EnumBinding.Value )] Color color, [EnumBinding] Color? other )
            => $"{color}|{other}";

        [HttpGet( "level" )]
        public string GetLevel( Level level ) => $"{level}";

        [HttpGet( "size" )]
        public string GetSize( Size size ) => $"{size}";

        [HttpPost( "order" )]
        public string PostOrder( Order order )
            => $"{order.Color}|{order.Trim}|{string.Join( ",", order.Extras! )}|{order.Size}";
    }

    public class EnumBindingTests
    {
        /// <summary>
        /// Started once, when the class is first used, and shared by every test in it.
        /// </summary>
        private static readonly HttpClient Client = StartHost();

        private static HttpClient StartHost()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseTestServer();
            builder.Services.AddControllers( o => o.AddCyvatraEnumBinder() )
                .AddNewtonsoftJson( o => o.AddCyvatraEnumJsonConverter() )
                .AddApplicationPart( typeof( TestController ).Assembly );
            var app = builder.Build();
            app.MapControllers();
            // Start returns once the host is running, rather than blocking as Run does. This lets
            // the test client send requests to the host in memory.
            app.Start();
            return app.GetTestClient();
        }

        private static async Task<string> Send( HttpRequestMessage request, HttpStatusCode status )
        {
            var response = await Client.SendAsync( request );
            var body = await response.Content.ReadAsStringAsync();
            // Puts the actual status and body in the failure message, so a mismatch shows the
            // server's error.
            Assert.True( status == response.StatusCode, $"{response.StatusCode}: {body}" );
            return body;
        }

        private static Task<string> Get( string url, HttpStatusCode status = HttpStatusCode.OK )
            => Send( new HttpRequestMessage( HttpMethod.Get, url ), status );

        private static Task<string> PostJson( string json, HttpStatusCode status = HttpStatusCode.OK )
            => Send( new HttpRequestMessage( HttpMethod.Post, "order" ) {
                Content = new StringContent( json, System.Text.Encoding.UTF8, "application/json" )
            }, status );

        /// <summary>
        /// Quotes are escaped because the message appears inside the JSON error body.
        /// Refused("purple") gives Can't bind value \"purple\".
        /// </summary>
        private static string Refused( string value ) => $"Can't bind value \\\"{value}\\\".";

        [Fact]
        public async Task BindsQueryRouteAndFormValues()
        {
            Assert.Equal( "Green|", await Get( "query?color=2" ) );
            Assert.Equal( "Green|Red", await Get( "query?color=GREEN&other=red" ) );
            // %20 decodes to "Leaf Green", which matches Green's description "leaf green" despite
            // the different case.
            Assert.Equal( "Green|", await Get( "query?color=Leaf%20Green" ) );
            Assert.Equal( "Blue", await Get( "route/SKY" ) );
            var form = new HttpRequestMessage( HttpMethod.Post, "form" ) {
                Content = new FormUrlEncodedContent( new Dictionary<string, string> { ["color"] = "sky" } )
            };
            Assert.Equal( "Blue", await Send( form, HttpStatusCode.OK ) );
            Assert.Contains( Refused( "purple" ), await Get( "query?color=purple", HttpStatusCode.BadRequest ) );
        }

        [Fact]
        public async Task BinderTriesNumberFirstAndTakesNullOnlyForNullable()
        {
            // "1" is Red's number and Black's description: the number wins.
            Assert.Equal( "Red|", await Get( "query?color=1" ) );
            // "null" binds the nullable parameter to null, which prints as an empty slot.
            Assert.Equal( "Red|", await Get( "query?color=red&other=null" ) );
            // The same text is refused for a non-nullable parameter.
            Assert.Contains( Refused( "null" ), await Get( "query?color=null", HttpStatusCode.BadRequest ) );
            // 99 is a number but names no member of Color, so it is refused rather than cast.
            Assert.Contains( Refused( "99" ), await Get( "query?color=99", HttpStatusCode.BadRequest ) );
            // A number binds whatever type backs the enum.
            Assert.Equal( "Low", await Get( "level?level=1" ) );
            Assert.Equal( "High", await Get( "level?level=5000000000" ) );
        }

        [Fact]
        public async Task AttributeOnPropertyChoosesFormsElseRegisteredDefault()
        {
            Assert.Equal( "Black|Blue", await Get( "filter?shade=1&plain=sky" ) );
            Assert.Contains( Refused( "red" ), await Get( "filter?shade=red", HttpStatusCode.BadRequest ) );
        }

        [Fact]
        public async Task AttributeOnParameterAndEnumTypeChooseForms()
        {
            // Color accepts only numbers here. Other has an attribute with no argument and still
            // accepts "null".
            Assert.Equal( "Green|", await Get( "strict?color=2&other=null" ) );
            Assert.Contains( Refused( "red" ), await Get( "strict?color=red", HttpStatusCode.BadRequest ) );
            Assert.Equal( "Large", await Get( "size?size=large" ) );
            Assert.Contains( Refused( "2" ), await Get( "size?size=2", HttpStatusCode.BadRequest ) );
        }

        [Fact]
        public async Task ReadsJsonBodies()
        {
            // Trim's null prints as empty. Extras mixes a number, a name and a description in one
            // array, giving Green,Red,Green.
            Assert.Equal( "Blue||Green,Red,Green|Large",
                await PostJson( "{\"color\":\"SKY\",\"trim\":null,\"extras\":[2,\"red\",\"leaf green\"],\"size\":\"large\"}" ) );
            await PostJson( "{\"color\":\"purple\",\"extras\":[]}", HttpStatusCode.BadRequest );
        }

        [Theory]
        [InlineData( "{\"Color\":null}", "Enum value can't be null." )]
        [InlineData( "{\"Color\":1.5}", "Can't parse fraction." )]
        [InlineData( "{\"Size\":2}", "Can't bind value \"2\"." )]
        public void JsonConverterRefusesNullFloatsAndFormsTheEnumTypeExcludes( string json, string message )
        {
            // Takes the converter's serializer settings from the options, so JSON is read with no
            // host.
            var options = new MvcNewtonsoftJsonOptions();
            options.AddCyvatraEnumJsonConverter();
            var exception = Assert.ThrowsAny<JsonException>(
                () => JsonConvert.DeserializeObject<Order>( json, options.SerializerSettings ) );
            Assert.Equal( message, exception.Message );
        }

        private static bool IsValid( Order order )
            => Validator.TryValidateObject( order, new ValidationContext( order ), null, true );

        [Fact]
        public void ValidatesEnumProperties()
        {
            Assert.True( IsValid( new Order { Color = Color.Red } ) );
            // 99 is cast into Color but names no member, so validation fails.
            Assert.False( IsValid( new Order { Color = (Color)99 } ) );
        }

        [Fact]
        public void ValidatesNullableAndCollectionProperties()
        {
            // Null enum, list and element values all count as valid.
            Assert.True( IsValid( new Order { Color = Color.Red, Trim = null, Extras = null, Spares = null } ) );
            Assert.False( IsValid( new Order { Color = Color.Red, Trim = (Color)99 } ) );
            // A null element inside Spares is accepted alongside defined members.
            Assert.True( IsValid( new Order { Color = Color.Red, Extras = new() { Color.Blue }, Spares = new() { null, Color.Red } } ) );
            Assert.False( IsValid( new Order { Color = Color.Red, Extras = new() { Color.Blue, (Color)99 } } ) );
            Assert.False( IsValid( new Order { Color = Color.Red, Spares = new() { null, (Color)99 } } ) );
        }

        [Fact]
        public void ConvertsBetweenEnumTypes()
        {
            // With no binding given, Red (1) meets Paint's number 1, which is Blue. With Name it
            // matches Paint.Red.
            Assert.Equal( Paint.Blue, EnumConverter.Convert<Color, Paint>( Color.Red ) );
            Assert.Equal( Paint.Red, EnumConverter.Convert<Color, Paint>( Color.Red, EnumBinding.Name ) );
            Assert.Equal( Paint.Leaf, EnumConverter.Convert<Color, Paint>( Color.Green ) );
            // "sky" on Color.Blue matches Paint.Azure's "SKY".
            Assert.Equal( Paint.Azure, EnumConverter<Paint>.Parse( Color.Blue, EnumBinding.EnumMember ) );
        }

        [Fact]
        public void ConverterFallsBackToDefaultElseThrows()
        {
            // Paint has no member named Green, so the default passed in is returned, and without a
            // default the call throws.
            Assert.Equal( Paint.Red, EnumConverter<Paint>.Parse( Color.Green, EnumBinding.Name, Paint.Red ) );
            Assert.Throws<ArgumentOutOfRangeException>( () => EnumConverter<Paint>.Parse( Color.Green, EnumBinding.Name ) );
            // Black has a description with no counterpart in Paint, and value 4 has no member.
            Assert.Throws<ArgumentOutOfRangeException>( () => EnumConverter<Paint>.Parse( Color.Black ) );
            // An int is not an enum member, so no conversion applies.
            Assert.Throws<ArgumentOutOfRangeException>( () => EnumConverter<Paint>.Parse( 1 ) );
            Assert.Throws<ArgumentOutOfRangeException>( () => EnumConverter.Convert<Color, int>( Color.Red ) );
        }
    }
}
