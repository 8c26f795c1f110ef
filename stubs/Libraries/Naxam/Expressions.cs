// Stand-in for Naxam.Mapbox.Forms' style expressions: each keeps its Mapbox expression array (operator, then arguments).
using System.Linq;

namespace Naxam.Mapbox.Expressions
{
    public class Expression
    {
        private readonly object[] parts;
        private readonly bool isLiteral;

        private Expression(bool isLiteral, params object[] parts)
        {
            this.isLiteral = isLiteral;
            this.parts = parts;
        }

        public object[] ToArray() => isLiteral ? new[] { "literal", parts[0] } : parts.Select(ToValue).ToArray();

        private static object ToValue(object part)
        {
            if (part is Expression expression)
            {
                return expression.isLiteral ? expression.parts[0] : expression.ToArray();
            }
            return part;
        }

        public static Expression Literal(object value) => new Expression(true, value);

        public static Expression Color(Xamarin.Forms.Color color) =>
            new Expression(false, "rgba", (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255), color.A);

        public static Expression Zoom() => new Expression(false, "zoom");

        public static Stop CreateStop(object stop, object value) => new Stop(stop, value);

        public static Expression Step(Expression input, Expression defaultOutput, params Stop[] stops) =>
            new Expression(false, new object[] { "step", input, defaultOutput }
                .Concat(stops.SelectMany(x => new[] { x.Value, x.Output })).ToArray());

        public static implicit operator Expression(string value) => Literal(value);

        public static implicit operator Expression(double value) => Literal(value);

        public static implicit operator Expression(int value) => Literal(value);

        public static implicit operator Expression(bool value) => Literal(value);

        public static implicit operator Expression(Xamarin.Forms.Color color) => Color(color);
    }

    public class Stop
    {
        internal Stop(object value, object output)
        {
            Value = value;
            Output = output;
        }

        internal object Value { get; }

        internal object Output { get; }
    }
}
