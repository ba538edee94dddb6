// Stands in for the game's binary tag format, which is not rebuilt: the fields of a tag are read
// from and written to plain XML (tagref, ident, short, value and block elements).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace core.TagInterface
{
    public enum BaseObjectType
    {
        TagReference,
        TagIdent,
        TagBlock,
        Short,
        Value
    }

    /// <summary>
    /// One named field of a chunk.
    /// </summary>
    public abstract class BaseObject
    {
        public string Name;

        public abstract BaseObjectType Type { get; }

        /// <summary>
        /// Returns a deep copy, so a copied chunk shares no field with its source.
        /// </summary>
        public abstract BaseObject Copy();

        public abstract XElement ToXml();

        /// <summary>
        /// Reads one field; the chunks of a block are read as the class nested in the containing
        /// layout under the block's name followed by "_Layout", where there is one.
        /// </summary>
        public static BaseObject FromXml(XElement element, Type layoutType)
        {
            string name = (string)element.Attribute("name");
            switch (element.Name.LocalName)
            {
                case "tagref": return new TagReference { Name = name, Ident = new TagIdent { Name = name, TagType = (string)element.Attribute("type"), TagName = element.Value } };
                case "ident": return new TagIdent { Name = name, TagType = (string)element.Attribute("type"), TagName = element.Value };
                case "short": return new ShortValue { Name = name, Value = short.Parse(element.Value) };
                case "block": return TagBlock.FromXml(name, element.Elements("chunk"), layoutType.GetNestedType(name + "_Layout") ?? typeof(TagBlockLayout));
            }
            // any other field keeps its text as read
            return new TextValue { Name = name, Text = element.Value };
        }
    }

    public class TagBlock : BaseObject
    {
        public List<TagBlockLayout> Chunks = new List<TagBlockLayout>();

        public override BaseObjectType Type { get { return BaseObjectType.TagBlock; } }

        public int ChunkCount { get { return Chunks.Count; } }

        public TagBlockLayout GetChunk(int index)
        {
            return Chunks[index];
        }

        /// <summary>
        /// Appends a deep copy of the chunk, numbered by its index in this block, so the block the
        /// chunk came from keeps its own.
        /// </summary>
        public void AddChunk(TagBlockLayout chunk)
        {
            TagBlockLayout copy = chunk.Copy();
            copy.Chunk_Number = Chunks.Count;
            Chunks.Add(copy);
        }

        public override BaseObject Copy()
        {
            TagBlock copy = new TagBlock { Name = Name };
            foreach (TagBlockLayout chunk in Chunks)
                copy.Chunks.Add(chunk.Copy());
            return copy;
        }

        public override XElement ToXml()
        {
            return new XElement("block", new XAttribute("name", Name), Chunks.ConvertAll(c => c.ToXml()));
        }

        public static TagBlock FromXml(string name, IEnumerable<XElement> chunks, Type chunkType)
        {
            TagBlock block = new TagBlock { Name = name };
            foreach (XElement element in chunks)
            {
                TagBlockLayout chunk = (TagBlockLayout)Activator.CreateInstance(chunkType);
                chunk.Chunk_Number = block.ChunkCount;
                foreach (XElement field in element.Elements())
                    chunk.Fields.Add(BaseObject.FromXml(field, chunkType));
                block.Chunks.Add(chunk);
            }
            return block;
        }
    }

    /// <summary>
    /// One chunk of a block: its fields in the order read. Layout classes derived from it name
    /// the fields that are used, each looked up by its name.
    /// </summary>
    public class TagBlockLayout : IEnumerable<BaseObject>
    {
        public int Chunk_Number;
        public List<BaseObject> Fields = new List<BaseObject>();

        protected T Field<T>([CallerMemberName] string name = null) where T : BaseObject
        {
            return (T)Fields.Find(f => f.Name == name);
        }

        /// <summary>
        /// Returns a deep copy of the same layout class, every field kept as read.
        /// </summary>
        public TagBlockLayout Copy()
        {
            TagBlockLayout copy = (TagBlockLayout)Activator.CreateInstance(GetType());
            copy.Chunk_Number = Chunk_Number;
            foreach (BaseObject field in Fields)
                copy.Fields.Add(field.Copy());
            return copy;
        }

        public XElement ToXml()
        {
            return new XElement("chunk", Fields.ConvertAll(f => f.ToXml()));
        }

        public IEnumerator<BaseObject> GetEnumerator()
        {
            return Fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A tag's name and group; "null" names no tag.
    /// </summary>
    public class TagIdent : BaseObject
    {
        public string TagName;
        public string TagType;

        public override BaseObjectType Type { get { return BaseObjectType.TagIdent; } }

        public override BaseObject Copy()
        {
            return new TagIdent { Name = Name, TagName = TagName, TagType = TagType };
        }

        public override XElement ToXml()
        {
            return new XElement("ident", new XAttribute("name", Name), new XAttribute("type", TagType), TagName);
        }
    }

    /// <summary>
    /// A reference to a tag, held as the ident it refers through.
    /// </summary>
    public class TagReference : BaseObject
    {
        public TagIdent Ident;

        public override BaseObjectType Type { get { return BaseObjectType.TagReference; } }

        public string TagName { get { return Ident.TagName; } }

        public string TagType { get { return Ident.TagType; } }

        public override BaseObject Copy()
        {
            return new TagReference { Name = Name, Ident = (TagIdent)Ident.Copy() };
        }

        public override XElement ToXml()
        {
            return new XElement("tagref", new XAttribute("name", Name), new XAttribute("type", TagType), TagName);
        }
    }

    public class ShortValue : BaseObject
    {
        public short Value;

        public override BaseObjectType Type { get { return BaseObjectType.Short; } }

        public override BaseObject Copy()
        {
            return new ShortValue { Name = Name, Value = Value };
        }

        public override XElement ToXml()
        {
            return new XElement("short", new XAttribute("name", Name), Value);
        }
    }

    /// <summary>
    /// Any other field (a position, a rotation, a name), kept as the text read.
    /// </summary>
    public class TextValue : BaseObject
    {
        public string Text;

        public override BaseObjectType Type { get { return BaseObjectType.Value; } }

        public override BaseObject Copy()
        {
            return new TextValue { Name = Name, Text = Text };
        }

        public override XElement ToXml()
        {
            return new XElement("value", new XAttribute("name", Name), Text);
        }
    }
}
