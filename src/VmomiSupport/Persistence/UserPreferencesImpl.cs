/*
 * Keeps user preferences as an in-memory dictionary of keys to plain values, loaded once from one
 * named entry of a string repository and rewritten to it whole after every change. Each value is
 * binary-serialized and stored as BinHex text inside a preference element whose key attribute
 * names it, all under one preferences root element. The indexer setter drives the write path: it
 * updates the dictionary, serializes it back to the repository, then notifies change listeners
 * with the changed key. Reading goes through a binder that admits only primitive-like types and
 * arrays of them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using VirtualInfrastructure.Utils;

namespace VmomiSupport.Persistence
{
    class UserPreferencesImpl : UserPreferences
    {
        const string USER_PREFERENCES_RESOURCE_ID = "USERPREFERENCE_RESOURCE_ID";
        const string PREFERENCE_NODE_NAME = "preference";
        const string PREFERENCES_NODE_NAME = "preferences";
        const string KEY_ATTRIBUTE_NAME = "key";
        const string XML_DOCUMENT_HEARDER = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

        #region UserPreferences Members
        private UserPreferencesChangeListeners _changeListeners;
        public object this[string key] {
            get {                
                // A missing key reads as null, the same as a key removed by assigning null.
                if (_cache.ContainsKey(key))
                    return _cache[key];
                return null;
            }
            set {
                if (key == null)                
                    throw new System.ArgumentException(KEY_ATTRIBUTE_NAME);                

                // Assigning null removes the key; assigning null to an absent key, or the object
                // already cached for it, returns without saving or notifying.
                if (value == null && _cache.ContainsKey(key))
                {
                    _cache.Remove(key);
                }
                else if (value != null && (!_cache.ContainsKey(key) || _cache[key] != value))
                {
                    _cache[key] = value;
                }
                else
                {
                    return;
                }

                // Saving happens before listeners run, so a listener reading the repository
                // already sees the new state.
                SaveCache();
                if(_changeListeners != null)
                    _changeListeners(this, key);
            }
        }

        public UserPreferences PreferencesForSubContext(string subContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public event UserPreferencesChangeListeners ChangeListeners
        {
            // Synchronized locks the instance, so concurrent subscribe and unsubscribe calls
            // cannot lose a delegate.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _changeListeners += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _changeListeners -= value;
            }
        }
        #endregion

        Dictionary<string, object> _cache;
        private NamedStringRepository _repository;

        internal UserPreferencesImpl(NamedStringRepository repository)
        {
            _repository = repository;
            // A repository entry that fails to parse or deserialize throws out of the constructor.
            LoadCache();
        }

        private void LoadCache()
        {
            _cache = new Dictionary<string, object>();

            // A null or empty entry leaves the fresh empty dictionary in place.
            string prefsXml = _repository[USER_PREFERENCES_RESOURCE_ID];
            if (!string.IsNullOrEmpty(prefsXml))
                _cache = FromXml(prefsXml);
        }

        private void SaveCache()
        {
            _repository[USER_PREFERENCES_RESOURCE_ID] = ToXml(_cache);
        }

        private static Dictionary<string,object> FromXml(string inputXml)
        {
            var dictionary = new Dictionary<string,object>();

            XmlTextReader reader = new XmlTextReader(new StringReader(inputXml));
            reader.XmlResolver = null;
            // MoveToContent lands on the root element and Read steps to its first child, so the
            // loop starts on the first preference element.
            reader.MoveToContent();
            reader.Read();

            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new PlainValuesBinder();
            byte[] buf = new byte[1024];

            while (reader.NodeType == XmlNodeType.Element && reader.Name == PREFERENCE_NODE_NAME)
            {
                reader.MoveToFirstAttribute();

                // An element without a key attribute is stored under the empty string.
                string key = "";
                do 
                {
                    if (reader.Name == KEY_ATTRIBUTE_NAME)
                        key = reader.Value;
                }
                while (reader.MoveToNextAttribute());

                // Read moves off the attribute into the element's text content.
                reader.Read();
                MemoryStream mstrm = new MemoryStream();
                int i = 0;
                // The shared 1024-byte buffer is drained in chunks, e.g. a 2500-byte value arrives
                // as 1024, 1024 and 452 bytes.
                while ((i = reader.ReadContentAsBinHex(buf, 0, buf.Length)) > 0)
                {
                    mstrm.Write(buf, 0, i);
                }
                mstrm.Position = 0;
                object val = bf.Deserialize(mstrm);
                // Add throws if two elements carry the same key.
                dictionary.Add(key, val);
                mstrm.Close();

                // ReadContentAsBinHex stops on the end tag, so this Read moves to the next sibling
                // or the root's end.
                reader.Read();
            }
            reader.Close();
            return dictionary;
        }

        /// <summary>
        /// Stored data is read back only as plain values (numbers, text, dates and arrays of
        /// them); any other type named in it is refused rather than created.
        /// </summary>
        private sealed class PlainValuesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The assembly name is ignored and the type is looked up only in the assembly that
                // defines object, so an unknown name yields null and is refused.
                Type type = typeof(object).Assembly.GetType(typeName);
                // Only one array level is unwrapped: int[] passes as int, while int[][] unwraps to
                // int[] and is refused.
                Type plain = (type != null && type.IsArray) ? type.GetElementType() : type;
                if (plain == null || !(plain.IsPrimitive || plain == typeof(string) || plain == typeof(decimal) ||
                    plain == typeof(DateTime) || plain == typeof(TimeSpan) || plain == typeof(Guid)))
                {
                    throw new SerializationException("A preference of type " + typeName + " is not read back");
                }
                return type;
            }
        }

        private static string ToXml(Dictionary<string, object> map)
        {
            BinaryFormatter bf = new BinaryFormatter();

            StringWriter writer = new StringWriter();
            XmlTextWriter xwriter = new XmlTextWriter(writer);
            xwriter.Indentation = 3;

            xwriter.WriteRaw(XML_DOCUMENT_HEARDER);
            xwriter.WriteStartElement(PREFERENCES_NODE_NAME);                
            foreach (string key in map.Keys)
            {
                xwriter.WriteStartElement(PREFERENCE_NODE_NAME);
                xwriter.WriteAttributeString(KEY_ATTRIBUTE_NAME, key);
                using (MemoryStream serStream = new MemoryStream())
                {
                    bf.Serialize(serStream, map[key]);
                    byte[] buf = serStream.ToArray();
                    // BinHex writes two characters per byte, so a 10-byte serialized value becomes
                    // 20 characters.
                    xwriter.WriteBinHex(buf, 0, buf.Length);
                }
                xwriter.WriteEndElement();
            }
            xwriter.WriteEndElement();

            // Closing flushes the XML writer into the StringWriter, so ToString returns the
            // complete document.
            xwriter.Close();
            return writer.ToString();
        }
    }
}
