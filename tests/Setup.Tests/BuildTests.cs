using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace BraneVia.Tests
{
    public class BuildTests
    {
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
#if DEBUG
        private const string Configuration = "Debug";
#else
        private const string Configuration = "Release";
#endif
        private static readonly Assembly Setup = Built("Setup", "Setup.exe");
        private static readonly Assembly Uninstaller = Built("Uninstall", "MBNUninstall.exe");

        private static string FindRoot(string directory)
        {
            return File.Exists(Path.Combine(directory, "src", "Source", "Setup", "SetupWindow.cs")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar)));
        }

        private static Assembly Built(string project, string name)
        {
            return Assembly.LoadFile(Path.Combine(Root, "src", project, "bin", Configuration, "net48", name));
        }

        private static bool Switch(Assembly program, string name)
        {
            return (bool)program.GetType("BraneVia.Config").GetField(name, BindingFlags.Public | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void EachBuildIsItsOwnProgram()
        {
            Assert.False(Switch(Setup, "IsUninstaller"));
            Assert.True(Switch(Uninstaller, "IsUninstaller"));
            Assert.False(Switch(Setup, "IsQa"));
            Assert.False(Switch(Uninstaller, "IsQa"));
        }

        [Fact]
        public void EmbedsWhatTheWindowReadsAndTheLayoutHoldsEachElementAsItsType()
        {
            string[] shared = { "BRABEREN.Font.Bold", "BRABEREN.Font.Medium", "BRABEREN.Font.Regular", "BRABEREN.Layout", "BRABEREN.Logo" };
            Assert.Equal(shared, Uninstaller.GetManifestResourceNames().OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal(shared.Append("BRABEREN.Payload").OrderBy(name => name, StringComparer.Ordinal), Setup.GetManifestResourceNames().OrderBy(name => name, StringComparer.Ordinal));

            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            Dictionary<string, string> layout = XDocument.Load(Setup.GetManifestResourceStream("BRABEREN.Layout")).Descendants()
                .Where(element => element.Attribute(xaml + "Name") != null).ToDictionary(element => element.Attribute(xaml + "Name").Value, element => element.Name.LocalName);
            string window = File.ReadAllText(Path.Combine(Root, "src", "Source", "Setup", "SetupWindow.cs"));
            MatchCollection lookups = Regex.Matches(window, @"(?:Get<(?:[\w.]+\.)?(\w+)>|Text)\(""(\w+)""\)");
            Assert.NotEmpty(lookups);
            foreach (Match lookup in lookups)
                Assert.Equal(lookup.Groups[2].Value + " " + (lookup.Groups[1].Success ? lookup.Groups[1].Value : "TextBlock"),
                    lookup.Groups[2].Value + " " + (layout.TryGetValue(lookup.Groups[2].Value, out string type) ? type : "missing"));
        }
    }
}
