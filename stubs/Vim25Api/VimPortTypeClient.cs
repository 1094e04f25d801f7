// Stand-in for the vim25 SOAP client (VimPortTypeClient, generated from VMware's vim25 WSDL, not served)
// together with the ESX host or vCenter it talks to: every client serves the one inventory of EsxInventory
// in process, whatever the binding, at http://127.0.0.1:PORT only; the first call starts EsxDatastore on
// that port for the datastore downloads. Tasks finish at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace LorreTro.Migration.VMware.Vim25Api
{
	public class VimPortTypeClient
	{
		private readonly Uri endpoint;
		private readonly Dictionary<string, PropertyFilterSpec> filters = new Dictionary<string, PropertyFilterSpec>();
		private bool loggedIn;

		/// <summary>
		/// The binding is ignored, whereas a generated WCF client builds its channel from it; only
		/// the address's URI is kept.
		/// </summary>
		public VimPortTypeClient(Binding binding, EndpointAddress remoteAddress)
		{
			endpoint = remoteAddress.Uri;
		}

		public void Close()
		{
			loggedIn = false;
			filters.Clear();
		}

		private T Call<T>(Func<T> operation)
		{
			if (!loggedIn)
				throw new FaultException("The session is not authenticated.");
			lock (EsxInventory.Lock)
				return operation();
		}

		private ManagedObjectReference Task(string error)
		{
			return EsxInventory.Task(error).Ref;
		}

		public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
		{
			if (endpoint.Scheme != Uri.UriSchemeHttp || endpoint.Host != "127.0.0.1")
				throw new EndpointNotFoundException(string.Format("There was no endpoint listening at {0} (the ESX stand-in answers at http://127.0.0.1:PORT).", endpoint));
			EsxDatastore.Start(endpoint.Port);
			return new ServiceContent
			{
				rootFolder = EsxInventory.RootFolder.Ref,
				propertyCollector = new ManagedObjectReference { type = "PropertyCollector", Value = "ha-property-collector" },
				sessionManager = new ManagedObjectReference { type = "SessionManager", Value = "ha-sessionmgr" },
				about = new AboutInfo { apiType = "HostAgent" }
			};
		}

		public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
		{
			string expected;
			if (userName == null || !EsxInventory.Accounts.TryGetValue(userName, out expected) || expected != password)
				throw new FaultException("Cannot complete login due to an incorrect user name or password.");
			loggedIn = true;
			// An empty session is returned, whereas vSphere's Login fills in the user name,
			// session key and login time.
			return new UserSession();
		}

		public void Logout(ManagedObjectReference _this)
		{
			loggedIn = Call(() => false);
		}

		public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
		{
			return Call(() => EsxInventory.Retrieve(specSet));
		}

		public ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates)
		{
			return Call(() =>
			{
				var filter = new ManagedObjectReference { type = "PropertyFilter", Value = "filter-" + Guid.NewGuid() };
				filters[filter.Value] = spec;
				return filter;
			});
		}

		// Every call reports the current values of the filters' properties (tasks are already finished).
		public UpdateSet WaitForUpdates(ManagedObjectReference _this, string version)
		{
			return Call(() => new UpdateSet
			{
				version = ((string.IsNullOrEmpty(version) ? 0 : int.Parse(version)) + 1).ToString(),
				filterSet = filters.Values.Select(spec => new PropertyFilterUpdate
				{
					objectSet = EsxInventory.Retrieve(new[] { spec }).Select(content => new ObjectUpdate
					{
						kind = string.IsNullOrEmpty(version) ? ObjectUpdateKind.enter : ObjectUpdateKind.modify,
						changeSet = content.propSet.Select(p => new PropertyChange { name = p.name, op = PropertyChangeOp.assign, val = p.val }).ToArray()
					}).ToArray()
				}).ToArray()
			});
		}

		public void DestroyPropertyFilter(ManagedObjectReference _this)
		{
			Call(() => filters.Remove(_this.Value));
		}

		public void CancelTask(ManagedObjectReference _this)
		{
			// The task is only looked up and nothing is cancelled, unlike vSphere, where
			// CancelTask asks a running task to stop.
			Call(() => EsxInventory.Find(_this));
		}

		public ManagedObjectReference Destroy_Task(ManagedObjectReference _this)
		{
			return Call(() => Task(EsxInventory.Destroy(EsxInventory.Find(_this))));
		}

		public void ShutdownGuest(ManagedObjectReference _this)
		{
			var error = Call(() => EsxInventory.Power(EsxInventory.Find(_this), VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.poweredOn));
			if (error != null)
				throw new FaultException(error);
		}

		public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this)
		{
			return Call(() => Task(EsxInventory.Power(EsxInventory.Find(_this), VirtualMachinePowerState.poweredOff,
				VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.suspended)));
		}

		/// <summary>
		/// The host argument is ignored; vSphere would power the machine on at that host.
		/// </summary>
		public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
		{
			return Call(() => Task(EsxInventory.Power(EsxInventory.Find(_this), VirtualMachinePowerState.poweredOn,
				VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.suspended)));
		}

		public ManagedObjectReference SuspendVM_Task(ManagedObjectReference _this)
		{
			return Call(() => Task(EsxInventory.Power(EsxInventory.Find(_this), VirtualMachinePowerState.suspended, VirtualMachinePowerState.poweredOn)));
		}

		public ManagedObjectReference CloneVM_Task(ManagedObjectReference _this, ManagedObjectReference folder, string name, VirtualMachineCloneSpec spec)
		{
			return Call(() => Task(EsxInventory.Clone(EsxInventory.Find(_this), EsxInventory.Find(folder), name, spec)));
		}
	}
}
