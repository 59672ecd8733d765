using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sellario.Tests
{
    /// <summary>Answers the modal dialogs a command opens, as a user would, from a WinForms timer.</summary>
    internal sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// One folder for the whole test run, shared by every Dialogs and by LicenseTests.
        /// </summary>
        static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "sellario-tests-" + Guid.NewGuid());

        /// <summary>Keeps the licence and settings files of the tests away from the user's own.</summary>
        public static void IsolateConfig() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

        readonly Queue<(string Title, Action<Form> Act)> steps;
        readonly Timer timer = new Timer { Interval = 50 };
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        int ticks;

        /// <summary>Each step waits for the open form with that title, then acts on it.</summary>
        public Dialogs(params (string Title, Action<Form> Act)[] steps)
        {
            // Isolated before the command runs, so it never reads the user's own licence.
            IsolateConfig();
            this.steps = new Queue<(string, Action<Form>)>(steps);
            // TaskDialog text goes to the console here, and this capture is what Shown returns.
            Console.SetOut(output);
            timer.Tick += (s, e) => Step();
            timer.Start();
        }

        /// <summary>What the command showed with TaskDialog.</summary>
        public string Shown => output.ToString();

        void Step()
        {
            // At 50 ms a tick, 400 ticks is about 20 s.
            if (++ticks > 400)
            {
                // A dialog nobody expected: close it so that the test fails instead of hanging.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    f.Close();
                return;
            }
            if (steps.Count == 0)
                return;
            // Only a visible form with the exact title of the next step is answered, so steps are
            // taken strictly in order.
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == steps.Peek().Title);
            if (form == null)
                return;
            // Act from the message queue, not inside Tick: a dialog the action opens runs its own loop,
            // in which this timer must go on ticking.
            Action<Form> act = steps.Dequeue().Act;
            // The act runs with the form captured now, so a later step cannot redirect it.
            form.BeginInvoke((Action)(() => act(form)));
        }

        public void Dispose()
        {
            timer.Dispose();
            Console.SetOut(console);
            // Every step must have been used, so a dialog that never opened fails the test here.
            Assert.Empty(steps.Select(s => s.Title));
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control =>
            All(root).OfType<T>().First(c => match == null || match(c));

        static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static void Type(Form form, int textBoxIndex, string text) =>
            All(form).OfType<TextBox>().ElementAt(textBoxIndex).Text = text;

        public static void Click(Form form, string buttonText) =>
            Find<Button>(form, b => b.Text == buttonText).PerformClick();

        /// <summary>Answers Mono's open or save file dialog: types the path into its file-name box, then clicks the button.</summary>
        public static Action<Form> ChooseFile(string path, string button) => f =>
        {
            // The exact type match skips combo box subclasses; the second plain combo box is the
            // file-name box.
            f.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ElementAt(1).Text = path;
            Click(f, button);
        };

        /// <summary>Answers Mono's folder browser: opens the tree down to the folder, selects it, clicks OK.</summary>
        public static Action<Form> ChooseFolder(string path) => f =>
        {
            TreeView tree = Find<TreeView>(f);
            TreeNode node = null;
            // The path is reached from Desktop, My Computer and the root, one segment per level. A
            // node matches on its text or its tag.
            foreach (string step in new[] { "Desktop", "My Computer", "/" }.Concat(path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)))
            {
                node?.Expand();
                node = (node?.Nodes ?? tree.Nodes).Cast<TreeNode>().First(n => n.Text == step || $"{n.Tag}" == step);
            }
            tree.SelectedNode = node;
            Click(f, "OK");
        };

        /// <summary>What Revit hands a command: the model, with the elements the user will pick.</summary>
        public static ExternalCommandData Data(Document doc, params long[] picks) =>
            new ExternalCommandData(new UIApplication(new UIDocument(doc, picks.Select(id => new ElementId(id)))));

        public static Result Run(IExternalCommand command, Document doc, params long[] picks)
        {
            string message = "";
            // The message is dropped, so callers see only the Result.
            return command.Execute(Data(doc, picks), ref message, new ElementSet());
        }
    }
}
