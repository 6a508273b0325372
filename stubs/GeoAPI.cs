// Stand-in for GeoAPI (not served): its service provider and Envelope.Grow, over NetTopologySuite 2.
using NetTopologySuite;

namespace GeoAPI
{
    public static class GeometryServiceProvider
    {
        public static NtsGeometryServices Instance { get; set; }
    }
}

namespace GeoAPI.Geometries
{
    public static class EnvelopeExtensions
    {
        // Moves each side out by the amount; negative amounts shrink the box.
        public static Envelope Grow(this Envelope envelope, double amountInX, double amountInY) =>
            new Envelope(envelope.MinX - amountInX, envelope.MaxX + amountInX, envelope.MinY - amountInY, envelope.MaxY + amountInY);
    }
}
