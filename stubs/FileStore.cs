// Stand-in for the platform's database behind the item and settings repositories: one XML file
// a row (XmlSerializer), in a folder a type, under the folder of the app setting StorePath.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Stubs
{
    public static class FileStore
    {
        #region Public Methods

        /// <summary>
        /// The row with that id, or null.
        /// </summary>
        public static T Load<T>(long id) where T : class
        {
            var file = Path.Combine(Folder<T>(), id + ".xml");
            return File.Exists(file) ? Read<T>(file) : null;
        }

        /// <summary>
        /// Every row of the type, by ascending id.
        /// </summary>
        public static List<T> All<T>()
        {
            return Ids<T>().Select(id => Read<T>(Path.Combine(Folder<T>(), id + ".xml"))).ToList();
        }

        public static void Save<T>(T row, long id)
        {
            Directory.CreateDirectory(Folder<T>());
            using (var stream = File.Create(Path.Combine(Folder<T>(), id + ".xml")))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, row);
            }
        }

        /// <summary>
        /// The next free id of the type.
        /// </summary>
        public static long NextId<T>()
        {
            return Ids<T>().DefaultIfEmpty(0).Max() + 1;
        }

        #endregion

        #region Private Methods

        private static string Folder<T>()
        {
            return Path.Combine(ConfigurationManager.AppSettings["StorePath"], typeof(T).Name);
        }

        private static IEnumerable<long> Ids<T>()
        {
            if (!Directory.Exists(Folder<T>()))
            {
                return Enumerable.Empty<long>();
            }
            return Directory.GetFiles(Folder<T>(), "*.xml").Select(file => long.Parse(Path.GetFileNameWithoutExtension(file))).OrderBy(id => id);
        }

        private static T Read<T>(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        #endregion
    }
}
