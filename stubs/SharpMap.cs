// Stand-in for SharpMap (not served): reads shapefiles through NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using SharpMap.Data;

namespace SharpMap.Data
{
    public class FeatureDataSet
    {
        public List<FeatureDataTable> Tables { get; } = new();
    }

    public class FeatureDataTable
    {
        public List<FeatureDataRow> Rows { get; } = new();
        public int Count => Rows.Count;
    }

    public class FeatureDataRow
    {
        internal object[] Values;
        public object this[int column] => Values[column];
        public IGeometry Geometry { get; internal set; }
    }
}

namespace SharpMap.Data.Providers
{
    public class ShapeFile : IDisposable
    {
        private readonly string _filename;
        private ShapefileReader _reader;

        // No index file is kept or read.
        public ShapeFile(string filename, bool fileBasedIndex) => _filename = filename;

        public void Open()
        {
            var factory = GeoAPI.GeometryServiceProvider.Instance.CreateGeometryFactory();
            _reader = Shapefile.OpenRead(_filename, new ShapefileReaderOptions { Factory = factory });
        }

        public Envelope GetExtents() => _reader.BoundingBox;

        // Column 0: the object id, from 0 in file order.
        public void ExecuteIntersectionQuery(Envelope box, FeatureDataSet ds)
        {
            var table = new FeatureDataTable();
            _reader.Restart();
            // Rows hold only the object id, while SharpMap also fills them with the dbf
            // attributes.
            for (uint oid = 0; _reader.Read(); oid++)
            {
                if (_reader.Geometry.EnvelopeInternal.Intersects(box))
                    table.Rows.Add(new FeatureDataRow { Geometry = _reader.Geometry, Values = new object[] { oid } });
            }
            ds.Tables.Add(table);
        }

        public void Close() => Dispose();
        public void Dispose() => _reader?.Dispose();
    }
}
