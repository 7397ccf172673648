/*
 * Runs the converter's entry point by reflection against small add-on packages, then checks the
 * rewritten package entries, the sibling .nuspec and the .org backup. BuildAddon writes each
 * file's text to a randomly named source file and saves a package with the fixed id MyAddon,
 * version 1.0.0 and five dependencies into a per-instance temp folder. ReadEntries, Sources and
 * Dependencies read the results back for the assertions. One test instead loads the built package
 * from the folder and calls PackageModifier directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using NuGet;
using Xunit;

namespace EPiServer.Packaging.Converter.Tests
{
    /// <summary>
    /// Runs the converter through its entry point on small add-on packages built in a temp folder.
    /// </summary>
    public class ConverterTests : IDisposable
    {
        /// <summary>
        /// Passed as the package tag where content should end up under content/modules/_protected,
        /// and expected back in the module.config tags attribute.
        /// </summary>
        private const string Protected = "EPiServerModulePackage";
        /// <summary>
        /// Because xUnit builds a new instance for each test, each test gets its own folder, so the
        /// fixed package name MyAddon.nupkg never collides across tests.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "converter-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // A recursive delete also removes the sources subfolder, the .org backup, the .nuspec
            // and any output package a test wrote.
            Directory.Delete(_dir, recursive: true);
        }

        [Fact]
        public void ArgumentErrorsStopTheRun()
        {
            var package = BuildAddon("tools", ("content/app.js", "app"));

            // With no arguments the entry point is expected to return 1 rather than throw.
            Assert.Equal(1, Run());
            // An invalid -z value and a mapping containing a comma surface as ArgumentException,
            // not as an exit code.
            Assert.Throws<ArgumentException>(() => Run("-s", package, "-z", "maybe"));
            Assert.Throws<ArgumentException>(() => Run("-s", package, "-d", "Other.Lib=New.Lib,Shell"));
        }

        [Fact]
        public void ConvertInPlaceRebasesProtectedContentAndMergesModuleConfig()
        {
            var package = BuildAddon(Protected,
                ("content/ClientResources/app.js", "app"),
                ("content/module.config", "<module loadFromBin=\"false\" description=\"\"><assemblies><add assembly=\"Existing\" /></assemblies><dojo /></module>"),
                ("lib/net40/A.dll", "40"),
                ("lib/net45/A.dll", "45"));
            // Kept so the backup written by an in-place conversion can be compared byte for byte.
            var original = File.ReadAllBytes(package);

            // Without -o the package is rewritten at its own path and the untouched bytes go to
            // package + ".org".
            Assert.Equal(0, Run("-s", package));

            Assert.Equal(original, File.ReadAllBytes(package + ".org"));
            var entries = ReadEntries(package);
            Assert.Contains("content/modules/_protected/MyAddon/ClientResources/app.js", entries.Keys);
            // The original content/module.config is moved under the module folder, not copied, so
            // exactly one remains.
            Assert.Single(entries.Keys, k => k.EndsWith("module.config"));
            var module = XDocument.Parse(entries["content/modules/_protected/MyAddon/module.config"]).Root;
            // The existing assembly entry stays first and A is appended once, even though both
            // net40 and net45 ship an A.dll.
            Assert.Equal(new[] { "Existing", "A" }, module.Element("assemblies").Elements("add").Select(e => e.Attribute("assembly").Value));
            Assert.NotNull(module.Element("dojo"));
            // The empty description is filled from the package description, and productName and
            // version come from the package id and version.
            Assert.Equal("An add-on", module.Attribute("description").Value);
            Assert.Equal(Protected, module.Attribute("tags").Value.Trim());
            Assert.Equal("MyAddon", module.Attribute("productName").Value);
            Assert.Equal("1.0.0", module.Attribute("version").Value);

            var nuspec = XDocument.Load(Path.ChangeExtension(package, ".nuspec"));
            var sources = Sources(nuspec);
            // Sources maps target to src, so the net45 library is expected to be sourced from
            // bin/A.dll.
            Assert.Equal("bin/A.dll", sources["lib/net45/A.dll"]);
            Assert.Equal("ClientResources/app.js", sources["content/modules/_protected/MyAddon/ClientResources/app.js"]);
            // EPiServer.Packaging is raised to [3.2.0, 4.0), Other.Lib keeps its range, EPiServer,
            // EPiServer.Framework and Shell no longer appear, and CMS.Core and CMS.UI are added at
            // [7.999, 9.0).
            Assert.Equal(new[] { "EPiServer.Packaging [3.2.0, 4.0)", "Other.Lib [1.2, 2.0)", "EPiServer.CMS.Core [7.999, 9.0)", "EPiServer.CMS.UI [7.999, 9.0)" }, Dependencies(nuspec));
        }

        [Fact]
        public void ConvertToOutputPathLeavesSourceUntouched()
        {
            // With no tag the content is expected under content/modules/MyAddon, without the
            // _protected segment.
            var package = BuildAddon(null, ("content/ClientResources/app.js", "app"));
            var original = File.ReadAllBytes(package);
            var output = Path.Combine(_dir, "out.nupkg");

            Assert.Equal(0, Run("-s", package, "-o", output));

            Assert.Equal(original, File.ReadAllBytes(package));
            Assert.False(File.Exists(package + ".org"));
            Assert.Contains("content/modules/MyAddon/ClientResources/app.js", ReadEntries(output).Keys);
            // The .nuspec is named after the output file, not the source package.
            Assert.True(File.Exists(Path.Combine(_dir, "out.nuspec")));
        }

        [Fact]
        public void CustomMapRenamesIdsBesideTheBuiltInTable()
        {
            var package = BuildAddon("tools", ("content/app.js", "app"));

            // The custom mapping renames Other.Lib but keeps its range, while the built-in renames
            // still apply to the other ids.
            Assert.Equal(0, Run("-s", package, "-d", "Other.Lib=New.Lib"));

            Assert.Equal(new[] { "EPiServer.Packaging [3.2.0, 4.0)", "New.Lib [1.2, 2.0)", "EPiServer.CMS.Core [7.999, 9.0)", "EPiServer.CMS.UI [7.999, 9.0)" },
                Dependencies(XDocument.Load(Path.ChangeExtension(package, ".nuspec"))));
        }

        [Fact]
        public void ZipMovesContentIntoArchiveAndCreatesProtectedWebConfig()
        {
            var package = BuildAddon(Protected,
                ("content/ClientResources/app.js", "app"),
                ("content/Views/index.html", "view"),
                ("content/MyAddon.zip", "old"),
                ("lib/net45/A.dll", "45"));

            // Zipping packs every content file, including the old MyAddon.zip, into a new archive
            // that replaces them.
            Assert.Equal(0, Run("-s", package, "-z", "true"));

            var entries = ReadEntries(package);
            const string root = "content/modules/_protected/MyAddon/";
            // Ordinal sorting makes the expected order independent of culture and of entry order
            // in the package.
            Assert.Equal(new[] { root + "MyAddon.zip", root + "module.config", root + "web.config" }, entries.Keys.Where(k => k.StartsWith("content/")).OrderBy(k => k, StringComparer.Ordinal));
            // A protected add-on gets a generated web.config that denies anonymous users.
            Assert.Contains("<deny users=\"?\" />", entries[root + "web.config"]);
            // The inner archive is read straight from the outer entry's stream without extracting
            // it.
            using (var outer = ZipFile.OpenRead(package))
            using (var zip = new ZipArchive(outer.GetEntry(root + "MyAddon.zip").Open()))
                Assert.Equal(new[] { "ClientResources/app.js", "MyAddon.zip", "Views/index.html" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            var targets = Sources(XDocument.Load(Path.ChangeExtension(package, ".nuspec"))).Keys;
            Assert.Contains(root + "MyAddon.zip", targets);
            Assert.Contains(root + "web.config", targets);
        }

        [Fact]
        public void ZipPatchesTheAddonsOwnWebConfig()
        {
            var package = BuildAddon("tools",
                ("content/app.js", "app"),
                ("content/web.config", "<configuration><appSettings><add key=\"Color\" value=\"blue\" /></appSettings></configuration>"));

            Assert.Equal(0, Run("-s", package, "-z", "true"));

            // An unprotected add-on keeps its own web.config settings and gains an authorization
            // rule allowing all users.
            var config = XDocument.Parse(ReadEntries(package)["content/modules/MyAddon/web.config"]).Root;
            Assert.Equal("blue", config.Element("appSettings").Element("add").Attribute("value").Value);
            Assert.Equal("*", config.Element("system.web").Element("authorization").Element("allow").Attribute("users").Value);
        }

        [Fact]
        public void EnsureLibFilesInBinFolderAddsMissingCopiesOnly()
        {
            // A.dll already has a bin copy, so only B.dll and the framework-less C.dll should be
            // copied.
            BuildAddon("tools",
                ("content/modules/MyAddon/bin/net45/A.dll", "copy"),
                ("lib/net45/A.dll", "45"),
                ("lib/net45/B.dll", "45"),
                ("lib/C.dll", "any"));
            var fileSystem = new PhysicalFileSystem(_dir);
            // Single holds because BuildAddon writes exactly one .nupkg into the test folder.
            var package = new LocalPackageRepository(new DefaultPackagePathResolver(fileSystem), fileSystem, false).GetPackages().Cast<LocalPackage>().Single();

            var copies = new PackageModifier().EnsureLibFilesInBinFolder(package);

            // C.dll from the lib root maps to bin with no framework subfolder. Slashed makes the
            // comparison independent of the platform separator.
            Assert.Equal(new[] { "content/modules/MyAddon/bin/C.dll", "content/modules/MyAddon/bin/net45/B.dll" }, copies.Select(f => Slashed(f.Path)).OrderBy(p => p, StringComparer.Ordinal));
        }

        private static int Run(params string[] args)
        {
            // DoNotWrapExceptions lets an ArgumentException from the entry point reach
            // Assert.Throws unwrapped instead of as TargetInvocationException. The cast assumes
            // the entry point returns int.
            return (int)typeof(Options).Assembly.EntryPoint.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args }, null);
        }

        private string BuildAddon(string tags, params (string Target, string Content)[] files)
        {
            // The id, version and description set here are what the tests expect back in
            // module.config and in the paths.
            var builder = new PackageBuilder { Id = "MyAddon", Version = new SemanticVersion("1.0.0"), Description = "An add-on" };
            builder.Authors.Add("Tester");
            if (tags != null)
                builder.Tags.Add(tags);
            // A null target framework makes this one dependency set apply to every framework.
            builder.DependencySets.Add(new PackageDependencySet(null, new[]
            {
                new PackageDependency("Other.Lib", VersionUtility.ParseVersionSpec("[1.2, 2.0)")),
                new PackageDependency("EPiServer", VersionUtility.ParseVersionSpec("[7.0, 8.0)")),
                new PackageDependency("EPiServer.Framework", VersionUtility.ParseVersionSpec("[7.0, 8.0)")),
                new PackageDependency("Shell", VersionUtility.ParseVersionSpec("[7.0, 8.0)")),
                new PackageDependency("EPiServer.Packaging", VersionUtility.ParseVersionSpec("[2.0, 3.0)"))
            }));
            // CreateDirectory returns the existing folder, so calling BuildAddon more than once in
            // a test is fine.
            var sources = Directory.CreateDirectory(Path.Combine(_dir, "sources"));
            foreach (var file in files)
            {
                // Random names keep source files apart when two entries share a file name, such as
                // the net40 and net45 A.dll.
                var source = Path.Combine(sources.FullName, Guid.NewGuid().ToString("N"));
                File.WriteAllText(source, file.Content);
                builder.Files.Add(new PhysicalPackageFile { SourcePath = source, TargetPath = file.Target.Replace('/', Path.DirectorySeparatorChar) });
            }
            // Every call writes to the same path and overwrites any earlier package.
            var path = Path.Combine(_dir, "MyAddon.nupkg");
            using (var stream = File.Create(path))
                builder.Save(stream);
            return path;
        }

        /// <summary>Reads every entry of a written package as text, by its unescaped name.</summary>
        private static Dictionary<string, string> ReadEntries(string package)
        {
            // Names are unescaped so the keys match the plain target paths the tests look up.
            using (var zip = ZipFile.OpenRead(package))
                return zip.Entries.ToDictionary(e => Uri.UnescapeDataString(e.FullName), e => new StreamReader(e.Open()).ReadToEnd());
        }

        private static IEnumerable<string> Dependencies(XDocument nuspec)
        {
            // Matching on LocalName ignores the nuspec namespace, and "id version" is the format
            // the expected arrays use.
            return nuspec.Descendants().Where(e => e.Name.LocalName == "dependency").Select(e => e.Attribute("id").Value + " " + e.Attribute("version").Value);
        }

        /// <summary>The nuspec's file sources by their targets, with forward slashes.</summary>
        private static Dictionary<string, string> Sources(XDocument nuspec)
        {
            // ToDictionary throws if two file elements share a target.
            return nuspec.Descendants().Where(e => e.Name.LocalName == "file").ToDictionary(e => Slashed(e.Attribute("target").Value), e => Slashed(e.Attribute("src").Value));
        }

        private static string Slashed(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
