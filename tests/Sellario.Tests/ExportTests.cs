/*
 * Runs the sheet export command through its three dialogs against the sample model: export
 * options, the sheet picker and the folder browser. The test then checks which files appear in a
 * temporary folder. Each test gets a new folder, so the file list reflects only that test's
 * exports. A cancel or empty pick at any stage must leave the command Cancelled and the folder
 * empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using ValteVex;
using Xunit;

namespace Sellario.Tests
{
    public class ExportTests
    {
        const string Options = "Sellario – CAD / PDF Export", Sheets = "Select Drawing Sheets";
        /// <summary>
        /// xUnit builds a new instance per test, so each test writes to its own fresh folder.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sellario-export-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Checks the listed items by index. With no indices it clicks OK with nothing checked.
        /// </summary>
        static (string, Action<Form>) Pick(params int[] sheets) => (Sheets, f =>
        {
            var list = Dialogs.Find<CheckedListBox>(f);
            foreach (int i in sheets)
                list.SetItemChecked(i, true);
            Dialogs.Click(f, "OK");
        });

        static Result Export(params (string, Action<Form>)[] steps)
        {
            using (new Dialogs(steps))
                return Dialogs.Run(new SheetExportCommand(), RevitHost.SampleModel.Build());
        }

        [Fact]
        public void PickedSheetIsExportedToDwgAndPdf()
        {
            var result = Export(
                (Options, f =>
                {
                    // The options dialog opens with the export setup named "Sellario DWG" already
                    // chosen.
                    Assert.Equal("Sellario DWG", Dialogs.Find<ComboBox>(f).Text);
                    Dialogs.Click(f, "Next");
                }),
                Pick(1),
                ("Browse For Folder", Dialogs.ChooseFolder(folder)));

            Assert.Equal(Result.Succeeded, result);
            // Only sheet index 1 is written, once as DWG and once as PDF, each named from the
            // sheet number and name.
            Assert.Equal(new[] { "E-102 - Power Layout.dwg", "E-102 - Power Layout.pdf" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("Sellario DWG", File.ReadAllText(Path.Combine(folder, "E-102 - Power Layout.dwg")));
        }

        [Fact]
        public void NothingIsExportedWhenADialogIsCancelledOrNoSheetIsPicked()
        {
            // Cancellation is checked at each stage in turn: the options form is closed, no sheet
            // is picked, and the folder browser is cancelled.
            Assert.Equal(Result.Cancelled, Export((Options, f => f.Close())));
            Assert.Equal(Result.Cancelled, Export((Options, f => Dialogs.Click(f, "Next")), Pick()));
            Assert.Equal(Result.Cancelled, Export((Options, f => Dialogs.Click(f, "Next")), Pick(0), ("Browse For Folder", f => Dialogs.Click(f, "Cancel"))));
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
