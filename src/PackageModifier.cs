/*
 * Rewrites an add-on package's content so it sits under a module directory, and makes sure
 * module.config exists (plus web.config when zipping) with the settings the module needs.
 * GetModulePath builds that directory from the module name, an optional protected segment chosen
 * by the package tags, and the package id, and every other method places files relative to it.
 * Main calls RebaseContent first, and the config lookups compare against those rebased module
 * paths. Generated files are written into the caller's temp directory and returned as
 * PhysicalPackageFile entries, and GetSourcePathReplacements gives the prefix map the persister
 * uses for nuspec source paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Web.XmlTransform;
using NuGet;

namespace EPiServer.Packaging.Converter
{
    public class PackageModifier
    {
        /// <summary>
        /// Root folder name for modules; the parameterless constructor makes it "modules".
        /// </summary>
        private string _moduleName;
        /// <summary>
        /// Extra path segment for protected add-ons; the parameterless constructor makes it
        /// "_protected".
        /// </summary>
        private string _protectedName;
        /// <summary>
        /// Starting module.config used when the package ships none; EnsureAttibutes and
        /// EnsureAssemblies then fill it, and the empty assemblies element is where entries get
        /// added.
        /// </summary>
        private string ModuleConfigTemplate = 
                    @"<?xml version=""1.0"" encoding=""utf-8"" ?>
                    <module loadFromBin=""false"">
                        <assemblies>
                        </assemblies>
                    </module>";

        public PackageModifier() : this(null, null){}

        /// <summary>
        /// Really not in charge of modifying the whole package - just the xml-content files.
        /// Modifies (or adds if needed) the content files module.config where they should reside.
        /// Same with web.config
        /// Might also reorganize the other content files if needed.
        /// </summary>
        public PackageModifier(string moduleName, string protectedName)
        {
            // Null arguments fall back to the default folder names, which is how the parameterless
            // constructor gets them.
            _moduleName = moduleName ?? "modules";
            _protectedName = protectedName ?? "_protected";
        }

        /// <summary>
        /// Moves content files under the module path by changing their target paths in place; Cast
        /// throws InvalidCastException if a content file is not a PhysicalPackageFile.
        /// </summary>
        public void RebaseContent(LocalPackage localPackage)
        {
            string modulePath = GetModulePath(localPackage);
            var contentFiles = localPackage.GetContentFiles()
                .Cast<PhysicalPackageFile>();

            // The module path is inserted right after the content directory name, so for an
            // unprotected package Foo, content\scripts\a.js becomes
            // content\modules\Foo\scripts\a.js; a path that already contains the module path
            // anywhere is left as is, so a second call changes nothing.
            foreach (var c in contentFiles)
                if (!c.TargetPath.Contains(modulePath)) c.TargetPath = c.TargetPath.Insert(c.TargetPath.IndexOf(NuGet.Constants.ContentDirectory, StringComparison.OrdinalIgnoreCase) + NuGet.Constants.ContentDirectory.Length, modulePath);
        }

        /// <summary>
        /// Builds a case-insensitive map from package path prefixes to the prefixes written as
        /// nuspec sources: lib folders and per-framework bin copies under the module map to bin\,
        /// and the module content root maps to empty so a content file's source becomes relative to
        /// the module.
        /// </summary>
        public IDictionary<string, string> GetSourcePathReplacements(LocalPackage package)
        {
            IDictionary<string, string> sourcePathReplacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // GetModulePath starts with a separator, and Substring(1) drops it so that
            // Path.Combine does not treat the module path as rooted and discard the content
            // directory.
            var contentModuleRoot = Path.Combine(NuGet.Constants.ContentDirectory, GetModulePath(package).Substring(1));
            foreach (var frameworkAssembly in package.GetLibFiles())
            {
                if (frameworkAssembly.TargetFramework != null)
                {
                    var frameWorkSource =
                        Path.Combine(NuGet.Constants.LibDirectory,
                            VersionUtility.GetShortFrameworkName(frameworkAssembly.TargetFramework));
                    // Example for a net45 lib file: lib\net45 maps to bin\, and
                    // content\modules\Foo\bin\net45 maps to bin\ too; indexer assignment lets
                    // several files of one framework set the same key without throwing.
                    sourcePathReplacements[frameWorkSource] = NuGet.Constants.BinDirectory + Path.DirectorySeparatorChar;
                    var frameWorkContent = Path.Combine(NuGet.Constants.BinDirectory,
                        VersionUtility.GetShortFrameworkName(frameworkAssembly.TargetFramework));
                    sourcePathReplacements[Path.Combine(contentModuleRoot, frameWorkContent)] =
                        NuGet.Constants.BinDirectory + Path.DirectorySeparatorChar;
                }
            }
            sourcePathReplacements[NuGet.Constants.LibDirectory] = NuGet.Constants.BinDirectory + Path.DirectorySeparatorChar;
            // Empty replacement, so content\modules\Foo\scripts\a.js is written as source
            // scripts\a.js.
            sourcePathReplacements.Add(contentModuleRoot, string.Empty);

            return sourcePathReplacements;
        }

        /// <summary>
        /// Modifies the web.config in the content folder to an xdt-transformation
        /// Modifies the module.config
        /// </summary>
        public IEnumerable<IPackageFile> ModifyContentFiles(LocalPackage localPackage, DirectoryInfo tempDir, bool zip)
        {
            // Returns the complete content file list with the module.config entry, and with zip
            // also the web.config entry, replaced by newly generated files.
            return EnsureConfigs(localPackage, tempDir, zip);
        }

        /// <summary>
        /// Loads the module.config at the module root, or the template when absent, fills
        /// attributes and assembly entries, saves it to a temp file and swaps it into the content
        /// list; that list comes from EnsureWebConfig, so web.config handling happens first.
        /// </summary>
        private IEnumerable<IPackageFile> EnsureConfigs(LocalPackage localPackage, DirectoryInfo tempDir, bool zip)
        {
            // Example: content\modules\Foo\module.config; the lookup ignores case, so
            // Module.Config also matches.
            string moduleConfigPath = Path.Combine(NuGet.Constants.ContentDirectory + GetModulePath(localPackage), "module.config");
            IPackageFile existingFile = localPackage.GetContentFiles()
                .FirstOrDefault(f => f.Path.Equals(moduleConfigPath, StringComparison.OrdinalIgnoreCase));

            var xDoc = GetOrCreateXDocument(existingFile);
            EnsureAttibutes(localPackage, xDoc);
            EnsureAssemblies(localPackage, xDoc);

            // A GUID name keeps several generated files in one temp directory apart; the file has
            // to stay until the package is saved, because the returned entry reads from it.
            var tempFilePath = Path.Combine(tempDir.FullName, Guid.NewGuid().ToString("n") + ".xml");
            using (var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                xDoc.Save(fs);
            var physicalFile = new PhysicalPackageFile()
            {
                SourcePath = tempFilePath,
                TargetPath = moduleConfigPath
            };

            // The old module.config is dropped by reference comparison, which relies on
            // EnsureWebConfig handing back the same objects as GetContentFiles; with no existing
            // file, existingFile is null and nothing is removed.
            return EnsureWebConfig(localPackage, tempDir, zip).Where(p => p != existingFile).Union(new[] { physicalFile });
        }

        private IEnumerable<IPackageFile> EnsureWebConfig(LocalPackage localPackage, DirectoryInfo tempDir, bool zip)
        {
            // Without zip the shipped web.config, if any, passes through unchanged.
            if (!zip)
                return localPackage.GetContentFiles();

            string webConfigDir = NuGet.Constants.ContentDirectory + GetModulePath(localPackage);
            string configPath = Path.Combine(webConfigDir, "web.config");
            IPackageFile existingFile = localPackage.GetContentFiles()
                .FirstOrDefault(f => f.Path.Equals(configPath, StringComparison.OrdinalIgnoreCase));

            var tempFilePath = Path.Combine(tempDir.FullName, Guid.NewGuid().ToString("n") + ".config");
            // An existing web.config is transformed; otherwise a full embedded template is used.
            // Either way the protected or public variant follows the package tags.
            if (existingFile != null)
            {
                PatchConfig(localPackage, existingFile as PhysicalPackageFile, tempFilePath);
            }
            else
            {
                CreateConfigFile(localPackage, tempFilePath);
            }
            var physicalFile = new PhysicalPackageFile()
            {
                SourcePath = tempFilePath,
                TargetPath = configPath
            };
            return localPackage.GetContentFiles()
                .Where(p => p != existingFile)
                .Union(new[] { physicalFile });
        }

        /// <summary>
        /// Copies the embedded web.config template for protected or public add-ons to the temp
        /// path.
        /// </summary>
        private void CreateConfigFile(LocalPackage package, string tempFilePath)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(IsProtectedAddon(package) ? "EPiServer.Packaging.Converter.Resources.web.config" : "EPiServer.Packaging.Converter.Resources.web-public.config"))
                using (var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    s.CopyTo(fs);
        }

        /// <summary>
        /// Loads the package's web.config with whitespace preserved, applies the embedded XDT
        /// transformation, and saves to the temp path, leaving the package's own file untouched.
        /// </summary>
        private void PatchConfig(LocalPackage package, PhysicalPackageFile config, string tempFilePath)
        {
            var doc = new XmlTransformableDocument { PreserveWhitespace = true };
            using (var documentStream = config.GetStream())
                doc.Load(documentStream);
            using (var transformationStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IsProtectedAddon(package) ? "EPiServer.Packaging.Converter.Resources.web-transformation.config" : "EPiServer.Packaging.Converter.Resources.web-transformation-public.config"))
                using (var transformation = new XmlTransformation(transformationStream, null))
                    transformation.Apply(doc);
            doc.Save(tempFilePath);
        }

        /// <summary>
        /// Adds an add element per lib file, named by file name without extension; for example
        /// lib\net45\Foo.dll gives assembly="Foo", and the same dll under several frameworks yields
        /// one entry.
        /// </summary>
        private void EnsureAssemblies(LocalPackage localPackage, XDocument xDoc)
        {
            var libFiles = localPackage.GetLibFiles();
            if (libFiles.Any())
            {
                // SingleOrDefault throws if the root holds more than one assemblies element.
                XElement assembliesElemet = xDoc.Root.Elements().SingleOrDefault(e => e.Name.LocalName.Equals("assemblies", StringComparison.OrdinalIgnoreCase));
                if (assembliesElemet == null)
                {
                    assembliesElemet = new XElement("assemblies");
                    xDoc.Root.AddFirst(assembliesElemet);
                }

                foreach (var dll in libFiles)
                {
                    var fileName = Path.GetFileNameWithoutExtension(dll.EffectivePath);
                    // This name comparison is case-sensitive, unlike the path lookups above.
                    if (!assembliesElemet.Elements().Any(e => e.Attribute("assembly").Value.Equals(fileName)))
                    {
                        assembliesElemet.Add(new XElement("add", new XAttribute("assembly", fileName)));
                    }
                }
            }
        }

        private XDocument GetOrCreateXDocument(IPackageFile existingFile)
        {
            XDocument xDoc;
            if (existingFile != null)
            {
                using (var stream = existingFile.GetStream())
                {
                    xDoc = XDocument.Load(stream);
                }
            }
            else
            {
                return XDocument.Parse(ModuleConfigTemplate);
            }

            return xDoc;
        }

        /// <summary>
        /// Sets description, tags, productName and version on the root only when missing or empty,
        /// so values already in module.config win; productName falls back from Title to Id.
        /// </summary>
        private static void EnsureAttibutes(LocalPackage localPackage, XDocument xDoc)
        {
            var descriptionAttribute = xDoc.Root.Attribute("description");
            if (descriptionAttribute == null)
                xDoc.Root.Add(new XAttribute("description", localPackage.Description));
            else if (string.IsNullOrEmpty(descriptionAttribute.Value))
                descriptionAttribute.Value = localPackage.Description;

            var tagsAttribute = xDoc.Root.Attribute("tags");
            if (tagsAttribute == null)
                xDoc.Root.Add(new XAttribute("tags", localPackage.Tags ?? string.Empty));
            else if (string.IsNullOrEmpty(tagsAttribute.Value))
                tagsAttribute.Value = localPackage.Tags ?? string.Empty;

            var productNameAttribute = xDoc.Root.Attribute("productName");
            if (productNameAttribute == null)
                xDoc.Root.Add(new XAttribute("productName", localPackage.Title ?? localPackage.Id));
            else if (string.IsNullOrEmpty(productNameAttribute.Value))
                productNameAttribute.Value = localPackage.Title ?? localPackage.Id;

            var verisonAttribute = xDoc.Root.Attribute("version");
            if (verisonAttribute == null)
                xDoc.Root.Add(new XAttribute("version", localPackage.Version.ToString()));
            else if (string.IsNullOrEmpty(verisonAttribute.Value))
                verisonAttribute.Value = localPackage.Version.ToString();
        }

        /// <summary>
        /// Returns new content entries that copy each lib dll into bin under the module, skipping
        /// any already at that path; the foreach cast throws if a lib file is not a
        /// PhysicalPackageFile.
        /// </summary>
        public IEnumerable<IPackageFile> EnsureLibFilesInBinFolder(LocalPackage localPackage)
        {
            var libFiles = new List<IPackageFile>();
            var libContentPath = Path.Combine(NuGet.Constants.ContentDirectory + GetModulePath(localPackage), "bin");
            var exisitingCopies = localPackage.GetContentFiles();
            foreach (PhysicalPackageFile dll in localPackage.GetLibFiles())
            {
                // Example: lib\net45\Foo.dll in unprotected package Foo gives
                // content\modules\Foo\bin\net45\Foo.dll; a dll without a target framework goes
                // straight into bin.
                var dllContentPath = dll.TargetFramework != null ? Path.Combine(libContentPath, VersionUtility.GetShortFrameworkName(dll.TargetFramework), Path.GetFileName(dll.TargetPath)) : Path.Combine(libContentPath, Path.GetFileName(dll.TargetPath));

                if (!exisitingCopies.Any(f => f.Path.Equals(dllContentPath)))
                    libFiles.Add(new PhysicalPackageFile()
                    {
                        SourcePath = dll.SourcePath,
                        TargetPath = dllContentPath
                    });
            }

            return libFiles;
        }

        internal string GetModulePath(LocalPackage localPackage)
        {
            var isProtected = IsProtectedAddon(localPackage);
            // Gives \modules\_protected\Foo for a protected package Foo and \modules\Foo
            // otherwise, since Path.Combine skips the empty segment; the leading separator lets
            // callers append it directly to "content".
            return Path.DirectorySeparatorChar + Path.Combine(_moduleName, isProtected ? _protectedName : string.Empty, localPackage.Id);
        }

        private bool IsProtectedAddon(LocalPackage localPackage)
        {
            // A substring test, so the marker counts even when it sits inside a longer tag.
            return localPackage.Tags != null && localPackage.Tags.Contains("EPiServerModulePackage");
        }
    }
}
