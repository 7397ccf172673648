/*
 * Holds the command-line options that the CommandLine parser fills in for the converter: the
 * source package, an optional output path, an optional dependency map, and a zip flag kept as
 * text.
 */
using CommandLine;

namespace EPiServer.Packaging.Converter
{
    public class Options
    {
        [Option('s', "sourcePath", Required = true, HelpText = "Location of add-on package to convert", Default = "")]
        public string SourcePath { get; set; }

        [Option('o', "outputPath", Required = false, HelpText = "Optional output path for converted add-on package. If not given same as sourcePath", Default = "")]
        public string OutputPath { get; set; }

        [Option('d', "dependencyMap", Required = false, HelpText = "Optional dependencyMap, if given should be in format 'assembly1=package1,assembly2=package2'", Default = "")]
        public string DependencyMap { get; set; }

        /// <summary>
        /// Main parses this text with Boolean.TryParse and throws unless it reads true or false.
        /// </summary>
        [Option('z', "zip", Required = false, HelpText = "Optional argument to specify if content files should be zipped. To ziparchive add -z true", Default = "false")]
        public string ZipContentFiles { get; set; }
    }
}
