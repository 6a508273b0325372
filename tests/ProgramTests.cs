/*
 * Builds a temporary folder with one subfolder per layer, each holding a 100-feature shapefile, a
 * placeholder .sbx_orig and a long filler .createdsbn.txt, then runs the IndexationShpFile entry
 * point on it and checks the files left behind. Each test must call Run first, since Run sets _dir
 * for the teardown.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NUnit.Framework;

namespace IndexationShpFile.Tests
{
    public class ProgramTests
    {
        private string _dir;

        // 100 areas, lines or points on a grid in each layer, beside a longer old text.
        private void Run(params string[] layers)
        {
            _dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string layer in layers)
            {
                string name = Directory.CreateDirectory($"{_dir}/{layer}").FullName + "/" + layer;
                var grid = Enumerable.Range(0, 100).Select(i => new Point(i % 10, i / 10));
                Shapefile.WriteAllFeatures(grid.Select(p => new Feature(
                    layer == "ienc_p" ? p : layer == "ienc_a" ? p.Buffer(0.3) : p.Buffer(0.3).Boundary, null)), name + ".shp");
                File.WriteAllText(name + ".sbx_orig", "orig");
                File.WriteAllText(name + ".createdsbn.txt", new string('#', 99999));
            }
            // Main is static, so the target is null; the folder path is its only argument.
            Assembly.Load("IndexationShpFile").EntryPoint.Invoke(null, new object[] { new[] { _dir } });
        }

        [TearDown]
        public void Delete() => Directory.Delete(_dir, true);

        [Test]
        public void IndexesEveryFeature()
        {
            Run("ienc_a", "ienc_l", "ienc_p");
            foreach (string shp in Directory.GetFiles(_dir, "*.shp", SearchOption.AllDirectories))
            {
                string text = File.ReadAllText(Path.ChangeExtension(shp, "createdsbn.txt"));
                // The trailing space stops id 1 from matching inside 10 or 100.
                Assert.That(Enumerable.Range(1, 100).All(id => text.Contains($"feature {id} ")));
                // The old file held 99999 '#', so any that are left mean the listing was written
                // over it without truncating.
                Assert.That(text, Does.Not.Contain("#"));
                Assert.That(File.ReadAllText(Path.ChangeExtension(shp, "sbx")), Is.EqualTo("orig"));
            }
        }

        [Test]
        public void MissingFolderEndsTheRun()
        {
            Run("ienc_a", "ienc_p");
            Assert.That(File.Exists(_dir + "/ienc_a/ienc_a.sbn"));
            // No ienc_l folder was made; ienc_a is still expected to get an .sbn, but ienc_p is
            // not.
            Assert.That(File.Exists(_dir + "/ienc_p/ienc_p.sbn"), Is.False);
        }
    }
}
