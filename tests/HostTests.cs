/*
 * Checks the User32 and Kernel32 wrappers for listing screens, reading the pointer and finding
 * exported procedures.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace D3DView.Tests
{
	/// <summary>
	/// Runs on the stand-ins in stubs/, under an X display with two screens, 1024x768 (default)
	/// and 800x600.
	/// </summary>
	public class HostTests
	{
		[Fact]
		public void GetDisplayDevices_GivesEachScreenWithTheDefaultOnePrimary()
		{
			List<User32.DisplayDevice> devices = User32.GetDisplayDevices();
			// Screens come back in order, each with its rect at (0, 0), and only the first is
			// primary. GetPrimaryDisplayRect returns that first rect.
			Assert.Equal(2, devices.Count);
			Assert.Equal(new Rectangle(0, 0, 1024, 768), devices[0].rect);
			Assert.Equal(new Rectangle(0, 0, 800, 600), devices[1].rect);
			Assert.True(devices[0].primary);
			Assert.False(devices[1].primary);
			Assert.Equal(new Rectangle(0, 0, 1024, 768), User32.GetPrimaryDisplayRect());
		}

		[Fact]
		public void GetPhysicalCursorPos_ReadsBackThePointer()
		{
			Cursor.Position = new Point(123, 45);
			Point point = new Point();
			// The point set through Cursor.Position must read back unchanged. Converting it with a
			// zero window handle also leaves it unchanged.
			Assert.True(User32.GetPhysicalCursorPos(ref point));
			Assert.Equal(new Point(123, 45), point);
			Assert.True(User32.LogicalToPhysicalPointForPerMonitorDPI(System.IntPtr.Zero, ref point));
			Assert.Equal(new Point(123, 45), point);
		}

		[Fact]
		public void ProcedureExists_OnlyForAnExportedProcedure()
		{
			// The result is true only if the library loads and exports the named procedure.
			Assert.True(Kernel32.ProcedureExists("user32.dll", "GetPhysicalCursorPos"));
			Assert.False(Kernel32.ProcedureExists("user32.dll", "NoSuchProcedure"));
			Assert.False(Kernel32.ProcedureExists("nosuchlibrary.dll", "GetPhysicalCursorPos"));
		}
	}
}
