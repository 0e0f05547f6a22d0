// Stand-in for the device runtime's Microsoft.SPOT.IO namespace (NETMF): the SD card volume.
// On this machine the card is the working folder, and the device's paths \SD\<name> appear
// there as files of that name.
using System.IO;

namespace Microsoft.SPOT.IO
{
    public class VolumeInfo
    {
        public readonly string RootDirectory;

        public VolumeInfo(string volumeName)
        {
            RootDirectory = @"\" + volumeName;
        }

        public long TotalSize
        {
            get { return new DriveInfo(Directory.GetCurrentDirectory()).TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return new DriveInfo(Directory.GetCurrentDirectory()).TotalFreeSpace; }
        }
    }
}
