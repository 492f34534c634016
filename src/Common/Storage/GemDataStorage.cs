/*
 * Stores a GemData object as XML text in a Rhino object's attribute user dictionary under one
 * fixed key, and reads it back. IterateGems lazily walks the document's objects and yields those
 * whose stored data parses. Load returns null when there is no dictionary, no key, a non-string
 * value or XML that fails to deserialize, and only the last case writes the error to the command
 * line. One shared XmlSerializer handles both directions under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using LorleLix.Common.Diagnostics;
using Rhino;
using Rhino.DocObjects;

namespace LorleLix.Common.Storage;

internal class GemDataStorage
{
    private const string GemDataKey = "jt_gem_data";
    /// <summary>
    /// The serializer is built once for GemData and reused by every call.
    /// </summary>
    private static readonly XmlSerializer GemDataSerializer = new(typeof(GemData));
    private static readonly object SerializerLock = new();

    public static IEnumerable<(RhinoObject rhinoObject, GemData gemData)> IterateGems(RhinoDoc doc)
    {
        foreach (var rhinoObject in doc.Objects)
        {
            if (rhinoObject is not null
                && rhinoObject.Attributes is not null
                && rhinoObject.Attributes.UserDictionary is not null
                && rhinoObject.Attributes.UserDictionary.ContainsKey(GemDataKey)
            )
            {
                var loadedGemData = Load(rhinoObject);
                if (loadedGemData is not null)
                {
                    // Results come lazily, so objects are read as the caller enumerates, not when
                    // IterateGems is called.
                    yield return (rhinoObject, loadedGemData);
                }
            }
        }
    }

    public static void Save(RhinoObject gem, GemData data)
    {
        // Replaces any earlier value under the key.
        gem.Attributes.UserDictionary[GemDataKey] = EncodeXML(data);
    }

    public static GemData Load(RhinoObject gem)
    {
        if (gem?.Attributes?.UserDictionary is null)
        {
            return null;
        }

        if (gem.Attributes.UserDictionary.ContainsKey(GemDataKey)
            && gem.Attributes.UserDictionary[GemDataKey] is string xmlData
        )
        {
            try
            {
                return DecodeXML(xmlData);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Failed to load gem data: " + ex);
            }
        }

        return null;
    }

    private static string EncodeXML(GemData data)
    {
        using var writer = new StringWriter();
        lock (SerializerLock)
        {
            GemDataSerializer.Serialize(writer, data);
        }

        // The text is read after the lock is released, since only Serialize uses the shared
        // serializer.
        return writer.ToString();
    }

    private static GemData DecodeXML(string data)
    {
        using var reader = new StringReader(data);
        lock (SerializerLock)
        {
            return (GemData)GemDataSerializer.Deserialize(reader);
        }
    }
}
