/*
 * Holds a four-part firmware version and orders two versions field by field, with the caller
 * choosing whether build and revision take part. The equality and ordering helpers all go through
 * the one private Compare, and GetPartialString prints only the first three fields.
 */
namespace Lens_Driver_Firmware_Flash_Utility.Dto
{
    /// <summary>
    /// A firmware version major.minor.build.revision as the board reports it.
    /// </summary>
    public class FirmwareVersion
    {
        public int major;
        public int minor;
        public int build;
        public int revision;

        public FirmwareVersion(int major, int minor, int build, int revision)
        {
            this.major = major;
            this.minor = minor;
            this.build = build;
            this.revision = revision;
        }

        public bool IsEqual(FirmwareVersion other, bool compareBuild, bool compareRevision)
        {
            return Compare(other, compareBuild, compareRevision) == 0;
        }

        public bool IsNewer(FirmwareVersion other, bool compareBuild, bool compareRevision)
        {
            return Compare(other, compareBuild, compareRevision) > 0;
        }

        public bool IsOlderOrEqual(FirmwareVersion other, bool compareBuild, bool compareRevision)
        {
            return Compare(other, compareBuild, compareRevision) <= 0;
        }

        public int CompareTo(FirmwareVersion other)
        {
            return Compare(other, true, true);
        }

        public string GetPartialString()
        {
            // Revision is left out, so 1.9.1669.0 prints as 1.9.1669.
            return major + "." + minor + "." + build;
        }

        /// <summary>
        /// Compares major, then minor, then build and revision only where asked for.
        /// </summary>
        private int Compare(FirmwareVersion other, bool compareBuild, bool compareRevision)
        {
            // A null other throws NullReferenceException at this first field access.
            if (major != other.major) return major.CompareTo(other.major);
            if (minor != other.minor) return minor.CompareTo(other.minor);
            if (compareBuild && build != other.build) return build.CompareTo(other.build);
            if (compareRevision) return revision.CompareTo(other.revision);
            return 0;
        }
    }
}
