using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using ValteVex;
using Xunit;

namespace Sellario.Tests
{
    public class LightingTests
    {
        static readonly long[] RoomLines = { 1001, 1002, 1003, 1004 };
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sellario-light-" + Guid.NewGuid())).FullName;

        string Ies(string content)
        {
            string path = Path.Combine(folder, "lamp.ies");
            File.WriteAllText(path, content);
            return path;
        }

        static (string, Action<Form>) Inputs(string lux) => ("Lighting Inputs", f =>
        {
            Dialogs.Type(f, 0, lux);
            Dialogs.Click(f, "Design");
        });

        static (Result, string) Design(long[] picks, params (string, Action<Form>)[] steps)
        {
            using (var dialogs = new Dialogs(steps))
            {
                var result = Dialogs.Run(new SellarioIESLightingDesigner(), RevitHost.SampleModel.Build(), picks);
                return (result, dialogs.Shown);
            }
        }

        [Fact]
        public void RoomBoundaryGivesTheReportPng()
        {
            string png = Path.Combine(folder, "report.png");
            var (result, shown) = Design(RoomLines,
                Inputs("300"),
                ("Open", Dialogs.ChooseFile(Ies("IESNA:LM-63-2002\nTILT=NONE\n1000 1000 1000 1000\n"), "Open")),
                ("Save As", Dialogs.ChooseFile(png, "Save")));

            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Sellario: Lighting calculation completed successfully.", shown);
            using (var image = Image.FromFile(png))
                Assert.Equal(new Size(1800, 1100), image.Size);
        }

        [Fact]
        public void ErrorPathsOfTheDesign()
        {
            var (tooSmall, shown) = Design(new long[] { 1001 });
            Assert.Equal(Result.Failed, tooSmall);
            Assert.Contains("Sellario Error: Computed area is too small.", shown);

            var (noLumens, noLumensShown) = Design(RoomLines, Inputs("300"),
                ("Open", Dialogs.ChooseFile(Ies("IESNA:LM-63-2002\nTILT=NONE\n"), "Open")));
            Assert.Equal(Result.Failed, noLumens);
            Assert.Contains("IES file has invalid lumen data.", noLumensShown);

            var (tooMany, tooManyShown) = Design(RoomLines, Inputs("100000"),
                ("Open", Dialogs.ChooseFile(Ies("1000 1000"), "Open")));
            Assert.Equal(Result.Cancelled, tooMany);
            Assert.Contains("Sellario – Design Not Achievable: Lumen method check failed.", tooManyShown);
            Assert.Contains("Area              : 80.00 m²", tooManyShown);
        }
    }
}
