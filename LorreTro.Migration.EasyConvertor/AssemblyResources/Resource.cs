namespace LorreTro.Migration.EasyConvertor.AssemblyResources
{
	/// <summary>
	/// The name the wizard frame and the single-machine pages use for the program's resources:
	/// MultipleResource with the window's own entries.
	/// </summary>
	internal class Resource : MultipleResource
	{
		internal static string BannersClick
		{
			get { return ResourceManager.GetString("BannersClick", Culture); }
		}

		internal static System.Drawing.Icon WindowIcon
		{
			get { return (System.Drawing.Icon)ResourceManager.GetObject("WindowIcon", Culture); }
		}

		internal static System.Drawing.Bitmap banner_ZenbevelCloudManager
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("banner_ZenbevelCloudManager", Culture); }
		}

		internal static System.Drawing.Bitmap banner_ZenbevelCloudSecurity
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("banner_ZenbevelCloudSecurity", Culture); }
		}

		internal static System.Drawing.Bitmap product_name
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("product_name", Culture); }
		}
	}
}
