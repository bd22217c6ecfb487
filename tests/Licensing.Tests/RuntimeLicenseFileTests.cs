/*
 * These xUnit tests cover RuntimeLicenseFile and RuntimeLicense: parsing lines into fields, the
 * kind, type and expiry rules, the line order on save, activation filters, queries, duplicate
 * removal, comparison, and adding or updating content. Each test writes sample lines to a
 * temporary file and loads it. Results are compared as joined strings built by Fields and States.
 */
using System;
using System.IO;
using System.Linq;
using torneTec.SessionManagerGUI.Licensing;
using Xunit;

namespace Licensing.Tests
{
    public class RuntimeLicenseFileTests
    {
        /// <summary>
        /// The expected Fields results show how these lines parse: FULL becomes Full and DEMO
        /// becomes Evaluation. The letter after # selects Wibu, FlexNet or Free, and the digits
        /// after it give the dongle number. A leading "# " marks a license as inactive.
        /// </summary>
        const string Wibu = "ALPHA:FULL, , -, seat, #W1001, VS2013";
        const string Flex = "BETA:DEMO, 12/31/2099, -, pool, #N2002, 2013";
        const string Free = "GAMMA:FULL, , -, viewer, #F0, VS2013";
        const string Inactive = "# DELTA:FULL, 06/30/2098, -, spare, #W1001, VS2012";

