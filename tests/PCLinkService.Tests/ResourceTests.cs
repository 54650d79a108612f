/*
 * Reads every name in the assembly's compiled WPF resources, then checks that the diagnostic XAML
 * and its pass, fail and unknown icons resolve to names in that set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using PCLinkService;
using Xunit;

namespace PCLinkService.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void DiagnosticResultIconsResolveAgainstTheReportXaml()
        {
            HashSet<string> names = new HashSet<string>();
            using (ResourceReader reader = new ResourceReader(typeof(ConnectionManager).Assembly.GetManifestResourceStream("PCLinkService.g.resources")))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    names.Add((string)entry.Key);
                }
            }

            // EnvChecker's Result column binds these relative URIs; WPF resolves them against the XAML's own name.
            Uri xaml = new Uri("http://application/diagnostic/items/envchecker.baml");
            // The XAML's resource name is its URI path without the leading slash:
            // diagnostic/items/envchecker.baml.
            Assert.Contains(xaml.AbsolutePath.TrimStart('/'), names);
            foreach (string result in new[] { "pass", "fail", "unknown" })
            {
                // Example: "../../Resources/report_pass_icon.png" against
                // /diagnostic/items/envchecker.baml climbs to the root and gives
                // /Resources/report_pass_icon.png. The lookup then uses
                // resources/report_pass_icon.png, because the names read from g.resources are
                // lowercase.
                Uri icon = new Uri(xaml, "../../Resources/report_" + result + "_icon.png");
                Assert.Contains(icon.AbsolutePath.TrimStart('/').ToLowerInvariant(), names);
            }
        }
    }
}
