/*
 * Each test sets the static Program.sketchPath, shows an UpdateSketch form with setStatus(true),
 * waits on updateAdapter's result and then checks what the Adapter recorded and what the form's
 * controls show. With a readable image, the flash must match the file, two control transfers must
 * be sent and the status label must end with the file's first line. With an empty path, nothing is
 * flashed or sent and the panel border turns red.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LanleTro.Utilities;
using Xunit;

namespace LanleTro.Tests
{
    public class UpdateSketchTests
    {
        [Fact]
        public void UpdateFlashesTheImageAndShowsTheVersionTheAdapterAnswers()
        {
            string image = Path.GetTempFileName();
            // The first line, 2.3.4, is what the status label is expected to end with.
            File.WriteAllText(image, "2.3.4\nimage\n");
            Program.sketchPath = image;
            using (Adapter adapter = new Adapter())
            {
                UpdateSketch update = new UpdateSketch(new Rectangle(0, 0, 600, 420));
                update.setStatus(true);
                update.Show();
                Assert.Equal(Path.GetFileName(image), Adapter.Find<Label>(update, "lblSketchName").Text);

                // The asserts below read the adapter's end state, so the update must finish first.
                Adapter.Wait(update.updateAdapter());

                Assert.Equal(File.ReadAllText(image), File.ReadAllText(adapter.Flash));
                // The boot-mode request, then the reboot request.
                Assert.Equal(new[] { "64 65 9794 1", "64 65 43605 1" }, adapter.ControlTransfers);
                Assert.Equal(Program.strings["LblStatus_lblHubUpdated"] + " v.2.3.4", Adapter.Find<Label>(update, "lblHubGlobalStatus").Text);
                Assert.True(Adapter.Find<Button>(update, "btnUpdate").Enabled);
                update.Hide();
            }
        }

        [Fact]
        public void UpdateWithNoFileFlashesNothingAndReddensThePanel()
        {
            // An empty path leaves no image to flash.
            Program.sketchPath = "";
            using (Adapter adapter = new Adapter())
            {
                UpdateSketch update = new UpdateSketch(new Rectangle(0, 0, 600, 420));
                update.setStatus(true);
                update.Show();

                Adapter.Wait(update.updateAdapter());

                Assert.Equal(Program.redColor, Adapter.Find<BorderedPanel>(update, "pnlSketch").penColor.Color);
                Assert.False(File.Exists(adapter.Flash));
                Assert.Empty(adapter.ControlTransfers);
                update.Hide();
            }
        }
    }
}
