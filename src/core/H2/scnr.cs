/*
 * Describes a scenario tag's top chunk so that its blocks and fields can be read by name from the
 * field list built out of XML. Each property passes its own name through CallerMemberName to
 * Field, so a property name must match the field's name attribute exactly, and an absent field
 * reads as null. The reader creates the chunks of a block as the nested class named after the
 * block plus "_Layout", so every Scenery_Placement chunk is a Scenery_Placement_Layout. Palette
 * lookups go through the matching placement: they read its palette number and return that chunk of
 * the palette block.
 */
using core.TagInterface;

namespace core.H2
{
    /// <summary>
    /// The top chunk of a scenario tag: the blocks that the window reads and edits. Each lookup
    /// takes a placement index; a placement lookup returns a copy, so editing it before it is
    /// added leaves this scenario as it was, and a palette lookup returns the entry that the
    /// placement points at.
    /// </summary>
    public class scnr : TagBlockLayout
    {
        /// <summary>
        /// Each getter searches Fields on every access instead of caching, so it reflects whatever
        /// block Fields holds at that moment.
        /// </summary>
        public TagBlock Machine_Placement { get { return Field<TagBlock>(); } }
        public TagBlock Machine_Palette { get { return Field<TagBlock>(); } }
        public TagBlock Scenery_Placement { get { return Field<TagBlock>(); } }
        public TagBlock Scenery_Palette { get { return Field<TagBlock>(); } }
        public TagBlock Netgame_Equipment { get { return Field<TagBlock>(); } }
        public TagBlock Obstacle_Placement { get { return Field<TagBlock>(); } }
        public TagBlock Obstacle_Palette { get { return Field<TagBlock>(); } }
        /// <summary>
        /// No lookup method reads Device_Groups; its chunks keep all their fields as read, because
        /// Device_Groups_Layout names none.
        /// </summary>
        public TagBlock Device_Groups { get { return Field<TagBlock>(); } }
        public TagBlock Control_Placement { get { return Field<TagBlock>(); } }
        public TagBlock Control_Palette { get { return Field<TagBlock>(); } }
        public TagBlock Light_Placement { get { return Field<TagBlock>(); } }
        public TagBlock Light_Palette { get { return Field<TagBlock>(); } }
        public TagBlock Sound_Scenery_Placement { get { return Field<TagBlock>(); } }
        public TagBlock Sound_Scenery_Palette { get { return Field<TagBlock>(); } }

        public Machine_Placement_Layout GetMachinePlacementChunk(int index)
        {
            // Copy keeps the layout class and Chunk_Number and copies every field. An index
            // outside 0..ChunkCount-1 throws from the list indexer.
            return (Machine_Placement_Layout)Machine_Placement.GetChunk(index).Copy();
        }

        public Machine_Palette_Layout GetMachinePaletteChunk(int index)
        {
            // Example: if placement 1 holds Palette_Chunk__Number_ 0, this returns palette chunk 0
            // itself, not a copy, so edits to it change this scenario. A placement without that
            // field throws on .Value.
            return (Machine_Palette_Layout)Machine_Palette.GetChunk(GetMachinePlacementChunk(index).Palette_Chunk__Number_.Value);
        }

        public Scenery_Placement_Layout GetSceneryPlacementChunk(int index)
        {
            return (Scenery_Placement_Layout)Scenery_Placement.GetChunk(index).Copy();
        }

        public Scenery_Palette_Layout GetSceneryPaletteChunk(int index)
        {
            // The copy made by the placement lookup is read only for Scenery_Chunk__Number_ and
            // then dropped.
            return (Scenery_Palette_Layout)Scenery_Palette.GetChunk(GetSceneryPlacementChunk(index).Scenery_Chunk__Number_.Value);
        }

        /// <summary>
        /// Netgame_Equipment has no palette block: each chunk holds its collection reference
        /// itself.
        /// </summary>
        public Netgame_Equipment_Layout GetCollection(int index)
        {
            return (Netgame_Equipment_Layout)Netgame_Equipment.GetChunk(index).Copy();
        }

        public Obstacle_Placement_Layout GetObstaclePlacementChunk(int index)
        {
            return (Obstacle_Placement_Layout)Obstacle_Placement.GetChunk(index).Copy();
        }

        public Obstacle_Palette_Layout GetObstaclePaletteChunk(int index)
        {
            return (Obstacle_Palette_Layout)Obstacle_Palette.GetChunk(GetObstaclePlacementChunk(index).Palette_Chunk__Number_.Value);
        }

        public Control_Palette_Layout GetControlPaletteChunk(int index)
        {
            // Unlike the other palette lookups, this reads the placement chunk in place, without
            // copying it. The cast relies on that block's chunks having been created as
            // Control_Placement_Layout.
            return (Control_Palette_Layout)Control_Palette.GetChunk(((Control_Placement_Layout)Control_Placement.GetChunk(index)).Palette_Chunk__Number_.Value);
        }

