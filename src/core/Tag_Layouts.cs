using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace core
{
    public static class Tag_Layouts
    {
        /// <summary>
        /// The file extension of each tag group in the tags folder.
        /// </summary>
        private static readonly Dictionary<string, string> classNames = new Dictionary<string, string>
        {
            { "scnr", "scenario" }, { "scen", "scenery" }, { "mach", "device_machine" }, { "ctrl", "device_control" },
            { "bloc", "crate" }, { "itmc", "item_collection" }, { "vehc", "vehicle_collection" }, { "eqip", "equipment" },
            { "weap", "weapon" }, { "vehi", "vehicle" }, { "ligh", "light" }, { "ssce", "sound_scenery" },
            { "hlmt", "model" }, { "mode", "render_model" }, { "coll", "collision_model" }, { "phmo", "physics_model" },
            { "jmad", "model_animation_graph" }, { "shad", "shader" }, { "bitm", "bitmap" }, { "snd!", "sound" },
            { "effe", "effect" }, { "foot", "material_effects" }
        };

        /// <summary>
        /// Returns the file of a tag in the version's tags folder (appSettings key: the version
        /// followed by "TagsFolder"), the tag name's \ read as the folder separator.
        /// </summary>
        public static string GetFullTagPath(string tagName, string tagType, Map.HaloVersionEnum version)
        {
            string folder = ConfigurationManager.AppSettings[version + "TagsFolder"];
            return Path.Combine(folder, tagName.Replace('\\', Path.DirectorySeparatorChar) + "." + classNames[tagType]);
        }
    }
}
