/*
 * Decodes a user application descriptor from a byte block: byte 0 is the interface version, byte 1
 * the application version, and bytes 2-7 an ASCII name with trailing NULs trimmed.
 */
using System.Linq;
using System.Text;
using Gallanix.Framework.Xcp.Common;

namespace GALLANIX.DalleNix.Model
{
    public class UserApplication
    {
        public bool Installed { get; set; }
        public int InterfaceVersion { get; set; }
        public int ApplicationVersion { get; set; }
        public string Name { get; set; }

        public static UserApplication FromByteArray(byte[] data,IBitConverter bitConverter)
        {
            var res = new UserApplication();
            res.InterfaceVersion = data[0];
            res.ApplicationVersion = data[1];
            res.Name = Encoding.ASCII.GetString(data.Skip(2).Take(6).ToArray()).TrimEnd('\0');
            // A block of all 0x00 or all 0xFF counts as not installed; the check spans the whole
            // array, not just the first eight bytes.
            if (data.All(d => d == 0) || data.All(d => d == 255))
            {
                res.Installed = false;
            }
            else
            {
                res.Installed = true;
            }
            return res;
        }
    }
}
