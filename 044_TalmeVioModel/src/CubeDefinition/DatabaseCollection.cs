using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    public class DatabaseCollection : SerialisableObjectCollection<Database>
    {
        public DatabaseCollection() : base("databases")
        {
        }

        /// <summary>
        /// Creates a package (a zip file with the compressed cub files, which are used as a local cache) in memory and encodes it to a base 64 string
        /// </summary>
        /// <returns>Base64 encoded package of the compressed cube files, or null if there are none</returns>
        public string CompressCubesToString()
        {
            return CompressCubesToString(this);
        }

        /// <summary>
        /// Creates a package (a zip file with the compressed cub files, which are used as a local cache) in memory
        /// </summary>
        /// <returns>Bytes of the package of the compressed cube files, or null if there are none</returns>
        public byte[] CompressCubesToArray()
        {
            return CompressCubesToArray(this);
        }

        /// <summary>
        /// Creates a package (a zip file with the compressed cub files, which are used as a local cache) in memory and encodes it to a base 64 string
        /// </summary>
        /// <param name="dbs">Database collection containg the paths of the databases that need to be compressed</param>
        /// <returns>Base64 encoded package of the compressed cube files, or null if there are none</returns>
        public static string CompressCubesToString(DatabaseCollection dbs)
        {
            byte[] b = CompressCubesToArray(dbs);
            if(b == null)
            {
                return null;
            }
            return System.Convert.ToBase64String(b);
        }

        /// <summary>
        /// Creates a package (a zip file with the compressed cub files, which are used as a local cache) in memory
        /// </summary>
        /// <param name="dbs">Database collection containg the paths of the databases that need to be compressed</param>
        /// <returns>Bytes of the package of the compressed cube files, or null if there are none</returns>
        public static byte[] CompressCubesToArray(DatabaseCollection dbs)
        {
            List<Tuple<string, Uri>> dbNameToPartNameMap = new List<Tuple<string, Uri>>();
            foreach (var db in dbs)
            {
                string filename = db.Cube.Connection.Server.Value;
                Uri partName = PackUriHelper.CreatePartUri(new Uri(db.Cube.Guid.ToString() + ".cub", UriKind.Relative));
                dbNameToPartNameMap.Add(Tuple.Create(filename, partName));
            }

            if (dbNameToPartNameMap.Count == 0)
            {
                return null;
            }
            else
            {
                using (MemoryStream target = new MemoryStream())
                {
                    using (Package package = Package.Open(target, FileMode.Create))
                    {
                        foreach (var mappedDB in dbNameToPartNameMap)
                        {
                            PackagePart part = package.CreatePart(mappedDB.Item2, "application/cub", CompressionOption.Maximum);
                            using (FileStream fileStream = new FileStream(mappedDB.Item1, FileMode.Open, FileAccess.Read))
                            {
                                CopyStream(fileStream, part.GetStream());
                            }
                        }
                    }

                    return target.ToArray();
                }
            }
        }

        /// <summary>
        /// Decompresses a Base64 encoded package of compressed cubes into cube files
        /// </summary>
        /// <param name="s">Base64 encoded package containing the compressed cube files</param>
        /// <param name="GetNewFileName">A function that takes a cube guid and returns the new name for the cube file</param>
        /// <returns>Mapping between cubeguid and path of db created, or null if the string is empty</returns>
        public static Dictionary<Guid, string> DecompressCubes(string Folder, string s, Func<Guid, string> GetNewFileName)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            else
            {
                byte[] b = System.Convert.FromBase64String(s);
                return DecompressCubes(Folder, b, GetNewFileName);
            }
        }

        /// <summary>
        /// Decompresses a package of compressed cubes into cube files
        /// </summary>
        /// <param name="b">Bytes of the package containing the compressed cube files</param>
        /// <param name="GetNewFileName">A function that takes a cube guid and returns the new name for the cube file</param>
        /// <returns>Mapping between cubeguid and path of db created</returns>
        public static Dictionary<Guid, string> DecompressCubes(string Folder, byte[] b, Func<Guid, string> GetNewFileName)
        {
            Dictionary<Guid, string> guidToFileMap = new Dictionary<Guid, string>();
            using (MemoryStream source = new MemoryStream(b))
            {
                using (Package package = Package.Open(source, FileMode.Open))
                {
                    foreach (var part in package.GetParts())
                    {
                        string filename = part.Uri.ToString();
                        Guid cubeGuid = new Guid(System.IO.Path.GetFileNameWithoutExtension(filename));
                        string cubeName = GetNewFileName.Invoke(cubeGuid);

                        string cubcacheFilename = Path.Combine(Folder, cubeName + System.IO.Path.GetExtension(filename));
                        using (FileStream outstream = new FileStream(cubcacheFilename, FileMode.Create))
                        {
                            CopyStream(part.GetStream(), outstream);
                        }

                        guidToFileMap.Add(cubeGuid, cubcacheFilename);
                    }
                }
            }
            return guidToFileMap;
        }

        private static void CopyStream(Stream source, Stream target)
        {
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }
    }
}
