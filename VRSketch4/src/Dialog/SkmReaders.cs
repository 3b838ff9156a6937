using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// The material files (.skm) in the folders the host names when the textures are complete,
    /// their subfolders included, when those folders are on this machine.
    /// </summary>
    public static class LocalFilesSkmReader
    {
        static readonly List<string> files = new List<string>();

        internal static IReadOnlyList<string> Files => files;

        public static void Initialize(string[] skm_directories)
        {
            files.Clear();
            foreach (var dir in skm_directories ?? new string[0])
                if (Directory.Exists(dir))
                {
                    var found = Directory.GetFiles(dir, "*.skm", SearchOption.AllDirectories);
                    Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                    files.AddRange(found);
                }
        }
    }


    /// <summary>
    /// The material files the host sends itself ("skm_loaded": the file's name, and its bytes as
    /// the raw data), for when its folders are not on this machine.
    /// </summary>
    public static class RemoteSkmReader
    {
        static readonly SortedDictionary<string, byte[]> received = new SortedDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        internal static IEnumerable<KeyValuePair<string, byte[]>> Received => received;

        public static void Initialize()
        {
            received.Clear();
        }

        public static void CommandSkmLoaded(QCommand command)
        {
            if (string.IsNullOrEmpty(command.name) || command._rawdata == null)
                return;
            received[command.name] = command._rawdata;
            MaterialSkmContent.ClearCache();
        }
    }


    /// <summary>
    /// What the library shows of a material file: a zip whose document.xml holds a "material"
    /// element (colorRed, colorGreen, colorBlue from 0 to 255, hasTexture, and the opacity 'trans'
    /// when useTrans is 1), and whose doc_thumbnail.png is its picture.
    /// </summary>
    internal class SkmFile
    {
        public Color color = Color.white;
        public bool has_texture;
        public byte[] thumbnail_png;

        /// <summary>
        /// Null if 'data' is not a material file.
        /// </summary>
        public static SkmFile Read(byte[] data)
        {
            try
            {
                using (var zip = new ZipFile(new MemoryStream(data)))
                {
                    var doc_entry = zip.GetEntry("document.xml");
                    if (doc_entry == null)
                        return null;
                    var doc = new XmlDocument();
                    using (var stream = zip.GetInputStream(doc_entry))
                        doc.Load(stream);
                    XmlElement mat = null;
                    foreach (XmlElement e in doc.GetElementsByTagName("*"))
                        if (e.LocalName == "material")
                        {
                            mat = e;
                            break;
                        }
                    if (mat == null)
                        return null;

                    var skm = new SkmFile();
                    float Attr(string name, float default_value) =>
                        float.TryParse(mat.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : default_value;
                    skm.color = new Color(Attr("colorRed", 255) / 255f, Attr("colorGreen", 255) / 255f, Attr("colorBlue", 255) / 255f,
                                          mat.GetAttribute("useTrans") == "1" ? Attr("trans", 1) : 1f);
                    skm.has_texture = mat.GetAttribute("hasTexture") == "1";

                    var thumb = zip.GetEntry("doc_thumbnail.png");
                    if (thumb != null)
                        using (var stream = zip.GetInputStream(thumb))
                        using (var copy = new MemoryStream())
                        {
                            stream.CopyTo(copy);
                            skm.thumbnail_png = copy.ToArray();
                        }
                    return skm;
                }
            }
            catch (Exception e) when (e is ZipException || e is XmlException || e is IOException)
            {
                return null;
            }
        }
    }
}
