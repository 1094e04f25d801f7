using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LorreTro.Migration;
using LorreTro.Migration.Storage;
using Xunit;

namespace LorreTro.Migration.Tests
{
	public class EngineTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

		public EngineTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		internal static string Run(string tool, string args)
		{
			var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true });
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
			return output;
		}

		internal static string MakeVmdk(string folder, string name, string size)
		{
			string path = Path.Combine(folder, name);
			Run("qemu-img", "create -q -f vmdk -o subformat=monolithicFlat \"" + path + "\" " + size);
			return path;
		}

		[Theory]
		[InlineData(DiskFormat.VHD_THICK, "vpc", true)]
		[InlineData(DiskFormat.VHD_THIN, "vpc", false)]
		[InlineData(DiskFormat.VHDX_THICK, "vhdx", true)]
		[InlineData(DiskFormat.VHDX_THIN, "vhdx", false)]
		public void DiskManagerWritesTheFormatWithTheSourceSizeFromBackslashPaths(DiskFormat to, string format, bool isFixed)
		{
			MakeVmdk(dir, "a.vmdk", "64M");
			string target = Path.Combine(dir, "a." + format);

			Assert.True(new DiskManager("localhost").Convert(DiskFormat.VMDK_THIN, to, dir + "\\a.vmdk", dir + "\\a." + format, null));

			string info = Run("qemu-img", "info --output json -f " + format + " " + target);
			Assert.Contains("\"virtual-size\": 67108864", info);
			Assert.Equal(isFixed, new FileInfo(target).Length >= 67108864);
			Assert.True(File.Exists(Path.Combine(dir, "a.vmdk")));
		}

		[Fact]
		public void DiskManagerFailsOnAnUnreadableSourceAndLeavesNoTarget()
		{
			File.WriteAllText(Path.Combine(dir, "bad.vmdk"), "not a disk");

			Assert.False(new DiskManager("hv", "user", "pw").Convert(DiskFormat.VMDK_THICK, DiskFormat.VHD_THICK,
				Path.Combine(dir, "bad.vmdk"), Path.Combine(dir, "bad.vhd"), null));
			Assert.False(File.Exists(Path.Combine(dir, "bad.vhd")));
		}

		[Fact]
		public void DiskManagerCancelEndsTheRunningConversion()
		{
			// the extent is a pipe nobody writes, so qemu-img waits until it is ended
			MakeVmdk(dir, "s.vmdk", "16M");
			File.Delete(Path.Combine(dir, "s-flat.vmdk"));
			Run("mkfifo", Path.Combine(dir, "s-flat.vmdk"));
			var worker = new BackgroundWorker { WorkerSupportsCancellation = true };

			bool converted = true;
			var convert = new Thread(() => converted = new DiskManager("localhost").Convert(DiskFormat.VMDK_THICK,
				DiskFormat.VHDX_THIN, Path.Combine(dir, "s.vmdk"), Path.Combine(dir, "s.vhdx"), worker));
			convert.Start();
			Assert.False(convert.Join(1000));
			worker.CancelAsync();

			Assert.True(convert.Join(10000));
			Assert.False(converted);
			Assert.False(File.Exists(Path.Combine(dir, "s.vhdx")));
		}

		[Fact]
		public void EachRegisteredConversionCountsAndNoLicenceIsFound()
		{
			int before = LicenseInstaller.GetCurrentNumberOfConversions();
			LicenseInstaller.RegisterNewConversion();
			Assert.Equal(before + 1, LicenseInstaller.GetCurrentNumberOfConversions());

			string status;
			Assert.False(LicenseInstaller.Check(out status));
			Assert.Equal("Not installed", status);
		}
	}
}
