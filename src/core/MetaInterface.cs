// Stands in for the game's binary tag format, which is not rebuilt: a tag is read from and
// written to plain XML, <tag name="..." type="..."> holding its header chunk.
using System;
using System.Xml.Linq;
using core.TagInterface;

namespace core
{
    /// <summary>
    /// A tag: its name, its group and its header block, whose chunk 0 is the tag's top layout.
    /// </summary>
    public class MetaInterface
    {
        public string TagName;
        public string TagType;
        public TagBlock Header;

        public MetaInterface(XElement tag)
        {
            TagName = (string)tag.Attribute("name");
            TagType = (string)tag.Attribute("type");
            // the top chunk of a tag of group X is core.H2.X where that class exists
            Header = TagBlock.FromXml(null, tag.Elements("chunk"), Type.GetType("core.H2." + TagType) ?? typeof(TagBlockLayout));
        }

        public XElement ToXml()
        {
            return new XElement("tag", new XAttribute("name", TagName), new XAttribute("type", TagType), Header.Chunks.ConvertAll(c => c.ToXml()));
        }
    }

    /// <summary>
    /// A tag read from its own file.
    /// </summary>
    public class DecompiledTagInterface : MetaInterface
    {
        public DecompiledTagInterface(string path, Map.HaloVersionEnum version, bool b)
            : base(XElement.Load(path))
        {
        }
    }
}
