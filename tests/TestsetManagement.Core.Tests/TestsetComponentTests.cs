/*
 * xUnit tests that build TestsetComponent objects from inline XML and check how parsing,
 * IsInstalled, Install, UnInstall and each instruction kind behave. The Navigator and Component
 * helpers wrap fragments in a Component element named "C" and pass keywords in which "{APP}" maps
 * to a fixed application name. Instructions leave their effects in process environment variables,
 * a temporary file, and a registry subtree under the current user, and the assertions read them
 * from there. Dispose removes that subtree after each test, so a key created in one test does not
 * leak into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Win32;
using Xunit;

namespace TestsetManagement.Core.Tests
{
    public class TestsetComponentTests : IDisposable
    {
        const string App = "TestsetManagementCoreTests";
        /// <summary>
        /// This is the path that "Software\{APP}" expands to, so the tests read the same key that
        /// the XML writes.
        /// </summary>
        const string TestKey = @"Software\" + App;

        readonly Dictionary<string, string> _keywords = new Dictionary<string, string> { { "{APP}", App } };

        public void Dispose()
        {
            // Passing false means no exception is thrown when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
        }

        static XPathNavigator Navigator(string xml)
        {
            XPathNavigator nav = new XPathDocument(new StringReader(xml)).CreateNavigator();
            // The navigator moves from the root node to the document element, so FromXml gets the
            // Component element itself.
            nav.MoveToFirstChild();
            return nav;
        }

        TestsetComponent Component(string innerXml)
        {
            return TestsetComponent.FromXml(Navigator("<Component Name=\"C\">" + innerXml + "</Component>"), _keywords);
        }

        static string Env(string name)
        {
            return System.Environment.GetEnvironmentVariable(name);
        }

        [Fact]
        public void FromXmlReadsNameFlagsLabelsAndInstructions()
        {
            TestsetComponent comp = TestsetComponent.FromXml(Navigator(
                "<Component Name=\"Tool\" IsDefault=\"TRUE\">" +
                "<InstallCheck GuiLabel=\"Remove Tool\"><Fail/></InstallCheck>" +
                "<Install GuiLabel=\"Install Tool\"/><Uninstall><Unknown/></Uninstall></Component>"), _keywords);

            Assert.Equal("Tool", comp.Name);
            Assert.True(comp.IsDefault);
            Assert.Equal("Install Tool", comp.GuiLabelDo);
            Assert.Equal("Remove Tool", comp.GuiLabelUnDo);
            // CanUninstall is false even though an Uninstall element exists, because that element
            // holds only Unknown, which is not an instruction GetInstructions keeps.
            Assert.False(comp.CanUninstall);

            List<ITestsetInstruction> instructions = TestsetComponent.GetInstructions(Navigator(
                "<Install><Fail/><Unknown/><Environment Name=\"A\"/><Exec Name=\"sh\"/>" +
                "<CheckOperatingSystem/><CheckExeRunning Name=\"a.exe\"/>" +
                "<Registry Root=\"HKCU\" Key=\"K\"/><Condition><If><Test/><WhenTrue/></If></Condition></Install>"));
            // Unknown is dropped, the remaining kinds keep document order, and the whole Condition
            // counts as a single instruction.
            Assert.Equal(new[] { "Fail", "Environment", "Exec", "CheckOperatingSystem", "CheckExeRunning", "Registry", "Condition" },
                         instructions.Select(i => i.Name));
        }

        [Theory]
        [InlineData("<Component Name=\"C\" IsDefault=\"yes\" />", "<Component")]
        [InlineData("<Registry Key=\"K\" />", "<Registry")]
        [InlineData("<Registry Root=\"hkcu\" Key=\"K\" />", "<Registry")]
        [InlineData("<Registry Root=\"HKCU\" Key=\"K\"><Check Name=\"N\" Type=\"REG_DWORD\" Value=\"1\" /></Registry>", "<Check")]
        [InlineData("<Condition><Else /></Condition>", "<Condition")]
        [InlineData("<Condition><If><Test /><WhenTrue /></If><If><Test /><WhenTrue /></If></Condition>", "<Condition")]
        [InlineData("<Condition><If><WhenTrue /></If></Condition>", "<If")]
        [InlineData("<Environment Value=\"v\" />", "<Environment")]
        [InlineData("<Exec Arguments=\"a\" />", "<Exec")]
        public void MalformedDefinitionsThrowApplicationExceptionCarryingTheirXml(string xml, string xmlInMessage)
        {
            // Fragments that are not a Component are wrapped inside Install, so the error must
            // come from instruction parsing and name the offending start tag. The cases reject
            // "yes" for IsDefault, a missing or lowercase Root, a REG_DWORD Check, an Else without
            // an If, two Ifs, an If without a Test, and an Environment or Exec without a Name.
            if (!xml.StartsWith("<Component"))
            {
                xml = "<Component Name=\"C\"><Install>" + xml + "</Install></Component>";
            }
            ApplicationException ex = Assert.Throws<ApplicationException>(() => TestsetComponent.FromXml(Navigator(xml), _keywords));
            Assert.Contains(xmlInMessage, ex.Message);
        }

        [Fact]
        public void IsInstalledIsNullWithoutChecksTrueWhenAllPassFalseWhenOneFails()
        {
            // A component without InstallCheck reports null, even when its Install holds a Fail.
            Assert.Null(Component("<Install><Fail /></Install>").IsInstalled);
            Assert.True(Component("<InstallCheck><Environment Name=\"TSM_CHECK\" Value=\"1\" /><CheckOperatingSystem /></InstallCheck>").IsInstalled);
            Assert.False(Component("<InstallCheck><Environment Name=\"TSM_CHECK\" Value=\"1\" /><Fail /></InstallCheck>").IsInstalled);
        }

        [Fact]
        public void InstallRunsInstructionsInDocumentOrder()
        {
            Component("<Install><Environment Name=\"TSM_ORDER\" Value=\"first\" />" +
                      "<Environment Name=\"TSM_ORDER\" Value=\"second\" /></Install>").Install();
            // Only the value of the later assignment remains, which shows the instructions ran in
            // sequence.
            Assert.Equal("second", Env("TSM_ORDER"));
        }

        [Fact]
        public void UnInstallRunsTheUninstallInstructions()
        {
            TestsetComponent comp = Component("<Uninstall><Environment Name=\"TSM_UNINSTALLED\" Value=\"yes\" /></Uninstall>");
            Assert.True(comp.CanUninstall);
            comp.UnInstall();
            Assert.Equal("yes", Env("TSM_UNINSTALLED"));
        }

        [Fact]
        public void ExeToCheckIfRunningGivesTheFirstCheckExeRunning()
        {
            // The leading Fail is skipped rather than executed, and only the first CheckExeRunning
            // is reported. Its lowercase pluginRoot and pluginKey attributes fill the matching ref
            // arguments.
            TestsetComponent comp = Component("<CheckIfRunning><Fail />" +
                "<CheckExeRunning Name=\"viewer.exe\" Description=\"Viewer\" pluginRoot=\"HKCU\" pluginKey=\"Software\\Viewer\" />" +
                "<CheckExeRunning Name=\"other.exe\" Description=\"Other\" /></CheckIfRunning>");
            string description = null, pluginRoot = null, pluginKey = null;

            Assert.Equal("viewer.exe", comp.ExeToCheckIfRunning(ref description, ref pluginRoot, ref pluginKey));
            Assert.Equal(new[] { "Viewer", "HKCU", @"Software\Viewer" }, new[] { description, pluginRoot, pluginKey });

            description = "unchanged";
            // With no CheckExeRunning, the result is null and the ref arguments keep their
            // previous values.
            Assert.Null(Component("").ExeToCheckIfRunning(ref description, ref pluginRoot, ref pluginKey));
            Assert.Equal("unchanged", description);
        }

        // Under Mono a running process has no file description, so only the absent case runs here.
        [Fact]
        public void CheckExeRunningPassesWhenNoSuchProcessRuns()
        {
            Assert.True(Component("<InstallCheck><CheckExeRunning Name=\"tsm-no-such-program.exe\" Description=\"None\" /></InstallCheck>").IsInstalled);
        }

        // Mono reports the kernel's version, which is never named, and no machine-level
        // PROCESSOR_ARCHITECTURE, which counts as 64-bit.
        [Fact]
        public void CheckOperatingSystemComparesVersionAndPlatform()
        {
            // A Platform of 64 passes and 32 fails. A Version that does not match is reported
            // through a message, and the expected version also appears in Parameters.
            Assert.True(Component("<InstallCheck><CheckOperatingSystem Platform=\"64\" /></InstallCheck>").IsInstalled);
            Assert.False(Component("<InstallCheck><CheckOperatingSystem Platform=\"32\" /></InstallCheck>").IsInstalled);

            TestsetInstructionException ex = Assert.Throws<TestsetInstructionException>(
                () => Component("<Install><CheckOperatingSystem Version=\"Win10\" /></Install>").Install());
            Assert.Equal("Operating system does not match. Need \"Win10\" but running \"Unknown\"", ex.Message);
            Assert.Equal("Win10", ex.Parameters["Version"]);
        }

        [Fact]
        public void RegistrySetsChecksAndRemovesWithKeywordsExpanded()
        {
            TestsetComponent comp = Component(
                "<InstallCheck><Registry Root=\"HKCU\" Key=\"Software\\{APP}\\Settings\">" +
                "<Check Name=\"{APP}Path\" Type=\"REG_SZ\" Value=\"C:\\{APP}\" /></Registry></InstallCheck>" +
                "<Install><Registry Root=\"HKCU\" Key=\"Software\\{APP}\\Settings\">" +
                "<Set Name=\"{APP}Path\" Type=\"REG_SZ\" Value=\"C:\\{APP}\" /></Registry></Install>" +
                "<Uninstall><Registry Root=\"HKCU\" Key=\"Software\\{APP}\"><Remove Name=\"Sett*\" /></Registry></Uninstall>");

            // The check fails before Install, passes after it, and fails again once UnInstall has
            // removed the Settings subkey through the "Sett*" pattern on its parent.
            Assert.False(comp.IsInstalled);
            comp.Install();
            Assert.Equal(@"C:\" + App, Registry.CurrentUser.OpenSubKey(TestKey + @"\Settings").GetValue(App + "Path"));
            Assert.True(comp.IsInstalled);
            comp.UnInstall();
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestKey + @"\Settings"));
            Assert.False(comp.IsInstalled);
        }

        [Fact]
        public void RegistryCheckIsExactUnlessCaseInsensitiveOrUri()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey);
            key.SetValue("Text", "ABC");
            key.SetValue("Link", "HTTP://Example.com/a");

            // This helper builds one REG_SZ Check with the given attributes and returns the
            // resulting IsInstalled.
            Func<string, bool?> check = attributes => Component(
                "<InstallCheck><Registry Root=\"HKCU\" Key=\"Software\\{APP}\"><Check Type=\"REG_SZ\" " + attributes +
                " /></Registry></InstallCheck>").IsInstalled;

            Assert.True(check("Name=\"Text\" Value=\"ABC\""));
            Assert.False(check("Name=\"Text\" Value=\"abc\""));
            Assert.True(check("Name=\"Text\" Value=\"abc\" CaseInsensitive=\"true\""));
            // The stored value differs only in the case of the scheme and host, so the plain
            // comparison fails, the uri format accepts it, and the uri format still rejects a
            // different path.
            Assert.False(check("Name=\"Link\" Value=\"http://example.com/a\""));
            Assert.True(check("Name=\"Link\" Value=\"http://example.com/a\" Format=\"uri\""));
            Assert.False(check("Name=\"Link\" Value=\"http://example.com/b\" Format=\"URI\""));

            // A missing value is a failed test, so a Condition goes on to its Else.
            Component("<Install><Condition><If><Test><Registry Root=\"HKCU\" Key=\"Software\\{APP}\">" +
                "<Check Name=\"Missing\" Type=\"REG_SZ\" Value=\"v\" /></Registry></Test><WhenTrue /></If>" +
                "<Else><Environment Name=\"TSM_MISSING\" Value=\"else\" /></Else></Condition></Install>").Install();
            Assert.Equal("else", Env("TSM_MISSING"));
        }

        [Fact]
        public void RegistryRemoveDeletesMatchingValuesAndLeafSubkeysOnly()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey);
            key.SetValue("TmpA", "1");
            key.SetValue("TmpB", "2");
            key.SetValue("Keep", "3");
            key.SetValue("Path (x86)", "4");
            key.SetValue("Path x86", "5");
            key.CreateSubKey("TmpKey");
            key.CreateSubKey("KeepKey");

            Component("<Install><Registry Root=\"HKCU\" Key=\"Software\\{APP}\"><Remove Name=\"Tmp*\" />" +
                "<Remove Name=\"Path (x86)\" /></Registry></Install>").Install();

            // "Tmp*" removes both Tmp values and the TmpKey subkey. The name "Path (x86)" removes
            // only that exact value, so the parentheses are not treated as pattern characters and
            // "Path x86" remains.
            Assert.Equal(new[] { "Keep", "Path x86" }, key.GetValueNames().OrderBy(n => n));
            // The comparer ignores case, so the check does not depend on how the registry reports
            // the casing of subkey names.
            Assert.Equal(new[] { "KeepKey" }, key.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);

            key.CreateSubKey(@"TmpParent\Child");
            // TmpParent has a child subkey, so removing it fails instead of deleting the whole
            // tree.
            Assert.Throws<TestsetInstructionException>(() => Component(
                "<Install><Registry Root=\"HKCU\" Key=\"Software\\{APP}\"><Remove Name=\"TmpParent\" /></Registry></Install>").Install());
        }

        [Fact]
        public void RegistryOnMissingKeyFailsWithErrMsgButRemoveAloneDoesNothing()
        {
            TestsetInstructionException ex = Assert.Throws<TestsetInstructionException>(() => Component(
                "<Install><Registry Root=\"HKCU\" Key=\"Software\\{APP}\\Missing\" ErrMsg=\"Please install {0} first\">" +
                "<Check Name=\"N\" Type=\"REG_SZ\" Value=\"v\" /></Registry></Install>").Install());
            // The "{0}" in ErrMsg receives the key path with "{APP}" left unexpanded.
            Assert.Equal(@"Please install Software\{APP}\Missing first", ex.Message);

            // A missing key is not an error when the Registry element holds only Remove.
            Component("<Install><Registry Root=\"HKCU\" Key=\"Software\\{APP}\\Missing\"><Remove Name=\"*\" /></Registry></Install>").Install();
        }

        [Theory]
        [InlineData("<Environment Name=\"TSM_A\" />", "<Fail />", "if")]
        [InlineData("<Fail />", "<Environment Name=\"TSM_A\" />", "elseif")]
        [InlineData("<Fail />", "<Fail />", "else")]
        public void ConditionRunsTheFirstBlockWhoseTestPasses(string ifTest, string elseIfTest, string expected)
        {
            // A Test passes when its instructions run without throwing. An Environment with no
            // Value passes, and Fail makes the block fail. The three cases select the If, the
            // ElseIf, and the Else in turn.
            Component("<Install><Condition>" +
                "<If><Test>" + ifTest + "</Test><WhenTrue><Environment Name=\"TSM_BRANCH\" Value=\"if\" /></WhenTrue></If>" +
                "<ElseIf><Test>" + elseIfTest + "</Test><WhenTrue><Environment Name=\"TSM_BRANCH\" Value=\"elseif\" /></WhenTrue></ElseIf>" +
                "<Else><Environment Name=\"TSM_BRANCH\" Value=\"else\" /></Else>" +
                "</Condition></Install>").Install();
            Assert.Equal(expected, Env("TSM_BRANCH"));
        }

        [Fact]
        public void ConditionWithFailingIfAndNoOtherBlockThrowsTheTestFailure()
        {
            TestsetInstructionException ex = Assert.Throws<TestsetInstructionException>(() => Component(
                "<Install><Condition><If><Test><Fail ErrMsg=\"not yet\" /></Test><WhenTrue /></If></Condition></Install>").Install());
            // Without an ElseIf or Else, the failure from the If's Test reaches the caller
            // unchanged, with its ErrMsg intact.
            Assert.Equal("not yet", ex.Message);
        }

        [Fact]
        public void EnvironmentSetsAProcessVariableWithKeywordsExpanded()
        {
            Component("<Install><Environment Name=\"TSM_{APP}\" Value=\"v-{APP}\" /></Install>").Install();
            Assert.Equal("v-" + App, Env("TSM_" + App));
        }

        [Fact]
        public void ExecWaitsForTheProgramAndFailsOnNonZeroExit()
        {
            string marker = Path.Combine(Path.GetTempPath(), App + ".exec");
            File.Delete(marker);
            // The shell sleeps before it writes the marker, so finding the value right after
            // Install returns shows that Exec waits for the program. The value also shows that the
            // child process inherits the variable set by the earlier Environment instruction.
            Component("<Install><Environment Name=\"TSM_EXEC\" Value=\"{APP}\" />" +
                "<Exec Name=\"sh\" Arguments=\"-c 'sleep 0.2; echo $TSM_EXEC > " + marker + "'\" /></Install>").Install();
            Assert.Equal(App, File.ReadAllText(marker).Trim());
            File.Delete(marker);

            // A non-zero exit code becomes an instruction failure whose message names the program
            // and the code.
            TestsetInstructionException ex = Assert.Throws<TestsetInstructionException>(
                () => Component("<Install><Exec Name=\"sh\" Arguments=\"-c 'exit 3'\" /></Install>").Install());
            Assert.Equal("Program \"sh\" exited with code 3.", ex.Message);

            ex = Assert.Throws<TestsetInstructionException>(
                () => Component("<Install><Exec Name=\"tsm-no-such-program\" /></Install>").Install());
            Assert.NotNull(ex.InnerException);
        }

        [Fact]
        public void FailAlwaysThrowsItsMessage()
        {
            TestsetInstructionException ex = Assert.Throws<TestsetInstructionException>(
                () => Component("<Install><Fail ErrMsg=\"Stop here\" /></Install>").Install());
            // Fail always throws, with its ErrMsg as the message.
            Assert.Equal("Stop here", ex.Message);
        }
    }
}
