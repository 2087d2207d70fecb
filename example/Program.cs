/*
 * Reads a testset XML file and either lists its components or installs or uninstalls one of them.
 * The command line gives the file path, an optional "install" or "uninstall" with a component
 * name, and then KEY=VALUE pairs that become the keywords dictionary. Every Component element in
 * the file is turned into a TestsetComponent that shares that dictionary. Instruction failures are
 * printed with their inner message and parameters, and definition errors with their message. Both
 * kinds of failure return exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using TestsetManagement.Core;

namespace Example
{
    /// <summary>
    /// Lists the components of a testset file, or installs or uninstalls one of them.
    /// Usage: Example.exe FILE [install|uninstall COMPONENT] [{KEY}=VALUE ...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string action = null;
            string componentName = null;
            int first = 1;
            // The action is taken only when a component name follows it. For "Example.exe f.xml
            // install", first stays 1, so "install" is read as a keyword argument, has no '=', and
            // leads to the usage message.
            if (args.Length >= 3 && (args[1] == "install" || args[1] == "uninstall"))
            {
                action = args[1];
                componentName = args[2];
                first = 3;
            }

            // Keys are kept exactly as typed, braces included, and are split at the first '='. For
            // example, "{A}=b=c" gives key "{A}" and value "b=c". A repeated key overwrites the
            // earlier one.
            Dictionary<string, string> keywords = new Dictionary<string, string>();
            for (int i = first; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                if (equals < 0)
                {
                    // Emptying args lets a malformed pair share the usage branch below with the
                    // case of no arguments at all.
                    args = new string[0];
                    break;
                }
                keywords[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Example.exe FILE [install|uninstall COMPONENT] [{KEY}=VALUE ...]");
                return 1;
            }

            try
            {
                List<TestsetComponent> components = new List<TestsetComponent>();
                // "//Component" matches Component elements at any depth, in document order.
                foreach (XPathNavigator nav in new XPathDocument(args[0]).CreateNavigator().Select("//Component"))
                {
                    components.Add(TestsetComponent.FromXml(nav, keywords));
                }

                if (action == null)
                {
                    foreach (TestsetComponent comp in components)
                    {
                        // These start as null and are only assigned when the component has a
                        // CheckExeRunning instruction, so "null" in the output means no such
                        // check.
                        string description = null, pluginRoot = null, pluginKey = null;
                        string exe = comp.ExeToCheckIfRunning(ref description, ref pluginRoot, ref pluginKey);
                        Console.WriteLine("{0}\n  IsDefault: {1}\n  GuiLabelDo: {2}\n  GuiLabelUnDo: {3}\n  IsInstalled: {4}\n" +
                                          "  CanUninstall: {5}\n  Close first: {6} ({7})",
                                          comp.Name, comp.IsDefault, comp.GuiLabelDo, comp.GuiLabelUnDo,
                                          Show(comp.IsInstalled), comp.CanUninstall, Show(exe), Show(description));
                    }
                    return 0;
                }

                // The first component whose name matches exactly, case included, is chosen.
                TestsetComponent chosen = components.Find(c => c.Name == componentName);
                if (chosen == null)
                {
                    Console.Error.WriteLine("No component named \"{0}\".", componentName);
                    return 1;
                }
                if (action == "install")
                {
                    chosen.Install();
                }
                else
                {
                    chosen.UnInstall();
                }
                // Appending "ed" to the action prints "installed" or "uninstalled".
                Console.WriteLine("{0} {1}ed. IsInstalled: {2}", chosen.Name, action, Show(chosen.IsInstalled));
                return 0;
            }
            catch (TestsetInstructionException ex)
            {
                Console.Error.WriteLine(ex.Message);
                if (ex.InnerException != null)
                {
                    Console.Error.WriteLine(ex.InnerException.Message);
                }
                foreach (KeyValuePair<string, string> pair in ex.Parameters)
                {
                    Console.Error.WriteLine("  {0} = {1}", pair.Key, pair.Value);
                }
                return 1;
            }
            catch (ApplicationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// This keeps null values printable, for example an IsInstalled of null for a component
        /// without install checks.
        /// </summary>
        static string Show(object value)
        {
            return value == null ? "null" : value.ToString();
        }
    }
}
