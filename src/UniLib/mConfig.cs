/*
 * XML helpers built on XmlSerializer. XmlRead and XmlWrite load and save a config object, logging
 * any exception and returning default or false instead of throwing. Clone makes a deep copy
 * through a memory round trip. GetVersion formats an assembly's version.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using UniLib.Logger;

namespace UniLib.Common
{
    /// <summary>
    /// 配置文件的读写（XML），以及深拷贝和程序集版本。
    /// </summary>
    public static class mConfig
    {
        /// <summary>
        /// Returns null (default) when the file is missing or cannot be read.
        /// </summary>
        public static T XmlRead<T>(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return default;
                }
                using (FileStream stream = File.OpenRead(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception er)
            {
                Log.Error(er);
            }
            return default;
        }
        public static bool XmlWrite<T>(string path, T obj)
        {
            try
            {
                // File.Create replaces the contents of an existing file.
                using (FileStream stream = File.Create(path))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, obj);
                }
                return true;
            }
            catch (Exception er)
            {
                Log.Error(er);
            }
            return false;
        }
        /// <summary>
        /// 深拷贝：经 XML 序列化再读回。
        /// </summary>
        public static T Clone<T>(T obj)
        {
            // Unlike the read and write helpers, Clone does not catch exceptions. It copies only
            // what XmlSerializer handles: public read/write members of types that have a
            // parameterless constructor.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, obj);
                // Rewinds so that Deserialize starts at the beginning of what was just written.
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }
        public static string GetVersion(Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }
    }
}
