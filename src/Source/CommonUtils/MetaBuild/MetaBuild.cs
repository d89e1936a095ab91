using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Talvavan.CommonUtils.MetaBuild
{
    /// <summary>
    /// Reads a metabuild's contents.xml: product_info/build_id, and device_programmer, partition_file (rawprogram XML)
    /// and partition_patch_file (patch XML) elements whose paths are relative to the metabuild folder; their
    /// storage_type and flavor attributes, where present, say which storage types and flavors they serve.
    /// </summary>
    public class MetaBuild
    {
        public const string ContentsFileName = "contents.xml";

        private XDocument contents;

        public string MetaBuildPath { get; private set; }
        public string MetaBuildId { get; private set; }
        public List<string> StorageTypes { get; private set; } = new List<string>();

        public MetaBuild(string metaBuildPath)
        {
            MetaBuildPath = File.Exists(metaBuildPath) ? Path.GetDirectoryName(metaBuildPath) : metaBuildPath;
        }

        public void ReadMeta(BuildDownloadType buildDownloadType)
        {
            contents = XDocument.Load(Path.Combine(MetaBuildPath, ContentsFileName));
            MetaBuildId = (string)contents.Descendants("build_id").FirstOrDefault() ?? new DirectoryInfo(MetaBuildPath).Name;
            StorageTypes = contents.Descendants().Select(e => (string)e.Attribute("storage_type")).Where(s => s != null).Select(s => s.ToLower()).Distinct().ToList();
        }

        private List<FileInfo> GetFiles(string elementName, string storageType, string flavor)
        {
            return contents.Descendants(elementName)
                .Where(e => Matches(e, "storage_type", storageType) && Matches(e, "flavor", flavor))
                .Select(e => new FileInfo(Path.Combine(MetaBuildPath, e.Value.Trim())))
                .ToList();
        }

        private static bool Matches(XElement element, string attributeName, string value)
        {
            string attribute = (string)element.Attribute(attributeName);
            return string.IsNullOrEmpty(value) || attribute == null || attribute.ToLower() == value.ToLower();
        }

        public string GetDeviceProgrammerFile(string storageType, string flavor)
        {
            return GetFiles("device_programmer", storageType, flavor).Select(f => f.FullName).FirstOrDefault() ?? string.Empty;
        }

        public List<FileInfo> GetRawProgramsFiles(string storageType, string flavor)
        {
            return GetFiles("partition_file", storageType, flavor);
        }

        public List<FileInfo> GetPatchProgramsFiles(string storageType, string flavor)
        {
            return GetFiles("partition_patch_file", storageType, flavor);
        }

        /// <summary>
        /// The files that the rawprogram XMLs program, with their partition labels; file names are relative to the XML.
        /// </summary>
        public static List<PartitionBinFile> GetProgrammedFiles(IEnumerable<string> rawProgramFiles)
        {
            return rawProgramFiles.SelectMany(raw => XDocument.Load(raw).Descendants("program")
                .Where(p => !string.IsNullOrEmpty((string)p.Attribute("filename")))
                .Select(p => new PartitionBinFile
                {
                    Label = (string)p.Attribute("label"),
                    PhysicalPartitionNumber = (int?)p.Attribute("physical_partition_number") ?? 0,
                    FileName = (string)p.Attribute("filename"),
                    FilePath = Path.Combine(Path.GetDirectoryName(raw), (string)p.Attribute("filename"))
                })).ToList();
        }

        public PartitionImages GetPartitionImages(string storageType, string flavor)
        {
            PartitionImages partitionImages = new PartitionImages
            {
                DeviceProgrammer = GetDeviceProgrammerFile(storageType, flavor),
                PartitionFiles = GetRawProgramsFiles(storageType, flavor).Select(f => f.FullName).ToList(),
                PatchFiles = GetPatchProgramsFiles(storageType, flavor).Select(f => f.FullName).ToList()
            };
            partitionImages.PartitionBinFiles = GetProgrammedFiles(partitionImages.PartitionFiles);
            return partitionImages;
        }
    }
}
