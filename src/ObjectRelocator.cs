/*
 * Copies object placements from a scenario tag file on disk into the scenario of an open map, then
 * rebuilds the map with every tag those objects need. The constructor reads the map's scenario and
 * shows its placements in the lower tree, and choosing a file fills the upper tree with that
 * file's placements. Add takes the selected upper node, finds or appends the matching palette
 * entry in the map's scenario, and rewrites the placement's palette, bsp and device group indices.
 * It also walks every newly referenced tag file so its dependencies land in a shared list. Build
 * hands that list to the builder, with the scenario meta last. The list, the loaded-path list and
 * the group map persist across clicks, so the dependency walk skips tags that are already
 * collected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace ObjectRelocator
{
    /// <summary>
    /// A window over one open map: the lower tree mirrors the map's scenario and the upper tree
    /// mirrors a scenario file chosen by the user. Both trees use the same node layout, so the same
    /// selection lookups work on either.
    /// </summary>
    public class ObjectRelocator : Form
    {
        #region Variables
        private System.ComponentModel.IContainer components;
        private TextBox textBox1;
        private Label label1;
        private Button loadscenario;
        private OpenFileDialog openFileDialog1;
        private TreeView treeView1;
        private TreeView treeView2;
        private Button add;
        private Button build;

        /// <summary>
        /// The map whose scenario is edited and which the builder writes to.
        /// </summary>
        private core.Map map;
        /// <summary>
        /// The map's own scenario, changed in place by Add and shown in treeView2.
        /// </summary>
        private core.H2.scnr currentscenario;
        /// <summary>
        /// The scenario read from the chosen file, which is the source of copied placements; it is
        /// null until a file is chosen.
        /// </summary>
        private core.H2.scnr loadedscenario;
        /// <summary>
        /// Interface of the map's scenario meta; each build moves it to the end of list.
        /// </summary>
        private core.MetaInterface mi;
        /// <summary>
        /// Every tag interface gathered for the build, in load order: palette tags and their
        /// dependencies, plus mi once a build has run.
        /// </summary>
        private List<core.MetaInterface> list;
        /// <summary>
        /// Tag paths already loaded, palette tags and dependencies, so a tag reached from several
        /// places is loaded once and the dependency walk ends on cycles.
        /// </summary>
        private List<string> addedfilepaths;
        /// <summary>
        /// The map's device group index of each device group of the loaded scenario already added,
        /// so machines that share a group there share it in the map too.
        /// </summary>
        private Dictionary<short, short> addedgroups;
        #endregion

        #region Generated
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in InitializeComponent, so the null check keeps Dispose
            // from dereferencing it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the file row, the two trees with the Add button between them and the Build
        /// button at the bottom. It also wires the three Click handlers and the Load handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.loadscenario = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.treeView2 = new System.Windows.Forms.TreeView();
            this.add = new System.Windows.Forms.Button();
            this.build = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Enabled = false;
            this.textBox1.Location = new System.Drawing.Point(12, 28);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(460, 20);
            this.textBox1.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(347, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "Select the scenario you would like to transfer objects from:";
            // 
            // loadscenario
            // 
            this.loadscenario.Location = new System.Drawing.Point(478, 28);
            this.loadscenario.Name = "loadscenario";
            this.loadscenario.Size = new System.Drawing.Size(36, 20);
            this.loadscenario.TabIndex = 4;
            this.loadscenario.Text = "...";
            this.loadscenario.UseVisualStyleBackColor = true;
            this.loadscenario.Click += new System.EventHandler(this.loadscenario_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "*.scenario";
            this.openFileDialog1.Filter = "Scenario | *.scenario ";
            // 
            // treeView1
            // 
            this.treeView1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeView1.Location = new System.Drawing.Point(13, 63);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(500, 245);
            this.treeView1.TabIndex = 5;
            // 
            // treeView2
            // 
            this.treeView2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeView2.Location = new System.Drawing.Point(12, 343);
            this.treeView2.Name = "treeView2";
            this.treeView2.Size = new System.Drawing.Size(500, 275);
            this.treeView2.TabIndex = 6;
            // 
            // add
            // 
            this.add.BackColor = System.Drawing.Color.LightGray;
            this.add.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.add.Location = new System.Drawing.Point(12, 314);
            this.add.Name = "add";
            this.add.Size = new System.Drawing.Size(500, 23);
            this.add.TabIndex = 7;
            this.add.Text = "Add";
            this.add.UseVisualStyleBackColor = false;
            this.add.Click += new System.EventHandler(this.add_Click);
            // 
            // build
            // 
            this.build.BackColor = System.Drawing.Color.LightGray;
            this.build.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.build.Location = new System.Drawing.Point(12, 624);
            this.build.Name = "build";
            this.build.Size = new System.Drawing.Size(500, 23);
            this.build.TabIndex = 8;
            this.build.Text = "Build Objects To Map";
            this.build.UseVisualStyleBackColor = false;
            this.build.Click += new System.EventHandler(this.build_Click);
            // 
            // ObjectRelocator
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Silver;
            this.ClientSize = new System.Drawing.Size(525, 654);
            this.Controls.Add(this.build);
            this.Controls.Add(this.add);
            this.Controls.Add(this.treeView2);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.loadscenario);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox1);
            this.Name = "ObjectRelocator";
            this.Text = "Object Relocator";
            this.Load += new System.EventHandler(this.ObjectRelocator_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// The trees and both lists are ready before the form is shown, but addedgroups stays null
        /// until a scenario file is chosen.
        /// </summary>
        public ObjectRelocator(core.Map map)
        {
            InitializeComponent();

            this.map = map;

            // The meta read here supplies both the scenario layout shown in the lower tree and the
            // interface kept in mi for the build. The cast on the next line takes the header's
            // first chunk as the scnr layout.
            core.Meta meta = new core.Meta(3, ref map);
            currentscenario = (core.H2.scnr)meta.Interface.Header.GetChunk(0);

            LoadTreeView(treeView2, currentscenario);
            mi = meta.Interface;

            list = new List<core.MetaInterface>();
            addedfilepaths = new List<string>();
        }

        private void loadscenario_Click(object sender, EventArgs e)
        {
            // Cancelling leaves the previously loaded scenario, its tree and its group map
            // unchanged.
            if (openFileDialog1.ShowDialog() == DialogResult.Cancel)
                return;

            core.DecompiledTagInterface meta = new core.DecompiledTagInterface(openFileDialog1.FileName, core.Map.HaloVersionEnum.MCC, false);
            loadedscenario = (core.H2.scnr)meta.Header.GetChunk(0);
            LoadTreeView(treeView1, loadedscenario);
            // Group indices refer to one file's Device_Groups block, so their mapping starts fresh
            // for each file. addedfilepaths and list are kept, so tags gathered from an earlier
            // file still go into the build.
            addedgroups = new Dictionary<short, short>();
        }

        /// <summary>
        /// Rebuilds a tree with one parent node per object kind and one child per placement, in
        /// block order, so a child's Index equals its placement's chunk position. Child text is the
        /// chunk number plus the tag name of the palette entry the placement points to. For
        /// example, a scenery placement at chunk 5 with palette index 2 shows as "5. " followed by
        /// the name of palette chunk 2. Parent texts must match the case labels in
        /// GetSelectedChunk, GetSelectedChunkPalette and add_Click.
        /// </summary>
        private void LoadTreeView(TreeView treeview, core.H2.scnr scenario)
        {
            // Clearing first lets Add call this again to redraw the map's scenario without
            // duplicate nodes.
            treeview.Nodes.Clear();

            TreeNode machine = new TreeNode("Machine");
            foreach (core.H2.scnr.Machine_Placement_Layout m in scenario.Machine_Placement.Chunks)
            {
                core.H2.scnr.Machine_Palette_Layout p = (core.H2.scnr.Machine_Palette_Layout)scenario.Machine_Palette.Chunks[m.Palette_Chunk__Number_.Value];
                machine.Nodes.Add(m.Chunk_Number + ". " + p.Machine_0.TagName);
            }
            treeview.Nodes.Add(machine);

            // Every group that the selection lookups and Add know is built, Light and Sound
            // Scenery among them.
            TreeNode scenery = new TreeNode("Scenery");
            foreach (core.H2.scnr.Scenery_Placement_Layout s in scenario.Scenery_Placement.Chunks)
            {
                core.H2.scnr.Scenery_Palette_Layout p = (core.H2.scnr.Scenery_Palette_Layout)scenario.Scenery_Palette.Chunks[s.Scenery_Chunk__Number_.Value];
                scenery.Nodes.Add(s.Chunk_Number + ". " + p.Scenery_0.TagName);
            }
            treeview.Nodes.Add(scenery);

            TreeNode collection = new TreeNode("Collection");
            foreach (core.H2.scnr.Netgame_Equipment_Layout c in scenario.Netgame_Equipment.Chunks)
            {
                // Collections hold their tag reference in the placement itself, so no palette
                // lookup is needed for their names.
                collection.Nodes.Add(c.Chunk_Number + ". " + c.Collection_0.TagName);
            }
            treeview.Nodes.Add(collection);

            TreeNode obstacle = new TreeNode("Obstacle");
            foreach (core.H2.scnr.Obstacle_Placement_Layout o in scenario.Obstacle_Placement.Chunks)
            {
                core.H2.scnr.Obstacle_Palette_Layout p = (core.H2.scnr.Obstacle_Palette_Layout)scenario.Obstacle_Palette.Chunks[o.Palette_Chunk__Number_.Value];
                obstacle.Nodes.Add(o.Chunk_Number + ". " + p.Obstacle_0.TagName);
            }
            treeview.Nodes.Add(obstacle);

            TreeNode light = new TreeNode("Light");
            foreach (core.H2.scnr.Light_Placement_Layout l in scenario.Light_Placement.Chunks)
            {
                core.H2.scnr.Light_Palette_Layout p = (core.H2.scnr.Light_Palette_Layout)scenario.Light_Palette.Chunks[l.Light_Chunk__Number_.Value];
                light.Nodes.Add(l.Chunk_Number + ". " + p.Light_0.TagName);
            }
            treeview.Nodes.Add(light);

            TreeNode soundscenery = new TreeNode("Sound Scenery");
            foreach (core.H2.scnr.Sound_Scenery_Placement_Layout s in scenario.Sound_Scenery_Placement.Chunks)
            {
                // Sound scenery names its palette index field differently from the other kinds.
                core.H2.scnr.Sound_Scenery_Palette_Layout p = (core.H2.scnr.Sound_Scenery_Palette_Layout)scenario.Sound_Scenery_Palette.Chunks[s.palette_index.Value];
                soundscenery.Nodes.Add(s.Chunk_Number + ". " + p.Sound_Scenery_0.TagName);
            }
            treeview.Nodes.Add(soundscenery);

        }

        /// <summary>
        /// Returns the placement chunk behind the selected child node, found from the parent's text
        /// and the child's position. A selected parent node or an unknown parent text gives null.
        /// </summary>
        private core.TagInterface.TagBlockLayout GetSelectedChunk(TreeView treeview, core.H2.scnr scenario)
        {
            // make sure its not the parent node
            if (treeview.SelectedNode.Parent == null)
                return null;

            // get the selected object
            int index = treeView1.SelectedNode.Index;
            // The index read just above comes from treeView1, which is also the tree add_Click
            // passes in. The parent text picks which placement getter on the scenario receives
            // that index.
            switch (treeview.SelectedNode.Parent.Text)
            {
                case "Collection": return scenario.GetCollection(index);
                case "Scenery": return scenario.GetSceneryPlacementChunk(index);
                case "Obstacle": return scenario.GetObstaclePlacementChunk(index);
                case "Machine": return scenario.GetMachinePlacementChunk(index);
                case "Light": return scenario.GetLightPlacementChunk(index);
                case "Sound Scenery": return scenario.GetSoundSceneryPlacementChunk(index);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetSelectedChunk, but the node position goes to the scenario's palette
        /// getters instead. Collection has no case here and falls through to null, and add_Click
        /// never reads the palette for collections.
        /// </summary>
        private core.TagInterface.TagBlockLayout GetSelectedChunkPalette(TreeView treeview, core.H2.scnr scenario)
        {
            // make sure its not the parent node
            if (treeview.SelectedNode.Parent == null)
                return null;

            // get the selected object
            int index = treeView1.SelectedNode.Index;
            switch (treeview.SelectedNode.Parent.Text)
            {
                case "Scenery": return scenario.GetSceneryPaletteChunk(index);
                case "Obstacle": return scenario.GetObstaclePaletteChunk(index);
                case "Machine": return scenario.GetMachinePaletteChunk(index);
                case "Light": return scenario.GetLightPaletteChunk(index);
                case "Sound Scenery": return scenario.GetSoundSceneryPaletteChunk(index);
            }
            return null;
        }

        /// <summary>
        /// Runs on the form's Load event and has no body; the trees and lists are set up in the
        /// constructor before the form shows.
        /// </summary>
        private void ObjectRelocator_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Copies the selected placement of the loaded scenario into the map's scenario. For every
        /// kind except Collection, it first searches the map's palette for an entry with the same
        /// tag name and type and points the placement at it. If none matches, it appends the source
        /// palette entry, points the placement at the new index and loads that tag file with its
        /// dependencies. It then zeroes the bsp indices, appends the placement and redraws the
        /// lower tree.
        /// </summary>
        private void add_Click(object sender, EventArgs e)
        {
            // make sure its not the parent node
            if (treeView1.SelectedNode == null || treeView1.SelectedNode.Parent == null)
                return;

            // get the selected object
            core.TagInterface.TagBlockLayout layout = GetSelectedChunk(treeView1, loadedscenario);

            // now grab the clever pallete, giving it meta to help speed up respecive pallete foreshortening
            core.TagInterface.TagBlockLayout palette = GetSelectedChunkPalette(treeView1, loadedscenario);

            // now add our object into our scenario with the respective pallete layout
            bool ispresent = false;
            // ispresent, declared just above, records whether the palette search found a match;
            // each case reads it once.
            switch (treeView1.SelectedNode.Parent.Text)
            {
                case "Collection":
                    {
                        // Collections carry their tag reference inline, so they are appended with
                        // no palette remapping; their tag is loaded like a dependency.
                        LoadDependency(((core.H2.scnr.Netgame_Equipment_Layout)layout).Collection_0.Ident);
                        currentscenario.Netgame_Equipment.AddChunk(layout);
                    }
                    break;
                case "Obstacle":
                    {
                        core.H2.scnr.Obstacle_Placement_Layout l = (core.H2.scnr.Obstacle_Placement_Layout)layout;
                        // Matching needs both tag name and tag type, and the first matching
                        // palette entry wins.
                        foreach (core.H2.scnr.Obstacle_Palette_Layout p in currentscenario.Obstacle_Palette.Chunks)
                            if (p.Obstacle_0.TagName == ((core.H2.scnr.Obstacle_Palette_Layout)palette).Obstacle_0.TagName &&
                                p.Obstacle_0.TagType == ((core.H2.scnr.Obstacle_Palette_Layout)palette).Obstacle_0.TagType)
                            {
                                l.Palette_Chunk__Number_.Value = (short)p.Chunk_Number;
                                ispresent = true;
                                break;
                            }

                        // currently not caring about bsp crap
                        if (!ispresent)
                        {
                            // The index is taken from ChunkCount before AddChunk so that it names
                            // the entry about to be appended: with 3 palette entries, the new one
                            // becomes index 3.
                            l.Palette_Chunk__Number_.Value = (short)currentscenario.Obstacle_Palette.ChunkCount;
                            currentscenario.Obstacle_Palette.AddChunk(palette);

                            // grab decompiled meta for dependencies
                            string tagpath = core.Tag_Layouts.GetFullTagPath(((core.H2.scnr.Obstacle_Palette_Layout)palette).Obstacle_0.TagName, ((core.H2.scnr.Obstacle_Palette_Layout)palette).Obstacle_0.TagType, core.Map.HaloVersionEnum.MCC);
                            // The tag file path is built from name and type for MCC. The file is
                            // read and queued before its dependencies, so it comes ahead of them
                            // in list.
                            core.DecompiledTagInterface dmeta = new core.DecompiledTagInterface(tagpath, core.Map.HaloVersionEnum.MCC, false);
                            list.Add(dmeta);
                            // Recording the path stops the dependency walk from loading this file
                            // again through another reference.
                            addedfilepaths.Add(tagpath);

                            // grab meta dependencies for the new tagblock
                            RecursivelyLoadDecompiledMetas(dmeta.Header);
                        }

                        l.bsp_index_1.Value = 0; // palette index(0) bsp index's become obsolete, also saving us a bunch of work

                        currentscenario.Obstacle_Placement.AddChunk(l);
                    }
                    break;
                case "Scenery":
                    {
                        core.H2.scnr.Scenery_Placement_Layout l = (core.H2.scnr.Scenery_Placement_Layout)layout;
                        foreach (core.H2.scnr.Scenery_Palette_Layout p in currentscenario.Scenery_Palette.Chunks)
                            if (p.Scenery_0.TagName == ((core.H2.scnr.Scenery_Palette_Layout)palette).Scenery_0.TagName &&
                                p.Scenery_0.TagType == ((core.H2.scnr.Scenery_Palette_Layout)palette).Scenery_0.TagType)
                            {
                                l.Scenery_Chunk__Number_.Value = (short)p.Chunk_Number;
                                ispresent = true;
                                break;
                            }

                        // currently not caring about bsp crap
                        if (!ispresent)
                        {
                            // As for obstacles, ChunkCount before the append is the new entry's
                            // index.
                            l.Scenery_Chunk__Number_.Value = (short)currentscenario.Scenery_Palette.ChunkCount;
                            currentscenario.Scenery_Palette.AddChunk(palette);

                            // grab decompiled meta for dependencies
                            string tagpath = core.Tag_Layouts.GetFullTagPath(((core.H2.scnr.Scenery_Palette_Layout)palette).Scenery_0.TagName, ((core.H2.scnr.Scenery_Palette_Layout)palette).Scenery_0.TagType, core.Map.HaloVersionEnum.MCC);
                            core.DecompiledTagInterface dmeta = new core.DecompiledTagInterface(tagpath, core.Map.HaloVersionEnum.MCC, false);
                            list.Add(dmeta);
                            addedfilepaths.Add(tagpath);

                            // grab meta dependencies for the new tagblock
                            RecursivelyLoadDecompiledMetas(dmeta.Header);
                        }

                        l.bsp_index_1.Value = 0; // palette index(0) bsp index's become obsolete, also saving us a bunch of work
                        // Scenery carries a second bsp index, which is zeroed as well.
                        l.bsp_index_2.Value = 0;

                        currentscenario.Scenery_Placement.AddChunk(l);
                    }
                    break;
                case "Machine":
                    {
                        core.H2.scnr.Machine_Placement_Layout l = (core.H2.scnr.Machine_Placement_Layout)layout;
                        foreach (core.H2.scnr.Machine_Palette_Layout p in currentscenario.Machine_Palette.Chunks)
                            if (p.Machine_0.TagName == ((core.H2.scnr.Machine_Palette_Layout)palette).Machine_0.TagName &&
                                p.Machine_0.TagType == ((core.H2.scnr.Machine_Palette_Layout)palette).Machine_0.TagType)
                            {
                                l.Palette_Chunk__Number_.Value = (short)p.Chunk_Number;
                                ispresent = true;
                                break;
                            }

                        if (!ispresent)
                        {
                            l.Palette_Chunk__Number_.Value = (short)currentscenario.Machine_Palette.ChunkCount;
                            currentscenario.Machine_Palette.AddChunk(palette);

                            // grab decompiled meta for dependencies
                            string tagpath = core.Tag_Layouts.GetFullTagPath(((core.H2.scnr.Machine_Palette_Layout)palette).Machine_0.TagName, ((core.H2.scnr.Machine_Palette_Layout)palette).Machine_0.TagType, core.Map.HaloVersionEnum.MCC);
                            core.DecompiledTagInterface dmeta = new core.DecompiledTagInterface(tagpath, core.Map.HaloVersionEnum.MCC, false);
                            list.Add(dmeta);
                            addedfilepaths.Add(tagpath);

                            // grab meta dependencies for the new tagblock
                            RecursivelyLoadDecompiledMetas(dmeta.Header);
                        }

                        // a device group that an earlier add brought is shared, with the control
                        // that came with it
                        if (addedgroups.ContainsKey(l.Device_Group_Chunk__Number_.Value))
                            l.Device_Group_Chunk__Number_.Value = addedgroups[l.Device_Group_Chunk__Number_.Value];
                        // grab the device group chunk if the object has one
                        else if (l.Device_Group_Chunk__Number_.Value != -1)
                        {
                            // The loaded file's group index is kept both to find this group's
                            // controls and as the key into addedgroups. A value of -1 means no
                            // group; it is never stored as a key, so such machines keep -1.
                            short oldgroup = l.Device_Group_Chunk__Number_.Value;

                            // get the device group chunk
                            core.H2.scnr.Device_Groups_Layout dg = (core.H2.scnr.Device_Groups_Layout)loadedscenario.Device_Groups.Chunks[l.Device_Group_Chunk__Number_.Value];

                            // add our device group to the device group block
                            currentscenario.Device_Groups.AddChunk(dg);
                            // After the append the new group is the last chunk, so ChunkCount - 1
                            // is its index: a map with 2 groups gets the copy at index 2. A later
                            // machine from the same loaded group, say group 4, then takes 2 from
                            // addedgroups without a second copy.
                            l.Device_Group_Chunk__Number_.Value = (short)(currentscenario.Device_Groups.ChunkCount - 1);
                            addedgroups[oldgroup] = l.Device_Group_Chunk__Number_.Value;

                            // now search control tags with our data of same device id, close the loop;
                            // copies, so the edits below leave the loaded scenario as it was
                            foreach (core.H2.scnr.Control_Placement_Layout cp in loadedscenario.Control_Placement.Chunks.ConvertAll(c => c.Copy()))
                            {
                                // Only the first control placement in the old group is copied,
                                // because the break after it ends the loop.
                                if (cp.Device_Group_Chunk__Number_.Value == oldgroup)
                                {
                                    // modify the device group index
                                    cp.Device_Group_Chunk__Number_.Value = l.Device_Group_Chunk__Number_.Value;

                                    // now search for the respective palette chunk in our group block, and allocate if not present
                                    core.H2.scnr.Control_Palette_Layout containedpalette = loadedscenario.GetControlPaletteChunk(cp.Chunk_Number);
                                    // present plays the role of ispresent for controls and is
                                    // matched on name and type in the map's control palette.
                                    bool present = false;
                                    foreach (core.H2.scnr.Control_Palette_Layout p in currentscenario.Control_Palette.Chunks)
                                        if (containedpalette.Control_0.TagName == p.Control_0.TagName &&
                                            containedpalette.Control_0.TagType == p.Control_0.TagType)
                                        {
                                            cp.Palette_Chunk__Number_.Value = (short)p.Chunk_Number;
                                            present = true;
                                            break;
                                        }

                                    // now add if needed, and modify the palette ref
                                    if (!present)
                                    {
                                        // Same before-append index rule as the machine palette.
                                        cp.Palette_Chunk__Number_.Value = (short)currentscenario.Control_Palette.ChunkCount;
                                        currentscenario.Control_Palette.AddChunk(containedpalette);

                                        // grab decompiled meta for dependencies
                                        string tagpath = core.Tag_Layouts.GetFullTagPath(containedpalette.Control_0.TagName, containedpalette.Control_0.TagType, core.Map.HaloVersionEnum.MCC);
                                        core.DecompiledTagInterface dmeta = new core.DecompiledTagInterface(tagpath, core.Map.HaloVersionEnum.MCC, false);
                                        list.Add(dmeta);
                                        addedfilepaths.Add(tagpath);

                                        // grab meta dependencies for the new tagblock
                                        RecursivelyLoadDecompiledMetas(dmeta.Header);
                                    }

                                    cp.bsp_index_1.Value = 0; // palette index(0) bsp index's become obsolete, also saving us a bunch of work

                                    // add our control placement
                                    currentscenario.Control_Placement.AddChunk(cp);

                                    // no point to continue if we found our match
                                    break;
                                }
                            }
                        }

                        l.bsp_index_1.Value = 0; // palette index(0) bsp index's become obsolete, also saving us a bunch of work

                        // The machine is appended after its group and control, so the group index
                        // it carries already exists in the map's scenario.
                        currentscenario.Machine_Placement.AddChunk(l);
                    }
                    break;
                case "Light":
                    {
                        core.H2.scnr.Light_Placement_Layout l = (core.H2.scnr.Light_Placement_Layout)layout;
                        foreach (core.H2.scnr.Light_Palette_Layout p in currentscenario.Light_Palette.Chunks)
                            if (p.Light_0.TagName == ((core.H2.scnr.Light_Palette_Layout)palette).Light_0.TagName &&
                                p.Light_0.TagType == ((core.H2.scnr.Light_Palette_Layout)palette).Light_0.TagType)
                            {
                                l.Light_Chunk__Number_.Value = (short)p.Chunk_Number;
                                ispresent = true;
                                break;
                            }

                        if (!ispresent)
                        {
                            l.Light_Chunk__Number_.Value = (short)currentscenario.Light_Palette.ChunkCount;
                            currentscenario.Light_Palette.AddChunk(palette);

                            // grab decompiled meta for dependencies
                            string tagpath = core.Tag_Layouts.GetFullTagPath(((core.H2.scnr.Light_Palette_Layout)palette).Light_0.TagName, ((core.H2.scnr.Light_Palette_Layout)palette).Light_0.TagType, core.Map.HaloVersionEnum.MCC);
                            core.DecompiledTagInterface dmeta = new core.DecompiledTagInterface(tagpath, core.Map.HaloVersionEnum.MCC, false);
                            list.Add(dmeta);
                            addedfilepaths.Add(tagpath);

                            // grab meta dependencies for the new tagblock
                            RecursivelyLoadDecompiledMetas(dmeta.Header);
                        }

                        l.bsp_index.Value = 0; // palette index(0) bsp index's become obsolete, also saving us a bunch of work

                        currentscenario.Light_Placement.AddChunk(l);
                    }
                    break;
                case "Sound Scenery":
                    {
                        core.H2.scnr.Sound_Scenery_Placement_Layout l = (core.H2.scnr.Sound_Scenery_Placement_Layout)layout;
                        foreach (core.H2.scnr.Sound_Scenery_Palette_Layout p in currentscenario.Sound_Scenery_Palette.Chunks)
                            if (p.Sound_Scenery_0.TagName == ((core.H2.scnr.Sound_Scenery_Palette_Layout)palette).Sound_Scenery_0.TagName &&
                                p.Sound_Scenery_0.TagType == ((core.H2.scnr.Sound_Scenery_Palette_Layout)palette).Sound_Scenery_0.TagType)
                            {
                                l.palette_index.Value = (short)p.Chunk_Number;
                                ispresent = true;
                                break;
                            }

                        if (!ispresent)
                        {
                            // Sound scenery applies the same before-append index rule through
                            // palette_index.
                            l.palette_index.Value = (short)currentscenario.Sound_Scenery_Palette.ChunkCount;
                            currentscenario.Sound_Scenery_Palette.AddChunk(palette);

                            // grab decompiled meta for dependencies
                            string tagpath = core.Tag_Layouts.GetFullTagPath(((core.H2.scnr.Sound_Scenery_Palette_Layout)palette).Sound_Scenery_0.TagName, ((core.H2.scnr.Sound_Scenery_Palette_Layout)palette).Sound_Scenery_0.TagType, core.Map.HaloVersionEnum.MCC);
                            core.DecompiledTagInterface dmeta = new core.DecompiledTagInterface(tagpath, core.Map.HaloVersionEnum.MCC, false);
                            list.Add(dmeta);
                            addedfilepaths.Add(tagpath);

                            // grab meta dependencies for the new tagblock
                            RecursivelyLoadDecompiledMetas(dmeta.Header);
                        }

                        l.bsp_index.Value = 0; // palette index(0) bsp index's become obsolete, also saving us a bunch of work

                        currentscenario.Sound_Scenery_Placement.AddChunk(l);
                    }
                    break;
            }

            // Redraws the lower tree from the edited scenario, so the new placement and its
            // palette name appear before the message shows.
            LoadTreeView(treeView2, currentscenario);
            MessageBox.Show("Added");
        }

        /// <summary>
        /// Appends the scenario meta last and builds with every tag collected since the form
        /// opened. Each click moves it to the end, so it is handed over once.
        /// </summary>
        private void build_Click(object sender, EventArgs e)
        {
            // Tags added after an earlier build land behind mi, so removing and re-adding it keeps
            // it last.
            list.Remove(mi);
            list.Add(mi);
            core.Builder.Builder builder = new core.Builder.Builder(map);
            // Builds into the map given to the constructor; list is never cleared, so every
            // earlier add is included.
            builder.Build(list, true);
        }

        /// <summary>
        /// Scans a tag's blocks with an explicit stack and loads every referenced tag file not yet
        /// collected. Nested blocks are pushed rather than recursed into. Each newly loaded file
        /// starts its own walk through LoadDependency, so call depth grows with the chain of files,
        /// not with the nesting of blocks.
        /// </summary>
        private void RecursivelyLoadDecompiledMetas(core.TagInterface.TagBlock tagblock)
        {
            Stack<core.TagInterface.TagBlock> blocks = new Stack<core.TagInterface.TagBlock>();
            blocks.Push(tagblock);
            // The window takes no clicks while tags load, so DoEvents starts no Add or Build halfway.
            bool enabled = Enabled;
            // A nested walk saves false and restores false, so only the outermost call re-enables
            // the window.
            Enabled = false;

            while (blocks.Count > 0)
            {
                core.TagInterface.TagBlock block = blocks.Pop();
                // Pumping messages once per block keeps the window painting during long loads.
                Application.DoEvents();

                foreach (core.TagInterface.TagBlockLayout chunk in block.Chunks)
                    foreach (core.TagInterface.BaseObject obj in chunk)
                    {
                        // Both reference kinds resolve to an ident for LoadDependency, and nested
                        // blocks are queued so their chunks get scanned too.
                        if (obj.Type == core.TagInterface.BaseObjectType.TagReference)
                            LoadDependency(((core.TagInterface.TagReference)obj).Ident);
                        else if (obj.Type == core.TagInterface.BaseObjectType.TagIdent)
                            LoadDependency((core.TagInterface.TagIdent)obj);
                        else if (obj.Type == core.TagInterface.BaseObjectType.TagBlock)
                            blocks.Push((core.TagInterface.TagBlock)obj);
                    }
            }
            Enabled = enabled;
        }

        private void LoadDependency(core.TagInterface.TagIdent ident)
        {
            // "null" is both the name of an empty reference and the name this method gives
            // references whose file is missing.
            if (ident.TagName == "null")
                return;

            // these tags are shared by every map, never pull them in
            string type = ident.TagType;
            if (type == "sncl" || type == "spk!" || type == "matg" || type == "ugh!")
                return;

            string tagpath = core.Tag_Layouts.GetFullTagPath(ident.TagName, ident.TagType, core.Map.HaloVersionEnum.MCC);
            // This path check comes before the file is read, and it is what ends the walk on tags
            // that refer back to each other.
            if (addedfilepaths.IndexOf(tagpath) != -1)
                return;

            // A reference whose file is not on disk is renamed to "null" and nothing is queued for
            // it, so any later visit to the same ident returns at the first check.
            if (File.Exists(tagpath))
            {
                core.DecompiledTagInterface dmeta = new core.DecompiledTagInterface(tagpath, core.Map.HaloVersionEnum.MCC, false);
                list.Add(dmeta);
                // The path is recorded before the walk below, so a reference back to this tag from
                // its own dependencies is skipped.
                addedfilepaths.Add(tagpath);
                RecursivelyLoadDecompiledMetas(dmeta.Header);
            }
            else
                ident.TagName = "null";
        }
    }
}
