/*
 * Counts HID devices whose vendor ID equals MainForm.ExpectedType by getting the HID class GUID,
 * listing device paths for it, then opening each path and reading its attributes. IsBusy is set
 * from configured values on entry and exit.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace App
{
	public partial class MainForm : Form
	{
		protected int CountMatchingDevices()
		{
			this.IsBusy = (ConfigReader.GetInt(3892) != 0);
			DeviceInfo deviceInfo = new DeviceInfo();
			DeviceSetup deviceSetup = new DeviceSetup();
			int count = ConfigReader.GetInt(3896);
			try
			{
				Guid guid = Guid.Empty;
				string[] paths = StringArrayFactory.CreateArray(ConfigReader.GetInt(3900));
				NativeDevice.GetHidGuid(ref guid);
				// Count stays at its configured start value when no paths are found.
				bool found = deviceSetup.FindDevicePaths(guid, ref paths);
				if (found)
				{
					int index = ConfigReader.GetInt(3904);
					// The body runs before the bound check, so the configured start index must lie
					// inside paths.
					do
					{
						if (paths[index] != null)
						{
							SafeFileHandle safeFileHandle = NativeDevice.CreateFile(paths[index], (uint)ConfigReader.GetInt(3908), ConfigReader.GetInt(3912), IntPtr.Zero, ConfigReader.GetInt(3916), ConfigReader.GetInt(3920), IntPtr.Zero);
							if (!safeFileHandle.IsInvalid)
							{
								// Size is set to the marshalled structure size before
								// GetAttributes fills it.
								deviceInfo.Attributes.Size = Marshal.SizeOf(deviceInfo.Attributes);
								bool gotAttributes = NativeDevice.GetAttributes(safeFileHandle, ref deviceInfo.Attributes);
								if (gotAttributes && deviceInfo.Attributes.VendorId == MainForm.ExpectedType)
								{
									count += ConfigReader.GetInt(3924);
								}
							}
							safeFileHandle.Close();
						}
						index += ConfigReader.GetInt(3928);
					}
					while (index < (int)StringArrayLength.GetLength(paths));
				}
			}
			catch
			{
			}
			// Also reached after an exception, since the empty catch swallows it, so the partial
			// count is returned.
			this.IsBusy = (ConfigReader.GetInt(3932) != 0);
			return count;
		}
	}
}
