/*
 * Runs a web app whose controllers bind enum values from the query string, the route and JSON
 * bodies, using the binder and Newtonsoft converter registered at startup. The enums, Order and
 * the controller show how to choose which forms of a value are accepted. Member attributes supply
 * extra labels. EnumBinding on an enum type, a property or a parameter narrows the forms that
 * match.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Cyvatra.Libraries.CSharp.EnumBinding;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder( args );
builder.Services.AddControllers( o => o.AddCyvatraEnumBinder() )
    .AddNewtonsoftJson( o => o.AddCyvatraEnumJsonConverter() );
var app = builder.Build();
app.MapControllers();
app.Run();

public enum Color { Red = 1, [Description( "leaf green" )] Green = 2, [EnumMember( Value = "sky" )] Blue = 3 }

[EnumBinding( EnumBinding.Name )]
public enum Size { Small = 1, Large = 2 }

public enum Paint { Blue = 1, [Description( "Leaf Green" )] Leaf = 5, [EnumMember( Value = "SKY" )] Azure = 6, Red = 7 }

public class Order
{
    [EnumBinding]
    public Color Color { get; set; }

    [EnumBinding]
    public Color? Trim { get; set; }

    [EnumBinding]
    public List<Color> Extras { get; set; } = new();
}

[ApiController]
public class ColorsController : ControllerBase
{
    [HttpGet( "color" )]
    public string GetColor( Color color, Color? other ) => $"color={color} other={other}";

    [HttpGet( "strict" )]
    public string Strict( [EnumBinding( EnumBinding.Value )] Color color ) => $"color={color}";

    [HttpGet( "size/{size}" )]
    public string GetSize( Size size ) => $"size={size}";

    [HttpPost( "order" )]
    public string PostOrder( Order order )
        => $"color={order.Color} trim={order.Trim} extras={string.Join( ",", order.Extras )}";

    /// <summary>
    /// Paint reuses Color's names and labels under other numbers: Paint.Blue is 1, which is
    /// Color.Red's number. So the binding passed in decides whether a color is matched to a Paint
    /// member by number or by name.
    /// </summary>
    [HttpGet( "paint" )]
    public string GetPaint( Color color, EnumBinding binding = EnumBinding.Any )
        => $"paint={EnumConverter<Paint>.Parse( color, binding )}";
}
