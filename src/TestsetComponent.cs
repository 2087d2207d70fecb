/*
 * Turns the XML description of one test set component into lists of instructions and runs those
 * lists when asked. A Component element's InstallCheck, Install, Uninstall and CheckIfRunning
 * children are each parsed by GetInstructions, which picks an instruction class by each child's
 * element name; Condition elements nest further lists through ConditionalBlock. Every instruction
 * receives the keyword dictionary given at parse time and, where it uses keywords, replaces each
 * key with its value in names, values, paths and arguments just before acting. An instruction
 * signals failure by throwing, mostly TestsetInstructionException; IsInstalled and the Condition
 * logic turn such throws into a false result or a choice of branch. A Registry instruction opens
 * one key and runs its Check, Set and Remove actions against that key in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Diagnostics;

namespace TestsetManagement.Core
{
    /// <summary>
    /// One component parsed from a Component element. It holds four instruction lists and the
    /// keyword map they all run with, and instances are only built by FromXml because the
    /// constructor is private.
    /// </summary>
    public class TestsetComponent
    {
        #region Public properties

        /// <summary>
        /// Read from the Component element's Name attribute, so it is an empty string when the
        /// attribute is absent.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Stays false unless an IsDefault attribute is present and parses as a Boolean; a present
        /// value that does not parse makes FromXml throw.
        /// </summary>
        public bool IsDefault { get; private set; }
        /// <summary>
        /// Taken from the Install element's GuiLabel attribute; it stays null when there is no
        /// Install element and is empty when that element has no GuiLabel.
        /// </summary>
        public string GuiLabelDo { get; private set; }
        /// <summary>
        /// Taken from the InstallCheck element's GuiLabel attribute, not from Uninstall; it stays
        /// null when there is no InstallCheck element.
        /// </summary>
        public string GuiLabelUnDo { get; private set; }

        /// <summary>
        /// Returns the executable name of the first CheckExeRunning instruction in the
        /// CheckIfRunning section and copies its Description, pluginRoot and pluginKey into the ref
        /// arguments. When there is no such instruction it returns null and leaves the ref
        /// arguments unchanged. It only reads parsed settings and does not look at running
        /// processes.
        /// </summary>
        public String ExeToCheckIfRunning(ref string description, ref string pluginRoot, ref string pluginKey)
        {
            string result = null;

            // OfType skips anything that is not a CheckIfRunningInstruction, and such an
            // instruction's Name is its XmlTag, so the first one in document order is the one
            // returned.
            foreach (CheckIfRunningInstruction ins in _checkIfRunningInstructions.OfType<CheckIfRunningInstruction>())
            {
                if (ins.Name.Equals(CheckIfRunningInstruction.XmlTag))
                {
                    description = ins.Description;
                    pluginRoot = ins.pluginRoot;
                    pluginKey = ins.pluginKey;
                    result = ins.executableName;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Null means the component has no install check. Otherwise every check instruction runs in
        /// order on each read, with whatever side effects they have; finishing all of them gives
        /// true, while any exception of any type from any of them gives false.
        /// </summary>
        public bool? IsInstalled
        {
            get
            {
                // An InstallCheck element with no recognised children leaves this list empty,
                // which also yields null rather than true.
                if (_checkInstalledInstructions.Count > 0)
                {
                    try
                    {
                        ExecuteInstructions(_checkInstalledInstructions, _keywords);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    return true;
                }
                return null;
            }
        }

        /// <summary>
        /// True only when the Uninstall section produced at least one instruction; a missing or
        /// empty Uninstall element gives false.
        /// </summary>
        public bool CanUninstall
        {
            get
            {
                if (_uninstallInstructions.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region Private properties

        /// <summary>
        /// Filled by FromXml from the matching section element. Each list starts empty and stays
        /// empty when its section is absent, so running it then does nothing.
        /// </summary>
        private List<ITestsetInstruction> _checkInstalledInstructions = new List<ITestsetInstruction>();
        private List<ITestsetInstruction> _installInstructions = new List<ITestsetInstruction>();
        private List<ITestsetInstruction> _uninstallInstructions = new List<ITestsetInstruction>();
        /// <summary>
        /// Never executed inside this class; ExeToCheckIfRunning only reads the settings stored in
        /// these instructions.
        /// </summary>
        private List<ITestsetInstruction> _checkIfRunningInstructions = new List<ITestsetInstruction>();
        /// <summary>
        /// Holds the caller's dictionary object itself, so changes the caller makes to it later are
        /// seen by later runs of any list.
        /// </summary>
        private Dictionary<string, string> _keywords;
        #endregion

        #region Construction

        private TestsetComponent(Dictionary<string, string> keywords)
        {
            _keywords = keywords;
        }

        #endregion

        /// <summary>
        /// Builds one instruction per child element of nav, in document order, by matching the
        /// element's local name against each instruction class's XmlTag. Children with any other
        /// name are skipped without error. For example, children Exec, Foo and Registry give a list
        /// of two instructions. ConditionalBlock uses this for its Test, WhenTrue and Else
        /// contents.
        /// </summary>
        public static List<ITestsetInstruction> GetInstructions(XPathNavigator nav)
        {
            List<ITestsetInstruction> instructions = new List<ITestsetInstruction>();

            // Only element children are visited, so text and comment nodes between instructions
            // are ignored.
            foreach (XPathNavigator navIns in nav.SelectChildren(XPathNodeType.Element))
            {
                switch (navIns.LocalName)
                {
                    // Each case is reached only when the local name equals that class's tag, so
                    // the FromXml called here receives a matching element and returns an instance
                    // rather than null.
                    case CheckIfRunningInstruction.XmlTag:
                        instructions.Add(CheckIfRunningInstruction.FromXml(navIns));
                        break;

                    case CheckOperatingSystemInstruction.XmlTag:
                        instructions.Add(CheckOperatingSystemInstruction.FromXml(navIns));
                        break;

                    case EnvironmentInstruction.XmlTag:
                        instructions.Add(EnvironmentInstruction.FromXml(navIns));
                        break;

                    case ExecInstruction.XmlTag:
                        instructions.Add(ExecInstruction.FromXml(navIns));
                        break;

                    case RegistryInstruction.XmlTag:
                        instructions.Add(RegistryInstruction.FromXml(navIns));
                        break;

                    case ConditionalInstructions.XmlTag:
                        instructions.Add(ConditionalInstructions.FromXml(navIns));
                        break;

                    case FailInstruction.XmlTag:
                        instructions.Add(FailInstruction.FromXml(navIns));
                        break;
                }
            }

            return instructions;
        }

        /// <summary>
        /// Builds a component from a Component element: it reads Name and IsDefault, then looks for
        /// an InstallCheck, Install, Uninstall and CheckIfRunning child and parses each one's
        /// children into the matching list. A missing section leaves its list empty and any label
        /// read from it null. Parse problems inside instructions surface here as
        /// ApplicationException.
        /// </summary>
        public static TestsetComponent FromXml(XPathNavigator nav, Dictionary<string, string> keywords)
        {
            TestsetComponent comp = null;

            if (nav.LocalName == "Component")
            {
                comp = new TestsetComponent(keywords);
            }

            comp.Name = nav.GetAttribute("Name", "");

            string defaultVal = nav.GetAttribute("IsDefault", "");
            // An absent or empty IsDefault keeps the default of false.
            if (!string.IsNullOrEmpty(defaultVal))
            {
                try
                {
                    // Boolean.Parse accepts only true or false in any letter case, so values such
                    // as 1 or yes are wrapped into an ApplicationException that quotes the
                    // element's XML.
                    comp.IsDefault = Boolean.Parse(defaultVal);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(string.Format("Unable to parse IsDefault value of \"{0}\"\n{1}",
                                                      defaultVal, nav.OuterXml), ex);
                }
            }


            // Check Installed
            XPathNavigator navChecks = nav.SelectSingleNode("InstallCheck");
            // SelectSingleNode returns the first InstallCheck child or null, so a second
            // InstallCheck element is never read, and with none IsInstalled stays null.
            if (navChecks != null)
            {
                comp._checkInstalledInstructions.AddRange(TestsetComponent.GetInstructions(navChecks));
                // The check section's label is stored as the undo label; Uninstall supplies no
                // label.
                comp.GuiLabelUnDo = navChecks.GetAttribute("GuiLabel", "");
            }

            // Install
            XPathNavigator navInstall = nav.SelectSingleNode("Install");
            // As with the other sections, only the first Install child is parsed.
            if(navInstall != null)
            {
                comp._installInstructions.AddRange(TestsetComponent.GetInstructions(navInstall));
                comp.GuiLabelDo = navInstall.GetAttribute("GuiLabel", "");
            }

            // Uninstall
            XPathNavigator navUninstall = nav.SelectSingleNode("Uninstall");
            // Without an Uninstall section CanUninstall is false and UnInstall runs nothing.
            if (navUninstall != null)
            {
                comp._uninstallInstructions.AddRange(TestsetComponent.GetInstructions(navUninstall));
            }

            // Check if running
            XPathNavigator navCheckIfRun = nav.SelectSingleNode("CheckIfRunning");
            // These instructions are parsed and stored but only ExeToCheckIfRunning reads them.
            if (navCheckIfRun != null)
            {
                comp._checkIfRunningInstructions.AddRange(TestsetComponent.GetInstructions(navCheckIfRun));
            }

            return comp;
        }

        /// <summary>
        /// Runs the install instructions in document order. The first instruction that throws stops
        /// the rest, and nothing undoes the instructions that already ran.
        /// </summary>
        public void Install()
        {
            ExecuteInstructions(_installInstructions, _keywords);
        }

        /// <summary>
        /// Runs the uninstall instructions in order with the same stop-at-first-exception
        /// behaviour; an empty list does nothing and does not throw.
        /// </summary>
        public void UnInstall()
        {
            ExecuteInstructions(_uninstallInstructions, _keywords);
        }

        /// <summary>
        /// Passes the same keyword dictionary to each instruction in turn. An exception from any
        /// instruction leaves this loop at once and reaches the caller unchanged.
        /// </summary>
        private void ExecuteInstructions(List<ITestsetInstruction> instructions, Dictionary<string, string> keywords)
        {
            foreach (ITestsetInstruction instruction in instructions)
            {
                instruction.Execute(keywords);
            }
        }
    }

    #region Instructions

    /// <summary>
    /// When executed it fails if a running process matches both the configured executable name and
    /// the configured file description, so the caller can ask the user to close that application.
    /// </summary>
    class CheckIfRunningInstruction : ITestsetInstruction
    {
        public const string XmlTag = "CheckExeRunning";

        public string Name
        {
            get { return XmlTag; }
        }

        /// <summary>
        /// Each of these is set from an XML attribute of the same meaning and remains null when
        /// that attribute is absent or empty.
        /// </summary>
        public string executableName { get; set; }
        public string Description { get; set; }
        public string pluginRoot { get; set; }
        public string pluginKey {get; set; }

        /// <summary>
        /// Implemented explicitly, so it can only be called through ITestsetInstruction. It scans
        /// every running process and throws when one whose name equals executableName, cut at its
        /// first .exe, also has a main module file description equal to Description. Keywords are
        /// not applied to either setting.
        /// </summary>
        void ITestsetInstruction.Execute(Dictionary<string, string> keywords)
        {
            Process[] processList = Process.GetProcesses();
            string[] delimiters = { ".exe" };
            foreach (Process theprocess in processList)
            {
                // Each Process object examined is disposed once it has been compared.
                using (theprocess)
                {
                    // Splitting with a count of 2 keeps only the text before the first .exe, so
                    // notepad.exe gives notepad, matching ProcessName, which has no extension. The
                    // split and the later name comparison are ordinal and case-sensitive, so
                    // NOTEPAD.EXE is not cut and does not match notepad.
                    string[] substringExeName = executableName.Split(delimiters, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (theprocess.ProcessName.Equals(substringExeName[0]))
                    {
                        string apptocheckDescr = theprocess.MainModule.FileVersionInfo.FileDescription;
                        // A process only counts as running when its file description also equals
                        // Description exactly, so another program that shares the executable name
                        // is not reported.
                        if (apptocheckDescr.Equals(Description))
                        {
                            // The inner exception carries just the application description, while
                            // the outer one carries the fixed prompt shown before it.
                            TestsetInstructionException inner = new TestsetInstructionException(Description);
                            TestsetInstructionException e = new TestsetInstructionException("The following application must be closed before continuing:", inner);
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an element with another name. Empty attributes leave the matching
        /// property null rather than empty.
        /// </summary>
        public static CheckIfRunningInstruction FromXml(XPathNavigator nav)
        {
            CheckIfRunningInstruction instruction = null;
            if (nav.LocalName == XmlTag)
            {
                instruction = new CheckIfRunningInstruction();

                string att = nav.GetAttribute("Name", "");
                if (!string.IsNullOrEmpty(att))
                {
                    instruction.executableName = att;
                }
                
                att = nav.GetAttribute("Description", "");
                if (!string.IsNullOrEmpty(att))
                {
                    instruction.Description = att;
                }

                att = nav.GetAttribute("pluginRoot", "");
                if (!string.IsNullOrEmpty(att))
                {
                    instruction.pluginRoot = att;
                }

                att = nav.GetAttribute("pluginKey", "");
                if (!string.IsNullOrEmpty(att))
                {
                    instruction.pluginKey = att;
                }



            }
            return instruction;
        }


    }



    /// <summary>
    /// Checks the running operating system against an optional required Windows version and an
    /// optional required bitness. Each requirement is checked only when it is non-empty, so with
    /// neither set the instruction always passes.
    /// </summary>
    public class CheckOperatingSystemInstruction : ITestsetInstruction
    {
        public const string XmlTag = "CheckOperatingSystem";

        public string Name
        {
            get { return XmlTag; }
        }

        public string Version { get; set; }
        public string Platform { get; set; }

        public CheckOperatingSystemInstruction() { }

        public CheckOperatingSystemInstruction(string version, string platform)
        {
            Version = version;
            Platform = platform;
        }

        /// <summary>
        /// Keywords are not used by this check. The version test runs before the platform test, so
        /// a mismatch on both reports only the version.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            if (!string.IsNullOrEmpty(Version))
            {
                OperatingSystem os = Environment.OSVersion;
                Version v = os.Version;

                // Major and minor numbers are turned into strings and compared as text against the
                // fixed pairs below.
                string vMajor = v.Major.ToString();
                string vMinor = v.Minor.ToString();

                // The detected name stays Unknown unless the system matches the requested name.
                // For example, Win7 on 6.1 gives Win7 and passes, while Win7 on 6.0 gives Unknown
                // and throws. Any requested text other than XP, Vista or Win7 fails on every
                // system, except the literal Unknown, which always passes.
                string osVersion = "Unknown";
                if (vMajor == "5" && Version == "XP")
                {
                    osVersion = "XP";
                }
                else if (vMajor == "6" && vMinor == "0" && Version == "Vista")
                {
                    osVersion = "Vista";
                }
                else if (vMajor == "6" && vMinor == "1" && Version == "Win7")
                {
                    osVersion = "Win7";
                }

                if (Version != osVersion)
                {
                    string message = string.Format("Operating system does not match. Need \"{0}\" but running \"{1}\"",
                                                    Version, osVersion);
                    TestsetInstructionException e = new TestsetInstructionException(message);

                    // The configured values are attached to the exception so the caller can report
                    // which requirement failed.
                    e.Parameters.Add("Name", Name);
                    e.Parameters.Add("Version", Version);
                    e.Parameters.Add("Platform", Platform);

                    throw e;
                }
            }

            if (!string.IsNullOrEmpty(Platform))
            {
                // Reads the machine-level PROCESSOR_ARCHITECTURE variable. Only x86 counts as 32;
                // any other value, including a missing variable, counts as 64, so Platform must be
                // exactly 32 or 64 to ever pass.
                string platform = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);

                string myPlatform = "Unknown";
                if (platform == "x86")
                {
                    myPlatform = "32";
                }
                else
                {
                    myPlatform = "64";
                }
                
                // For example, Platform 32 on a machine reporting AMD64 compares 32 with 64 and
                // throws.
                if (Platform != myPlatform)
                {
                    string message = string.Format("Platform does not match. Need \"{0}\" but running \"{1}\"",
                                                    Platform, myPlatform);
                    TestsetInstructionException e = new TestsetInstructionException(message);

                    e.Parameters.Add("Name", Name);
                    e.Parameters.Add("Version", Version);
                    e.Parameters.Add("Platform", Platform);

                    throw e;
                }
            }
        }

        /// <summary>
        /// Returns null for an element with another name; an absent Version or Platform attribute
        /// leaves that property null and so disables that part of the check.
        /// </summary>
        public static CheckOperatingSystemInstruction FromXml(XPathNavigator nav)
        {
            CheckOperatingSystemInstruction instruction = null;

            if(nav.LocalName == XmlTag)
            {
                instruction = new CheckOperatingSystemInstruction();

                string att = nav.GetAttribute("Version", "");
                if(!string.IsNullOrEmpty(att))
                {
                    instruction.Version = att;
                }

                att = nav.GetAttribute("Platform", "");
                if (!string.IsNullOrEmpty(att))
                {
                    instruction.Platform = att;
                }
            }

            return instruction;
        }

    }

    /// <summary>
    /// Sets an environment variable of the running process, so programs started afterwards by an
    /// Exec instruction inherit it.
    /// </summary>
    public class EnvironmentInstruction : ITestsetInstruction
    {
        public const string XmlTag = "Environment";

        public string Name
        {
            get { return XmlTag; }
        }

        public string VariableName { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Replaces each keyword key with its value in both the variable name and the value, one
        /// pair at a time in the dictionary's enumeration order, then sets the variable for this
        /// process. For example, a value of $ROOT$\bin with the pair $ROOT$ to C:\T becomes
        /// C:\T\bin. Replacement is ordinal and case-sensitive, and a value inserted by one pair
        /// can be altered again by a later pair.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            string expandedName = VariableName;
            string expandedValue = Value;
            foreach (KeyValuePair<string, string> pair in keywords)
            {
                expandedName = expandedName.Replace(pair.Key, pair.Value);
                expandedValue = expandedValue.Replace(pair.Key, pair.Value);
            }

            try
            {
                // An empty expanded value, which is what an absent Value attribute gives, removes
                // the variable from the process environment instead of setting it.
                System.Environment.SetEnvironmentVariable(expandedName, expandedValue);
            }
            catch (Exception ex)
            {
                string message = string.Format("Unable to set environment variable \"{0}\" to \"{1}\"",
                                                expandedName, expandedValue);
                // Both the raw and the expanded name and value are attached so the caller can see
                // how keyword replacement changed them.
                TestsetInstructionException e = new TestsetInstructionException(message, ex);

                e.Parameters.Add("Name", Name);
                e.Parameters.Add("VariableName", VariableName);
                e.Parameters.Add("Value", Value);
                e.Parameters.Add("ExpandedName", expandedName);
                e.Parameters.Add("ExpandedValue", expandedValue);

                throw e;
            }
        }

        /// <summary>
        /// Returns null for an element with another name. Name is required and becomes the variable
        /// name; Value is optional and becomes an empty string when absent.
        /// </summary>
        public static EnvironmentInstruction FromXml(XPathNavigator nav)
        {
            EnvironmentInstruction instruction = null;
            if (nav.LocalName == XmlTag)
            {
                instruction = new EnvironmentInstruction();

                string att = nav.GetAttribute("Name", "");
                if (string.IsNullOrEmpty(att))
                {
                    throw new ApplicationException(string.Format("Environment instructions must include Name.\n{0}",
                                                   nav.OuterXml));
                }
                instruction.VariableName = att;
                instruction.Value = nav.GetAttribute("Value", "");
            }
            return instruction;
        }
    }

    /// <summary>
    /// Starts a program without the shell and waits for it to exit. A program that cannot be
    /// started, or that exits with a code other than 0, fails the instruction.
    /// </summary>
    public class ExecInstruction : ITestsetInstruction
    {
        public const string XmlTag = "Exec";

        public string Name
        {
            get { return XmlTag; }
        }

        public string Program { get; set; }
        public string Arguments { get; set; }

        /// <summary>
        /// Replaces keyword keys in the program path and arguments, starts the program, waits for
        /// it and turns a start failure or a non-zero exit code into one
        /// TestsetInstructionException. Arguments is never null after FromXml, because an absent
        /// attribute gives an empty string.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            string expandedProgram = Program;
            string expandedArguments = Arguments;
            foreach (KeyValuePair<string, string> pair in keywords)
            {
                expandedProgram = expandedProgram.Replace(pair.Key, pair.Value);
                expandedArguments = expandedArguments.Replace(pair.Key, pair.Value);
            }

            string message = null;
            Exception inner = null;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(expandedProgram, expandedArguments);
                // Without the shell the expanded program must name an executable file itself
                // rather than a document opened through its file association.
                info.UseShellExecute = false;
                using (Process process = Process.Start(info))
                {
                    // Waits with no time limit, so a program that never exits blocks the caller.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        message = string.Format("Program \"{0}\" exited with code {1}.", expandedProgram, process.ExitCode);
                    }
                }
            }
            catch (Exception ex)
            {
                message = string.Format("Unable to start program \"{0}\".", expandedProgram);
                inner = ex;
            }

            // A single throw point gives both failure kinds the same parameters; inner stays null
            // when the program ran but exited with a non-zero code.
            if (message != null)
            {
                TestsetInstructionException e = new TestsetInstructionException(message, inner);

                e.Parameters.Add("Name", Name);
                e.Parameters.Add("Program", Program);
                e.Parameters.Add("Arguments", Arguments);
                e.Parameters.Add("ExpandedProgram", expandedProgram);
                e.Parameters.Add("ExpandedArguments", expandedArguments);

                throw e;
            }
        }

        /// <summary>
        /// The program path comes from the Name attribute and is required; Arguments defaults to an
        /// empty string.
        /// </summary>
        public static ExecInstruction FromXml(XPathNavigator nav)
        {
            ExecInstruction instruction = null;
            if (nav.LocalName == XmlTag)
            {
                instruction = new ExecInstruction();

                string att = nav.GetAttribute("Name", "");
                if (string.IsNullOrEmpty(att))
                {
                    throw new ApplicationException(string.Format("Exec instructions must include Name.\n{0}",
                                                   nav.OuterXml));
                }
                instruction.Program = att;
                instruction.Arguments = nav.GetAttribute("Arguments", "");
            }
            return instruction;
        }
    }

    /// <summary>
    /// Opens one registry key under the chosen root and runs its child actions against it. The key
    /// is created and opened for writing when any action is Set; otherwise it is only opened, with
    /// write rights requested only when a Remove action is present.
    /// </summary>
    public class RegistryInstruction : ITestsetInstruction
    {
        public const string XmlTag = "Registry";

        public string Name
        {
            get { return XmlTag; }
        }

        /// <summary>
        /// The Root attribute must spell one of these names exactly, because Enum.Parse is
        /// case-sensitive here; a numeric string is also accepted and maps by declaration order, so
        /// 4 means HKLM.
        /// </summary>
        public enum RegistryRoot
        {
            HKCR,
            HKCC,
            HKCU,
            HKDD,
            HKLM,
            HKPD,
            HKU
        }

        public RegistryRoot Root { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Optional message used when the key does not exist. It passes through string.Format with
        /// the unexpanded Key as argument 0, so it may contain {0}, while any other literal brace
        /// must be doubled.
        /// </summary>
        public string ErrMsg { get; set; }

        /// <summary>
        /// Actions in document order, all run against the single key opened by Execute.
        /// </summary>
        List<RegistryAction> _actions = new List<RegistryAction>();

        public RegistryInstruction()
        {
        }

        /// <summary>
        /// Requires Root and Key attributes and turns every child element into a RegistryAction. An
        /// unknown Root name or child element name raises an ApplicationException that quotes the
        /// element's XML.
        /// </summary>
        public static RegistryInstruction FromXml(XPathNavigator nav)
        {
            RegistryInstruction ins = null;
            if (nav.LocalName == XmlTag)
            {
                ins = new RegistryInstruction();

                string root = nav.GetAttribute("Root", "");
                if (string.IsNullOrEmpty(root))
                {
                    throw new ApplicationException(string.Format("Registry instructions must include Root.\n{0}",
                                                   nav.OuterXml));
                }
                try
                {
                    ins.Root = (RegistryRoot)Enum.Parse(typeof(RegistryRoot), root);
                }
                catch (Exception ex)
                {
                    string message = string.Format("Unable to parse Root value \"{0}\".\n{1}", root, nav.OuterXml);
                    throw new ApplicationException(message, ex);
                }

                string key = nav.GetAttribute("Key", "");
                if (string.IsNullOrEmpty(key))
                {
                    throw new ApplicationException(string.Format("Registry instructions must include Key.\n{0}",
                                                   nav.OuterXml));
                }

                ins.Key = key;



                // RegistryAction.FromXml throws for a child whose name is not Check, Set or
                // Remove, so one unknown child fails the whole instruction.
                foreach (XPathNavigator childNav in nav.SelectChildren(XPathNodeType.Element))
                {
                    RegistryAction action = RegistryAction.FromXml(childNav);
                    if (action != null)
                    {
                        ins._actions.Add(action);
                    }
                }
            }
            // An absent ErrMsg gives an empty string, which leaves the default missing-key message
            // in use.
            ins.ErrMsg = nav.GetAttribute("ErrMsg", "");


            return ins;
        }

        /// <summary>
        /// Replaces keyword keys in the key path only; action names and values are expanded by each
        /// action. It then picks the root hive, decides from the action kinds how to open the key,
        /// treats a missing key as an error for Set or Check, and runs every action in order.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            string expandedKey = Key;
            foreach (string k in keywords.Keys)
            {
                expandedKey = expandedKey.Replace(k, keywords[k]);
            }

            Microsoft.Win32.RegistryKey key = null;

            switch (Root)
            {
                case RegistryRoot.HKCC: key = Microsoft.Win32.Registry.CurrentConfig; break;
                case RegistryRoot.HKCR: key = Microsoft.Win32.Registry.ClassesRoot; break;
                case RegistryRoot.HKCU: key = Microsoft.Win32.Registry.CurrentUser; break;
                case RegistryRoot.HKLM: key = Microsoft.Win32.Registry.LocalMachine; break;
                case RegistryRoot.HKDD: key = Microsoft.Win32.Registry.PerformanceData; break;
                case RegistryRoot.HKPD: key = Microsoft.Win32.Registry.PerformanceData; break;
                case RegistryRoot.HKU: key = Microsoft.Win32.Registry.Users; break;
            }

            Microsoft.Win32.RegistryKey openKey = null;

            bool set = false;
            bool check = false;
            // Remembers that a Remove action is present, so the key is opened for writing.
            bool remove = false;
            // One pass over the actions records which kinds are present, because that decides
            // whether the key is created, opened for writing or opened read-only.
            foreach (RegistryAction action in _actions)
            {
                if (action.ActionToPerform == RegistryAction.Operation.Set)
                {
                    set = true;
                }
                else if (action.ActionToPerform == RegistryAction.Operation.Check)
                {
                    check = true;
                }
                else if (action.ActionToPerform == RegistryAction.Operation.Remove)
                {
                    remove = true;
                }
            }

            try
            {
                if (set)
                {
                    // CreateSubKey creates any missing keys along the path and opens the result
                    // writable, so a Set never meets a missing key unless creation itself throws.
                    openKey = key.CreateSubKey(expandedKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    // OpenSubKey returns null for a missing key instead of throwing. Access
                    // problems, however, throw and are wrapped below. Check actions alone only read.
                    openKey = key.OpenSubKey(expandedKey, 
                        Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree,
                         remove ? System.Security.AccessControl.RegistryRights.FullControl
                                : System.Security.AccessControl.RegistryRights.ReadKey
                        );
                }
            }
            catch (Exception ex)
            {
                // Failure to create or open the key is reported with the root, the raw key and the
                // expanded key.
                string message = string.Format("Unable to open registry key {0} \"{1}\".",
                                                Root.ToString(), expandedKey);
                TestsetInstructionException e = new TestsetInstructionException(message, ex);
                
                e.Parameters.Add("Name", Name);
                e.Parameters.Add("Root", Root.ToString());
                e.Parameters.Add("Key", Key);
                e.Parameters.Add("ExpandedKey", expandedKey);

                throw e;
            }

            // A missing key fails only when a Set or Check needs it. With Remove actions alone, or
            // no actions, a missing key is accepted silently because there is nothing to remove.
            if (openKey == null)
            {
                if (set || check)
                {
                    string eMsg = "Registry key \"{0}\" does not exist.";
                    if(!string.IsNullOrEmpty(ErrMsg))
                    {
                        eMsg = ErrMsg;
                    }
                    
                    eMsg = string.Format(eMsg, Key);
                    throw new TestsetInstructionException(eMsg);
                }
            }
            else
            {
                // Actions run in document order on the same key, and the first one that throws
                // stops the rest.
                foreach (RegistryAction action in _actions)
                {
                    action.Execute(openKey, keywords);
                }
            }
        }
    }

    /// <summary>
    /// One Check, Set or Remove step inside a Registry instruction. The element name selects the
    /// operation, and Name may hold keyword keys, plus * wildcards for Remove.
    /// </summary>
    public class RegistryAction
    {
        public enum Operation
        {
            Check,
            Set,
            Remove
        }

        public Operation ActionToPerform { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Value and Format hold strings or null, and CaseInsensitive always holds a string,
        /// possibly empty; all are typed as object and turned back into text when used.
        /// </summary>
        public object Value { get; set; }
        public object Format { get; set; }
        public object CaseInsensitive { get; set; }
        public Microsoft.Win32.RegistryValueKind ValueType { get; set; }
       
        public RegistryAction() { }

        /// <summary>
        /// Parses the element name as the operation, then reads Name, CaseInsensitive, Type, Value
        /// and Format. Check and Set require both Type and Value, while Remove needs neither.
        /// Missing requirements and unknown types raise ApplicationException with the element's
        /// XML.
        /// </summary>
        public static RegistryAction FromXml(XPathNavigator nav)
        {
            RegistryAction action = null;
            Operation act;

            try
            {
                // Enum.Parse is case-sensitive, so a lowercase check element is rejected with an
                // ApplicationException.
                act = (Operation)Enum.Parse(typeof(Operation), nav.LocalName);
                action = new RegistryAction();
                action.ActionToPerform = act;
            }
            catch (Exception e)
            {
                throw new ApplicationException(string.Format("Unable to parse registry action \"{0}\".\n{1}",
                                                nav.LocalName, nav.OuterXml), e);
            }

            action.Name = nav.GetAttribute("Name", "");
            // Stored as raw text and parsed only when a Check runs, so a bad value is accepted
            // here and fails later.
            action.CaseInsensitive = nav.GetAttribute("CaseInsensitive", "");

            string type = nav.GetAttribute("Type", "");
            if (string.IsNullOrEmpty(type))
            {
                if (action.ActionToPerform == Operation.Check || action.ActionToPerform == Operation.Set)
                {
                    throw new ApplicationException(string.Format("Registry \"{0}\" instructions must include Type.\n{1}",
                                                    action.ActionToPerform.ToString(), nav.OuterXml));
                }
            }

            if (!string.IsNullOrEmpty(type))
            {
                // Only REG_SZ and Key are accepted, and both make the value kind String.
                if ((type != "REG_SZ") && (type != "Key"))
                {
                    throw new ApplicationException(string.Format("Uknown registry type \"{0}\"\n{1}",
                                                    type, nav.OuterXml));
                }

                action.ValueType = Microsoft.Win32.RegistryValueKind.String;
            }

            string val = nav.GetAttribute("Value", "");
            if (string.IsNullOrEmpty(val))
            {
                if (action.ActionToPerform == Operation.Check || action.ActionToPerform == Operation.Set)
                {
                    throw new ApplicationException(string.Format("Registry \"{0}\" instructions must include Value.\n{1}",
                                                    action.ActionToPerform.ToString(), nav.OuterXml));
                }
            }

            string format = nav.GetAttribute("Format", "");
            if (!string.IsNullOrEmpty(format))
            {
                action.Format = format;
            }

            // An empty Value leaves the property null; FromXml only allows that for Remove.
            if (!string.IsNullOrEmpty(val))
            {
                action.Value = val;
            }

            return action;
        }

        /// <summary>
        /// Sends the action to the helper for its operation, passing this action's settings and the
        /// same keyword map.
        /// </summary>
        public void Execute(Microsoft.Win32.RegistryKey key, Dictionary<string, string> keywords)
        {
            switch (ActionToPerform)
            {
                case Operation.Check: Check(key, Name, Value, CaseInsensitive, Format, keywords);
                    break;

                case Operation.Set: Set(key, Name, Value, ValueType, keywords);
                    break;

                case Operation.Remove: Remove(key, Name, keywords);
                    break;
            }
        }

        /// <summary>
        /// Expands keyword keys in the value name and expected value, reads the actual value, and
        /// throws unless the two match. They are compared as URIs when Format is URI in any letter
        /// case, otherwise as strings with optional letter-case folding.
        /// </summary>
        private void Check(Microsoft.Win32.RegistryKey key, string name, object value, object caseInsensitive, object format, Dictionary<string, string> keywords)
        {
            string expandedName = name;
            string expandedValue = value.ToString();
            foreach (KeyValuePair<string, string> pair in keywords)
            {
                expandedName = expandedName.Replace(pair.Key, pair.Value);
                expandedValue = expandedValue.Replace(pair.Key, pair.Value);
            }

            // GetValue returns null when the name is missing, which is reported as an error; an
            // empty name reads the key's default value.
            object result = key.GetValue(expandedName);
            if (result == null)
            {
                throw new TestsetInstructionException(string.Format("Registry value \"{0}\" does not exist in \"{1}\".",
                                                      expandedName, key.Name));
            }

            bool bCaseInsensitive = false;
            // An empty setting means a case-sensitive compare; any text other than true or false
            // makes Boolean.Parse throw FormatException here.
            if (!String.IsNullOrEmpty(caseInsensitive.ToString()))
                bCaseInsensitive = Boolean.Parse(caseInsensitive.ToString());

            if (format != null && format.ToString().ToUpper().Equals("URI"))
            {
                Uri expected = new Uri(expandedValue);
                Uri actual = new Uri(result.ToString());
                if (!expected.Equals(actual))
                {
                    string message = string.Format("Registry URI value does not match. Expected \"{0}\" but found \"{1}\"",
                                                    expandedValue, result.ToString());
                    TestsetInstructionException e = new TestsetInstructionException(message);

                    e.Parameters.Add("Name", Name);
                    e.Parameters.Add("Value", Value.ToString());
                    e.Parameters.Add("Type", ValueType.ToString());
                    e.Parameters.Add("Key", key.Name);
                    e.Parameters.Add("ExpandedName", expandedName);
                    e.Parameters.Add("ExpandedValue", expandedValue);

                    throw e;
                }
            }
            else
            {
                // This overload compares using the current culture, ignoring letter case only when
                // the setting parsed as true.
                if (string.Compare(expandedValue, result.ToString(), bCaseInsensitive) != 0)
                {
                    string message = string.Format("Registry value does not match. Expected \"{0}\" but found \"{1}\"",
                                                    expandedValue, result.ToString());
                    TestsetInstructionException e = new TestsetInstructionException(message);

                    e.Parameters.Add("Name", Name);
                    e.Parameters.Add("Value", Value.ToString());
                    e.Parameters.Add("Type", ValueType.ToString());
                    e.Parameters.Add("Key", key.Name);
                    e.Parameters.Add("ExpandedName", expandedName);
                    e.Parameters.Add("ExpandedValue", expandedValue);

                    throw e;
                }
            }
        }

        /// <summary>
        /// Expands keyword keys in the value name and value and writes the value with the given
        /// kind, replacing any existing value of that name. It relies on Execute having opened the
        /// key writable through CreateSubKey.
        /// </summary>
        private void Set(Microsoft.Win32.RegistryKey key, string name, object value,
                         Microsoft.Win32.RegistryValueKind valueKind, Dictionary<string, string> keywords)
        {
            string expandedName = name;
            string expandedValue = value.ToString();
            foreach (KeyValuePair<string, string> pair in keywords)
            {
                expandedName = expandedName.Replace(pair.Key, pair.Value);
                expandedValue = expandedValue.Replace(pair.Key, pair.Value);
            }

            try
            {
                // Write failures such as denied access are wrapped with the key path, value name
                // and expanded value.
                key.SetValue(expandedName, expandedValue, valueKind);
            }
            catch (Exception ex)
            {
                string message = string.Format("Unable to set registry key \"{0}\" value \"{1}\" to \"{2}\"",
                                                key.Name, expandedName, expandedValue);
                TestsetInstructionException e = new TestsetInstructionException(message, ex);

                e.Parameters.Add("Name", Name);
                e.Parameters.Add("Value", Value.ToString());
                e.Parameters.Add("Type", ValueType.ToString());
                e.Parameters.Add("Key", key.Name);
                e.Parameters.Add("ExpandedName", expandedName);
                e.Parameters.Add("ExpandedValue", expandedValue);

                throw e;
            }
        }

        /// <summary>
        /// Deletes every value, then every direct subkey, whose name matches the expanded Name,
        /// where * matches any run of characters. No match is not an error. The value pass finishes
        /// before the subkey pass starts, so a value failure leaves subkeys untouched.
        /// </summary>
        private void Remove(Microsoft.Win32.RegistryKey key, string name, Dictionary<string, string> keywords)
        {
            string expandedName = name;
            foreach (KeyValuePair<string, string> pair in keywords)
            {
                expandedName = expandedName.Replace(pair.Key, pair.Value);
            }

            // Matching names are collected first and deleted afterwards, so the key is not changed
            // while its names are being listed.
            List<string> names = new List<string>();
            // Create a regular expression match out of the escaped name by converting star (*) to dot
            // star (.*), ignoring letter case as registry names do
            string pattern = String.Format("^{0}$", System.Text.RegularExpressions.Regex.Escape(expandedName).Replace(@"\*", ".*"));
            // For example, Temp* escapes to Temp\* and becomes ^Temp.*$, matching Temp and
            // TempFile in any letter case. Every other regex character, such as a dot, is escaped
            // and so matches only itself.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Compare all value names 
            try
            {
                foreach (string valuename in key.GetValueNames())
                {
                    System.Text.RegularExpressions.Match match = regex.Match(valuename);
                    if (null != match && match.Success)
                    {
                        names.Add(valuename);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Unable to access registry key \"{0}\" value \"{1}\".",
                                                key.Name, expandedName);
                TestsetInstructionException e = new TestsetInstructionException(message, ex);

                e.Parameters.Add("Name", Name);
                e.Parameters.Add("Key", key.Name);
                e.Parameters.Add("ExpandedName", expandedName);

                throw e;
            }

            // Each matched value is read once more and deleted only when that read returns a
            // value.
            foreach (string valueName in names)
            {
                object obj = null;
                try
                {
                    obj = key.GetValue(valueName);
                }
                catch (Exception ex)
                {
                    string message = string.Format("Unable to access registry key \"{0}\" value \"{1}\".",
                                                    key.Name, expandedName);
                    TestsetInstructionException e = new TestsetInstructionException(message, ex);

                    e.Parameters.Add("Name", Name);
                    e.Parameters.Add("Key", key.Name);
                    e.Parameters.Add("ExpandedName", expandedName);

                    throw e;
                }

                if (obj != null)
                {
                    try
                    {
                        key.DeleteValue(valueName);
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format("Unable to delete registry key \"{0}\" value \"{1}\".",
                                                        key.Name, valueName);
                        TestsetInstructionException e = new TestsetInstructionException(message, ex);

                        e.Parameters.Add("Name", Name);
                        e.Parameters.Add("Key", key.Name);
                        e.Parameters.Add("ExpandedName", valueName);

                        throw e;
                    }
                }
            }

            #region Subkey removal

            // The same list and pattern are reused to find subkeys directly under the opened key.
            names.Clear();
            // Compare all subkey names 
            try
            {
                foreach (string subkeyname in key.GetSubKeyNames())
                {
                    System.Text.RegularExpressions.Match match = regex.Match(subkeyname);
                    if (null != match && match.Success)
                    {
                        names.Add(subkeyname);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("Unable to read registry key \"{0}\" value \"{1}\".",
                                                key.Name, expandedName);
                TestsetInstructionException e = new TestsetInstructionException(message, ex);

                e.Parameters.Add("Name", Name);
                e.Parameters.Add("Key", key.Name);
                e.Parameters.Add("ExpandedName", expandedName);

                throw e;
            }

            foreach (string subkeyName in names)
            {
                object obj = null;
                try
                {
                    obj = key.GetSubKeyNames();
                }
                catch (Exception ex)
                {
                    string message = string.Format("Unable to access registry key \"{0}\" value \"{1}\".",
                                                    key.Name, expandedName);
                    TestsetInstructionException e = new TestsetInstructionException(message, ex);

                    e.Parameters.Add("Name", Name);
                    e.Parameters.Add("Key", key.Name);
                    e.Parameters.Add("ExpandedName", expandedName);

                    throw e;
                }

                if (obj != null)
                {
                    try
                    {
                        // DeleteSubKey refuses a subkey that has subkeys of its own, so only
                        // subkeys with no children can be removed here; the failure is wrapped
                        // like the others.
                        key.DeleteSubKey(subkeyName);
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format("Unable to delete registry key \"{0}\" value \"{1}\".",
                                                        key.Name, subkeyName);
                        TestsetInstructionException e = new TestsetInstructionException(message, ex);

                        e.Parameters.Add("Name", Name);
                        e.Parameters.Add("Key", key.Name);
                        e.Parameters.Add("ExpandedName", subkeyName);

                        throw e;
                    }
                }
            }

            #endregion
        }

    }



    /// <summary>
    /// An If, ElseIf and Else chain whose branches are lists of instructions. A branch's test
    /// passes when all its test instructions finish, and fails when one throws
    /// TestsetInstructionException. Only the first passing branch's WhenTrue instructions run.
    /// </summary>
    public class ConditionalInstructions : ITestsetInstruction
    {
        public const string XmlTag = "Condition";
        /// <summary>
        /// Blocks in document order, each an If, ElseIf or Else.
        /// </summary>
        private List<ConditionalBlock> _conditionalBlocks = new List<ConditionalBlock>();

        public string Name
        {
            get { return XmlTag; }
        }

        /// <summary>
        /// Parses every element child as a block and requires exactly one If block. The order of
        /// blocks is not checked, so an Else placed before the If is accepted, and several Else
        /// blocks are accepted too.
        /// </summary>
        public static ConditionalInstructions FromXml(XPathNavigator nav)
        {
            ConditionalInstructions instructions = null;
            if (nav.LocalName == XmlTag)
            {
                instructions = new ConditionalInstructions();
            }

            foreach (XPathNavigator navIns in nav.SelectChildren(XPathNodeType.Element))
            {
                instructions._conditionalBlocks.Add(ConditionalBlock.FromXml(navIns));
            }

            // For example, children If, ElseIf and Else give a count of one and pass, while ElseIf
            // and Else alone give zero and throw.
            int ifCount = 0;
            foreach (ConditionalBlock block in instructions._conditionalBlocks)
            {
                if (block.Name == "If")
                {
                    ifCount++;
                }
            }

            if (ifCount== 0)
            {
                throw new ApplicationException(string.Format("ConditionalInstruction must have an <If> block.{0}{1}",
                                               System.Environment.NewLine, nav.OuterXml));
            }
            if (ifCount > 1)
            {
                throw new ApplicationException(string.Format("ConditionalInstruction cannot have multiple <If> blocks.{0}{1}",
                                               System.Environment.NewLine, nav.OuterXml));
            }

            return instructions;
        }

        /// <summary>
        /// Sorts the blocks by kind, then tries the If test, then each ElseIf test in order, and
        /// finally runs Else when no test passed. Exceptions from a chosen WhenTrue list are not
        /// caught and reach the caller.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            ConditionalBlock ifBlock = null;
            List<ConditionalBlock> elseIfBlocks = new List<ConditionalBlock>();
            ConditionalBlock elseBlock = null;

            // When several Else blocks exist, the last one in document order is the one kept.
            foreach (ConditionalBlock block in _conditionalBlocks)
            {
                if (block.Name == "If")
                {
                    ifBlock = block;
                }
                else if (block.Name == "ElseIf")
                {
                    elseIfBlocks.Add(block);
                }
                else if (block.Name == "Else")
                {
                    elseBlock = block;
                }
            }

            bool blockTrue = false;

            if (ifBlock != null)
            {
                try
                {
                    // Test instructions may have side effects, and these stay even when the test
                    // fails. Only TestsetInstructionException counts as a failed test; any other
                    // exception leaves the whole condition.
                    ifBlock.ExecuteTest(keywords);
                    blockTrue = true;
                }
                catch (TestsetInstructionException ex)
                {
                    // If we don't have else or elseif blocks, throw the assertion exception
                    if (elseIfBlocks == null || elseIfBlocks.Count == 0)
                    {
                        if (elseBlock == null)
                        {
                            throw ex;
                        }
                    }
                    // With an ElseIf or Else present, a failed If test only moves evaluation on to
                    // them.
                    blockTrue = false;
                }

                if (blockTrue)
                {
                    // Returning here keeps every ElseIf test and the Else block from running.
                    ifBlock.Execute(keywords);
                    return;
                }
            }


            // ElseIf tests run in document order, and once one passes, its WhenTrue list runs and
            // the tests after it are skipped.
            foreach (ConditionalBlock block in elseIfBlocks)
            {
                try
                {
                    block.ExecuteTest(keywords);
                    blockTrue = true;
                }
                catch (TestsetInstructionException)
                {
                    blockTrue = false;
                }

                if (blockTrue)
                {
                    block.Execute(keywords);
                    return;
                }
            }

            // If the If test failed, ElseIf blocks existed, none passed and there is no Else,
            // nothing runs and no error is raised.
            if (elseBlock != null)
            {
                elseBlock.Execute(keywords);
            }
        }
    }

    /// <summary>
    /// One branch of a Condition: a list of test instructions and a list of instructions to run
    /// when the test passes. An Else block has no tests.
    /// </summary>
    public class ConditionalBlock
    {
        List<ITestsetInstruction> _testInstructions = new List<ITestsetInstruction>();
        List<ITestsetInstruction> _whenTrueInstructions = new List<ITestsetInstruction>();

        public string Name { get; set; }

        public ConditionalBlock() { }

        /// <summary>
        /// Builds an If or ElseIf block, which must contain both a Test and a WhenTrue child; only
        /// the first of each is read.
        /// </summary>
        public static ConditionalBlock CreateTestableBlock(XPathNavigator nav)
        {
            ConditionalBlock block = new ConditionalBlock();
            block.Name = nav.LocalName;

            XPathNavigator navTest = nav.SelectSingleNode("Test");
            if (navTest == null)
            {
                throw new ApplicationException(string.Format("The conditional block \"{0}\" requires a Test block.{1}{2}",
                                               nav.LocalName, System.Environment.NewLine, nav.OuterXml));
            }
            block._testInstructions.AddRange(TestsetComponent.GetInstructions(navTest));

            XPathNavigator navIf = nav.SelectSingleNode("WhenTrue");
            if (navIf == null)
            {
                throw new ApplicationException(string.Format("The conditional block \"{0}\" requires a WhenTrue block.{1}{2}",
                                               nav.LocalName, System.Environment.NewLine, nav.OuterXml));
            }
            block._whenTrueInstructions.AddRange(TestsetComponent.GetInstructions(navIf));

            return block;
        }

        /// <summary>
        /// Builds an Else block, whose own children are the instructions to run, with no Test or
        /// WhenTrue wrapper.
        /// </summary>
        public static ConditionalBlock CreateElseBlock(XPathNavigator nav)
        {
            ConditionalBlock block = new ConditionalBlock();
            block.Name = nav.LocalName;

            block._whenTrueInstructions.AddRange(TestsetComponent.GetInstructions(nav));

            return block;
        }

        /// <summary>
        /// Chooses the block kind from the element name; any other name throws, so stray elements
        /// inside a Condition are rejected.
        /// </summary>
        public static ConditionalBlock FromXml(XPathNavigator nav)
        {
            ConditionalBlock block = null;
            if (nav.LocalName == "If" || nav.LocalName == "ElseIf")
            {
                block = ConditionalBlock.CreateTestableBlock(nav);
            }
            else if (nav.LocalName == "Else")
            {
                block = ConditionalBlock.CreateElseBlock(nav);
            }
            else
            {
                throw new ApplicationException(string.Format("Unrecognized conditional statement \"{0}\"{1}{2}",
                                               nav.LocalName, System.Environment.NewLine, nav.OuterXml));
            }

            return block;
        }

        /// <summary>
        /// Passes by returning normally once every test instruction has finished, and fails by
        /// letting the first exception escape. An empty Test section always passes.
        /// </summary>
        public void ExecuteTest(Dictionary<string, string> keywords)
        {
            foreach (ITestsetInstruction instruction in _testInstructions)
            {
                instruction.Execute(keywords);
            }
        }

        /// <summary>
        /// Runs the branch's instructions in order; the first exception stops the rest and reaches
        /// ConditionalInstructions.Execute's caller.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            foreach (ITestsetInstruction instruction in _whenTrueInstructions)
            {
                instruction.Execute(keywords);
            }
        }
    }

    /// <summary>
    /// Always fails with ErrMsg, or with a default message when ErrMsg is empty. Inside a
    /// Condition's Test it makes that test false.
    /// </summary>
    public class FailInstruction : ITestsetInstruction
    {
        public const string XmlTag = "Fail";

        public string Name
        {
            get { return XmlTag; }
        }

        public string ErrMsg { get; set; }

        /// <summary>
        /// Keyword keys are not replaced in ErrMsg, so the message is shown exactly as written.
        /// </summary>
        public void Execute(Dictionary<string, string> keywords)
        {
            string message = "Fail instruction reached.";
            if (!string.IsNullOrEmpty(ErrMsg))
            {
                message = ErrMsg;
            }

            TestsetInstructionException e = new TestsetInstructionException(message);

            e.Parameters.Add("Name", Name);
            // The parameter holds the raw ErrMsg, which is an empty string when the attribute was
            // absent.
            e.Parameters.Add("ErrMsg", ErrMsg);

            throw e;
        }

        /// <summary>
        /// Returns null for an element with another name; an absent ErrMsg attribute gives an empty
        /// string and so the default message.
        /// </summary>
        public static FailInstruction FromXml(XPathNavigator nav)
        {
            FailInstruction instruction = null;
            if (nav.LocalName == XmlTag)
            {
                instruction = new FailInstruction();
                instruction.ErrMsg = nav.GetAttribute("ErrMsg", "");
            }
            return instruction;
        }
    }

    #endregion
}
