using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObjectRelocator.Tests
{
    /// <summary>
    /// Drives the window as the program opens it, on a copy of tests/data that is also the working
    /// folder, so the tags folder setting "tags" points into the copy.
    /// </summary>
    public class ObjectRelocatorTests : IDisposable
    {
        private readonly string folder;
        private readonly string mapFile;
        private readonly string originalFolder = Environment.CurrentDirectory;
        private ObjectRelocator window;

        public ObjectRelocatorTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "relocator-" + Guid.NewGuid());
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(folder, file.Substring(data.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Environment.CurrentDirectory = folder;
            mapFile = Path.Combine(folder, "target.map");
            Open();
        }

        public void Dispose()
        {
            window.Dispose();
            Environment.CurrentDirectory = originalFolder;
            Directory.Delete(folder, true);
        }

        private void Open()
        {
            window = new ObjectRelocator(new core.Map(mapFile));
            window.Show();
        }

        private T Field<T>(string name)
        {
            return (T)typeof(ObjectRelocator).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        private core.H2.scnr Target { get { return Field<core.H2.scnr>("currentscenario"); } }

        /// <summary>
        /// Clicks a button of the window and hands the dialog that the click opens to answer,
        /// from a Timer that ticks inside the dialog's loop; returns whether a dialog opened.
        /// </summary>
        private bool Click(string button, Action<Form> answer)
        {
            bool opened = false;
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window && f.Visible);
                if (dialog == null)
                    return;
                timer.Stop();
                opened = true;
                answer(dialog);
            };
            timer.Start();
            Field<Button>(button).PerformClick();
            timer.Dispose();
            return opened;
        }

        private static IEnumerable<Control> Controls(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        private static void Press(Form dialog, string text)
        {
            Controls(dialog).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        private void LoadSource()
        {
            Click("loadscenario", dialog =>
            {
                Controls(dialog).OfType<ComboBox>().First(c => c.Text.EndsWith(".scenario")).Text = Path.Combine(folder, "tags", "scenarios", "source", "source.scenario");
                Press(dialog, "Open");
            });
        }

        private bool Add(string group, int index)
        {
            TreeView source = Field<TreeView>("treeView1");
            source.SelectedNode = source.Nodes.Cast<TreeNode>().First(n => n.Text == group).Nodes[index];
            return Click("add", dialog => dialog.Close());
        }

        private static string[] Children(TreeView tree, string group)
        {
            return tree.Nodes.Cast<TreeNode>().First(n => n.Text == group).Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        [Fact]
        public void StartListsTheMapsScenarioByGroup()
        {
            TreeView target = Field<TreeView>("treeView2");
            Assert.Equal(new[] { "Machine", "Scenery", "Collection", "Obstacle", "Light", "Sound Scenery" }, target.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { @"0. objects\scenery\rock\rock" }, Children(target, "Scenery"));
            Assert.Equal(new[] { @"0. multiplayer\powerups\camo" }, Children(target, "Collection"));
        }

        [Fact]
        public void LoadListsTheChosenScenarioAndCancelKeepsIt()
        {
            LoadSource();
            TreeView source = Field<TreeView>("treeView1");
            Assert.Equal(new[] { @"0. objects\machines\door\door" }, Children(source, "Machine"));
            Assert.Equal(new[] { @"0. objects\scenery\rock\rock", @"1. objects\scenery\tree\tree" }, Children(source, "Scenery"));
            Assert.Equal(new[] { @"0. sound\ambient\wind\wind" }, Children(source, "Sound Scenery"));

            Assert.True(Click("loadscenario", dialog => Press(dialog, "Cancel")));
            Assert.Equal(new[] { @"0. objects\lights\lamp\lamp" }, Children(source, "Light"));
        }
    }
}
