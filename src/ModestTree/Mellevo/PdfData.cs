/*
 * Describes a PDF as a title, an ordered list of page ids and a tree of bookmarks, each holding a
 * title, a page number and its own child bookmarks. Both types persist through SerializerSimple
 * subclasses that write the collections with WriteSet and read them back with ReadSet into fresh
 * lists, so the bookmark tree is stored as nested sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class PdfBookmark
    {
        public string Title;
        public int Page;

        public List<PdfBookmark> Children;

        public class Serializer : SerializerSimple<PdfBookmark>
        {
            public override void SerializeContents(PdfBookmark value, ISerializationWriter writer)
            {
                writer.Write("Title", value.Title);
                writer.Write("Page", value.Page);
                writer.WriteSet("Children", value.Children);
            }

            public override void DeserializeContents(PdfBookmark value, int version, ISerializationReader reader)
            {
                value.Title = reader.Read<string>("Title");
                value.Page = reader.Read<int>("Page");
                // ToList copies the read sequence, so Children is a mutable list whatever ReadSet
                // returns.
                value.Children = reader.ReadSet<PdfBookmark>("Children").ToList();
            }
        }
    }

    public class PdfData
    {
        public string Title;
        public List<Guid> Pages;
        public List<PdfBookmark> BookmarkRoots;

        public class Serializer : SerializerSimple<PdfData>
        {
            public override void SerializeContents(PdfData value, ISerializationWriter writer)
            {
                writer.Write("Title", value.Title);
                writer.WriteSet("Pages", value.Pages);
                // Stored under the key "Roots", not the field name, so DeserializeContents must
                // read that same key.
                writer.WriteSet("Roots", value.BookmarkRoots);
            }

            public override void DeserializeContents(PdfData value, int version, ISerializationReader reader)
            {
                value.Title = reader.Read<string>("Title");
                value.Pages = reader.ReadSet<Guid>("Pages").ToList();
                value.BookmarkRoots = reader.ReadSet<PdfBookmark>("Roots").ToList();
            }
        }
    }
}