        /// <summary>
        /// The temporary file is left in place, so later assertions can read it back.
        /// </summary>
        static string Write(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// The assertion requires every line to load, so a helper call fails on any malformed
        /// sample line.
        /// </summary>
        static RuntimeLicenseFile Load(params string[] lines)
        {
            var file = new RuntimeLicenseFile();
            Assert.True(file.TryLoad(Write(lines)));
            return file;
        }

        /// <summary>
        /// An empty expiration date shows up as nothing between two bars, as in "VS2013||seat".
        /// </summary>
        static string Fields(RuntimeLicense l)
        {
            return string.Join("|", l.Name, l.Kind, l.Type, l.DongleNumber, l.Version, l.ExpirationDate, l.Info, l.IsActive);
        }

        /// <summary>
        /// Produces one digit per license in list order, 1 for active and 0 for inactive, so "0101"
        /// means only the second and fourth are active.
        /// </summary>
        static string States(RuntimeLicenseFile file)
        {
            return string.Concat(file.RuntimeLicenses.Select(x => x.IsActive ? "1" : "0"));
        }

        [Fact]
        public void TryLoadReadsEachFieldAndFailsOnMissingOrMalformedFiles()
        {
            // The blank line yields no license, so five lines give four results, and TryLoad still
            // returns true.
            var file = Load(Wibu, Flex, "  ", Free, Inactive);
            Assert.Equal(new[]
            {
                "ALPHA|Full|Wibu|1001|VS2013||seat|True",
                "BETA|Evaluation|FlexNet|2002|2013|12/31/2099|pool|True",
                "GAMMA|Full|Free|0|VS2013||viewer|True",
                "DELTA|Full|Wibu|1001|VS2012|06/30/2098|spare|False",
            }, file.RuntimeLicenses.Select(Fields));

            // A file that does not exist makes TryLoad return false.
            Assert.False(new RuntimeLicenseFile().TryLoad(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic")));

            var bad = new RuntimeLicenseFile();
            // The second line has five fields instead of six, so TryLoad fails, yet the valid line
            // read before it is kept.
            Assert.False(bad.TryLoad(Write(Wibu, "X:FULL, , -, seat, #W1")));
            Assert.Equal("ALPHA", Assert.Single(bad.RuntimeLicenses).Name);
        }

        [Fact]
        public void LicenseRulesGiveKindTypeExpiryAndVersion()
        {
            // An empty date makes a license permanent. A past date such as 01/15/2001 and an
            // unparsable one such as "someday" both count as expired. OTHER maps to the unknown
            // kind.
            var l = Load(Wibu, Flex, Free, "P:OTHER, 01/15/2001, -, i, #W1, VS2013", "U:FULL, someday, -, i, #W1, VS2013").RuntimeLicenses;
            Assert.Equal(new[] { "Full", "Evaluation", "Full", "Unknown license type", "Full" }, l.Select(x => x.KindAsString));
            Assert.Equal(new[] { "WIBU", "FlexNet", "Free License", "WIBU", "WIBU" }, l.Select(x => x.TypeAsString));
            Assert.Equal(new[] { true, false, true, false, false }, l.Select(x => x.IsPermanent));
            Assert.Equal(new[] { false, false, false, true, true }, l.Select(x => x.IsExpired));
            // TrimmedVersion drops the VS prefix, so VS2013 gives 2013.
            Assert.Equal("2013", l[0].TrimmedVersion);
        }

        [Fact]
        public void SaveWritesActiveByTypeThenInactiveWithHash()
        {
            const string otherInactive = "# CHI:FULL, , -, old, #N2002, 2013";
            // The file holds the lines in the order Inactive, Flex, otherInactive, Wibu, Free.
            // Saving reorders them to Free, Wibu, Flex, then otherInactive and Inactive, and keeps
            // each line's exact text.
            string path = Write(Inactive, Flex, otherInactive, Wibu, Free);
            var file = new RuntimeLicenseFile();
            Assert.True(file.TryLoad(path));
            string copy = Path.GetTempFileName();

            Assert.True(file.SaveAs(copy));
            Assert.Equal(new[] { Free, Wibu, Flex, otherInactive, Inactive }, File.ReadAllLines(copy));
            var reloaded = new RuntimeLicenseFile();
            Assert.True(reloaded.TryLoad(copy));
            // Reloading the saved copy yields the same parsed fields, so a save followed by a load
            // loses nothing.
            Assert.Equal(file.RuntimeLicenses.Select(Fields), reloaded.RuntimeLicenses.Select(Fields));

            // Save rewrites the path the file was loaded from, with the same content SaveAs
            // produced.
            Assert.True(file.Save());
            Assert.Equal(File.ReadAllLines(copy), File.ReadAllLines(path));
            Assert.False(file.SaveAs(" "));
        }

        [Fact]
        public void ActivateAndDeactivateChangeOnlyTheMatchingLicenses()
        {
            const string a1 = "ALPHA:FULL, , -, seat, #W1001, VS2013";
            const string a2 = "ALPHA:FULL, , -, seat, #W1002, VS2012";
            const string a3 = "ALPHA:FULL, , -, seat, #W1001, VS2012";
            // The load starts with the states 0111, because only a1 carries the "# " prefix.
            string path = Write("# " + a1, a2, a3, Flex);
            var file = new RuntimeLicenseFile();
            Assert.True(file.TryLoad(path));

            // Activating by name turns on every ALPHA entry and leaves BETA untouched.
            Assert.True(file.ActivateLicense("ALPHA"));
            Assert.Equal("1111", States(file));
            // The ID filter matches both a1 and a3, which share dongle 1001.
            Assert.True(file.DeactivateLicenseFilterByID("ALPHA", "1001"));
            Assert.Equal("0101", States(file));
            Assert.True(file.DeactivateLicense("ALPHA"));
            Assert.Equal("0001", States(file));
            // The version "2013" matches VS2013, so only a1 is switched on.
            Assert.True(file.ActivateLicenseFilterByVersion("ALPHA", "2013"));
            Assert.Equal("1001", States(file));
            Assert.True(file.ActivateLicenseFilterByID("ALPHA", "1002"));
            Assert.Equal("1101", States(file));
            // "vs2013" still matches VS2013, so the version comparison ignores case here.
            Assert.True(file.DeactivateLicenseFilterByVersion("ALPHA", "vs2013"));
            Assert.Equal("0101", States(file));
            // Both the version and the ID must match, which selects only a2.
            Assert.True(file.DectivateLicenseByVersionAndID("ALPHA", "2012", "1002"));
            Assert.Equal("0001", States(file));
            Assert.True(file.ActivateLicenseFilterByVersionAndID("ALPHA", "VS2012", "1001"));
            Assert.Equal("0011", States(file));
            // An empty name matches nothing, so the call returns false and no state changes.
            Assert.False(file.DeactivateLicense(""));
            Assert.Equal("0011", States(file));

            Assert.True(file.Save());
            // The active lines come first with a3 before Flex, and the deactivated lines follow
            // with the "# " prefix added.
            Assert.Equal(new[] { a3, Flex, "# " + a1, "# " + a2 }, File.ReadAllLines(path));
        }

        [Fact]
        public void QueriesFindNamesDonglesAndRemoveLicenses()
        {
            var file = Load(Wibu, Flex, "ALPHA:DEMO, , -, seat, #W1002, VS2013", Inactive);
            Assert.True(file.Contains("ALPHA"));
            Assert.False(file.Contains("ZETA"));
            // Dongle 1001 appears on two lines but is listed once, in order of first appearance.
            Assert.Equal(new[] { "1001", "2002", "1002" }, file.GetDongles());
            // This is true while the FlexNet line BETA is present and turns false once it is
            // removed.
            Assert.True(file.ContainsNetworkLicenses());

            var beta = file.RuntimeLicenses[1];
            Assert.True(file.RemoveItem(beta));
            Assert.DoesNotContain(beta, file.RuntimeLicenses);
            Assert.False(file.ContainsNetworkLicenses());
            // Removing a license that is no longer in the list returns false.
            Assert.False(file.RemoveItem(beta));
        }

        [Fact]
        public void RemoveDuplicatesKeepsTheFirstCopy()
        {
            // The second line differs only by spacing and its "# " prefix, so it counts as a
            // duplicate and only the first, active copy remains.
            var file = Load("A:FULL, 12/31/2099, x, seat, #W1001, VS2013", "# A:FULL,12/31/2099,x,seat,#W1001,VS2013");
            file.RemoveDuplicates();
            Assert.True(Assert.Single(file.RuntimeLicenses).IsActive);
        }

        [Fact]
        public void ComparingUsesFieldsAndExpiry()
        {
            var l = Load(
                "A:FULL, 01/01/2090, -, i, #W1, VS2013",
                "A : FULL,01/01/2090,-,i,#W1,VS2013",
                "A:FULL, 01/01/2090, -, other, #W1, VS2013",
                "A:FULL, 01/01/2095, -, i, #W1, VS2013",
                "A:FULL, , -, i, #W1, VS2013",
                "A:FULL, 01/01/2001, -, i, #W1, VS2013").RuntimeLicenses;
            // l[1] differs from l[0] only in whitespace, so the two compare equal, while l[2]
            // differs in its info field.
            Assert.True(l[0] == l[1]);
            Assert.False(l[0] != l[1]);
            Assert.True(l[0].Equals(l[1]));
            Assert.False(l[0] == l[2]);
            Assert.True(l[0] != l[2]);
            Assert.False(l[0].Equals(l[2]));

            // A later expiry (2095) or an empty, permanent date makes the other license stronger.
            // An already expired one does not, and a permanent license is not beaten by a dated
            // one.
            Assert.True(l[0].IsOtherIdenticalButStronger(l[3]));
            Assert.True(l[0].IsOtherIdenticalButStronger(l[4]));
            Assert.False(l[0].IsOtherIdenticalButStronger(l[5]));
            Assert.False(l[4].IsOtherIdenticalButStronger(l[3]));
        }

        [Fact]
        public void AddAndUpdateContentChangeTheFileOnDisk()
        {
            string path = Write(Wibu);
            var file = new RuntimeLicenseFile();
            Assert.True(file.TryLoad(path));

            // AddContent appends the new line to the file on disk at once.
            Assert.NotNull(file.AddContent(new RuntimeLicense { LicenseFileLine = Flex }));
            Assert.Equal(new[] { Wibu, Flex }, File.ReadAllLines(path));
            // A line with only three fields is rejected and null is returned.
            Assert.Null(file.AddContent(new RuntimeLicense { LicenseFileLine = "NO:FULL, , -" }));

            var alpha = file.RuntimeLicenses[0];
            var updates = Load("OMEGA:FULL, 12/31/2097, -, renamed, #W1001, VS2013", "ALPHA:FULL, , -, moved, #W9999, VS2013").RuntimeLicenses;
            // UpdateContent returns the same object with the new name, date and info copied in,
            // and it rewrites the file on disk.
            Assert.Same(alpha, file.UpdateContent(alpha, updates[0]));
            Assert.Equal("OMEGA|Full|Wibu|1001|VS2013|12/31/2097|renamed|True", Fields(alpha));
            Assert.Contains("OMEGA:FULL, 12/31/2097, -, renamed, #W1001, VS2013", File.ReadAllLines(path));

            // This update shares the name but has a different dongle number, and it leaves alpha
            // unchanged.
            file.UpdateContent(alpha, updates[1]);
            Assert.Equal("OMEGA|Full|Wibu|1001|VS2013|12/31/2097|renamed|True", Fields(alpha));
        }
    }
}
