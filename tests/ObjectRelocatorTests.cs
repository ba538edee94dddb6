/*
 * Runs the program's window against a throwaway copy of the test data. It checks what the trees,
 * the private scenario and the collected tag list hold after loading, adding and building. The
 * constructor copies the data, switches the working folder and opens the window, and Dispose
 * undoes these steps in reverse order. Private members of the window are read by name through
 * reflection, so renaming one breaks these tests. Buttons that open modal dialogs are pressed
 * through Click, whose timer answers the dialog from inside the dialog's own loop. Tests run one
 * at a time because the working folder is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using core.TagInterface;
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
            // A new GUID per test keeps each copy apart, so one test's delete never removes
            // another test's files.
            folder = Path.Combine(Path.GetTempPath(), "relocator-" + Guid.NewGuid());
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                // Strips the data folder and its separator, keeping each file's path relative to
                // it under the new folder.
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
            // The window is disposed first. The working folder is restored before the delete,
            // since until then the copy is the working folder.
            window.Dispose();
            Environment.CurrentDirectory = originalFolder;
            Directory.Delete(folder, true);
        }

        private void Open()
        {
            // Built the same way Main builds it, so the tests drive the same start path as the
            // program.
            window = new ObjectRelocator(new core.Map(mapFile));
            window.Show();
        }

        private T Field<T>(string name)
        {
            // Reads a private instance field by name. If the window has no field of that name,
            // GetField returns null and this call throws.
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
            Exception error = null;
            // A Windows Forms Timer ticks on the UI thread's message loop, which during a modal
            // dialog is the dialog's own loop. That is why the answer can run while PerformClick
            // has not yet returned.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Any visible form other than the window counts as the dialog; until one appears,
                // ticks do nothing.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window && f.Visible);
                if (dialog == null)
                    return;
                // Stopping first keeps a later tick from answering the same dialog a second time.
                timer.Stop();
                opened = true;
                try
                {
                    answer(dialog);
                }
                catch (Exception exception)
                {
                    // a failed answer closes the dialog, so the test fails instead of waiting
                    error = exception;
                    dialog.Close();
                }
            };
            timer.Start();
            // Blocks until any dialog the click opens has closed. If none opens, it returns at
            // once and opened stays false.
            Field<Button>(button).PerformClick();
            // Disposing the timer keeps it from firing during a later click.
            timer.Dispose();
            // Rethrown here, outside the timer callback, so that xUnit reports it as this test's
            // failure.
            if (error != null)
                throw error;
            return opened;
        }

        private static IEnumerable<Control> Controls(Control control)
        {
            // Yields each control followed by all of its descendants, depth first, so controls
            // nested in panels are found too.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        private static void Press(Form dialog, string text)
        {
            // First throws when no button has this text, which fails the test instead of pressing
            // another button.
            Controls(dialog).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        private void LoadSource()
        {
            // Mono's dialog hangs when it opens in the folder it last used and that folder is gone
            Field<OpenFileDialog>("openFileDialog1").InitialDirectory = folder;
            Click("loadscenario", dialog =>
            {
                // Treats the combo box whose text ends in .scenario as the file name box and gives
                // it the full path of the source scenario.
                Controls(dialog).OfType<ComboBox>().First(c => c.Text.EndsWith(".scenario")).Text = Path.Combine(folder, "tags", "scenarios", "source", "source.scenario");
                Press(dialog, "Open");
            });
        }

        private bool Add(string group, int index)
        {
            TreeView source = Field<TreeView>("treeView1");
            // Selects the group's child at the given index; Nodes[index] throws if the group has
            // fewer children.
            source.SelectedNode = source.Nodes.Cast<TreeNode>().First(n => n.Text == group).Nodes[index];
            // Closes whatever dialog the add opens without reading it; the result says whether one
            // opened.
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
            // Group nodes appear in this order; the map's scenario starts with one scenery entry
            // and one collection entry.
            Assert.Equal(new[] { "Machine", "Scenery", "Collection", "Obstacle", "Light", "Sound Scenery" }, target.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { @"0. objects\scenery\rock\rock" }, Children(target, "Scenery"));
            Assert.Equal(new[] { @"0. multiplayer\powerups\camo" }, Children(target, "Collection"));
        }

        [Fact]
        public void LoadListsTheChosenScenarioAndCancelKeepsIt()
        {
            LoadSource();
            TreeView source = Field<TreeView>("treeView1");
            Assert.Equal(new[] { @"0. objects\machines\door\door", @"1. objects\machines\door\door" }, Children(source, "Machine"));
            Assert.Equal(new[] { @"0. objects\scenery\rock\rock", @"1. objects\scenery\tree\tree" }, Children(source, "Scenery"));
            Assert.Equal(new[] { @"0. sound\ambient\wind\wind" }, Children(source, "Sound Scenery"));

            // Cancel still counts as an opened dialog, and the listing loaded earlier remains, as
            // the Light group shows.
            Assert.True(Click("loadscenario", dialog => Press(dialog, "Cancel")));
            Assert.Equal(new[] { @"0. objects\lights\lamp\lamp" }, Children(source, "Light"));
        }

        [Fact]
        public void AddAppendsThePlacementWithANewPaletteEntryAndBspZero()
        {
            LoadSource();
            Assert.True(Add("Scenery", 1));

            // The map had one scenery placement, so the added one sits at index 1. Its palette
            // number 1 puts the tree in a second palette entry after the rock, and its position
            // text is carried over unchanged.
            core.H2.scnr.Scenery_Placement_Layout added = Target.GetSceneryPlacementChunk(1);
            Assert.Equal(1, added.Scenery_Chunk__Number_.Value);
            Assert.Equal(0, added.bsp_index_1.Value);
            Assert.Equal(0, added.bsp_index_2.Value);
            Assert.Equal("1.5 2 -3", added.OfType<TextValue>().Single().Text);
            Assert.Equal(new[] { @"0. objects\scenery\rock\rock", @"1. objects\scenery\tree\tree" }, Children(Field<TreeView>("treeView2"), "Scenery"));
        }

        [Fact]
        public void AddReusesThePaletteEntryOfTheSameTagEachTime()
        {
            LoadSource();
            Add("Scenery", 0);
            Add("Scenery", 0);

            // Rock is already in the map's palette, so two adds leave one palette entry and three
            // placements, and the window's list field stays empty.
            Assert.Equal(1, Target.Scenery_Palette.ChunkCount);
            Assert.Equal(new[] { @"0. objects\scenery\rock\rock", @"1. objects\scenery\rock\rock", @"2. objects\scenery\rock\rock" }, Children(Field<TreeView>("treeView2"), "Scenery"));
            Assert.Empty(Field<List<core.MetaInterface>>("list"));
        }

        [Theory]
        [InlineData("Obstacle", "Obstacle_Placement", @"0. objects\crates\box\box")]
        [InlineData("Light", "Light_Placement", @"0. objects\lights\lamp\lamp")]
        [InlineData("Sound Scenery", "Sound_Scenery_Placement", @"0. sound\ambient\wind\wind")]
        [InlineData("Collection", "Netgame_Equipment", @"1. multiplayer\powerups\overshield")]
        public void AddOfEachGroupShowsItInTheMapsTree(string group, string block, string shown)
        {
            LoadSource();
            Assert.True(Add(group, 0));

            // The new entry is last in its group; for Collection it is numbered 1 because the map
            // already lists camo at 0.
            Assert.Equal(shown, Children(Field<TreeView>("treeView2"), group).Last());
            Assert.Contains(Field<List<core.MetaInterface>>("list"), m => shown.EndsWith(m.TagName));
            // The added chunk is the last one of the named block; every short in it whose name
            // starts with bsp must be 0.
            TagBlockLayout added = Target.Fields.OfType<TagBlock>().Single(b => b.Name == block).Chunks.Last();
            Assert.All(added.OfType<ShortValue>().Where(f => f.Name.StartsWith("bsp")), f => Assert.Equal(0, f.Value));
        }

        [Fact]
        public void AddOfAMachineBringsItsDeviceGroupAndItsControl()
        {
            LoadSource();
            Add("Machine", 0);

            core.H2.scnr.Machine_Placement_Layout machine = Target.GetMachinePlacementChunk(0);
            Assert.Equal(@"objects\machines\door\door", Target.GetMachinePaletteChunk(0).Machine_0.TagName);
            // The door's device group lands at index 1, after the map's existing group, and both
            // the machine and its control point to it.
            Assert.Equal(1, machine.Device_Group_Chunk__Number_.Value);
            Assert.Equal(0, machine.bsp_index_1.Value);
            Assert.Equal("door_group", Target.Device_Groups.GetChunk(1).OfType<TextValue>().Single().Text);

            core.H2.scnr.Control_Placement_Layout control = (core.H2.scnr.Control_Placement_Layout)Target.Control_Placement.Chunks.Single();
            Assert.Equal("11 20 30", control.OfType<TextValue>().Single().Text);
            Assert.Equal(1, control.Device_Group_Chunk__Number_.Value);
            Assert.Equal(0, control.bsp_index_1.Value);
            Assert.Equal(@"objects\controls\switch\switch", Target.GetControlPaletteChunk(0).Control_0.TagName);
            // The control's tag is collected after the machine's tag.
            Assert.Equal(new[] { "mach", "ctrl" }, Field<List<core.MetaInterface>>("list").Select(m => m.TagType));
        }

        [Fact]
        public void AddOfMachinesBringsEachDeviceGroupOnceWithItsOwnControl()
        {
            LoadSource();
            Add("Machine", 1);
            Add("Machine", 0);
            Add("Machine", 0);

            // Machine 1 brings lift and machine 0 brings door_group. The second door adds no group
            // and reuses index 2.
            Assert.Equal(new[] { "gate", "lift", "door_group" }, Target.Device_Groups.Chunks.Select(g => g.OfType<TextValue>().Single().Text));
            Assert.Equal(new short[] { 1, 2, 2 }, Target.Machine_Placement.Chunks.Select(m => ((core.H2.scnr.Machine_Placement_Layout)m).Device_Group_Chunk__Number_.Value));
            // There are two controls, one for each group added; the second door brings none.
            Assert.Equal(new short[] { 1, 2 }, Target.Control_Placement.Chunks.Select(c => ((core.H2.scnr.Control_Placement_Layout)c).Device_Group_Chunk__Number_.Value));
            Assert.Equal(@"objects\controls\switch\switch", Target.GetControlPaletteChunk(1).Control_0.TagName);
        }

        [Fact]
        public void AddWithAGroupNodeOrNothingSelectedAddsNothing()
        {
            LoadSource();
            TreeView source = Field<TreeView>("treeView1");
            source.SelectedNode = null;
            // No dialog opens with nothing selected, nor with the Scenery group node itself
            // selected.
            Assert.False(Click("add", dialog => dialog.Close()));
            source.SelectedNode = source.Nodes[1];
            Assert.False(Click("add", dialog => dialog.Close()));

            // The map's single scenery placement is still the only one.
            Assert.Equal(1, Target.Scenery_Placement.ChunkCount);
        }

        [Fact]
        public void DependenciesSkipNullAndSharedTagsNullMissingOnesAndLoadACycleOnce()
        {
            LoadSource();
            Add("Scenery", 1);

            List<core.MetaInterface> collected = Field<List<core.MetaInterface>>("list");
            Assert.Equal(new[] { "scen", "hlmt", "jmad" }, collected.Select(m => m.TagType));
            TagReference[] references = collected[0].Header.GetChunk(0).OfType<TagReference>().ToArray();
            // In the collected scenery tag, the first reference keeps the tree's name and the
            // other two now read "null".
            Assert.Equal(new[] { @"objects\scenery\tree\tree", "null", "null" }, references.Select(r => r.TagName));
        }

        [Fact]
        public void BuildWritesTheAddedObjectsAndTheirTagsIntoTheMap()
        {
            // Takes a snapshot of each tag's XML text before anything is loaded or built.
            string[] before = XDocument.Load(mapFile).Root.Elements("tag").Select(t => t.ToString()).ToArray();
            LoadSource();
            Add("Scenery", 1);
            // Builds twice. Afterward the list must hold a single scenario tag, and the map must
            // gain the tree's three tags only once.
            Field<Button>("build").PerformClick();
            Field<Button>("build").PerformClick();
            Assert.Single(Field<List<core.MetaInterface>>("list"), m => m.TagType == "scnr");
            // Reopening rereads the file, so the tree below shows what was written rather than
            // what the window held in memory.
            window.Dispose();
            Open();

            Assert.Equal(new[] { @"0. objects\scenery\rock\rock", @"1. objects\scenery\tree\tree" }, Children(Field<TreeView>("treeView2"), "Scenery"));
            XElement[] after = XDocument.Load(mapFile).Root.Elements("tag").ToArray();
            // Every original tag except the one at index 3 is unchanged as text and stays in its
            // place.
            Assert.Equal(before.Where((t, i) => i != 3), after.Take(before.Length).Select(t => t.ToString()).Where((t, i) => i != 3));
            Assert.Equal(new[] { "scen", "hlmt", "jmad" }, after.Skip(before.Length).Select(t => (string)t.Attribute("type")));
            // All three appended tags carry the tree's name.
            Assert.All(after.Skip(before.Length), t => Assert.Equal(@"objects\scenery\tree\tree", (string)t.Attribute("name")));
        }
    }
}
