/*
 * Plain holder for a three-part version number: major, minor and revision.
 */
namespace GALLANIX.DalleNix.Model
{
    public class SoftwareVersion
    {
        public uint Major { get; set; }
        public uint Minor { get; set; }
        public uint Revision { get; set; }
    }
}
