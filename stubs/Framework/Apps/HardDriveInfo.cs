// Replacement for the maker's library (Util, HardDriveInfo): facts about this machine's disks, over
// System.IO.DriveInfo (mounted file systems with a size). GetHardDriveInformationJsonString gives a JSON
// array (DataContractJsonSerializer) of objects {"Name", "Format", "Label", "TotalSize", "FreeSpace",
// "Removable", "Ejectable"} for the disks the filter keeps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Util
{
    [DataContract]
    public class HardDriveInfo
    {
        [DataMember(Name = "Name", Order = 0)]
        public string Name { get; private set; }

        [DataMember(Name = "Format", Order = 1)]
        public string Format { get; private set; }

        [DataMember(Name = "Label", Order = 2)]
        public string Label { get; private set; }

        [DataMember(Name = "TotalSize", Order = 3)]
        public long TotalSize { get; private set; }

        [DataMember(Name = "FreeSpace", Order = 4)]
        public long FreeSpace { get; private set; }

        [DataMember(Name = "Removable", Order = 5)]
        public bool Removable { get; private set; }

        [DataMember(Name = "Ejectable", Order = 6)]
        public bool Ejectable { get; private set; }

        public static HardDriveInfo[] GetHardDrives()
        {
            var result = new List<HardDriveInfo>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || drive.TotalSize <= 0)
                    {
                        continue;
                    }
                    if (drive.DriveType == DriveType.Ram || drive.DriveType == DriveType.Unknown)
                    {
                        continue;
                    }
                    result.Add(new HardDriveInfo
                    {
                        Name = drive.Name,
                        Format = drive.DriveFormat,
                        Label = drive.VolumeLabel,
                        TotalSize = drive.TotalSize,
                        FreeSpace = drive.AvailableFreeSpace,
                        Removable = drive.DriveType == DriveType.Removable,
                        Ejectable = drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.CDRom
                    });
                }
                catch (Exception)
                {
                    // A mount that can't be read is left out.
                }
            }
            return result.ToArray();
        }

        public static string GetHardDriveInformationJsonString(Func<HardDriveInfo, bool> filter)
        {
            var drives = GetHardDrives();
            if (filter != null)
            {
                drives = drives.Where(filter).ToArray();
            }
            var serializer = new DataContractJsonSerializer(typeof(HardDriveInfo[]));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, drives);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
