/*
 * Provides raw memory helpers and Win32 interop for the bitmap code. MemCpy is a delegate to a
 * dynamic method that runs the IL cpblk instruction; it is built once while Common's static fields
 * are initialised. memcpy, memcmp and memset are imported from msvcrt. User32 lists display
 * devices through EnumDisplayDevices and reads each device's current mode with EnumDisplaySettings
 * to build its screen rectangle. Kernel32 checks whether a DLL exports a named function.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using System.Windows.Forms;
using System.Drawing;

namespace D3DView
{
	public class Common
    {
		#region IL MemCpy
		/// <summary>
		/// The parameter order (destination, source, byte count) is the stack order that cpblk
		/// expects.
		/// </summary>
		public unsafe delegate void delegateMemCpy(void* des, void* src, int bytes);
		/// <summary>
		/// Stays null until InitMemCpy runs.
		/// </summary>
		public unsafe static delegateMemCpy MemCpy;

        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int memcpy(void* b1, void* b2, int count);

		[System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memcmp", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int memcmp(void* b1, void* b2, int count);

		[System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int memset(void* b, int value, int count);
       

		/// <summary>
		/// This instance exists only so its constructor runs during static initialisation. That
		/// assigns MemCpy before any code reads Common's static fields.
		/// </summary>
		static private RunInitMemCpy runInitMemCpy = new RunInitMemCpy();
		private class RunInitMemCpy
		{
			public RunInitMemCpy()
			{
				InitMemCpy();
			}
		}

		

		/// <summary>
		/// Returns early once MemCpy is set, so later calls keep the first delegate.
		/// </summary>
		static public void InitMemCpy()
		{
			if (MemCpy != null)
				return;
			//init memcpy in il
            DynamicMethod dMethod1 = new DynamicMethod("MemCpy", typeof(void), new Type[] { typeof(void*), typeof(void*), typeof(int) }, typeof(Common));
            ILGenerator gen = dMethod1.GetILGenerator();
            // Pushes the destination, source and count, then cpblk copies count bytes from the
            // source address to the destination address.
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldarg_1);
            gen.Emit(OpCodes.Ldarg_2);
            gen.Emit(OpCodes.Cpblk);
            gen.Emit(OpCodes.Ret);
            MemCpy = (delegateMemCpy)dMethod1.CreateDelegate(typeof(delegateMemCpy));
		}
		
		#endregion
    }

	/// <summary>
	/// The flags of DISPLAY_DEVICE.StateFlags that User32 reads.
	/// </summary>
	[Flags]
	enum DisplayDeviceStateFlags
	{
		AttachedToDesktop = 0x1,
		PrimaryDevice = 0x4
	}

	/// <summary>
	/// The Win32 DISPLAY_DEVICE structure (ANSI), 424 bytes, filled by EnumDisplayDevices.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	struct DISPLAY_DEVICE
	{
		/// <summary>
		/// EnumDisplayDevices reads cb as the structure size, so it is set before every call.
		/// </summary>
		public int cb;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string DeviceName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceString;
		public DisplayDeviceStateFlags StateFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceKey;
	}

	/// <summary>
	/// The Win32 DEVMODE structure (ANSI), 156 bytes, filled by EnumDisplaySettings. Only the
	/// display fields that User32 reads are declared, each at its Win32 offset.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 156)]
	struct DEVMODE
	{
		[FieldOffset(44)] public int dmPositionX;
		[FieldOffset(48)] public int dmPositionY;
		[FieldOffset(108)] public int dmPelsWidth;
		[FieldOffset(112)] public int dmPelsHeight;
	}

	public class User32
	{
		/// <summary>
		/// rect holds the display's position and resolution in its current mode.
		/// </summary>
		public class DisplayDevice
		{
			public string name;
			public Rectangle rect;
			public bool primary;
			public bool attached;
		}

		/// <summary>
		/// ENUM_CURRENT_SETTINGS asks for the active mode rather than the mode stored in the
		/// registry.
		/// </summary>
		const int ENUM_CURRENT_SETTINGS = -1;
		const int ENUM_REGISTRY_SETTINGS = -2;
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

		/// <summary>
		/// Lists only the devices attached to the desktop.
		/// </summary>
		public static List<DisplayDevice> GetDisplayDevices()
		{
			return GetDisplayDevices(true);
		}

		public static List<DisplayDevice> GetDisplayDevices(bool getOnlyAttached)
		{
			List<DisplayDevice> ret = new List<DisplayDevice>();
			DISPLAY_DEVICE dd = new DISPLAY_DEVICE();
			dd.cb = System.Runtime.InteropServices.Marshal.SizeOf(dd);

			// Passing null enumerates the display adapters by index until the call returns false.
			for (uint id = 0; EnumDisplayDevices(null, id, ref dd, 0) == true; ++id)
			{
				DisplayDevice device = new DisplayDevice();
				device.name = dd.DeviceName;
				device.primary = (dd.StateFlags & DisplayDeviceStateFlags.PrimaryDevice) == DisplayDeviceStateFlags.PrimaryDevice;
				device.attached = (dd.StateFlags & DisplayDeviceStateFlags.AttachedToDesktop) == DisplayDeviceStateFlags.AttachedToDesktop;

				if (!getOnlyAttached || device.attached)
				{
					DEVMODE dm = new DEVMODE();
					// If EnumDisplaySettings fails, the rectangle keeps these start values.
					dm.dmPositionX = dm.dmPositionY = dm.dmPelsWidth = dm.dmPelsHeight = 0;
					EnumDisplaySettings(device.name, ENUM_CURRENT_SETTINGS, ref dm);
					device.rect = new Rectangle(dm.dmPositionX, dm.dmPositionY, dm.dmPelsWidth, dm.dmPelsHeight);
					ret.Add(device);
				}
				// cb is reset before the next call.
				dd.cb = System.Runtime.InteropServices.Marshal.SizeOf(dd);
			}
			return ret;
		}

		/// <summary>
		/// Returns the rectangle of the first attached device flagged as primary, or an empty
		/// rectangle if there is none.
		/// </summary>
		public static Rectangle GetPrimaryDisplayRect()
		{
			foreach (DisplayDevice device in GetDisplayDevices())
				if (device.primary)
					return device.rect;
			return new Rectangle(0, 0, 0, 0);
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern bool GetPhysicalCursorPos(ref Point lppoint);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		public static extern bool LogicalToPhysicalPointForPerMonitorDPI(IntPtr hwnd, ref Point lppoint);
	}

	public class Kernel32
	{

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern IntPtr LoadLibrary(string filename);

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern bool FreeLibrary(IntPtr module);

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern IntPtr GetProcAddress(IntPtr module, string procname);

		/// <summary>
		/// Loads the DLL, looks up the export and frees the module again. Returns true only if both
		/// the load and the lookup succeed; the address found is not used after FreeLibrary.
		/// </summary>
		public static bool ProcedureExists(string dll, string procedure)
		{
			IntPtr module = LoadLibrary(dll);
			if (module == IntPtr.Zero)
				return false;
			IntPtr proc = GetProcAddress(module, procedure);
			FreeLibrary(module);
			if (proc == IntPtr.Zero)
				return false;
			return true;
		}

	}
}
