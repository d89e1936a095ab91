using System.Collections.Generic;

namespace Talvavan.CommonUtils.MetaBuild
{
    public class PartitionBinFile
    {
        public string Label { get; set; }
        public int PhysicalPartitionNumber { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }

    /// <summary>
    /// The partition images of a metabuild for one storage type and flavor.
    /// </summary>
    public class PartitionImages
    {
        public string DeviceProgrammer { get; set; }
        public List<string> PartitionFiles { get; set; } = new List<string>();
        public List<string> PatchFiles { get; set; } = new List<string>();
        public List<PartitionBinFile> PartitionBinFiles { get; set; } = new List<PartitionBinFile>();
    }
}
