using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Util.IO;

namespace Notifications
{
	/// <summary>
	/// Fires when a volume is mounted that was not there when the trigger was made (or since its
	/// last firing): a removable, optical or network volume, or one mounted under a volumes
	/// folder. ActiveName, ActivePath and ActiveType describe it for the web data.
	/// </summary>
	internal sealed class MountWatchCheck : RegistryBackedItemCheck
	{
		private static readonly string[] VolumeFolders = { "/Volumes/", "/media/", "/run/media/", "/mnt/" };

		private readonly HashSet<string> _known;

		public MountWatchCheck(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
			_known = new HashSet<string>(ScanVolumes().Select(v => v.RootDirectory.FullName), StringComparer.Ordinal);
		}

		/// <summary>
		/// Volume name of the volume that fired.
		/// </summary>
		public string ActiveName { get; private set; }

		/// <summary>
		/// Mount point of the volume that fired.
		/// </summary>
		public string ActivePath { get; private set; }

		/// <summary>
		/// File system of the volume that fired.
		/// </summary>
		public string ActiveType { get; private set; }

		public override string ClassName()
		{
			return "MountWatchCheck";
		}

		protected override string FindActiveItem()
		{
			DriveInfo[] volumes = ScanVolumes();
			lock (_known)
			{
				// A volume that went away may fire again when it comes back.
				_known.IntersectWith(volumes.Select(v => v.RootDirectory.FullName));

				foreach (DriveInfo volume in volumes)
				{
					string path = volume.RootDirectory.FullName;
					if (_known.Contains(path))
						continue;

					string volumeName = GetVolumeName(volume);
					if (!MayFire(volumeName))
					{
						_known.Add(path);
						continue;
					}

					ActiveName = volumeName;
					ActivePath = path;
					ActiveType = SafeFormat(volume);
					return volumeName;
				}
			}
			return null;
		}

		protected override void OnItemRecorded(string item)
		{
			lock (_known)
			{
				if (ActivePath != null)
					_known.Add(ActivePath);
			}
		}

		private static DriveInfo[] ScanVolumes()
		{
			try
			{
				return DriveInfo.GetDrives().Where(IsMountedVolume).ToArray();
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return new DriveInfo[0];
			}
		}

		private static bool IsMountedVolume(DriveInfo drive)
		{
			try
			{
				if (!drive.IsReady)
					return false;
				if (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.CDRom || drive.DriveType == DriveType.Network)
					return true;
				string path = drive.RootDirectory.FullName;
				return VolumeFolders.Any(folder => path.StartsWith(folder, StringComparison.Ordinal));
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static string GetVolumeName(DriveInfo drive)
		{
			string label = null;
			try
			{
				label = drive.VolumeLabel;
			}
			catch (Exception)
			{
			}
			// The label is not known on every system; the mount point's last part names it then.
			if (string.IsNullOrWhiteSpace(label) || label == drive.RootDirectory.FullName)
				label = Path.GetFileName(drive.RootDirectory.FullName.TrimEnd('/'));
			return label;
		}

		private static string SafeFormat(DriveInfo drive)
		{
			try
			{
				return drive.DriveFormat;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
