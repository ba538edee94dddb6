// Stands in for the game's binary map format, which is not rebuilt: a map is a plain XML file,
// <map> holding its <tag> elements in index order.
using System.Linq;
using System.Xml.Linq;

namespace core
{
    /// <summary>
    /// The open map, read whole from its file.
    /// </summary>
    public class Map
    {
        public enum HaloVersionEnum
        {
            MCC
        }

        public string FileName;
        public XDocument Document;

        public Map(string fileName)
        {
            FileName = fileName;
            Document = XDocument.Load(fileName);
        }
    }

    /// <summary>
    /// The tag at an index of the map.
    /// </summary>
    public class Meta
    {
        public MetaInterface Interface;

        public Meta(int index, ref Map map)
        {
            Interface = new MetaInterface(map.Document.Root.Elements("tag").ElementAt(index));
        }
    }
}
