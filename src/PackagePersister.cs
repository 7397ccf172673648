/*
 * Writes a converted package to disk as a package file and a matching .nuspec. Save copies the
 * metadata into a NuGet PackageBuilder, adds the given files and writes the package. It then
 * builds a manifest whose file sources are rewritten through the replacement map and writes it
 * beside the package with the nuspec extension. Both writes go through a temp file, and an
 * existing target is first copied aside with a .org suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NuGet;

namespace EPiServer.Packaging.Converter
{
    public class PackagePersister
    {
        public void Save(IPackageMetadata metaData, IEnumerable<IPackageFile> files, string targetFilePath, IDictionary<string, string> sourcePathReplacements)
        {
            var builder = new PackageBuilder();
            CopyMetadata(metaData, builder);
            builder.Files.AddRange(files);

            // The package and the nuspec are built from the same builder, so the nuspec lists
            // exactly the files that went into the package.
            Save(targetFilePath, s => builder.Save(s));

            var nuspecManifest = GenerateNuspec(builder, sourcePathReplacements);
            Save(Path.ChangeExtension(targetFilePath, "nuspec"), s => nuspecManifest.Save(s));
        }

        private void CopyMetadata(IPackageMetadata source, PackageBuilder builder)
        {
            builder.Id = source.Id;
            builder.Version = source.Version;
            builder.Title = source.Title;
            builder.Authors.AddRange(source.Authors);
            builder.Owners.AddRange(source.Owners);
            builder.IconUrl = source.IconUrl;
            builder.LicenseUrl = source.LicenseUrl;
            builder.ProjectUrl = source.ProjectUrl;
            builder.RequireLicenseAcceptance = source.RequireLicenseAcceptance;
            builder.DevelopmentDependency = source.DevelopmentDependency;
            builder.Description = source.Description;
            builder.Summary = source.Summary;
            builder.ReleaseNotes = source.ReleaseNotes;
            builder.Copyright = source.Copyright;
            builder.Language = source.Language;
            // Package metadata holds tags as one space-separated string, while the builder takes
            // individual words.
            builder.Tags.AddRange(ParseTags(source.Tags));
            builder.DependencySets.AddRange(source.DependencySets);
            builder.FrameworkReferences.AddRange(source.FrameworkAssemblies);
            builder.PackageAssemblyReferences.AddRange(source.PackageAssemblyReferences);
            builder.MinClientVersion = source.MinClientVersion;
        }

        private IEnumerable<string> ParseTags(string tags)
        {
            if (tags == null) return Enumerable.Empty<string>();
            // Splits on spaces and drops empty pieces, so "a  b" gives a and b; null tags give no
            // words.
            return tags.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Replaces the manifest's file list with one entry per package file: the target is the
        /// file's package path and the source is that path with a matching prefix swapped for its
        /// replacement.
        /// </summary>
        private Manifest GenerateNuspec(PackageBuilder builder, IDictionary<string, string> sourcePathReplacements)
        {
            var manifest = Manifest.Create(builder);
            manifest.Files = new List<ManifestFile>();

            foreach (IPackageFile packageFile in builder.Files)
            {
                var source = packageFile.Path;
                // Takes the first key in enumeration order that prefixes the path, so with
                // overlapping keys such as lib and lib\net45 the order decides; the source then
                // drops the key plus one separator and gets the replacement prepended, e.g.
                // lib\net45\Foo.dll with key lib\net45 becomes bin\Foo.dll.
                var relevantKey = sourcePathReplacements.Keys.FirstOrDefault(p => packageFile.Path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
                if (relevantKey != null)
                    source = source.Substring(relevantKey.Length + 1).Insert(0, sourcePathReplacements[relevantKey]);

                manifest.Files.Add(new ManifestFile
                {
                    Source = source,
                    Target = packageFile.Path
                });
            }

            var dependencySets = new List<ManifestDependencySet>();
            foreach (var dependencySet in builder.DependencySets)
            {
                var set = new ManifestDependencySet
                {
                    TargetFramework = dependencySet.TargetFramework != null ? VersionUtility.GetFrameworkString(dependencySet.TargetFramework) : null
                };

                var dependencies = new List<ManifestDependency>();
                foreach (PackageDependency dependency in dependencySet.Dependencies)
                {
                    dependencies.Add(new ManifestDependency
                    {
                        Id = dependency.Id,
                        Version = dependency.VersionSpec != null ? dependency.VersionSpec.ToString() : null
                    });
                }
                set.Dependencies = dependencies;

                dependencySets.Add(set);
            }

            return manifest;
        }

        /// <summary>
        /// The action writes to a temp file first, so the target is overwritten only after the
        /// write has finished; the temp file is deleted even when writing or copying fails.
        /// </summary>
        private void Save(string path, Action<Stream> saveStreamAction)
        {
            string tempFileName = Path.GetTempFileName();
            try
            {
                using (Stream stream = File.Create(tempFileName))
                    saveStreamAction(stream);

                // Backs up the existing target to path.org, overwriting an older backup; when the
                // output path is the source package, this is the only copy of the original left
                // once the temp directory is gone.
                if (File.Exists(path))
                    File.Copy(path, path + ".org", true);

                File.Copy(tempFileName, path, true);
            }
            finally
            {
                if (File.Exists(tempFileName))
                    File.Delete(tempFileName);
            }
        }
    }
}
