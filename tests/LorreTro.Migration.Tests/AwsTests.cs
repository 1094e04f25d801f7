/*
 * Runs integration tests of AmazonProvider against a local moto server that the MotoServer fixture
 * starts once for the test class. The fixture picks a free loopback port and finds the solution
 * folder so the launcher script's relative path resolves. It then starts python3, points
 * AWS_ENDPOINT_URL at the server and blocks until the port accepts connections, so every AWS
 * client created afterwards in the process, the IAM client included, talks to it. The tests drive
 * bucket creation, the import role, upload with progress, image import and instance launch, or the
 * cancelling of upload and import.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Amazon.IdentityManagement;
using Amazon.IdentityManagement.Model;
using Amazon.S3;
using LorreTro.Migration.Amazon;
using LorreTro.Migration.Aws;
using Xunit;

namespace LorreTro.Migration.Tests
{
	/// <summary>
	/// Starts stubs/aws/moto_launcher.py on a free loopback port and points the SDK at it.
	/// </summary>
	public sealed class MotoServer : IDisposable
	{
		private readonly Process _process;

		public MotoServer()
		{
			// Port 0 lets the system choose a free port; the listener is stopped at once so the
			// port is left for the server.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "LorreTro.Migration.sln")))
			{
				// BaseDirectory ends in a separator, and without trimming it GetDirectoryName
				// would give back the same folder and the loop would never climb.
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			}
			_process = Process.Start(new ProcessStartInfo("python3", "stubs/aws/moto_launcher.py " + port)
			{
				WorkingDirectory = root,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			// The empty handlers, together with the asynchronous reads, keep draining the
			// redirected output so the child cannot stall on a full pipe.
			_process.OutputDataReceived += (s, e) => { };
			_process.ErrorDataReceived += (s, e) => { };
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();
			Url = "http://127.0.0.1:" + port;
			Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Url);
			// Tries every 200 ms; once 60 seconds pass or the process exits, the filter no longer
			// matches and the SocketException fails the fixture.
			for (var start = DateTime.Now; ; System.Threading.Thread.Sleep(200))
			{
				try
				{
					using (new TcpClient("127.0.0.1", port)) break;
				}
				catch (SocketException) when (DateTime.Now - start < TimeSpan.FromSeconds(60) && !_process.HasExited)
				{
				}
			}
		}

		public string Url { get; }

		public void Dispose()
		{
			_process.Kill();
			_process.WaitForExit();
		}
	}

	public class AwsTests : IClassFixture<MotoServer>
	{
		private const string Key = "AKIDTEST";
		private const string Secret = "secret";
		private readonly AmazonProvider _provider;

		private readonly MotoServer _server;

		public AwsTests(MotoServer server)
		{
			_server = server;
			// As ProviderFactory.CreateSession does for Platform.Aws.
			_provider = new AmazonProvider();
			_provider.Authenticate("USWest2", Key, Secret);
		}

		private static string WriteDisk(long size)
		{
			var path = Path.GetTempFileName();
			using (var file = File.OpenWrite(path))
			{
				file.SetLength(size);
			}
			return path;
		}

		[Fact]
		public void UploadImportAndLaunchAnInstance()
		{
			// moto orders roles by random ids; seeded, the import role leaves the first page after a fixed number of others.
			using (var web = new WebClient())
			{
				web.UploadString(_server.Url + "/moto-api/seed?a=5", "");
			}
			_provider.CreateBucket("disks");
			_provider.CreateOrUpdateImportRole("disks");
			using (var iam = new AmazonIdentityManagementServiceClient(Key, Secret, global::Amazon.RegionEndpoint.USEast1))
			{
				Assert.Contains(iam.ListRoles().Roles, r => r.RoleName == "vmimport");
				// The role list comes in pages: the next call must find the role past the first one.
				var i = 0;
				// Adds ten roles a round, with i counting on so names never repeat, until the
				// first page, fetched without a marker, no longer holds vmimport.
				while (iam.ListRoles().Roles.Any(r => r.RoleName == "vmimport"))
				{
					for (var end = i + 10; i < end; i++)
					{
						iam.CreateRole(new CreateRoleRequest { RoleName = "other" + i, AssumeRolePolicyDocument = "{}" });
					}
				}
			}
			_provider.CreateOrUpdateImportRole("disks");
			// Each sign-in lists the buckets anew.
			_provider.Authenticate("USWest2", Key, Secret);
			_provider.Authenticate("USWest2", Key, Secret);
			// Single with an expected value fails if the repeated sign-in left "disks" in the list
			// twice.
			Assert.Single((System.Collections.Generic.List<string>)_provider.GetPropertyValue(PlatformProperties.Buckets), "disks");

			var disk = WriteDisk(11 << 20);
			var reported = new System.Collections.Generic.List<int>();
			Assert.True(_provider.Upload("disks", "vm_IDE_0_0", disk, reported.Add));
			File.Delete(disk);
			// Three reports match three equal steps, truncated: 100·1/3 = 33, 100·2/3 = 66, then
			// 100; the 11 << 20 file is 11,534,336 bytes.
			Assert.Equal(new[] { 33, 66, 100 }, reported);
			using (var s3 = new AmazonS3Client(Key, Secret, global::Amazon.RegionEndpoint.USEast1))
			{
				Assert.Equal(11 << 20, s3.GetObjectMetadata("disks", "vm_IDE_0_0").ContentLength);
			}

			var imageId = _provider.Import("vhd", "disks", new[] { "vm_IDE_0_0" }, p => { });
			Assert.StartsWith("ami-", imageId);
			var subnet = ((System.Collections.Generic.List<string>)_provider.GetPropertyValue(PlatformProperties.Subnets)).First();
			var instanceId = _provider.RunInstance(imageId, AmazonInstanceTypes.T2Micro, subnet, 1);
			Assert.True(_provider.CheckInstanceState(instanceId, InstanceStates.Running));
		}

		[Fact]
		public void CancelStopsUploadAndImportAndImportOfAMissingObjectFails()
		{
			_provider.CreateBucket("cancelled");
			var disk = WriteDisk(6 << 20);
			var parts = 0;
			// The cancel check returns true once one part has been reported, so Upload of the 6
			// MiB file stops after that part and returns false.
			Assert.False(_provider.Upload("cancelled", "vm_SCSI_0_0", disk, p => parts++, () => parts == 1));
			File.Delete(disk);
			Assert.Equal(1, parts);
			Assert.Null(_provider.Import("vhd", "cancelled", new[] { "vm_SCSI_0_0" }, p => { }, () => true));

			// Without cancellation the import must fail, because the stopped upload left no object
			// under that key.
			var error = Assert.Throws<Exception>(() => _provider.Import("vhd", "cancelled", new[] { "vm_SCSI_0_0" }, p => { }));
			Assert.Contains("does not exist", error.Message);
		}
	}
}
