// Stand-in for Naxam.Mapbox.Forms' style layers: each keeps its id, source and the expressions set on it.
using Naxam.Mapbox.Expressions;

namespace Naxam.Mapbox.Layers
{
    public abstract class Layer
    {
        protected Layer(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public abstract class StyleLayer : Layer
    {
        protected StyleLayer(string id, string sourceId) : base(id)
        {
            SourceId = sourceId;
        }

        public string SourceId { get; }
    }

    public class SymbolLayer : StyleLayer
    {
        public SymbolLayer(string id, string sourceId) : base(id, sourceId)
        {
        }

        public Expression IconImage { get; set; }

        public Expression IconRotate { get; set; }

        public Expression IconAllowOverlap { get; set; }
    }

    public class LineLayer : StyleLayer
    {
        public LineLayer(string id, string sourceId) : base(id, sourceId)
        {
        }

        public Expression LineCap { get; set; }

        public Expression LineJoin { get; set; }

        public Expression LineWidth { get; set; }

        public Expression LineColor { get; set; }
    }

    public class FillLayer : StyleLayer
    {
        public FillLayer(string id, string sourceId) : base(id, sourceId)
        {
        }

        public Expression FillColor { get; set; }

        public Expression FillOpacity { get; set; }
    }

    public class CircleLayer : StyleLayer
    {
        public CircleLayer(string id, string sourceId) : base(id, sourceId)
        {
        }

        public Expression CircleRadius { get; set; }

        public Expression CircleOpacity { get; set; }

        public Expression CircleColor { get; set; }

        public Expression CircleBlur { get; set; }
    }
}
