// The example host: stands in for the CAD program that loads the Krypton plug-in. It reads parts from STL files,
// starts the plug-in the way a host does, shows its panel in the host window, waits for the analyses and prints
// what the plug-in reports. See "Running the example host" in the README.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CLRTools;
using Geometry;
using Krypton;
using Krypton.Rules;

namespace Krypton.Examples.Host
{
    /// <summary>
    /// Main does the whole run in order: it parses the arguments, loads the parts, starts the
    /// plug-in, runs a message loop until results arrive, then reports and shuts down. The exit
    /// code tells how far it got: 2 for bad arguments or unreadable files, 3 when the plug-in
    /// refuses to start, 1 when some part gave no result before the timeout, and 0 when every part
    /// reported.
    /// </summary>
    internal static class Program
    {
        private const string kUsage =
            "usage: Host.exe PART.stl [PART2.stl ...] MATERIAL [--gate x,y,z,nx,ny,nz]... [--host NAME] [--keep-open]\n" +
            "  STL files in millimetres (ASCII or binary); several files form one assembly.\n" +
            "  A gate goes to the part whose box holds its point; with none given the parts have no injection location.";

        private static readonly TimeSpan kTimeout = TimeSpan.FromMinutes(10);

        [STAThread]
        private static int Main(string[] args)
        {
            var files = new List<string>();
            var gates = new List<Gate>();
            string material = null, hostName = "ExampleHost";
            bool keepOpen = false;
            try
            {
                // Options are matched before file names and the material. An option that needs a
                // value but comes last, such as a trailing --gate, fails the i + 1 test and falls
                // to the StartsWith check as an unknown option. Files are recognised only by the
                // .stl ending in any letter case; the first other plain argument is the material,
                // and a second one is an error.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--gate" && i + 1 < args.Length)
                    {
                        // The invariant culture makes the point the decimal separator, leaving the
                        // comma free to separate values. A non-numeric value makes double.Parse
                        // throw FormatException, which is caught below and answered with the usage
                        // text. Example: 0,5,2.5,0,0,1 gives point (0,5,2.5) and normal (0,0,1).
                        double[] v = args[++i].Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        if (v.Length != 6)
                            throw new FormatException("--gate takes x,y,z,nx,ny,nz");
                        gates.Add(new Gate(new Vertex(v[0], v[1], v[2]), new Vertex(v[3], v[4], v[5])));
                    }
                    else if (args[i] == "--host" && i + 1 < args.Length)
                        hostName = args[++i];
                    else if (args[i] == "--keep-open")
                        keepOpen = true;
                    else if (args[i].StartsWith("--"))
                        throw new FormatException("unknown option " + args[i]);
                    else if (args[i].EndsWith(".stl", StringComparison.OrdinalIgnoreCase))
                        files.Add(args[i]);
                    else if (material == null)
                        material = args[i];
                    else
                        throw new FormatException("unexpected argument " + args[i]);
                }
                if (files.Count == 0 || material == null)
                    throw new FormatException("an STL file and a material id are needed");
            }
            catch (FormatException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(kUsage);
                return 2;
            }

            // The host's documents: one part per STL file, several of them form one assembly.
            var parts = new List<StlPart>();
            // Every file is read before the plug-in starts, so one bad file stops the run with
            // code 2 and leaves nothing to release. The filter catches only read and parse errors;
            // other exceptions still propagate.
            try
            {
                foreach (string file in files)
                    parts.Add(new StlPart(file, material));
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is FormatException)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            foreach (Gate gate in gates)
            {
                // Each gate goes to the first part, in command-line order, whose box holds it
                // exactly; a 1 mm margin is tried only when no part does. Example: a gate at x =
                // 20.5 on a part whose box ends at x = 20, with the other axes inside, misses the
                // exact pass and is kept by the margin pass.
                StlPart part = parts.FirstOrDefault(p => p.Holds(gate.Point, 0.0)) ?? parts.FirstOrDefault(p => p.Holds(gate.Point, 1.0));
                if (part == null)
                    Console.WriteLine("[host] gate {0} lies on no part: left out", Format(gate.Point));
                else
                    part.Gates.Add(gate);
            }
            // A single file stays a standalone part with ParentAssembly left null. Only several
            // files are grouped, and each part is given the assembly it was added to.
            if (parts.Count > 1)
            {
                IAssembly assembly = AssemblyDocHelper<string>.GetHelper("Assembly of " + string.Join(", ", parts.Select(p => p.DocumentName)));
                foreach (StlPart part in parts)
                {
                    assembly.Add(part);
                    part.ParentAssembly = assembly;
                }
            }
            foreach (StlPart part in parts)
                Console.WriteLine("[host] part {0}: {1} facets (mm), material {2}, {3} gate(s){4}", part.DocumentName, part.FacetCount,
                    material, part.Gates.Count, part.ParentAssembly != null ? ", in the assembly" : "");

            // Start the plug-in as a host does; the licence check is the plug-in's own.
            ISimulationDFM sim;
            try
            {
                var properties = new Dictionary<string, string> { { "AutomaticAnalysis", "true" }, { "AutomaticAnalysisInAssembly", "true" } };
                // A licence refusal arrives as LicenseException and ends the run with code 3,
                // before any window exists.
                sim = ISimulationDFMFactory.GetInstance(hostName, properties, null);
            }
            catch (LicenseException e)
            {
                Console.WriteLine("[host] Krypton did not start for host '{0}': {1}", hostName, e.Message);
                return 3;
            }
            Console.WriteLine("[host] Krypton started for host '{0}'{1}", hostName,
                ISimulationDFMFactory.FillingPreview ? " (Sandbox: meshing and filling preview only, no scoring)" : "");

