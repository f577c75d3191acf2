/*
 * Checks the built CentralController.dll without starting WPF. It finds the solution root and
 * reads the compiled resource block straight out of the PE file to confirm the start page is
 * there. It then loads the assembly to compare two INodes instances.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using Xunit;

namespace Central.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// App sets StartupUri to "MainWindow.xaml": the built program must hold that page at its root.
        /// Read from the file, as WPF does not load here.
        /// </summary>
        [Fact]
        public void BuiltControllerHoldsThePageItsStartNames()
        {
            // Walks up from the test output folder to the directory that holds Central.sln.
            var root = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Central.sln"))) root = root.Parent;
            // Takes the first CentralController.dll found at any depth under the project's bin
            // folder, whichever configuration built it.
            string dll = Directory.GetFiles(Path.Combine(root.FullName, "003_CentralController", "bin"), "CentralController.dll", SearchOption.AllDirectories).First();
            using (var pe = new PEReader(File.OpenRead(dll)))
            {
                var metadata = pe.GetMetadataReader();
                var resource = metadata.ManifestResources.Select(metadata.GetManifestResource)
                    .Single(r => metadata.GetString(r.Name) == "CentralController.g.resources");
                // The CLI header's resources directory holds the manifest resources; at its offset
                // each one begins with a 32-bit length followed by that many bytes.
                var block = pe.GetSectionData(pe.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress).GetReader();
                block.Offset = (int)resource.Offset;
                var bytes = block.ReadBytes(block.ReadInt32());
                using (var reader = new ResourceReader(new MemoryStream(bytes)))
                {
                    var names = new System.Collections.Generic.List<string>();
                    for (IDictionaryEnumerator e = reader.GetEnumerator(); e.MoveNext();) names.Add((string)e.Key);
                    // WPF compiles MainWindow.xaml into a lower-case .baml entry, so this name
                    // shows the StartupUri page was built in.
                    Assert.Contains("mainwindow.baml", names);
                }
            }
            // dynamic is used because the test has no compile-time reference to INodes; two
            // instances with equal Num must compare as 0.
            var nodes = System.Reflection.Assembly.LoadFrom(dll).GetType("CentralController.Models.INodes");
            dynamic a = System.Activator.CreateInstance(nodes), b = System.Activator.CreateInstance(nodes);
            a.Num = b.Num = 3;
            Assert.Equal(0, (int)a.CompareTo(b));
        }
    }
}
