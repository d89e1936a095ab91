using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Talvavan.CommonUtils.MetaBuild
{
    public enum BuildDownloadType
    {
        Firehose,
        META_BUILD = Firehose,
        Sahara
    }

    public enum BuildType
    {
        METABUILD,
        CP_FILE = METABUILD,
        FLATBUILD,
        FLAT_BUILD = FLATBUILD
    }

    public class BuildParameter
    {
        public string Path { get; set; }
        public bool Exists { get; set; }
    }

    /// <summary>
    /// Classifies a build path: a folder holding contents.xml, or contents.xml itself, is a metabuild; a folder holding
    /// rawprogram*.xml is a flat build; an XML whose root is sahara_config is a Sahara build.
    /// </summary>
    public class BuildDownloadInfo
    {
        public BuildParameter BuildParameter { get; private set; }
        public BuildDownloadType BuildDownloadType { get; private set; }
        public BuildType BuildType { get; private set; }

        public BuildDownloadInfo(FileInfo buildFile)
        {
            string path = buildFile.FullName;
            BuildParameter = new BuildParameter { Path = path, Exists = File.Exists(path) || Directory.Exists(path) };
            BuildDownloadType = BuildDownloadType.Firehose;
            BuildType = BuildType.FLATBUILD;

            if (Directory.Exists(path))
            {
                if (File.Exists(System.IO.Path.Combine(path, MetaBuild.ContentsFileName)))
                {
                    BuildType = BuildType.METABUILD;
                }
            }
            else if (File.Exists(path))
            {
                if (buildFile.Name.Equals(MetaBuild.ContentsFileName, System.StringComparison.OrdinalIgnoreCase))
                {
                    BuildParameter.Path = buildFile.DirectoryName;
                    BuildType = BuildType.METABUILD;
                }
                else if (buildFile.Extension.ToLower() == ".xml" && XDocument.Load(path).Root.Name.LocalName == "sahara_config")
                {
                    BuildDownloadType = BuildDownloadType.Sahara;
                }
            }
        }
    }
}
