// Stands in for the game's map builder, which is not rebuilt: the map's plain XML file is
// rewritten with the tags handed to it.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace core.Builder
{
    public class Builder
    {
        private Map map;

        public Builder(Map map)
        {
            this.map = map;
        }

        /// <summary>
        /// Writes each meta over the map's tag of the same name and type, in its place, when
        /// overwrite is set, or appends it when the map has none; every other tag stays as it was.
        /// </summary>
        public void Build(List<MetaInterface> metas, bool overwrite)
        {
            XElement root = map.Document.Root;
            foreach (MetaInterface meta in metas)
            {
                XElement tag = root.Elements("tag").FirstOrDefault(t => (string)t.Attribute("name") == meta.TagName && (string)t.Attribute("type") == meta.TagType);
                if (tag == null)
                    root.Add(meta.ToXml());
                else if (overwrite)
                    tag.ReplaceWith(meta.ToXml());
            }
            map.Document.Save(map.FileName);
        }
    }
}