        public Light_Placement_Layout GetLightPlacementChunk(int index)
        {
            return (Light_Placement_Layout)Light_Placement.GetChunk(index).Copy();
        }

        public Light_Palette_Layout GetLightPaletteChunk(int index)
        {
            return (Light_Palette_Layout)Light_Palette.GetChunk(GetLightPlacementChunk(index).Light_Chunk__Number_.Value);
        }

        public Sound_Scenery_Placement_Layout GetSoundSceneryPlacementChunk(int index)
        {
            return (Sound_Scenery_Placement_Layout)Sound_Scenery_Placement.GetChunk(index).Copy();
        }

        public Sound_Scenery_Palette_Layout GetSoundSceneryPaletteChunk(int index)
        {
            // Here the palette number is the field named palette_index, so the property keeps that
            // exact name.
            return (Sound_Scenery_Palette_Layout)Sound_Scenery_Palette.GetChunk(GetSoundSceneryPlacementChunk(index).palette_index.Value);
        }

        public class Machine_Placement_Layout : TagBlockLayout
        {
            /// <summary>
            /// These are indexes into Machine_Palette and Device_Groups; GetMachinePaletteChunk
            /// follows the first one.
            /// </summary>
            public ShortValue Palette_Chunk__Number_ { get { return Field<ShortValue>(); } }
            public ShortValue Device_Group_Chunk__Number_ { get { return Field<ShortValue>(); } }
            public ShortValue bsp_index_1 { get { return Field<ShortValue>(); } }
        }

        public class Machine_Palette_Layout : TagBlockLayout
        {
            public TagReference Machine_0 { get { return Field<TagReference>(); } }
        }

        public class Scenery_Placement_Layout : TagBlockLayout
        {
            public ShortValue Scenery_Chunk__Number_ { get { return Field<ShortValue>(); } }
            public ShortValue bsp_index_1 { get { return Field<ShortValue>(); } }
            public ShortValue bsp_index_2 { get { return Field<ShortValue>(); } }
        }

        public class Scenery_Palette_Layout : TagBlockLayout
        {
            public TagReference Scenery_0 { get { return Field<TagReference>(); } }
        }

        public class Netgame_Equipment_Layout : TagBlockLayout
        {
            public TagReference Collection_0 { get { return Field<TagReference>(); } }
        }

        public class Obstacle_Placement_Layout : TagBlockLayout
        {
            public ShortValue Palette_Chunk__Number_ { get { return Field<ShortValue>(); } }
            public ShortValue bsp_index_1 { get { return Field<ShortValue>(); } }
        }

        public class Obstacle_Palette_Layout : TagBlockLayout
        {
            public TagReference Obstacle_0 { get { return Field<TagReference>(); } }
        }

        /// <summary>
        /// This class is declared so that Device_Groups chunks get a type of their own. With no
        /// properties, their fields can be reached only through Fields or by enumeration.
        /// </summary>
        public class Device_Groups_Layout : TagBlockLayout
        {
        }

        /// <summary>
        /// In this class, only GetControlPaletteChunk reads this layout, for
        /// Palette_Chunk__Number_.
        /// </summary>
        public class Control_Placement_Layout : TagBlockLayout
        {
            public ShortValue Palette_Chunk__Number_ { get { return Field<ShortValue>(); } }
            public ShortValue Device_Group_Chunk__Number_ { get { return Field<ShortValue>(); } }
            public ShortValue bsp_index_1 { get { return Field<ShortValue>(); } }
        }

        public class Control_Palette_Layout : TagBlockLayout
        {
            public TagReference Control_0 { get { return Field<TagReference>(); } }
        }

        public class Light_Placement_Layout : TagBlockLayout
        {
            /// <summary>
            /// This is the Light_Palette index that GetLightPaletteChunk follows.
            /// </summary>
            public ShortValue Light_Chunk__Number_ { get { return Field<ShortValue>(); } }
            public ShortValue bsp_index { get { return Field<ShortValue>(); } }
        }

        public class Light_Palette_Layout : TagBlockLayout
        {
            public TagReference Light_0 { get { return Field<TagReference>(); } }
        }

        public class Sound_Scenery_Placement_Layout : TagBlockLayout
        {
            public ShortValue palette_index { get { return Field<ShortValue>(); } }
            public ShortValue bsp_index { get { return Field<ShortValue>(); } }
        }

        public class Sound_Scenery_Palette_Layout : TagBlockLayout
        {
            public TagReference Sound_Scenery_0 { get { return Field<TagReference>(); } }
        }
    }
}
