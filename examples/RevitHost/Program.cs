/*
 * Reads the add-in manifest beside the executable and keeps the AddIn entries whose Type is
 * Command. With no arguments it lists them and exits 0. Otherwise it loads the assembly of the
 * entry whose FullClassName equals the first argument, exiting 2 if there is none. It then builds
 * the sample model, runs Execute with the remaining arguments as picked element ids, and prints
 * the model before and after, exiting 0 whatever the command returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>
    /// Does Revit's part and no more: reads Sellario.addin, lists its commands, or opens the sample model
    /// and runs the named command, with the element ids that follow as the user's picks.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Casting a missing Type attribute gives null, so such entries drop out instead of
            // throwing.
            var commands = XDocument.Load(Path.Combine(folder, "Sellario.addin")).Root
                .Elements("AddIn")
                .Where(a => (string)a.Attribute("Type") == "Command")
                .ToList();

            if (args.Length == 0)
            {
                Console.WriteLine("Usage: RevitHost.exe FullClassName [picked element id ...]");
                foreach (var a in commands)
                    Console.WriteLine($"  {a.Element("FullClassName").Value,-45} {a.Element("Text").Value}");
                return 0;
            }

            // The match is exact and case-sensitive; with duplicate entries the first one wins.
            var addin = commands.FirstOrDefault(a => a.Element("FullClassName").Value == args[0]);
            if (addin == null)
            {
                Console.WriteLine($"No command {args[0]} in Sellario.addin.");
                return 2;
            }

            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addin.Element("Assembly").Value));
            // GetType with true throws if the class is not in that assembly, and the cast throws
            // if the class does not implement IExternalCommand.
            var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(args[0], true));

            Document doc = SampleModel.Build();
            Console.WriteLine("Sample model:");
            Print(doc);

            // The query is deferred, so a non-numeric id makes long.Parse throw only when the
            // picks are enumerated.
            var picks = args.Skip(1).Select(id => new ElementId(long.Parse(id)));
            var commandData = new ExternalCommandData(new UIApplication(new UIDocument(doc, picks)));
            string message = "";
            Result result = command.Execute(commandData, ref message, new ElementSet());

            Console.WriteLine($"Result: {result}");
            Console.WriteLine($"Message: {message}");
            Console.WriteLine("Model after the command:");
            Print(doc);
            return 0;
        }

        static void Print(Document doc)
        {
            foreach (Element e in new FilteredElementCollector(doc))
            {
                string where = e.Location is LocationCurve lc
                    ? $" {lc.Curve.GetEndPoint(0)} -> {lc.Curve.GetEndPoint(1)}"
                    : e.Location is LocationPoint lp ? $" at {lp.Point}" : "";
                string parameters = string.Join(", ", e.Parameters.Select(p => $"{p.Definition.Name}={p}"));
                Console.WriteLine($"  {e.Id} {e.GetType().Name} {e.Category?.Name} \"{e.Name}\"{where} {parameters}");
            }
        }
    }
}
