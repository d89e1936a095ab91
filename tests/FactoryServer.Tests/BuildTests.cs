using System.IO;
using Common;
using FactoryService;
using Newtonsoft.Json.Linq;
using Talvavan.FactoryServer;
using Xunit;

namespace FactoryServer.Tests
{
    public class BuildTests
    {
        private const string RawProgram = "<data><program filename=\"\" label=\"PrimaryGPT\" physical_partition_number=\"0\"/>"
            + "<program filename=\"boot.img\" label=\"boot\" physical_partition_number=\"0\"/>"
            + "<program filename=\"system.img\" label=\"system\" physical_partition_number=\"1\"/></data>";

        /// <summary>
        /// A flat build: device programmer, rawprogram0.xml, patch0.xml and the two images they program.
        /// </summary>
        private static string FlatBuild(string folder = null)
        {
            folder = folder ?? TestPhones.NewFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "prog_firehose_ddr.elf"), "programmer");
            File.WriteAllText(Path.Combine(folder, "rawprogram0.xml"), RawProgram);
            File.WriteAllText(Path.Combine(folder, "patch0.xml"), "<patches/>");
            File.WriteAllText(Path.Combine(folder, "boot.img"), "boot image");
            File.WriteAllText(Path.Combine(folder, "system.img"), "system image");
            return folder;
        }

        private static string MetaBuild()
        {
            string folder = TestPhones.NewFolder();
            FlatBuild(Path.Combine(folder, "common", "ufs"));
            File.WriteAllText(Path.Combine(folder, "contents.xml"), "<contents><product_info><build_id>Meta.1.0-" + Path.GetFileName(folder) + "</build_id></product_info>"
                + "<device_programmer storage_type=\"ufs\" flavor=\"asic\">common/ufs/prog_firehose_ddr.elf</device_programmer>"
                + "<partition_file storage_type=\"ufs\">common/ufs/rawprogram0.xml</partition_file>"
                + "<partition_patch_file storage_type=\"ufs\">common/ufs/patch0.xml</partition_patch_file></contents>");
            return folder;
        }

        private static string Partition(long phone, string label)
        {
            string file = Path.Combine(TestPhones.PhoneFolder(phone), "partitions", label);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        [Fact]
        public void DownloadBuildProgramsAFlatBuildAsItsOptionsSay()
        {
            long phone = TestPhones.NewPhone();
            FactoryServerHandler handler = TestPhones.Initialized(phone);
            string build = FlatBuild();
            Assert.Equal(ErrorCode.SUCCESS, handler.downloadBuild(new DownloadBuildOptions { BuildPath = build, ProductFlavour = string.Empty }).ErrorCode);
            Assert.Equal("boot image", Partition(phone, "boot"));
            Assert.Equal("system image", Partition(phone, "system"));

            string readBack = TestPhones.NewFolder();
            File.WriteAllText(Path.Combine(build, "system.img"), "new system image");
            var options = new DownloadBuildOptions
            {
                BuildPath = build, ProductFlavour = string.Empty, DeviceProgrammer = "prog_firehose_ddr.elf", RawXmls = "rawprogram0.xml", PatchXmls = "patch0.xml",
                ErasePartition = true, PartitionIndexList = new System.Collections.Generic.List<int> { 1 }, ReadImages = true, ReadImagePath = readBack, ResetDevice = true
            };
            Assert.Equal(ErrorCode.SUCCESS, handler.downloadBuild(options).ErrorCode);
            Assert.Null(Partition(phone, "boot"));
            Assert.Equal("new system image", File.ReadAllText(Path.Combine(readBack, "system")));

            var rawXmlsOnly = new DownloadBuildOptions { BuildPath = build, ProductFlavour = string.Empty, RawXmls = "rawprogram0.xml" };
            Assert.Equal(ErrorCode.SUCCESS, handler.downloadBuild(rawXmlsOnly).ErrorCode);
            Assert.Equal("boot image", Partition(phone, "boot"));
        }

        [Fact]
        public void DownloadBuildFailsBeforeInitializeServiceOrOnAMissingBuildImageOrHeldServiceLock()
        {
            string build = FlatBuild();
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");
            Assert.Equal(ErrorCode.SERVICE_NOT_INITIALIZED, handler.downloadBuild(new DownloadBuildOptions { BuildPath = build }).ErrorCode);
            Assert.Equal(ErrorCode.NO_ERROR, handler.initializeService().ErrorCode);
            File.Delete(Path.Combine(build, "boot.img"));

            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.downloadBuild(new DownloadBuildOptions { BuildPath = build + "-missing", ProductFlavour = string.Empty }).ErrorCode);
            ErrorType missingImage = handler.downloadBuild(new DownloadBuildOptions { BuildPath = build, ProductFlavour = string.Empty });
            Assert.Equal(ErrorCode.GENERAL_FAILURE, missingImage.ErrorCode);
            Assert.Contains("boot.img not exists", missingImage.ErrorString);

            long held = TestPhones.NewPhone(state => state["ServiceLocks"] = new JArray("Image Management Service"));
            ErrorType locked = TestPhones.Initialized(held).downloadBuild(new DownloadBuildOptions { BuildPath = FlatBuild(), ProductFlavour = string.Empty });
            Assert.Contains("held already", locked.ErrorString);
        }

        [Fact]
        public void DownloadBuildProgramsAMetabuildFlattenedOrFromItsImages()
        {
            long phone = TestPhones.NewPhone();
            FactoryServerHandler handler = TestPhones.Initialized(phone);
            var options = new DownloadBuildOptions { BuildPath = MetaBuild(), MemoryType = MemoryType.MEMORY_UFS, ProductFlavour = "ASIC" };
            Assert.Equal(ErrorCode.SUCCESS, handler.downloadBuild(options).ErrorCode);
            Assert.Equal("system image", Partition(phone, "system"));

            long metaImagesPhone = TestPhones.NewPhone();
            var metaImages = new DownloadBuildOptions { BuildPath = options.BuildPath, MemoryType = MemoryType.MEMORY_UFS, UseMetaImages = true, ProductFlavour = null };
            Assert.Equal(ErrorCode.SUCCESS, TestPhones.Initialized(metaImagesPhone).downloadBuild(metaImages).ErrorCode);
            Assert.Equal("boot image", Partition(metaImagesPhone, "boot"));
        }

        [Fact]
        public void DownloadBuildRebootsIntoSaharaAndTransfersEveryImage()
        {
            long phone = TestPhones.NewPhone(state => state["Mode"] = "MODE_QDL");
            FactoryServerHandler handler = TestPhones.Initialized(phone);
            string build = TestPhones.NewFolder();
            string efs = Path.Combine(build, "efs");
            File.WriteAllText(Path.Combine(build, "sbl1.mbn"), "sbl1");
            File.WriteAllText(Path.Combine(build, "sahara.xml"), "<sahara_config><images><image image_id=\"21\" image_path=\"sbl1.mbn\"/></images></sahara_config>");

            Assert.Equal(ErrorCode.SUCCESS, handler.downloadBuild(new DownloadBuildOptions { BuildPath = Path.Combine(build, "sahara.xml"), RemoteEfsPath = efs }).ErrorCode);
            Assert.Equal("sbl1", Partition(phone, Path.Combine("sahara", "sbl1.mbn")));
            Assert.True(Directory.Exists(efs));

            FactoryServerHandler missing = TestPhones.NewInitializedPhone(state => state["Mode"] = "MODE_QDL");
            File.Delete(Path.Combine(build, "sbl1.mbn"));
            Assert.Equal(ErrorCode.GENERAL_FAILURE, missing.downloadBuild(new DownloadBuildOptions { BuildPath = Path.Combine(build, "sahara.xml") }).ErrorCode);
        }

        [Fact]
        public void BuildInfoListsTheFilesOfAFlatBuildAndAMetabuild()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");
            string flat = FlatBuild();
            BuildResponse flatInfo = handler.buildInfo(new DownloadBuildOptions { BuildPath = flat });
            Assert.Equal(Path.Combine(flat, "prog_firehose_ddr.elf"), flatInfo.DeviceProgrammer);
            Assert.Equal(Path.Combine(flat, "patch0.xml"), flatInfo.PatchXmls);

            string meta = MetaBuild();
            BuildResponse metaInfo = handler.buildInfo(new DownloadBuildOptions { BuildPath = Path.Combine(meta, "contents.xml"), MemoryType = MemoryType.MEMORY_UFS, ProductFlavour = "asic" });
            Assert.Equal(ErrorCode.SUCCESS, metaInfo.ErrorType.ErrorCode);
            Assert.Equal(Path.Combine(meta, "common", "ufs", "rawprogram0.xml"), metaInfo.RawXmls);
            Assert.Equal(Path.Combine(meta, "common", "ufs", "prog_firehose_ddr.elf"), metaInfo.DeviceProgrammer);
            metaInfo = handler.buildInfo(new DownloadBuildOptions { BuildPath = Path.Combine(meta, "contents.xml"), MemoryType = MemoryType.MEMORY_UFS, ProductFlavour = null });
            Assert.Equal(ErrorCode.SUCCESS, metaInfo.ErrorType.ErrorCode);
        }

        [Fact]
        public void FlattenMetaBuildCopiesTheBuildToTheOutputOrTheFlatBuildsFolder()
        {
            FactoryServerHandler handler = new FactoryServerHandler(TestPhones.NewPhone(), "FactoryService");
            string meta = MetaBuild();
            string output = TestPhones.NewFolder();

            FlattenResponse flat = handler.flattenMetaBuild(new DownloadBuildOptions { BuildPath = meta, MemoryType = MemoryType.MEMORY_UFS }, output);
            Assert.Equal(Path.Combine(output, "prog_firehose_ddr.elf"), flat.DeviceProgrammer);
            Assert.Equal("system image", File.ReadAllText(Path.Combine(output, "system.img")));

            FlattenResponse local = handler.flattenMetaBuild(new DownloadBuildOptions { BuildPath = meta, MemoryType = MemoryType.MEMORY_UFS }, string.Empty);
            Assert.Equal(Path.Combine(Talvavan.CommonUtils.Constants.localFlatBuildsFolderLinux, "META.1.0-" + Path.GetFileName(meta).ToUpper(), "UFS", "FIREHOSE"), local.FlatBuild);
            Assert.Equal(ErrorCode.GENERAL_FAILURE, handler.flattenMetaBuild(new DownloadBuildOptions { BuildPath = FlatBuild() }, output).ErrorType.ErrorCode);
        }

        [Fact]
        public void VipDigestsValidateTheDownloadOfTheImagesTheyWereMadeOf()
        {
            FactoryServerHandler handler = TestPhones.NewInitializedPhone();
            string build = FlatBuild();
            Assert.Equal(ErrorCode.SUCCESS, handler.createDigestForVipDownload(new DownloadBuildOptions { BuildPath = build }, build).ErrorCode);
            Assert.Equal(64, new FileInfo(Path.Combine(build, "ChainedTableOfDigests.bin")).Length);
            Assert.Equal(32, new FileInfo(Path.Combine(build, "DigestsToSign.bin")).Length);

            var options = new DownloadBuildOptions { BuildPath = build, ProductFlavour = string.Empty, ValidationMode = 1, ChainedDigestPath = "ChainedTableOfDigests.bin" };
            Assert.Equal(ErrorCode.SUCCESS, handler.downloadBuild(options).ErrorCode);
            File.WriteAllText(Path.Combine(build, "boot.img"), "changed boot image");
            Assert.Contains("VIP validation failed", handler.downloadBuild(options).ErrorString);
        }
    }
}
