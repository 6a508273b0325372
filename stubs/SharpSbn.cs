// Stand-in for SharpSbn (not served): a plain binary tree; its file is its own layout, not ESRI's SBN.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SharpSbn
{
    public class SbnTree
    {
        // Node n (from 1) has the children 2n and 2n+1; level l holds the nodes 2^(l-1) to 2^l-1.
        private readonly List<(uint Id, Envelope Box)>[] _nodes;
        private readonly Envelope[] _boxes;

        private SbnTree(int numLevels, Envelope extent)
        {
            NumLevels = numLevels;
            _nodes = Enumerable.Range(0, 1 << numLevels).Select(_ => new List<(uint, Envelope)>()).ToArray();
            _boxes = new Envelope[_nodes.Length];
            _boxes[1] = extent;
            // The children halve the box in x on odd levels and in y on even ones.
            for (int n = 1; n < _nodes.Length / 2; n++)
            {
                var b = _boxes[n];
                bool inX = Math.ILogB(n) % 2 == 0;
                double x = (b.MinX + b.MaxX) / 2, y = (b.MinY + b.MaxY) / 2;
                _boxes[2 * n] = new Envelope(b.MinX, inX ? x : b.MaxX, b.MinY, inX ? b.MaxY : y);
                _boxes[2 * n + 1] = new Envelope(inX ? x : b.MinX, b.MaxX, inX ? b.MinY : y, b.MaxY);
            }
        }

        public int NumLevels { get; }
        public int FeatureCount => _nodes.Sum(node => node.Count);

        public static SbnTree Create(ICollection<Tuple<uint, IGeometry>> features)
        {
            var extent = new Envelope();
            foreach (var feature in features)
                extent.ExpandToInclude(feature.Item2.EnvelopeInternal);
            var tree = new SbnTree(Math.Max(2, (int)Math.Ceiling(Math.Log2(features.Count / 8.0)) + 1), extent);
            foreach (var feature in features)
            {
                // The deepest node whose box holds the envelope.
                var env = feature.Item2.EnvelopeInternal;
                int n = 1;
                while (n < tree._nodes.Length / 2 && (tree._boxes[2 * n].Contains(env) || tree._boxes[2 * n + 1].Contains(env)))
                    n = tree._boxes[2 * n].Contains(env) ? 2 * n : 2 * n + 1;
                tree._nodes[n].Add((feature.Item1, env));
            }
            return tree;
        }

        public IEnumerable<uint> QueryFids(Envelope box) =>
            Enumerable.Range(1, _nodes.Length - 1).Where(n => _boxes[n].Intersects(box))
                .SelectMany(n => _nodes[n]).Where(f => f.Box.Intersects(box)).Select(f => f.Id);

        public List<(uint Id, Envelope Box)>[] GetNodesOfLevel(int level) => _nodes[(1 << (level - 1))..(1 << level)];

        public void DescribeTree(TextWriter writer)
        {
            writer.WriteLine($"{FeatureCount} features, {NumLevels} levels, extent {_boxes[1]}");
            for (int level = 1; level <= NumLevels; level++)
                writer.WriteLine($"level {level}: {GetNodesOfLevel(level).Sum(node => node.Count)} features");
        }

        // Levels, extent, then each node's count and features.
        public void Save(string sbnFile)
        {
            // Only the given file is written here, while SharpSbn's Save also writes the matching
            // sbx index beside it.
            using var writer = new BinaryWriter(File.Create(sbnFile));
            writer.Write(NumLevels);
            Write(writer, _boxes[1]);
            foreach (var node in _nodes)
            {
                writer.Write(node.Count);
                node.ForEach(f => { writer.Write(f.Id); Write(writer, f.Box); });
            }
        }

        private static void Write(BinaryWriter writer, Envelope box) =>
            Array.ForEach(new[] { box.MinX, box.MaxX, box.MinY, box.MaxY }, writer.Write);

        private static Envelope Read(BinaryReader reader) =>
            new Envelope(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());

        public static SbnTree Load(string sbnFile)
        {
            using var reader = new BinaryReader(File.OpenRead(sbnFile));
            var tree = new SbnTree(reader.ReadInt32(), Read(reader));
            foreach (var node in tree._nodes)
                for (int count = reader.ReadInt32(); count > 0; count--)
                    node.Add((reader.ReadUInt32(), Read(reader)));
            return tree;
        }

        public static void SbnToText(string sbnFile, TextWriter writer)
        {
            var tree = Load(sbnFile);
            tree.DescribeTree(writer);
            for (int n = 1; n < tree._nodes.Length; n++)
                foreach (var (id, box) in tree._nodes[n])
                    writer.WriteLine($"node {n}: feature {id} {box}");
        }
    }
}