            // The window is shown before any view is added, so its handle exists for AddView,
            // ShowUI and the BeginInvoke in QueueExit.
            var window = new Form { Text = "Example host - " + string.Join(", ", parts.Select(p => p.DocumentName)), Width = 1000, Height = 760 };
            window.Show();
            var loop = new ApplicationContext();
            bool exitQueued = false;
            // Posts ExitThread to the window's queue instead of calling it, so the loop ends only
            // after the current message, such as a completion handler, has finished. The flag lets
            // repeated calls, from the last handler and from the check after the timer starts,
            // post only one exit.
            void QueueExit()
            {
                if (!exitQueued)
                    window.BeginInvoke(new MethodInvoker(loop.ExitThread));
                exitQueued = true;
            }
            // pending holds the documents still waiting for a result. Its count at the end decides
            // both the exit code and whether the window stays open.
            var pending = new HashSet<IKryptonDoc>();
            var docs = new List<IKryptonDoc>();
            foreach (StlPart part in parts)
                docs.Add(sim.Manage(part.Document, part));
            foreach (IKryptonDoc doc in docs)
            {
                pending.Add(doc);
                // All handlers are attached in this loop, before any DocumentChanged call below.
                // The foreach variable is new on each pass, so each handler removes its own
                // document. When the set becomes empty, the loop is told to exit.
                doc.AnalysisCompleted += (sender, e) =>
                {
                    Report(doc, (e as EventArgs<RuleCollection>)?.Value);
                    pending.Remove(doc);
                    if (pending.Count == 0)
                        QueueExit();
                };
                doc.AddView(window.Handle);
                doc.ShowUI(window.Handle);
            }
            foreach (IKryptonDoc doc in docs)
                doc.DocumentChanged();

            // The message loop runs until every part reported its analysis (or the time is up).
            var timer = new Timer { Interval = (int)kTimeout.TotalMilliseconds };
            // A Windows Forms Timer ticks on this thread. On timeout the loop ends directly and
            // pending stays non-empty, which gives exit code 1 and skips --keep-open.
            timer.Tick += (s, e) => { Console.WriteLine("[host] no analysis result after {0} min", kTimeout.TotalMinutes); loop.ExitThread(); };
            timer.Start();
            // Covers results that all arrived during the DocumentChanged calls above; exitQueued
            // keeps this from posting a second exit.
            if (pending.Count == 0)
                QueueExit();
            Application.Run(loop);
            timer.Dispose();

            if (ISimulationDFMFactory.FillingPreview)
                Console.WriteLine("[panel] no scores: Sandbox mode skips scoring");
            else
            {
                List<string> scores = Labels(window).Where(t => t.StartsWith("Manufacturability")).ToList();
                Console.WriteLine(scores.Count == 0 ? "[panel] no scores shown" : "[panel] " + string.Join(" | ", scores));
            }

            // The window stays open only when every part reported. In that case the plug-in is
            // released as the window closes; otherwise it is released at once, before the window
            // is disposed.
            if (keepOpen && pending.Count == 0)
            {
                Console.WriteLine("[host] window left open; close it to quit");
                window.FormClosing += (s, e) => sim.Release();
                Application.Run(window);
            }
            else
            {
                sim.Release();
                window.Dispose();
            }
            return pending.Count == 0 ? 0 : 1;
        }

        /// <summary>Prints what the plug-in reported for one part: each rule's indicator value and its alerts.</summary>
        private static void Report(IKryptonDoc aDoc, RuleCollection aRules)
        {
            Console.WriteLine("[plug-in] {0}: analysis completed", aDoc.DocumentName);
            if (aRules == null)
                return;
            if (ISimulationDFMFactory.FillingPreview)
            {
                Console.WriteLine("  {0} rules, not scored in Sandbox mode", aRules.Count());
                return;
            }
            foreach (IRuleBase rule in aRules)
            {
                // The rule type is left-aligned in 17 characters, the name in 32, and the
                // indicator is right-aligned in 3. Line breaks in names become spaces,
                // Environment.NewLine first and then lone newlines. Rules with ShouldRun false are
                // marked (off).
                Console.WriteLine("  {0,-17} {1,-32} {2,3}{3}", aRules.GetType(rule), rule.Name.Replace(Environment.NewLine, " ").Replace('\n', ' '), rule.IndicatorValue, rule.ShouldRun ? "" : " (off)");
                if (rule.Alerts == null)
                    continue;
                foreach (Alert alert in rule.Alerts)
                {
                    // Only the first action of each alert is printed, and alerts without actions
                    // print nothing. A description that is empty or equal to the name is dropped.
                    RuleAction action = alert.ActionCount > 0 ? alert.GetAction(0) : null;
                    if (action != null)
                        Console.WriteLine("      alert: {0}{1}", action.Name,
                            string.IsNullOrEmpty(action.Description) || action.Description == action.Name ? "" : " - " + action.Description);
                }
            }
        }

        /// <summary>The texts of all labels in the window (the plug-in's panel sits in it).</summary>
        private static IEnumerable<string> Labels(Control aControl)
        {
            // Walks the control tree depth-first, yielding a label's text before the texts of
            // controls nested inside it, so the order follows the Controls collections.
            foreach (Control child in aControl.Controls)
            {
                if (child is Label)
                    yield return child.Text;
                foreach (string text in Labels(child))
                    yield return text;
            }
        }

        private static string Format(Vertex aPoint) => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", aPoint.X, aPoint.Y, aPoint.Z);
    }
}
