/*
 * Runs the conversion from the command line. It copies the source package into a fresh temp
 * directory so NuGet can open it as a one-package local repository. It then rebases content under
 * the module path, regenerates module.config (and web.config when zipping), optionally packs
 * non-config content into a zip, converts dependency versions, and saves the package plus nuspec.
 * Every generated file lives in the temp directory, which is deleted only after saving. Returns 0
 * when options parse and 1 when they do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CommandLine;
using NuGet;

namespace EPiServer.Packaging.Converter
{
    class Program
    {
        static int Main(string[] args)
        {
            var options = new Options();
            // WithParsed replaces the default options only on success, and the type test tells a
            // successful parse from help output or errors.
            var checkParser = Parser.Default.ParseArguments<Options>(args).WithParsed(o => options = o) is Parsed<Options>;
            if (checkParser)
            {
                bool zip;
                if (!Boolean.TryParse(options.ZipContentFiles, out zip))
                    throw new ArgumentException("Could not parse argument 'z' to a boolean.");

                // Copy to temp directory and use that to resolve file paths and rename ellements of package
                var tempDirName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDirName);
                try
                {
                    // Copy the zip package to a temp directory
                    // This is currently needed for nuget to be able to resolve the file paths
                    File.Copy(options.SourcePath, Path.Combine(tempDirName, Path.GetFileName(options.SourcePath)));
                    // Treating the temp directory as a package repository lets NuGet open the
                    // copied file as a LocalPackage whose file paths resolve.
                    var fileSystem = new PhysicalFileSystem(tempDirName);
                    var zipRepository = new LocalPackageRepository(new DefaultPackagePathResolver(fileSystem),
                        fileSystem, false);
                    // Single expects exactly one package in the fresh directory and throws
                    // otherwise.
                    var localPackage = zipRepository.GetPackages().Cast<LocalPackage>().Single();

                    // The default modifier roots modules under modules, and protected ones under
                    // modules\_protected.
                    var modifier = new PackageModifier();
                    var converter = new VersionConverter(options.DependencyMap);
                    var persister = new PackagePersister();

                    // The zip is named after the package id inside the temp directory; without zip
                    // the file is still created but stays empty.
                    string packageZip = Path.Combine(tempDirName, localPackage.Id + ".zip");
                    IEnumerable<IPackageFile> newFileSet;
                    // The archive must be disposed, which completes the zip, before the persister
                    // reads it as a package file, so saving happens after this block.
                    using (var fileStream = new FileStream(packageZip, FileMode.Create, FileAccess.Write, FileShare.Read))
                    using (var zipArchive = zip ? new ZipArchive(fileStream, ZipArchiveMode.Create) : null)
                    {
                        //Move all content files so that they are rooted in the protected/public module directory
                        modifier.RebaseContent(localPackage);

                        // Modify web.config and module.config
                        var contentFiles = modifier.ModifyContentFiles(localPackage, new DirectoryInfo(tempDirName), zip);

                        // Construct the package files to be saved
                        newFileSet = ConstructPackageFiles(localPackage, contentFiles.Cast<PhysicalPackageFile>(), zipArchive, modifier);

                        // Modify dependency versions to match the known versions
                        localPackage = converter.ConvertKnownVersions(localPackage);
                    }
                    // Save the converted package and generated nuspec
                    persister.Save(localPackage,
                        zip ? newFileSet.Union(new [] {CreateZipPackageFile(localPackage, modifier, packageZip)}) : newFileSet,
                        string.IsNullOrEmpty(options.OutputPath)
                            ? options.SourcePath
                            : options.OutputPath,
                        modifier.GetSourcePathReplacements(localPackage)
                    );
                }
                finally
                {
                    // Deleting the directory also removes the generated configs and zip, so it
                    // must follow the save that copies them into the package.
                    if (Directory.Exists(tempDirName))
                        Directory.Delete(tempDirName, recursive: true);
                }

                return 0;
            }
            return 1;
        }

        private static IEnumerable<IPackageFile> ConstructPackageFiles(LocalPackage package, IEnumerable<PhysicalPackageFile> contentFiles, ZipArchive archive, PackageModifier modifier)
        {
            // The trailing separator makes the Substring below yield a path relative to the module
            // folder: content\modules\Foo\scripts\a.js becomes zip entry scripts\a.js.
            var contentPath = NuGet.Constants.ContentDirectory + modifier.GetModulePath(package) + "\\";
            var newFiles = new List<IPackageFile>();
            // Keeps every non-content file, such as lib files, by reference comparison against the
            // content list; content comes back only through contentFiles.
            newFiles.AddRange(package.GetFiles().Where(f => !package.GetContentFiles().Any(c => c == f)));
            foreach (var contentFile in contentFiles)
            {
                // Without an archive every content file stays loose; with one, only .config files,
                // including the regenerated module.config and web.config, stay in the package and
                // the rest go into the zip.
                if (archive == null || (Path.GetExtension(contentFile.Path)?.Equals(".config", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    newFiles.Add(contentFile);
                    continue;
                }
                archive.CreateEntryFromFile(contentFile.SourcePath, contentFile.TargetPath.Substring(contentPath.Length));
            }
            return newFiles;
        }

        private static IPackageFile CreateZipPackageFile(LocalPackage package, PackageModifier modifier, string zipFile)
        {
            // For unprotected package Foo the archive lands at content\modules\Foo\Foo.zip.
            string contentPath = NuGet.Constants.ContentDirectory + modifier.GetModulePath(package);
            string zipPath = Path.Combine(contentPath, package.Id + ".zip");
            // The newly built archive always takes the target path; a zip the add-on already had
            // there was moved into it with the other content.
            return new PhysicalPackageFile()
            {
                TargetPath = zipPath,
                SourcePath = zipFile
            };
        }

        /// <summary>
        /// Resolves relative paths against the application base directory rather than the working
        /// directory, and reports a missing argument or file on standard error before returning
        /// false.
        /// </summary>
        private static bool ValidateAndGetPaths(string[] args, out string packagePath, out string outputPath)
        {
            packagePath = outputPath = null;
            if (args == null || args.Length == 0)
            {
                Console.Error.WriteLine("You must specifiy the path to the AddOn to convert (or name if in current directory)");
                return false;
            }

            packagePath = args[0];
            if (!Path.IsPathRooted(packagePath)) packagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0]);
            if (!File.Exists(packagePath))
            {
                Console.Error.WriteLine($"File '{packagePath}' does not exist");
                return false;
            }

            outputPath = args.Length > 1 ? args[1] : packagePath;
            // With a single argument outputPath is the already rooted package path, so args[1] is
            // read only when a second argument exists.
            if (!Path.IsPathRooted(outputPath)) outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[1]);

            return true;
        }
    }
}
