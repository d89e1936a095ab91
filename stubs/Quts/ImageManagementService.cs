// Stand-in for the types of the QUTS Image Management Service (see QutsClient.cs).
using System.Collections.Generic;

namespace ImageManagementService
{
    public enum DeviceImageMode
    {
        IMAGE_MODE_NONE,
        IMAGE_MODE_SAHARA,
        IMAGE_MODE_FIREHOSE
    }

    public class TransferImageResult
    {
        public Common.ErrorCode ErrorCode { get; set; }
        public string ErrorString { get; set; }
    }

    public class DownloadBuildOptions
    {
        public int Slot { get; set; }
        public string JsonPath { get; set; }
        public string ChainedDigestsPath { get; set; }
        public string SignedDigestsPath { get; set; }
        public List<string> RawXmlList { get; set; } = new List<string>();
        public List<string> PatchXmlList { get; set; } = new List<string>();
        public string UfsProvisioningPath { get; set; }
        public bool Erase { get; set; }
        public string FirehoseProgPath { get; set; }
        public bool SkipSahara { get; set; }
        public Common.MemoryType MemoryType { get; set; }
        public bool ReadImages { get; set; }
        public int ValidationMode { get; set; }
        public List<int> PartitionIndexList { get; set; }
        public int PreservationOption { get; set; }
        public string ReadImagesPath { get; set; }
        public bool ResetAfterDownload { get; set; }
    }
}
