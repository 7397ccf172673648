/*
 * Rewrites a package's dependency sets so that ids listed in a lookup table are replaced by other
 * package ids, then makes sure a packaging dependency is present. The constructor fills the table
 * with built-in mappings, each with a fixed version range, and can merge in user mappings that
 * carry no range. ConvertKnownVersions rebuilds every dependency set and passes the new list to
 * EnsurePackagingDependency. It then stores that list back on the package it was given, changing
 * it in place, and returns the same package.
 */
using NuGet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace EPiServer.Packaging.Converter
{
    public class VersionConverter
    {
        /// <summary>
        /// Keys compare case-insensitively, so "cms" and "CMS" find the same entry, and a custom
        /// mapping with an existing key replaces the built-in one.
        /// </summary>
        private Dictionary<string, DependecyMap> _mappingTable = new Dictionary<string, DependecyMap>(StringComparer.OrdinalIgnoreCase);
        public VersionConverter(string mapping)
        {
            // Every built-in entry uses the range from 7.999 inclusive up to 9.0 exclusive.
            _mappingTable.Add("EPiServer", new DependecyMap { Id = "EPiServer.CMS.Core", Version = new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("9.0"), MinVersion = new SemanticVersion("7.999") } });
            _mappingTable.Add("CMS", new DependecyMap { Id = "EPiServer.CMS.UI", Version = new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("9.0"), MinVersion = new SemanticVersion("7.999") } });
            _mappingTable.Add("Shell", new DependecyMap { Id = "EPiServer.CMS.UI", Version = new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("9.0"), MinVersion = new SemanticVersion("7.999") } });
            _mappingTable.Add("EPiServer.UI", new DependecyMap { Id = "EPiServer.CMS.UI", Version = new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("9.0"), MinVersion = new SemanticVersion("7.999") } });
            _mappingTable.Add("EPiServer.Cms.Shell.UI", new DependecyMap { Id = "EPiServer.CMS.UI", Version = new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("9.0"), MinVersion = new SemanticVersion("7.999") } });
            _mappingTable.Add("EPiServer.Shell.UI", new DependecyMap { Id = "EPiServer.CMS.UI", Version = new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("9.0"), MinVersion = new SemanticVersion("7.999") } });
            _mappingTable.Add("EPiServer.Framework", new DependecyMap { Id = "EPiServer.CMS.Core", Version = new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("9.0"), MinVersion = new SemanticVersion("7.999") } });

            // A null or empty argument leaves only the built-in mappings.
            if (!string.IsNullOrEmpty(mapping))
            {
                AddCustomMappings(mapping);
            }
        }

        private void AddCustomMappings(string mappingArgument)
        {
            // Every comma-separated piece must split on '=' into exactly two parts, so an empty
            // piece from a trailing comma, or "a=b=c", throws.
            var dependencies = mappingArgument.Split(',');
            foreach (var dependency in dependencies)
            {
                var mappingValues = dependency.Split('=');
                if (mappingValues.Length != 2)
                {
                    throw new ArgumentException("Dependency mapping (3:rd argument) should be in format 'assembly1=package1,assembly2=package2'");
                }

                // Version stays null here, so a replaced dependency keeps its own version range.
                _mappingTable[mappingValues[0]] = new DependecyMap { Id = mappingValues[1] };
            }
        }

        public LocalPackage ConvertKnownVersions(LocalPackage package)
        {
            var updated = new List<PackageDependencySet>();
            foreach (var set in package.DependencySets)
            {
                var newDependencies = new List<PackageDependency>();
                // Unmapped dependencies go in first, in their original order.
                newDependencies.AddRange(set.Dependencies.Where(d => !_mappingTable.ContainsKey(d.Id)));

                var depsToReplace = set.Dependencies.Where(d => _mappingTable.ContainsKey(d.Id));
                foreach (var depToReplace in depsToReplace)
                {
                    var updateEntry = _mappingTable[depToReplace.Id];
                    // This comparison is ordinal and case-sensitive. If a set holds both CMS and
                    // Shell, both map to EPiServer.CMS.UI, so only the first is added, with the
                    // first mapping's range. An unmapped dependency already using the target id
                    // also blocks the addition.
                    if (!newDependencies.Any(d => d.Id.Equals(updateEntry.Id)))
                    {
                        // A null mapped Version falls back to the original dependency's range.
                        newDependencies.Add(new PackageDependency(updateEntry.Id, updateEntry.Version ?? depToReplace.VersionSpec));
                    }
                }

                updated.Add(new PackageDependencySet(set.TargetFramework, newDependencies));
            }

            EnsurePackagingDependency(updated);
            package.DependencySets = updated;
            return package;
        }

        private void EnsurePackagingDependency(List<PackageDependencySet> dependencySets)
        {
            //Ensure that there is a dependency to site-packaging
            const string packagingId = "EPiServer.Packaging";
            // The first set in the list is picked, whatever it contains; the result is null only
            // when the list is empty.
            var packagingSet = dependencySets.Select(s => new { Set = s, PkgDependency = s.Dependencies.FirstOrDefault(d => d.Id.Equals(packagingId, StringComparison.OrdinalIgnoreCase)) })
                .FirstOrDefault();
            if (packagingSet != null)
            {
                // The picked set is removed so its rebuilt copy can be appended at the end of the
                // list.
                dependencySets.Remove(packagingSet.Set);
            }

            // The range runs from 3.2.0 inclusive to 4.0 exclusive.
            var packagingDependency = new PackageDependency(packagingId, new VersionSpec { IsMaxInclusive = false, IsMinInclusive = true, MaxVersion = new SemanticVersion("4.0"), MinVersion = new SemanticVersion("3.2.0") });
            var newDependencies = new List<PackageDependency>(new[] { packagingDependency });

            if (packagingSet != null)
            {
                // Existing packaging entries are dropped, so the new one, placed first, is the
                // only one.
                newDependencies.AddRange(packagingSet.Set.Dependencies.Where(p => !p.Id.Equals(packagingId, StringComparison.OrdinalIgnoreCase)));
            }

            // With no sets at all, the result is a single set with a null target framework holding
            // only the packaging dependency.
            var framework = packagingSet != null ? packagingSet.Set.TargetFramework : null;
            dependencySets.Add(new PackageDependencySet(framework, newDependencies));
        }

        /// <summary>
        /// Target of a mapping: the replacing package id and an optional version range.
        /// </summary>
        class DependecyMap
        {
            public string Id { get; set; }
            public VersionSpec Version { get; set; }
        }
    }
}
