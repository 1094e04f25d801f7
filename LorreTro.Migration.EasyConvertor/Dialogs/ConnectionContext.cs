namespace LorreTro.Migration.EasyConvertor.Dialogs
{
	/// <summary>
	/// What a background connect action needs: the wizard's context and the address and
	/// credentials the user entered.
	/// </summary>
	internal class ConnectionContext
	{
		public MigrationContext MigrationContext { get; set; }

		public string Host { get; set; }

		public string User { get; set; }

		public string Password { get; set; }
	}

	/// <summary>
	/// Connection to an ESX(i) host or vCenter Server as the migration's source.
	/// </summary>
	internal class ESXConnectionContext : ConnectionContext
	{
	}
}
