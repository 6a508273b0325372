/*
 * Builds an SBN spatial index for each shapefile under three subfolders (ienc_a, ienc_l, ienc_p)
 * of the folder given as the first argument. Main sets the geometry services, then
 * IndexationShpFile scans each subfolder and calls CreateSbn per .shp file. CreateSbn reads every
 * feature through SharpMap, builds the tree with SharpSbn, checks it with NUnit assertions, saves
 * it, reloads it for comparison and writes a text dump. Errors go to the console instead of ending
 * the process abnormally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GeoAPI.Geometries;
using NUnit.Framework;
using SharpMap.Data;
using SharpMap.Data.Providers;
using SharpSbn;
using NetTopologySuite;

namespace IndexationShpFile
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1) return;
            // Set before any shapefile is read, because geometry creation goes through this
            // provider.
            GeoAPI.GeometryServiceProvider.Instance = NtsGeometryServices.Instance;
            string shpPath = args[0];
            Console.WriteLine(shpPath);

            // A missing subfolder or a missing shapefile ends the whole run here, after its
            // message is printed.
            try {
           
            IndexationShpFile(shpPath);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        static void IndexationShpFile(string shpPath)
        {
            DirectoryInfo di = new DirectoryInfo(Path.Combine(shpPath, "ienc_a"));
            FileInfo[] fis = di.GetFiles();
            foreach (FileInfo fi in fis)
            {
                string[] tabName = fi.Name.Split('.');
                // Only the text after the last dot counts, case-sensitively: "roads.shp" matches,
                // while "roads.SHP" and "roads.shp.xml" do not.
                if (tabName[tabName.Count()-1]== "shp")
                {
                    CreateSbn(fi.FullName);
                }
            }
            di = new DirectoryInfo(Path.Combine(shpPath, "ienc_l"));
            fis = di.GetFiles();
            foreach (FileInfo fi in fis)
            {
                string[] tabName = fi.Name.Split('.');
                if (tabName[tabName.Count() - 1] == "shp")
                {
                    CreateSbn(fi.FullName);
                }
            }

            di = new DirectoryInfo(Path.Combine(shpPath, "ienc_p"));
            fis = di.GetFiles();
            foreach (FileInfo fi in fis)
            {
                string[] tabName = fi.Name.Split('.');
                if (tabName[tabName.Count() - 1] == "shp")
                {
                    CreateSbn(fi.FullName);
                }
            }
        }

        static void CreateSbn(string shpFile)
        {
            if (!File.Exists(shpFile))
            {
               // Thrown outside the try below, so it escapes to Main and stops the remaining
               // files.
               throw new IgnoreException("File '" + shpFile + "' not found!");
            }

            string sbx = Path.ChangeExtension(shpFile, "sbx");
            string sbn = Path.ChangeExtension(shpFile, "sbn");
            // Overwrites index files left by an earlier run with the saved "_orig" copies, when
            // they exist.
            if (File.Exists(sbx + "_orig"))
            {
                File.Copy(sbx + "_orig", sbx, true);
            }
            if (File.Exists(sbn + "_orig"))
            {
                File.Copy(sbn + "_orig", sbn, true);
            }
            try
            {
                using (ShapeFile f = new ShapeFile(shpFile, true))
                {
                    f.Open();
                    Envelope box = f.GetExtents();
                    var fds = new FeatureDataSet();
                    // Querying the full extent puts every feature into the first table of fds.
                    f.ExecuteIntersectionQuery(box, fds);
                    f.Close();

                    FeatureDataTable fdt = fds.Tables[0];
                    var tree1 = SbnTree.Create(GetFeatures(fdt));

                    Assert.AreEqual(fdt.Rows.Count, tree1.FeatureCount);
                    Assert.AreEqual(fdt.Rows.Count, tree1.QueryFids(box).Count());
                    
                    // Negative growth shrinks the box, so the next assertion expects fewer hits
                    // than features.
                    var box2 = box.Grow(-0.4*box.Width, -0.3*box.Height);
                    // A failed assertion throws and is caught below, so that file's .sbn is not
                    // saved.
                    Assert.Less(tree1.QueryFids(box2).Count(), fdt.Rows.Count);

             
                    tree1.DescribeTree(Console.Out);
                    tree1.Save(sbn);
                    
                    SbnTree tree2 = null;
                    Assert.DoesNotThrow(()=>tree2 = SbnTree.Load(sbn));
                    Assert.IsNotNull(tree2);
                    Assert.AreEqual(tree1.FeatureCount, tree2.FeatureCount);
                    Assert.AreEqual(tree1.NumLevels, tree2.NumLevels);
                    // Levels are compared from 1 up to NumLevels - 1.
                    for (int lvl = 1; lvl < tree1.NumLevels; lvl++)
                        Assert.AreEqual(tree1.GetNodesOfLevel(lvl), tree2.GetNodesOfLevel(lvl));
                    Assert.AreEqual(tree1.QueryFids(box2).Count(), tree2.QueryFids(box2).Count());

                    // For "x.sbn" this creates "x.createdsbn.txt".
                    using (var writer = new StreamWriter(File.Create(Path.ChangeExtension(sbn, ".createdsbn.txt"))))
                        SbnTree.SbnToText(sbn, writer);
                }
            }catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private static ICollection<Tuple<uint, IGeometry>> GetFeatures(FeatureDataTable fdt)
        {
           var l = new List<Tuple<uint, IGeometry>>(fdt.Count);
            foreach (FeatureDataRow fdr in fdt.Rows) //uintID starts with 1
                l.Add(Tuple.Create(((uint) fdr[0])+1, fdr.Geometry));
            return l;
        }
    }
}
