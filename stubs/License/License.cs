// Stand-in for the maker's licence library LorreTro.License.Tools, which can't be had and whose licence
// format is unknown: it finds no valid licence (no key, no bypass) and keeps the registered conversion
// instances for real in a file. See the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorreTro.License.Tools
{
	/// <summary>
	/// A licence read from a licence file. No licence file can be read, so none is ever made; the members
	/// answer as for an unlicensed product.
	/// </summary>
	public sealed class License
	{
		public enum ActivationStatus { NotActivated, Activated, IsTimeLimited, Expired }

		private License() { }

		public int LicenceInstances { get { return 0; } }

		public bool IsFullVersion() { return false; }

		public ActivationStatus IsActivated() { return ActivationStatus.NotActivated; }
	}

	public static class PerHostLicensingHelper
	{
		/// <summary>
		/// Looks for licence files (*.lic) under path: none gives status notInstalled, any other gives
		/// invalid, as its format can't be read. Returns null: there is no valid licence.
		/// </summary>
		public static License GetLicenseStatus(string path, int[] productCodes, out string status,
			string notInstalled, string fullVersion, string freeVersion, string invalid, string needActivate,
			string expired, string expiresInDaysFormat, string notActivated)
		{
			bool found = Directory.Exists(path) && Directory.GetFiles(path, "*.lic").Length > 0;
			status = found ? invalid : notInstalled;
			return null;
		}
	}

	/// <summary>
	/// Keeps the registered instance GUIDs, one a line, in a file under path named after the product codes.
	/// </summary>
	public class LicenseManager
	{
		private readonly string fileName;

		public LicenseManager(object owner, string path, int[] productCodes)
		{
			fileName = Path.Combine(path, "instances-" + string.Join("-", productCodes) + ".txt");
		}

		public List<Guid> GetRegisteredInstances()
		{
			if (!File.Exists(fileName))
				return new List<Guid>();
			return File.ReadAllLines(fileName).Where(l => l.Length > 0).Select(Guid.Parse).ToList();
		}

		public void SaveRegisteredInstances(List<Guid> instances)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			File.WriteAllLines(fileName, instances.Select(g => g.ToString()));
		}
	}
}
