namespace LorreTro.Migration.VMware
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Management;
	using System.Net;
	using System.Net.Security;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Security.Cryptography.X509Certificates;
	using System.ServiceModel;
	using System.Web;
	using LorreTro.Migration.Diagnostic.ExceptionHandling;
	using LorreTro.Migration.ManagementModelV2;
	using Vim25Api;

    /// <summary>
    /// Provides an implementation for the VMware platform.
    /// </summary>
    public class VMwareProvider : IPlatformProvider, IDisposable
    {
        /// <summary>
        /// Provides server address used to connect to VMware platform.
        /// </summary>
        protected string address;
        /// <summary>
        /// Provides user name used to connect to VMware platform.
        /// </summary>
        protected string userName;
        /// <summary>
        /// Provides user password used to connect to VMware platform.
        /// </summary>
        protected string password;
        /// <summary>
        /// Provides server host URL used to access the service.
        /// </summary>
        protected string hostUrl;
        /// <summary>
        /// Provides reference to a web service proxy used to access virtualization API.
        /// </summary>
        protected VimPortTypeClient proxy;
        /// <summary>
        /// Provides reference to a service content object.
        /// </summary>
        protected ServiceContent serviceContent;
        /// <summary>
        /// Provides reference to a service instance object.
        /// </summary>
        protected ManagedObjectReference svcRef;

		private VCenterProvider vCenterProvider;

		private readonly RemoteCertificateValidationCallback otherCertificateCheck;

        /// <summary>
        /// Initializes a new instance of VMwareProvider object.
        /// </summary>
        public VMwareProvider()
        {
			svcRef = new ManagedObjectReference();
			svcRef.type = "ServiceInstance";
			svcRef.Value = svcRef.type;

			// WORKAROUND: disable certificate error checking for this provider's host; other hosts go to the check set before.
			otherCertificateCheck = ServicePointManager.ServerCertificateValidationCallback;
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.AcceptCertificate);
        }

        /// <summary>
        /// Utilized to free allocations performed by the VMware platform provider.
        /// </summary>
        public void Dispose()
        {
			if (vCenterProvider != null)
			{
				vCenterProvider.Disconnect();
			}

			// Close proxy connection.
			if (proxy != null)
            {
                this.Disconnect();
            }
		}

        /// <summary>
        /// Utilized to obtain user name used to connect to platform.
        /// </summary>
        /// <returns>user name reference</returns>
        public string GetUsername()
        {
            return this.userName;
        }

        /// <summary>
        /// Utilized to obtain password used to connect to platform.
        /// </summary>
        /// <returns>password reference</returns>
        public string GetPassword()
        {
            return this.password;
        }

        /// <summary>
        /// Utilized to authenticate provided security credentials.
        /// </summary>
        /// <param name="address">platform server address</param>
        /// <param name="userName">user name on the platform</param>
        /// <param name="password">user password on the platform</param>
        public void Authenticate(string address, string userName, string password)
        {
			// Check for the options.
			if (String.IsNullOrEmpty(address))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid host address", "address"));
            }

			Tracer.TraceVerbose("VMwareProvider.Authenticate: authenticating user '{0}' on host '{1}'", userName, address);

			// Make sure we don't leave any traces.
			if (serviceContent != null)
            {
                Tracer.TraceVerbose("VMwareProvider.Authenticate: disconnecting already existing session.");
                Disconnect();
            }

			// Configure proxy binding.
			if (!address.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Tracer.TraceVerbose("VMwareProvider.Authenticate: updating service URL.");
                hostUrl = String.Format("https://{0}", address);
                address = string.Concat(hostUrl, @"/sdk");
            }
            else
            {
                int sdkIndex = address.LastIndexOf("sdk");
                if(sdkIndex > 0)
                {
                    hostUrl = address.Substring(0, sdkIndex - 1);
                }
                else
                {
                    hostUrl = address;
                }
            }

            var binding = new BasicHttpBinding();
			binding.AllowCookies = true;
			binding.MaxReceivedMessageSize = 1024 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 1024 * 1024 * 1024;
            binding.ReaderQuotas.MaxStringContentLength = 1024 * 1024 * 1024;
            binding.ReaderQuotas.MaxNameTableCharCount = 1024 * 1024 * 1024;
			binding.SendTimeout = TimeSpan.FromMinutes(1);
			binding.MessageEncoding = WSMessageEncoding.Text;
			binding.Security.Mode = BasicHttpSecurityMode.Transport;
			binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
			binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;

            // Enable SSL. This will fail latter on if the host doesn't support TLS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var endPoint = new EndpointAddress(address);

			// Create service objects proxy.
			proxy = new VimPortTypeClient(binding, endPoint);

			this.serviceContent = proxy.RetrieveServiceContent(svcRef);
			// Provide authentication credentials.
			this.proxy.Login(this.serviceContent.sessionManager, userName, password, null);

			Tracer.TraceVerbose("VMwareProvider.Authenticate: user '{0}' has been authenticated.", userName);

			this.address = address;
			this.userName = userName;
			this.password = password;
		}

		public void Authenticate()
		{
			Authenticate(address, this.userName, this.password);
		}

		public bool AddvCenter(string vCenterAddress, string vCenterUserName, string vCenterPassword)
		{
			try
			{
				this.vCenterProvider = new VCenterProvider();
				this.vCenterProvider.Authenticate(vCenterAddress, vCenterUserName, vCenterPassword);
				return true;
			}
			catch (Exception e)
			{
				Tracer.TraceError("Error connecting to vCenter: " + e.ToString());
				vCenterProvider = null;
				return false;
			}
		}

		public void DeletevCenter()
		{
			vCenterProvider = null;
		}

		public bool connectedTovCenter()
		{
			return vCenterProvider != null;
		}

		/// <summary>
		/// Gets the host machine configuration.
		/// </summary>
		/// <returns>The host machine configuration, ManagedEntity object with type of HostSystem.</returns>
		public ManagedEntity GetHostConfiguration()
		{
			throw new NotImplementedException("GetHostConfiguration is not supported.");
		}

		/// <summary>
		/// Obtains instance of a ManagementScope that allows to interact with platform provider.
		/// </summary>
		/// <returns>ManagementScope object</returns>
		public ManagementScope GetManagementScope()
		{
			throw new NotImplementedException("GetManagementScope is not supported.");
		}
	
		/// <summary>
		/// Enumerates platform management containers available on the platform provider.
		/// </summary>
		public ReadOnlyCollection<ManagedEntity> EnumManagementContainers()
		{
			var searcher = new RecursiveSearcher(this);
			return searcher.EnumManagementContainers();
		}

        /// <summary>
        /// Utilized to retreive virtual machine identifier by name.
        /// </summary>
        /// <param name="managementPath">management path</param>
        /// <param name="name">virtual machine name</param>
        /// <returns>guest identifier reference reference</returns>
        public string FindGuest(string managementPath, string name)
        {
            // Check for the options.
            if(String.IsNullOrEmpty(name))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid name", name));
            }

            if(!String.IsNullOrEmpty(managementPath))
            {
                Tracer.TraceWarning("VMwareProvider.FindGuest: managementPath will be ignored in this implementation.");
            }

            Tracer.TraceVerbose("VMwareProvider.FindGuest: searching for virtual machine with name '{0}'", name);

            var recursiveSearcher = new RecursiveSearcher(this);
            var vm = recursiveSearcher.FindManagedObject("VirtualMachine", name);
            if(vm != null)
            {
                Tracer.TraceVerbose("VMwareProvider.FindGuest: returning ref object of type '{0}' and value '{1}'", vm.type, vm.Value);
                return vm.Value;
            }

            // Raise exception, return null if required by exception policy.
            ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException(name, "Failed to locate virtual machine with the specified name"));
            return null;
        }

        /// <summary>
        /// Utilized to obtain virtual machine configuration information.
        /// </summary>
        /// <param name="id">virtual machine identifier</param>
        /// <returns>desired GuestConfiguration instance</returns>
        public GuestConfiguration GetGuestConfiguration(string id)
        {
            if(String.IsNullOrEmpty(id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid guest id", "id"));
            }

            Tracer.TraceVerbose("VMwareProvider.GetGuestConfiguration: obtaining configuration for virtual machine with id='{0}'", id);

            var configProvider = new GuestConfig(this, id);
            return configProvider.GetGuestConfiguration();
        }

        /// <summary>
        /// Utilize to obtain all hard disks associated with the guest wiht all backing information.
        /// </summary>
        /// <param name="configuration">guest configuration</param>
        /// <param name="targetPath">target path to store all disk files</param>
        /// <param name="worker">provides a reference to the background worker processing this request</param>
        /// <returns>true if successful; false otherwise</returns>
        public bool GetGuestHardDisks(GuestConfiguration configuration, string targetPath, BackgroundWorker worker)
        {
            if(configuration == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("configuration"));
            }
            if(String.IsNullOrEmpty(targetPath))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid target path", "targetPath"));
            }

            Tracer.TraceVerbose("VMwareProvider.GetGuestHardDisks: obtaining disks for virtual machine '{0}'", configuration.Name);

            var configProvider = new GuestConfig(this, configuration.Id, worker);
            return configProvider.GetGuestDisks(configuration, targetPath);
        }

        /// <summary>
        /// Utilized to perform cleanup in deployment target at the volume that has physical path where configuration was supossed to be restored.
        /// </summary>
        /// <param name="physicalPath">physical path as reported by the storage provider</param>
        /// <returns>true if successful; false otherwise</returns>
        public bool CleanupGuestVolume(string physicalPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Utilized to cleanup deployment target before restoring guest configuration.
        /// </summary>
        /// <param name="config">configuration to be restored</param>
        /// <returns>true if successful; false otherwise</returns>
        public bool CleanupGuestConfiguration(GuestConfiguration config)
        {
            return true;
        }

        /// <summary>
        /// Provides provider level custom logic required to make configuration workable on a specific platform.
        /// </summary>
        /// <param name="config">configuration to be fixed up</param>
        /// <returns>true if successful</returns>
        /// <remarks>Provides provider level custom logic required to make configuration workable on a specific platform.</remarks>
        public bool FixupGuestConfiguration(GuestConfiguration config)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Utilized to deploy virtual machine instance on the platform.
        /// </summary>
        /// <param name="config">configuration instancfe to deploy</param>
        /// <returns>true if successful</returns>
        public bool DeployGuest(GuestConfiguration config)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Utilized to change virtual machine instance state.
        /// </summary>
        /// <param name="guestId">virtual machine identifier</param>
        /// <param name="state">new state</param>
        /// <returns>true if successful</returns>
        public bool SetGuestState(string guestId, GuestState state)
        {
            if(String.IsNullOrEmpty(guestId))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid guest id", "guestId"));
            }

            var stateManager = new StateManager(this, guestId);
            return stateManager.SetState(state);
        }

		public string CloneVM(GuestConfiguration config, BackgroundWorker worker, out string clone_name)
		{
			clone_name = null;
			try
			{
				if (connectedTovCenter())
				{
					var error = vCenterProvider.CloneVM(config.OldName, worker, out clone_name);
					if (worker != null && worker.CancellationPending)
					{
						return null;
					}
					if (error == null)
					{
						var vmid = FindGuest(null, clone_name);
						var newConfig = GetGuestConfiguration(vmid);
						ReplaceDiskPaths(newConfig.IDEControllers, config.IDEControllers);
						ReplaceDiskPaths(newConfig.SCSIControllers, config.SCSIControllers);
					}
					else if (error.Contains("Insufficient disk space on datastore"))
					{
						error = "Insufficient disk space on ESXI datastore. Required " + string.Format("{0:0.##} Gb.", config.GetTotalSize());
					}
					return error;
				}
				else
				{
					return "No connection to vCenter.";
				}
			}
			catch (Exception ex)
			{
				Tracer.TraceError(ex.ToString());
				return ex.Message;
			}
		}

		private static void ReplaceDiskPaths(Controller[] source, Controller[] target)
		{
			foreach (var src in source)
			{
				foreach (var dst in target)
				{
					if (src.Name == dst.Name)
					{
						ReplaceDiskPaths(src.Disks, dst.Disks);
					}
				}
			}
		}

		private static void ReplaceDiskPaths(ReadOnlyCollection<DiskDrive> source, ReadOnlyCollection<DiskDrive> target)
		{
			foreach (var src in source)
			{
				foreach (var dst in target)
				{
					if (src.Name == dst.Name)
					{
						dst.Connection = src.Connection;
					}
				}
			}
		}

		protected bool DeleteVM(string vm_name)
		{
			try
			{
				Authenticate();
				var recursiveSearcher = new RecursiveSearcher(this);
				var vm = recursiveSearcher.FindManagedObject("VirtualMachine", vm_name);
				var task = this.proxy.Destroy_Task(vm);
				return WaitForTask(task, null, null) == null;
			}
			catch (Exception e)
			{
				Tracer.TraceError(e.ToString());
				return false;
			}
		}

		public virtual void DeleteClone(string vm_name)
		{
			try
			{
				var settings = System.Configuration.ConfigurationManager.AppSettings;
				AddvCenter(settings["vCenterAddress"], settings["vCenterUser"], settings["vCenterPassword"]);
				if (connectedTovCenter() && vCenterProvider.DeleteVM(vm_name))
					return;
				else DeleteVM(vm_name);
			}
			catch (Exception e)
			{
				Tracer.TraceError(e.ToString());
			}
		}

		/// <summary>
		/// Adapted from official VMware sample of DotNet connectivity VM API.
		/// http://pubs.vmware.com/vsphere-50/index.jsp?topic=%2Fcom.vmware.wssdk.pg.doc_50%2FPG_Ch7_Inventory.13.2.html
		/// </summary>
		public string WaitForTask(ManagedObjectReference task_mor, BackgroundWorker worker, string report)
		{
			var state = TaskInfoState.error;
			var percent = 0;
			do
			{
				if (worker != null && worker.CancellationPending)
				{
					this.proxy.CancelTask(task_mor);
					return null;
				}
				var taskProps = this.GetObjectProperties(task_mor, new[] { "info.state", "info.progress" })[0].propSet;
				foreach (var taskProp in taskProps)
				{
					if (taskProp.name == "info.state")
						state = (TaskInfoState)taskProp.val;
					else if (taskProp.name == "info.progress")
					{
						percent = (int)taskProp.val;
						if (worker != null && report != null)
						{
							worker.ReportProgress(percent, string.Format("{0}: {1}%", report, percent));
						}
					}
				}
			} while (state == TaskInfoState.running || state == TaskInfoState.queued);
			if (state == TaskInfoState.success)
			{
				return null;
			}
			else
			{
				var error = GetDynamicProperty<LocalizedMethodFault>(task_mor, "info.error");
				Tracer.TraceError("WaitForTask error: " + error.localizedMessage);
				return error.localizedMessage;
			}
		}

        /// <summary>
        /// Provides defaults settings for the plaftorm
        /// </summary>
        public PlatformDefaults GetDefaultSettings()
        {
            return new PlatformDefaults()
            {
                VirtualDiskFormat = DiskFormat.VMDK_THICK
            };
        }

        public ImpersonationContext Impersonate()
        {
            throw new NotImplementedException();
        }

        public void RevertImpersonation(ImpersonationContext context)
        {
            throw new NotImplementedException();
        }

        public object GetPropertyValue(PlatformProperties property, params object[] parameters)
        {
            throw new NotImplementedException();
        }

		#region Different utilities

		/// <summary>
		/// WORKAROUND: utilized to ignore certificate validation for requests to this provider's host.
		/// </summary>
		private bool AcceptCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			var request = sender as WebRequest;
			Uri host;
			if (request != null && Uri.TryCreate(hostUrl, UriKind.Absolute, out host) && String.Equals(request.RequestUri.Host, host.Host, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return otherCertificateCheck != null ? otherCertificateCheck(sender, certificate, chain, sslPolicyErrors) : sslPolicyErrors == SslPolicyErrors.None;
		}

		public ObjectContent[] GetObjectProperties(ManagedObjectReference mor, string[] properties)
		{
			// Create property filter specification.
			var spec = new PropertyFilterSpec();

			// Specify properties to retreive
			spec.propSet = new PropertySpec[] { new PropertySpec() };
			spec.propSet[0].all = properties == null || properties.Length == 0;
			spec.propSet[0].allSpecified = spec.propSet[0].all;
			spec.propSet[0].type = mor.type;
			spec.propSet[0].pathSet = properties;

			// Specify objects to retreive properties from.
			spec.objectSet = new ObjectSpec[] { new ObjectSpec() };
			spec.objectSet[0].obj = mor;
			spec.objectSet[0].skip = false;

			return proxy.RetrieveProperties(this.serviceContent.propertyCollector, new PropertyFilterSpec[] { spec });
		}

		/// <summary>
		/// An alternate way of waiting for task completion.
		/// </summary>
		public bool WaitForTask(ManagedObjectReference taskmor)
		{
			var resultarr = WaitForValues(taskmor, new string[] { "info.state", "info.error" }, new string[] { "state" },
							new object[][] { new object[] { TaskInfoState.success, TaskInfoState.error } });

			// Look for error
			if (resultarr[0].Equals(TaskInfoState.success))
				return true;

			// Retreive error information.
			var task = GetDynamicProperty<TaskInfo>(taskmor, "info");
			var error = task.error;

			var errorString = "Error Occured";
			if (error != null)
				errorString = error.localizedMessage;

			Tracer.TraceError("VMwareProvider.WaitForTask: {0}", errorString);

			return false;
		}

		/// <summary>
		/// Waits for the given vCenter task to finish.
		/// </summary>
		/// <param name="objmor">A reference to the object that is going to be updated by the given task.</param>
		/// <param name="filterProps">Set of property names to watch for modifications, all other modifications will be ignored.</param>
		/// <param name="endWaitProps">List of properties used to determine when the task has finished. This is usually the info.state / info.error / info.progressproperties of a task.</param>
		/// <param name="expectedVals">Set of values that endWaitProps needs to contain.</param>
		private object[] WaitForValues(ManagedObjectReference objmor, string[] filterProps, string[] endWaitProps, object[][] expectedVals)
		{
			string version = "";
			object[] endVals = new object[endWaitProps.Length];
			object[] filterVals = new object[filterProps.Length];
			var filterSpec = new PropertyFilterSpec();
			filterSpec.objectSet = new ObjectSpec[] { new ObjectSpec() };
			filterSpec.objectSet[0].obj = objmor;
			filterSpec.propSet = new PropertySpec[] { new PropertySpec() };
			filterSpec.propSet[0].pathSet = filterProps;
			filterSpec.propSet[0].type = objmor.type;
			filterSpec.objectSet[0].selectSet = null;
			filterSpec.objectSet[0].skip = false;
			filterSpec.objectSet[0].skipSpecified = true;

			var propFilter = this.proxy.CreateFilter(this.serviceContent.propertyCollector, filterSpec, true);
			bool reached = false;
			UpdateSet updateset = null;
			ObjectUpdate[] objupary = null;
			ObjectUpdate objup = null;
			PropertyChange[] propchgary = null;
			PropertyChange propchg = null;
			while (!reached)
			{
				updateset = this.proxy.WaitForUpdates(this.serviceContent.propertyCollector, version);
				version = updateset.version;

				if (updateset != null && updateset.filterSet != null)
				{
					foreach (var propFilterUpdate in updateset.filterSet)
					{
						objupary = propFilterUpdate.objectSet;
						objup = null;
						propchgary = null;
						for (int oi = 0; oi < objupary.Length; oi++)
						{
							objup = objupary[oi];

							if (objup.kind == ObjectUpdateKind.modify
								|| objup.kind == ObjectUpdateKind.enter
								|| objup.kind == ObjectUpdateKind.leave)
							{
								foreach (var propChange in objup.changeSet)
								{
									propchg = propChange;
									UpdateValues(endWaitProps, endVals, propchg);
									UpdateValues(filterProps, filterVals, propchg);
								}
							}
						}
					}
					for (int chgi = 0; chgi < endVals.Length && !reached; chgi++)
					{
						for (int vi = 0; vi < expectedVals[chgi].Length && !reached; vi++)
						{
							reached = expectedVals[chgi][vi].Equals(endVals[chgi]) || reached;
						}
					}
				}
			}
			//Destroy the filter when we are done
			this.proxy.DestroyPropertyFilter(propFilter);
			return filterVals;
		}

		private void UpdateValues(string[] props, object[] vals, PropertyChange propchg)
		{
			for (int findi = 0; findi < props.Length; findi++)
			{
				if (propchg.name.LastIndexOf(props[findi]) >= 0)
				{
					if (propchg.op == PropertyChangeOp.remove)
					{
						vals[findi] = "";
					}
					else
					{
						vals[findi] = propchg.val;
					}
				}
			}
		}

		protected ManagedObjectReference GetMoRefProp(ManagedObjectReference objMor, string propName)
        {
            if(objMor == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("objMor"));
            }

            if(String.IsNullOrEmpty(propName))
            {
                propName = "childEntity";
            }
            var ocs = GetObjectProperties(objMor, new[] { propName });
            ManagedObjectReference moRef = null;
			if (ocs.Length > 0 && ocs[0].propSet != null && ocs[0].propSet.Length > 0)
            {
                moRef = (ManagedObjectReference)ocs[0].propSet[0].val;
            }
            else
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("propName", "Did not find first " + propName + " in " + objMor.type));
            }
            return moRef;
        }

        /// <summary>
        /// Utilized to obtain individual property value as strongly typed.
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="mor">managed object reference</param>
        /// <param name="propertyName">property name</param>
        protected T GetDynamicProperty<T>(ManagedObjectReference mor, string propertyName)
        {
            var oContents = GetObjectProperties(mor, new string[] { propertyName });
            object value = null;
            if (oContents != null)
            {
                var propSet = oContents[0].propSet;
                if (propSet != null && propSet.Length > 0)
                {
                    value = propSet[0].val;
                }
            }
            return Utils.ConvertValueToType<T>(value);
        }
        #endregion

        #region Private helper methods

        /// <summary>
        /// The RecursiveSearcher class simplifies implementation of recursive search for management
        /// objects.
        /// </summary>
        protected sealed class RecursiveSearcher
        {
            private readonly VMwareProvider provider;

            private RecursiveSearcher()
            {
                // Do nothing.
            }

            /// <summary>
            /// Initializes the RecursiveSearcher.
            /// </summary>
            /// <param name="provider">Provides a reference to the VMware platform connection.</param>
            public RecursiveSearcher(VMwareProvider provider)
                : this()
            {
                this.provider = provider;
            }


            /// <summary>
            /// The FindManagedObject method is an alias for FindManagedObject(null, type, name).
            /// </summary>
            /// <param name="type">The managed object type (e.g. Datacenter, VirtualMachine).</param>
            /// <param name="name">The managed object name.</param>
            /// <returns>The ManagedObjectReference for the managed object.</returns>
            public ManagedObjectReference FindManagedObject(string type, string name)
            {
                if (String.IsNullOrEmpty(type))
                {
                    ExceptionPolicy.RaiseException(new ArgumentException("Invalid type", "type"));
                }
                if (String.IsNullOrEmpty(name))
                {
                    ExceptionPolicy.RaiseException(new ArgumentException("Invalid name", "name"));
                }
                return FindManagedObject(null, type, name);
            }


            /// <summary>
            /// The EnumManagementContainers method returns an enumeration of the management containers on
            /// the server. A management container is a ComputerResource or Datacenter, and is a top-level
            /// container for virtual machines.
            /// </summary>
            /// <returns>An enumeration of management containers.</returns>
            public ReadOnlyCollection<ManagedEntity> EnumManagementContainers()
            {
                // Check for provider status.
                if (provider == null || provider.serviceContent == null || provider.serviceContent.rootFolder == null)
                {
                    return null;
                }

                // Get contents of the root folder.
                var typeInfo = new[]
                {
                        // Return the child Datacenters or ComputeResources of the root object.
                        new[] { "Folder", "name", "childEntity", "parent" },

                        // Return the host folder of the Datacenter.
                        new[] { "Datacenter", "name", "parent" },

                        // Return the contents of the ComputeResource.
                        new[] { "ComputeResource", "name", "parent", "host" },

                        // Return the virtual machine folder of the host system.
                        new[] { "HostSystem", "name", "parent", "vm" },

                        // Return the property set for a vm object.
                        new[] { "VirtualMachine", "name", "parent" }
                };
                // Recursively retreive objects' contents.
                var contents = GetContentsRecursively(null, null, typeInfo, true);

                var rootFolder = contents.Where(item => string.Equals(item.obj.Value, provider.serviceContent.rootFolder.Value, StringComparison.OrdinalIgnoreCase))
                    .SingleOrDefault();
                ManagedObjectReference[] computeResourceConts;
                if (rootFolder == null || (computeResourceConts = GetProperty(rootFolder, @"childEntity") as ManagedObjectReference[]) == null)
                {
                    return null;
                }
                var resultItems = new List<ManagedEntity>(computeResourceConts.Length);
                foreach (var computeResourceRef in computeResourceConts)
                {
                    var item = GetManagedEntityContent(computeResourceRef, contents, null);
                    if (item != null)
                        resultItems.Add(item);
                }
                if (resultItems.Count == 1 && string.Equals(resultItems[0].Type, "Datacenter", StringComparison.OrdinalIgnoreCase)
                    && resultItems[0].Children != null && resultItems[0].Children.Count == 1 && string.Equals(resultItems[0].Children[0].Type, "HostSystem", StringComparison.OrdinalIgnoreCase)
                    && provider.serviceContent.about != null && string.Equals(provider.serviceContent.about.apiType, "HostAgent", StringComparison.OrdinalIgnoreCase))
                {
                    // provide host system if this is ESXi connection!
                    var child = resultItems[0].Children[0];
                    resultItems.Clear();
                    resultItems.Add(child);
                }
                return resultItems.AsReadOnly();
            }

            #region Helper methods

            /// <summary>
            /// Finds a managed object.
            /// </summary>
            /// <param name="root">A reference to the root folder to be traversed.</param>
            /// <param name="type">The object type to look for.</param>
            /// <param name="name">The name of the object to look for.</param>
            /// <returns>A ManagedObjectReference to the desired managed object.</returns>
            private ManagedObjectReference FindManagedObject(ManagedObjectReference root, string type, string name)
            {
                var typeInfo = new[] { new[] { type, "name" } };
                var ret = GetContentsRecursively(null, root, typeInfo, true);
                if (ret == null || ret.Length == 0)
                {
                    Tracer.TraceVerbose("VMwareProvider.RecursiveSearcher.FindManagedObject: failed to find object of type '{0}' with name '{1}'", type, name);
                    return null;
                }
                return ret.Where(content => content.obj != null
                        && ((string.IsNullOrEmpty(type) || RuntimeTypeComparer.AreEqual(type, content.obj.type))
                            && (content.propSet != null && content.propSet.Length > 0 && content.propSet[0] != null)
                            && string.Equals(content.propSet[0].val as string, name, StringComparison.OrdinalIgnoreCase)))
                        .Select(content => content.obj)
                        .FirstOrDefault();
            }

            /// <summary>
            /// Get contents recursively.
            /// </summary>
            /// <param name="collector">A reference to the service that can create a property collector.</param>
            /// <param name="root">A reference to the root folder to be traversed.</param>
            /// <param name="typeinfo">An array of property sets corresponding to the managed object types to look for.</param>
            /// <param name="recurse">Flag to specify whether or not to retrieve objects recurively.</param>
            /// <returns>An ObjectContent array containing the properties specified in typeinfo, starting at the ManagedObjectReference root.</returns>
            private ObjectContent[] GetContentsRecursively(ManagedObjectReference collector, ManagedObjectReference root,
                string[][] typeinfo, bool recurse
            )
            {
                // Check for context.
                if (typeinfo == null || typeinfo.Length == 0)
                {
                    return null;
                }

                // Initialize collector object.
                var tfCollector = collector;
                if (tfCollector == null)
                {
                    tfCollector = provider.serviceContent.propertyCollector;
                }

                var rootFolder = root;
                if (rootFolder == null)
                {
                    rootFolder = provider.serviceContent.rootFolder;
                }
                
                SelectionSpec[] selectionSpecs = null;
                if (recurse)
                {
                    selectionSpecs = BuildFullTraversalSpecs();
                }
                var propertySpecs = BuildPropertySpecArray(typeinfo);

                var spec = new PropertyFilterSpec();
                spec.propSet = propertySpecs;
                spec.objectSet = new ObjectSpec[] { new ObjectSpec() };
                spec.objectSet[0].obj = rootFolder;
                spec.objectSet[0].skip = false;
                spec.objectSet[0].selectSet = selectionSpecs;

                return provider.proxy.RetrieveProperties(tfCollector, new[] { spec });
            }

            /// <summary>
            /// Build ful traversal specification.
            /// </summary>
            /// <returns>An array of SelectionSpecs, where each member of the array describes the fields of a specification used to control the filtering of objects to include in a query.</returns>
            private SelectionSpec[] BuildFullTraversalSpecs()
            {
                // Create a SelectionSpec for the RP to RP traversal.
                var rpRp = new TraversalSpec();
                rpRp.name = "rpToRp";
                rpRp.type = "ResourcePool";
                rpRp.path = "resourcePool";
                rpRp.skip = false;
                rpRp.skipSpecified = true;
                rpRp.selectSet = new SelectionSpec[] { new SelectionSpec(), new SelectionSpec() };
                rpRp.selectSet[0].name = "rpToRp"; // RP to RP traversal name.
                rpRp.selectSet[1].name = "rpToVm"; // RP to VM traversal name.

                // Create a SelectionSpec for the RP to VM traversal.
                var rpVm = new TraversalSpec();
                rpVm.name = "rpToVm";
                rpVm.type = "ResourcePool";
                rpVm.path = "vm";
                rpVm.skip = false;
                rpVm.skipSpecified = true;

                // Create a SelectionSpec for the CR to RP traversal.
                var crRp = new TraversalSpec();
                crRp.name = "crToRp"; // CR to RP traversal name.
                crRp.type = "ComputeResource";
                crRp.path = "resourcePool";
                crRp.skip = false;
                crRp.skipSpecified = true;
                crRp.selectSet = new SelectionSpec[] { new SelectionSpec(), new SelectionSpec() };
                crRp.selectSet[0].name = "rpToRp"; // RP to RP traversal name.
                crRp.selectSet[1].name = "rpToVm"; // RP to VM traversal name.

                // Create a SelectionSpec for the CR to host traversal.
                var crH = new TraversalSpec();
                crH.name = "crToH";
                crH.type = "ComputeResource";
                crH.path = "host";
                crH.skip = false;
                crH.skipSpecified = true;

                // Create a SelectionSpec for the Datacenter to host folder traversal.
                var dcHf = new TraversalSpec();
                dcHf.name = "dcToHf"; // DC to host folder traversal name.
                dcHf.type = "Datacenter";
                dcHf.path = "hostFolder";
                dcHf.skip = false;
                dcHf.selectSet = new SelectionSpec[] { new SelectionSpec() };
                dcHf.selectSet[0].name = "visitFolders"; // Revisit folders.

                // Create a SelectionSpec for the Datacenter to VM folder traversal.
                var dcVmf = new TraversalSpec();
                dcVmf.name = "dcToVmf"; // DC to VM folder traversal name.
                dcVmf.type = "Datacenter";
                dcVmf.path = "vmFolder";
                dcVmf.skip = false;
                dcVmf.skipSpecified = true;
                dcVmf.selectSet = new SelectionSpec[] { new SelectionSpec() };
                dcVmf.selectSet[0].name = "visitFolders"; // Revisit folders.

                // Create a SelectionSpec for the host to VM folder traversal.
                var hToVm = new TraversalSpec();
                hToVm.name = "HToVm";
                hToVm.type = "HostSystem";
                hToVm.path = "vm";
                hToVm.skip = false;
                hToVm.skipSpecified = true;
                hToVm.selectSet = new SelectionSpec[] { new SelectionSpec() };
                hToVm.selectSet[0].name = "visitFolders"; // Revisit folders.

                // Create a SelectionSpec for Revisiting folders.
                var visitFolders = new TraversalSpec();
                visitFolders.name = "visitFolders";
                visitFolders.type = "Folder";
                visitFolders.path = "childEntity";
                visitFolders.skip = false;
                visitFolders.skipSpecified = true;
                visitFolders.selectSet = new SelectionSpec[] { new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec() };
                visitFolders.selectSet[0].name = "visitFolders"; // Revisit folders.
                visitFolders.selectSet[1].name = "dcToHf"; // DC to host folder traversal.
                visitFolders.selectSet[2].name = "dcToVmf"; // DC to VM folder traversal.
                visitFolders.selectSet[3].name = "crToH"; // CR to host traversal.
                visitFolders.selectSet[4].name = "crToRp"; // CR to RP traversal.
                visitFolders.selectSet[5].name = "HToVm"; // Host to the VM folder traversal.
                visitFolders.selectSet[6].name = "rpToVm"; // RP to VM folder traversal.

                return new[] { visitFolders, dcVmf, dcHf, crH, crRp, rpRp, hToVm, rpVm };
            }

            private PropertySpec[] BuildPropertySpecArray(string[][] typeinfo)
            {
                // Eliminate duplicates
                var tSpecSetMap = new Hashtable();
                for (int p = 0; p < typeinfo.Length; ++p)
                {
                    var pathSet = (Hashtable)tSpecSetMap[typeinfo[p][0]];
                    if (pathSet == null)
                    {
                        pathSet = new Hashtable();
                        tSpecSetMap[typeinfo[p][0]] = pathSet;
                    }
                    var first = false;
                    for (int index = 0; index < typeinfo[p].Length; ++index)
                    {
                        var pathSetElement = typeinfo[p][index];
                        if (first)
                        {
                            if (!pathSet.Contains(pathSetElement))
                            {
                                pathSet[pathSetElement] = string.Empty;
                            }
                        }
                        else
                        {
                            first = true;
                        }
                    }
                }

                // Create property specifications.
                var propertyspecs = new ArrayList();
                foreach (string type in tSpecSetMap.Keys)
                {
                    var propertyspec = new PropertySpec();
                    var pathSet = (Hashtable)tSpecSetMap[type];
                    propertyspec.type = type;
                    propertyspec.all = pathSet.Count == 0;
                    propertyspec.pathSet = new string[pathSet.Count];
                    var i = 0;
                    foreach (var element in pathSet.Keys)
                    {
                        propertyspec.pathSet[i++] = (string)element;
                    }
                    propertyspecs.Add(propertyspec);
                }

                return (PropertySpec[])propertyspecs.ToArray(typeof(PropertySpec));
            }

            private static object GetProperty(ObjectContent content, string propertyName)
            {
                if (content == null || content.propSet == null || String.IsNullOrEmpty(propertyName))
                {
                    return null;
                }

                var prop = content.propSet.Where(p => string.Equals(p.name, propertyName, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
                return prop != null ? prop.val : null;
            }

			private ManagedEntity GetManagedEntityContent(ManagedObjectReference item, ObjectContent[] ocary, ManagedEntity parent)
			{
				if (item == null || ocary == null)
				{
					return null;
				}
				// Locate this item.
				var content = ocary.Where(c => c.obj != null && c.obj.Value == item.Value)
					.SingleOrDefault();
				if (content == null)
				{
					return null;
				}
				var entity = new ManagedEntity(content.obj.type, content.obj.Value, Uri.UnescapeDataString(GetProperty(content, @"name") as string));
				entity.Parent = parent;
				if (entity.Parent != null)
				{
					entity.Parent.Children.Add(entity);
				}

				if (string.Equals(item.type, "VirtualMachine", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(item.type, "ComputeResource", StringComparison.OrdinalIgnoreCase))
				{
                    if (string.Equals(item.type, "VirtualMachine", StringComparison.OrdinalIgnoreCase))
                    {
						AddVirtualMachineProperties(item, entity);
					}
					return entity;
				}

				// Get child items
				ManagedObjectReference[] childEntities = null;
				if (string.Equals(item.type, "HostSystem", StringComparison.OrdinalIgnoreCase))
				{
					// Host system
					childEntities = GetProperty(content, @"vm") as ManagedObjectReference[];
				}
				else
				{
					// Check for child entities
					childEntities = GetProperty(content, @"childEntity") as ManagedObjectReference[];
				}
				if (childEntities != null)
				{
					foreach (var child in childEntities)
					{
						GetManagedEntityContent(child, ocary, entity);
					}
				}

				if (string.Equals(item.type, "HostSystem", StringComparison.OrdinalIgnoreCase))
				{
					// there are system virtual machines reported in compute resources.
					return entity;
				}

				// Include hosts of the ComputeResource
				// Find compute resources that use this datacenter
				foreach (var hosts in ocary.Where(cr => cr.obj != null && string.Equals(cr.obj.type, "ComputeResource", StringComparison.OrdinalIgnoreCase)
					&& GetOwnerContent(cr, ocary) == content)
					.Select(cr => GetProperty(cr, @"host") as ManagedObjectReference[]))
				{
					// Add hosts to Datacenter
					if (hosts != null)
					{
						for (int hi = 0; hi < hosts.Length; hi++)
						{
							GetManagedEntityContent(hosts[hi], ocary, entity);
						}
					}
				}

				return entity;
			}

            private void AddVirtualMachineProperties(ManagedObjectReference vm, ManagedEntity vmEntity)
            {
                if(vm == null || vmEntity == null)
                {
                    return;
                }
                var vmResponse = provider.GetObjectProperties(vm, new[] { "summary" });
                if (vmResponse == null || vmResponse.Length != 1 || vmResponse[0].propSet == null)
                {
                    return;
                }

                foreach (var propVal in vmResponse[0].propSet)
                {
                    if(!StringComparer.OrdinalIgnoreCase.Equals("summary", propVal.name))
                    {
                        continue;
                    }
                    VirtualMachineSummary summary;
                    if ((summary = propVal.val as VirtualMachineSummary) != null)
                    {
                        if (summary.config != null)
                        {
                            vmEntity.Properties["OperatingSystem"] = summary.config.guestFullName;
                        }
                        if (summary.runtime != null)
                        {
                            vmEntity.Properties["State"] = summary.runtime.powerState;
                        }
                        vmEntity.Properties["hasSnapshots"] = hasSnapshots(vm);
                    }
                }
            }

            private bool hasSnapshots(ManagedObjectReference vmMor)
            {
                if (listSnapshot(vmMor))
                {
                    return true;
                }
                return false;
            }

            // Methods for snapshot listing.
            private bool listSnapshot(ManagedObjectReference vmMor)
            {
                var snapPropVals = provider.GetObjectProperties(vmMor, new[] { "snapshot" });
                if (snapPropVals != null && snapPropVals.Length > 0)
                {
                    var snapPropSet = snapPropVals[0].propSet;
                    if (snapPropSet != null && snapPropSet.Length > 0)
                    {
                        var snapTree = ((VirtualMachineSnapshotInfo)snapPropSet[0].val).rootSnapshotList;
                        traverseSnapshotInTree(snapTree, null, true);
                    }
                    else
                    {
                        Tracer.TraceInformation("No Snapshots found");
                        return false;
                    }
                }
                return true;
            }

            private ManagedObjectReference traverseSnapshotInTree(VirtualMachineSnapshotTree[] snapTree, string findName, bool print)
            {
                ManagedObjectReference snapmor = null;
                if (snapTree == null)
                {
                    return snapmor;
                }
                for (int i = 0; i < snapTree.Length && snapmor == null; i++)
                {
                    VirtualMachineSnapshotTree node = snapTree[i];
                    if (print)
                    {
                        Tracer.TraceInformation("Snapshot Name : " + node.name);
                    }
                    if (findName != null && node.name.Equals(findName))
                    {
                        snapmor = node.snapshot;
                    }
                    else
                    {
                        VirtualMachineSnapshotTree[] childTree = node.childSnapshotList;
                        snapmor = traverseSnapshotInTree(childTree, findName, print);
                    }
                }
                return snapmor;
            }

            private static ObjectContent GetOwnerContent(ObjectContent content, ObjectContent[] ocary)
            {
                ManagedObjectReference owner;
                if (content != null && ocary != null)
                {
                    // Get the owner (move up 2 levels)
                    ManagedObjectReference parent;
                    ObjectContent parentContent;
                    parent = owner = GetProperty(content, @"parent") as ManagedObjectReference;
                    // Find the owner
                    if (owner != null)
                    {
                        if ((parentContent = ocary.Where(c => c.obj != null && c.obj.Value == parent.Value)
                                                .SingleOrDefault()) != null)
                        {
                            // Find the owner object
                            parent = owner = GetProperty(parentContent, "parent") as ManagedObjectReference;
                            if (owner != null)
                            {
                                return ocary.Where(c => c.obj != null && c.obj.Value == parent.Value)
                                    .SingleOrDefault();
                            }
                        }
                    }
                }
                return null;
            }

            #endregion
        }

        private sealed class GuestConfig
        {
            public GuestConfig(VMwareProvider provider, string guestId)
                : this()
            {
                this.provider = provider;
                this.guestId = guestId;
            }

            private readonly VMwareProvider provider;
            private readonly string guestId;
            private BackgroundWorker worker;

            public GuestConfig(VMwareProvider provider, string guestId, BackgroundWorker worker)
                : this(provider, guestId)
            {
                this.worker = worker;
            }

            private GuestConfig()
            {
                // Do nothing.
            }

            private static Regex regexLink = new Regex("<a href=\".*?\">");

            public string GetFirmwareType()
            {
                try
                {
                    // Create a reference to the object managed object (machine).
                    var machine = GetManagedReferenceForInstance();
                    var content = provider.GetObjectProperties(machine, new string[] { @"config.firmware" });
                    if (content == null || content.Length == 0)
                    {
                        Tracer.TraceError("VMwareProvider.GuestConfig.UpdateNvramConfiguration: failed to retreive properties.");
                        return null;
                    }

                    // Traverse through properties and update configuration.
                    foreach (var cc in content)
                    {
                        if (cc == null || cc.propSet == null || cc.propSet.Length == 0)
                        {
                            continue;
                        }
                        for (int ip = 0; ip < cc.propSet.Length; ip++)
                        {
                            if (string.Equals(cc.propSet[ip].name, @"config.firmware", StringComparison.OrdinalIgnoreCase))
                            {
                                return cc.propSet[ip].val as string;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.GetFirmwareType: failed to retreive properties {0}.", ex.ToString());
                }
                return null;
            }

            public bool DownloadAndParseNVRAMFile(GuestConfiguration configuration, string nvramPath, string nvramFile)
            {
                return true;
            }

            /// <summary>
            /// Obtains guest instance configuration.
            /// </summary>
            /// <returns>guest configuration on success, null on failure</returns>
            public GuestConfiguration GetGuestConfiguration()
            {
                // Create a reference to the object managed object (machine).
                var machine = GetManagedReferenceForInstance();
                var content = provider.GetObjectProperties(machine, new string[] { @"config", "runtime" });
                if (content == null || content.Length == 0)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.GetGuestConfiguration: failed to retreive properties.");
                    return null;
                }

                var guestConfig = new GuestConfiguration(guestId);
				guestConfig.Generation = 1;

                // Traverse through properties and update configuration.
                foreach (var cc in content)
                {
                    if (cc == null || cc.propSet == null || cc.propSet.Length == 0)
                    {
                        continue;
                    }

                    for (int ip = 0; ip < cc.propSet.Length; ip++)
                    {
                        if (string.Equals(cc.propSet[ip].name, @"runtime", StringComparison.OrdinalIgnoreCase))
                        {
                            UpdateConfiguration(guestConfig, cc.propSet[ip].val as VirtualMachineRuntimeInfo);
                        }
                        else if (string.Equals(cc.propSet[ip].name, @"config", StringComparison.OrdinalIgnoreCase))
                        {
                            UpdateConfiguration(guestConfig, cc.propSet[ip].val as VirtualMachineConfigInfo);
                        }
                    }
                }
                return guestConfig;
            }

            public bool GetGuestDisks(GuestConfiguration configuration, string targetPath)
            {
                // Obtain data store for the guest.
                var dataCenterName = GetDataCenterForVM();
                var fileMap = new Dictionary<string, List<string>>();

                // Attemp to download controller information with assumption that they all specify same datacenter.
                if (string.IsNullOrEmpty(dataCenterName))
                {
                    ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid data centrer container."));
                }
                if (!GetControllersDisks(fileMap, dataCenterName, configuration.IDEControllers, targetPath))
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.GetGuestDisks: failed to obtain the IDE disks");
                    return false;
                }
                if (!GetControllersDisks(fileMap, dataCenterName, configuration.SCSIControllers, targetPath))
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.GetGuestDisks: failed to obtain the SCSI disks");
                    return false;
                }
                return true;
            }

            #region Helper methods

            private ManagedObjectReference GetManagedReferenceForInstance()
            {
                return new ManagedObjectReference() { type = "VirtualMachine", Value = guestId };
            }

            private string GetDataCenterForVM()
            {
                var parentSearch = provider.GetMoRefProp(GetManagedReferenceForInstance(), "parent");
                while (parentSearch != null && !parentSearch.type.Equals("Datacenter", StringComparison.OrdinalIgnoreCase))
                {
                    parentSearch = provider.GetMoRefProp(parentSearch, "parent");
                }
                if (parentSearch == null)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.GetDataCenterForVM: failed to obtain datacenter reference.");
                    return null;
                }
                return provider.GetDynamicProperty<string>(parentSearch, "name");
            }

            private void UpdateConfiguration(GuestConfiguration configuration, VirtualMachineConfigInfo vmConfig)
            {
                if (configuration == null || vmConfig == null)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.UpdateConfiguration: invalid parameters");
                    return;
                }

                // Obtain guest instance name.
                configuration.Name = Uri.UnescapeDataString(vmConfig.name);
                configuration.Notes = vmConfig.annotation;
                var numCPU = Math.Max(vmConfig.hardware.numCPU, 1);
                configuration.CPU = new CPU(numCPU, numCPU);
                configuration.Memory = vmConfig.hardware.memoryMB;

                // Traverse through devices updating hardware configuration.
                var ideControllers = new List<Controller>();
                var scsiControllers = new List<Controller>();
                var adapters = new List<NetworkAdapter>();
                var disks = new List<DiskDrive>();

                // Traverse through hardware devices.
                foreach (var device in vmConfig.hardware.device)
                {
                    if (device is VirtualIDEController)
                    {
                        var ideCtrlDevice = (VirtualIDEController)device;
                        var ideController = new GuestIDEController()
                        {
                            Address = ideCtrlDevice.busNumber.ToString(),
                            Name = ideCtrlDevice.deviceInfo.label,
                            Value = ideCtrlDevice.key.ToString()
                        };

                        ideControllers.Add(ideController);
                    }
                    else if (device is VirtualSCSIController)
                    {
                        var scsiCtrlDevice = (VirtualSCSIController)device;
                        var scsiController = new GuestSCSIController()
                        {
                            Address = scsiCtrlDevice.busNumber.ToString(),
                            Name = scsiCtrlDevice.deviceInfo.label,
                            Value = scsiCtrlDevice.key.ToString()
                        };

                        scsiControllers.Add(scsiController);
                    }
                    else if (device is VirtualEthernetCard)
                    {
                        var netDevice = (VirtualEthernetCard)device;
                        var adapter = new GuestNetworkAdapter()
                        {
                            Address = netDevice.macAddress,
                            Name = netDevice.deviceInfo.label,
                            VirtualSwitchName = netDevice.deviceInfo.summary
                        };

                        adapters.Add(adapter);
                    }
                    else if (device is VirtualCdrom)
                    {
                        var cdRomDevice = (VirtualCdrom)device;
                        var cdRom = new GuestDVDDrive()
                        {
                            Name = cdRomDevice.deviceInfo.label,
                            Address = cdRomDevice.unitNumber.ToString(),
                            Value = cdRomDevice.controllerKey.ToString()
                        };

                        disks.Add(cdRom);
                    }
                    else if (device is VirtualDisk)
                    {
                        var vDisk = (VirtualDisk)device;
                        var vDiskInfo = vDisk.backing as VirtualDeviceFileBackingInfo;
                        if (vDiskInfo == null)
                        {
                            Tracer.TraceError("VMwareProvider.GuestConfig.UpdateConfiguration: failed to read virtual disk backing information.");
                        }
                        var virtualDisk = new GuestHardDiskDrive()
                        {
                            Name = vDisk.deviceInfo.label,
                            Address = vDisk.unitNumber.ToString(),
                            IsPhysicalDisk = vDiskInfo is VirtualDiskRawDiskMappingVer1BackingInfo,
                            Value = vDisk.controllerKey.ToString(),
							capacityInKB = (ulong)vDisk.capacityInKB
                        };

                        if (vDiskInfo != null)
                        {
                            virtualDisk.Connection = vDiskInfo.fileName;
                        }
                        disks.Add(virtualDisk);
                    }
                }

                // Attemp to locate nvram path.
                var nvramEntry = vmConfig.extraConfig.FirstOrDefault(o => o.key == @"nvram");
                if (nvramEntry != null && vmConfig.files.vmPathName != null)
                {
                    if (configuration.Bios == null)
                    {
                        configuration.Bios = new BIOS();
                    }
                    var nvramFile = nvramEntry.value as string;
                    var nvramPath = vmConfig.files.vmPathName.Substring(0, vmConfig.files.vmPathName.LastIndexOf(@"/"));
                    configuration.Bios.Firmware = GetFirmwareType();
                    if (configuration.Bios.Firmware == "efi")
                    {
                        configuration.Generation = 2;

                        DownloadAndParseNVRAMFile(configuration, nvramPath, nvramFile);
                    }
                }

                // Update controllers.
                if (ideControllers.Count < 2)
                {
                    // Add placeholder entry for the other IDE controller.
                    for (int n = ideControllers.Count; n < 2; n++)
                    {
                        var ideController = new GuestIDEController();
                        ideController.Address = n.ToString();
                        ideController.Status = DeviceStatus.NotPresent;
                        ideControllers.Add(ideController);
                    }
                }

                // Update controllesr.
                FixupDisks(disks, ideControllers, scsiControllers);

                configuration.IDEControllers = ideControllers.ToArray();
                configuration.SCSIControllers = scsiControllers.ToArray();
                configuration.NetworkAdapters = adapters.ToArray();
            }

            private void UpdateConfiguration(GuestConfiguration configuration, VirtualMachineRuntimeInfo vmRuntimeInfo)
            {
                if (configuration == null || vmRuntimeInfo == null)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.UpdateConfiguration: invalid parameters");
                    return;
                }
                configuration.State = GuestStateFromVMwarePowerState(vmRuntimeInfo.powerState);
            }

            /// <summary>
            /// Associates disks with their controllers using the controller keys and clears the keys afterwards.
            /// </summary>
            private static void FixupDisks(List<DiskDrive> disks, List<Controller> ideControllers, List<Controller> scsiControllers)
            {
                if (disks == null || disks.Count == 0)
                {
                    return;
                }

                foreach (var disk in disks)
                {
                    var ownerKey = disk.Value as string;
                    if (string.IsNullOrEmpty(ownerKey))
                    {
                        Tracer.TraceError("VMwareProvider.GuestConfig.FixupDisks: can't locate controller information.");
                        continue;
                    }

                    Controller owner;
                    if (ideControllers != null
                        && (owner = ideControllers.Find(c => string.Equals(c.Value as string, ownerKey, StringComparison.OrdinalIgnoreCase))) != null)
                    {
                        owner.AddDisk(disk);
                        continue;
                    }
                    if (scsiControllers != null
                        && (owner = scsiControllers.Find(c => string.Equals(c.Value as string, ownerKey, StringComparison.OrdinalIgnoreCase))) != null)
                    {
                        owner.AddDisk(disk);
                        continue;
                    }
                    Tracer.TraceError("VMwareProvider.GuestConfig.FixupDisks: failed to associate virtual disk with the controller.");
                }

                // Clear the temporary controller keys.
                foreach (var disk in disks)
                {
                    disk.Value = null;
                }
                if (ideControllers != null)
                {
                    ideControllers.ForEach(c => c.Value = null);
                }
                if (scsiControllers != null)
                {
                    scsiControllers.ForEach(c => c.Value = null);
                }
            }

            private bool GetControllersDisks(Dictionary<string, List<string>> fileMap, string dataCenterName, Controller[] controllers, string targetPath)
            {
                if (String.IsNullOrEmpty(dataCenterName))
                {
                    return false;
                }
                if (controllers == null || controllers.Length == 0)
                {
                    // For now its a NOOP, even if we don't have disks this is not an error on the platform side of the things.
                    return true;
                }

                foreach (var controller in controllers)
                {
                    // Check for good measure
                    if (controller.Disks == null || controller.Disks.Count == 0)
                    {
                        continue;
                    }

                    // Attemp to download disks.
                    foreach (var disk in controller.Disks)
                    {
                        if (worker != null && worker.CancellationPending)
                        {
                            return false;
                        }

                        if (!(disk is GuestHardDiskDrive && !disk.IsPhysicalDisk))
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(disk.Connection))
                        {
                            Tracer.TraceWarning("VMwareProvider.GuestConfig.GetControllersDisks: invalid backing information for virtual disk.");
                            continue;
                        }

						Tracer.TraceInformation("About to download disk files for {0}, datacenter {1} to {2}", disk.Connection ?? "", dataCenterName ?? "", targetPath ?? "");
						if (!DownloadDiskFiles(fileMap, dataCenterName, disk, targetPath))
						{
							ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to download virtual disk files."));
						}
                    }
                }
                return true;
            }

            private bool DownloadDiskFiles(Dictionary<string, List<string>> fileMap, string dataCenterName, DiskDrive disk, string targetPath)
            {
                // Check for input correctness.
                if (fileMap == null || string.IsNullOrEmpty(dataCenterName)
                    || disk == null || string.IsNullOrEmpty(disk.Connection) || string.IsNullOrEmpty(targetPath))
                {
                    return false;
                }

                //
                //  Example of backing information: [datastore2] WIN7_R2/WIN7_R2.vmdk
                //
                var dataStorePosIdx = disk.Connection.IndexOf("[");
                var dataStoreNameEndIdx = disk.Connection.IndexOf(@"]", dataStorePosIdx);
				if (dataStorePosIdx < 0 || dataStoreNameEndIdx <= dataStorePosIdx)
				{
					Tracer.TraceError("VMwareProvider.GuestConfig.DownloadDiskFiles: failed to obtain datastore name for {0}.", disk.Connection);
					return false;
				}
                var dataStoreName = disk.Connection.Substring(dataStorePosIdx + 1, dataStoreNameEndIdx - dataStorePosIdx - 1);

                // Extract the name of the datastore, compute path.
                var folderName = disk.Connection.Substring(dataStoreNameEndIdx + 1).Trim();
                // Compute the homeDisk filename.
                var fileNameIdx = folderName.LastIndexOf(@"/");
                if (fileNameIdx <= 0)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.DownloadDiskFiles: failed to obtain folder name for {0}.", disk.Connection);
                    return false;
                }
                var fileName = folderName.Substring(fileNameIdx + 1).Trim();
                folderName = folderName.Substring(0, fileNameIdx).Trim();
                var fullFolderName = string.Concat(@"[", dataStoreName, @"] ", folderName);

                // Get the map of file paths to folders, and obtain the map.
                if (!GetFolderFileMap(fileMap, dataCenterName, dataStoreName, folderName, fullFolderName) || !fileMap.ContainsKey(fullFolderName))
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.DownloadDiskFiles: failed to get folder content for {0} ({1} {2} {3}).",
                        disk.Connection, dataCenterName, dataStoreName, folderName);
                    return false;
                }

                // Put the map disk names in the map.
                var fileUrls = fileMap[fullFolderName];
                if (fileUrls == null || fileUrls.Count == 0)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.DownloadDiskFiles: there are no files in the datastore folder.");
                    return false;
                }

                var baseFilename = fileName.Substring(0, fileName.Length - @".vmdk".Length);
                // The IDE controller behaves differently, the files are name WIN7 only and not WIN7-******.
                baseFilename = Regex.Replace(baseFilename, @"-\d{6}$", "");

                // VMDK filename information maps to the urls.
                var relativeFileNames = new Dictionary<string, string>();

                // Create a map of matching ".vmdk" files in the url collection.
                foreach (var fileUrl in fileUrls)
                {
                    var decodedFileUrl = WebUtility.UrlDecode(fileUrl);
                    var fileNameEndIdx = decodedFileUrl.LastIndexOf(@"?");
                    if (fileNameEndIdx > 0)
                    {
                        var fileNameStartIdx = decodedFileUrl.LastIndexOf(@"/", fileNameEndIdx);
                        if (fileNameStartIdx < fileNameEndIdx)
                        {
                            var decodedFilename = decodedFileUrl.Substring(fileNameStartIdx + 1, fileNameEndIdx - fileNameStartIdx - 1);
                            if (decodedFilename.EndsWith(@".vmdk", StringComparison.OrdinalIgnoreCase)
                                && ((decodedFilename.StartsWith(baseFilename + @"-", StringComparison.OrdinalIgnoreCase)
                                    || decodedFilename.StartsWith(baseFilename + @".", StringComparison.OrdinalIgnoreCase))
                                    && decodedFilename.Length >= baseFilename.Length + @".vmdk".Length && decodedFilename.IndexOfAny(new[] { ' ', '_' }, baseFilename.Length) < 0))
                            {
                                relativeFileNames[decodedFilename] = fileUrl;
                            }
                        }
                    }
                }

                if (relativeFileNames.Count == 0)
                {
                    Tracer.TraceError("VMwareProvider.GuestConfig.DownloadDiskFiles: no virtual disk files where found in data store.");
                    return false;
                }

                // Store the files in the targeted path.
                targetPath = Path.Combine(targetPath, Guid.NewGuid().ToString());
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }

                var newFiles = new List<string>();

                foreach (var filename in relativeFileNames)
                {
                    if (worker != null && worker.CancellationPending)
                    {
                        return false;
                    }

                    // Construct parameters that identify the source file and the destination to save to.
                    var storageFilename = Path.Combine(targetPath, filename.Key);

                    if (!DownloadFile(filename.Value, filename.Key, storageFilename))
                    {
                        Tracer.TraceError("VMwareProvider.GuestConfig.DownloadDiskFiles: failed to download file {0}.", filename.Key);

                        return false;
                    }

                    newFiles.Add(storageFilename);
                }

                disk.Connection = Path.Combine(targetPath, fileName);

				disk.Value = newFiles;
                return true;
            }

            private bool GetFolderFileMap(Dictionary<string, List<string>> fileMap, string dataCenterName, string dataStoreName, string folder, string key)
            {
                // Check for valid input.
                if (fileMap == null || string.IsNullOrEmpty(folder))
                {
                    return false;
                }
                if (fileMap.ContainsKey(key))
                {
                    return true;
                }

                try
                {
                    // Create the HTTP request.
                    var url = string.Format(@"{0}/folder/{1}?dcPath={2}&dsName={3}", provider.hostUrl, Uri.EscapeDataString(folder), Uri.EscapeDataString(dataCenterName), Uri.EscapeDataString(dataStoreName));
                    Tracer.TraceInformation("About to receive folder map ({0})", url);

                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Credentials = new NetworkCredential(provider.userName, provider.password);
                    request.UserAgent = "galtavex Migration Kit";

                    // Capture the HTTP headers to get the file stream.
                    string pageContent;
                    using (var sr = new StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        pageContent = sr.ReadToEnd();
                    }

                    // Create a regular expression to search for hyperlinks.
                    var matches = regexLink.Matches(pageContent);

                    // Update the map.
                    var urls = new List<string>();
                    if (matches != null && matches.Count > 0)
                    {
                        foreach (var match in matches)
                        {
                            var content = ((Match)match).Value;
                            var pos = content.IndexOf("\"") + 1;
                            var len = content.LastIndexOf("\"") - pos;
                            if (len <= 0)
                            {
                                Tracer.TraceError("VMwareProvider.GuestConfig.GetFolderFileMap: invalid entry.");
                                continue;
                            }
                            // Add it to the list.
                            urls.Add(WebUtility.HtmlDecode(content.Substring(pos, len)));
                        }
                    }
                    fileMap[key] = urls;
                    return true;
                }
                catch (Exception ex)
                {
                    if (ExceptionPolicy.HandleException(ex))
                    {
                        throw;
                    }
                }
                return false;
            }

            long downloadTotal = 0;
            long downloadReceived = 0;
            bool downloadFileComplete = false;
            bool downloadFileFailed = false;

            private bool DownloadFile(string fileUrl, string displayName, string targetPath)
            {
                this.downloadTotal = this.downloadReceived = 0;
                this.downloadFileComplete = this.downloadFileFailed = false;
                Tracer.TraceInformation("About to download file {0} from {1}{2} to {3}", displayName, provider.hostUrl, fileUrl, targetPath);

                WebClient client = null;
                try
                {
                    client = new WebClient()
                    {
                        Credentials = new NetworkCredential(provider.userName, provider.password)
                    };

                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.DownloadFileProgressChanged);
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(this.DownloadFileCompleted);

                    client.DownloadFileAsync(new Uri(provider.hostUrl + fileUrl), targetPath);
                    while (true)
                    {
                        if (this.worker != null)
                        {
                            if (this.worker.CancellationPending)
                            {
                                client.CancelAsync();
                                break;
                            }
                            else
                            {
                                if (this.downloadTotal != 0)
                                {
                                    var progress = string.Format("Downloading file {0}...\n{1}MB of {2}MB received.", displayName, this.downloadReceived, this.downloadTotal);
                                    this.worker.ReportProgress((int)(-100 * this.downloadReceived / this.downloadTotal), progress);
                                }
                            }
                        }
                        if (this.downloadFileComplete)
                        {
                            break;
                        }
						Thread.Sleep(250);
                    }
                }
                finally
                {
                    if (client != null)
                    {
                        client.Dispose();
                    }
                }

                return !this.downloadFileFailed && (this.worker == null || !this.worker.CancellationPending);
            }

            private void DownloadFileProgressChanged(object sender, DownloadProgressChangedEventArgs e)
            {
                if (this.worker != null)
                {
                    if (this.worker.CancellationPending)
                    {
                        this.downloadFileComplete = true;
                    }

                    this.downloadReceived = e.BytesReceived / (1024 * 1024);
                    this.downloadTotal = e.TotalBytesToReceive / (1024 * 1024);
                }
            }

            private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
            {
                this.downloadFileFailed = e.Error != null || e.Cancelled;
                this.downloadFileComplete = true;
            }

            #endregion
        }

        /// <summary>
        /// The NvRam class provides a reader and binary modification capability for VMWare NVRam
        /// files used by EFI environments.
        /// </summary>
        private class NvRam
        {
            /// <summary>
            /// Array of boot device indexes in the order in which they should be booted.
            /// </summary>
            private ushort[] m_bootOrder;

            /// <summary>
            /// Mapping of boot device indexes with a display label.
            /// </summary>
            private Dictionary<ushort, string> m_bootDesc;

            /// <summary>
            /// Mapping of boot device indexes with the device path.
            /// </summary>
            private Dictionary<ushort, string> m_bootPath;

            /// <summary>
            /// Get the array of boot device indexes in the order in which they should be booted.
            /// </summary>
            /// <returns>Returns the boot order array.</returns>
            public ushort[] GetBootOrder()
            {
                return m_bootOrder;
            }

            /// <summary>
            /// Get the display label for the given boot device index.
            /// </summary>
            /// <param name="index">The relevant boot device index.</param>
            /// <returns>Returns the display label for the device index.</returns>
            public string GetBootDesc(ushort index)
            {
                string s;
                if (m_bootDesc.TryGetValue(index, out s))
                {
                    return s;
                }
                return null;
            }

            /// <summary>
            /// Get the boot device path for the given boot device index.
            /// </summary>
            /// <param name="index">The relevant boot device index.</param>
            /// <returns>Returns the boot device path for the device index.</returns>
            public string GetBootPath(ushort index)
            {
                string s;
                if (m_bootPath.TryGetValue(index, out s))
                {
                    return s;
                }
                return null;
            }

            /// <summary>
            /// Parse the boot order value from the binary data. The boot order defines 
            /// the order in which the boot devices should be queried.
            /// </summary>
            /// <param name="bytes">The array of bytes storing the boot order.</param>
            /// <param name="offset">Offset within the storage to start reading the data.</param>
            /// <param name="limit">The first offset after the last read value.</param>
            private void ParseBootOrder(byte[] bytes, int offset, int limit)
            {
                m_bootOrder = new ushort[(limit - offset) / 2];
                int i = 0;
                while (offset + 1 < limit)
                {
                    m_bootOrder[i++] = BitConverter.ToUInt16(bytes, offset);
                    offset += 2;
                }
            }

            /// <summary>
            /// Parse the boot entry from the binary data. This describes the boot
            /// devices and the paths used to query them.
            /// </summary>
            /// <param name="index">The boot device array index.</param>
            /// <param name="bytes">The array of bytes storing the boot device entry.</param>
            /// <param name="offset">Offset within the storage to start reading the data.</param>
            /// <param name="limit">The first offset after the last read value.</param>
            /// <returns>Returns the result, where true means success, and false means failure.</returns>
            public bool ParseBootEntry(ushort index, byte[] bytes, int offset, int limit)
            {
                if (offset + 8 + 4 > limit)
                {
                    return false;
                }
                int count = BitConverter.ToUInt16(bytes, offset + 4);
                if (offset + 8 + 4 + count > limit)
                {
                    return false;
                }
                StringBuilder b = new StringBuilder(count / 2);
                offset += 6;
                while (offset + 1 < limit)
                {
                    char c = BitConverter.ToChar(bytes, offset);
                    offset += 2;
                    if (c == 0)
                    {
                        break;
                    }
                    b.Append(c);
                }
                m_bootDesc[index] = b.ToString();

                b = new StringBuilder(1024);
                while (offset + 4 < limit)
                {
                    byte typ = bytes[offset];
                    byte sub = bytes[offset + 1];
                    ushort len = BitConverter.ToUInt16(bytes, offset + 2);
                    if (offset + len > limit)
                    {
                        return false;
                    }
                    if (typ == 127 && sub == 255)
                    {
                        break;
                    }
                    else if (typ == 4 && sub == 1 && len >= 42)
                    {
                        // This is a hard reference to the filesystem partition.
                        b.AppendFormat(@"\HD({0},GPT{1,8:X8}-{2,4:X4}-{3,4:X4}-{4,2:X2}{5,2:X2}-{6,2:X2}{7,2:X2}{8,2:X2}{9,2:X2}{10,2:X2}{11,2:X2},{12},{13})",
                            BitConverter.ToUInt32(bytes, offset + 4), BitConverter.ToUInt32(bytes, offset + 24),
                            BitConverter.ToUInt16(bytes, offset + 28), BitConverter.ToUInt16(bytes, offset + 30),
                            bytes[offset + 32], bytes[offset + 33], bytes[offset + 34], bytes[offset + 35],
                            bytes[offset + 36], bytes[offset + 37], bytes[offset + 38], bytes[offset + 39],
                            BitConverter.ToUInt64(bytes, offset + 8), BitConverter.ToUInt64(bytes, offset + 16));
                    }
                    else if (typ == 4 && sub == 4)
                    {
                        // This is the path within the filesystem partition of the boot device.
                        for (int o = offset + 4; o + 1 < limit; o += 2)
                        {
                            char c = BitConverter.ToChar(bytes, o);
                            if (c == 0)
                            {
                                break;
                            }
                            b.Append(c);
                        }
                    }
                    else
                    {
                        // These are the device types we know about; if any other value
                        // shows up, it means we don't know what we're doing and so we
                        // should abort.
                        return false;
                    }
                    offset += len;
                }
                m_bootPath[index] = b.ToString();
                return true;
            }

            /// <summary>
            /// Find & parse the EFI NVRam binary array of bytes.
            /// </summary>
            /// <param name="bytes">The array of bytes storing the EFI NVRAM.</param>
            public void LoadAndParse(byte[] bytes)
            {
                // Clear out any old data in our data structures.
                m_bootOrder = null;
                m_bootDesc = new Dictionary<ushort, string>();
                m_bootPath = new Dictionary<ushort, string>();

                // The NVRam is stored in a block identified by a specific magic number.
                // Within the data portion we find a linked list of variables describing
                // the nvram state.

                // Time to go searching for the block of interest.
                bool found = false;
                int pos = 0x1000;
                uint nvram_data_size = 0;
                uint nvram_max_size = 0;
                while (pos + 28 < bytes.Length)
                {
                    if (bytes[pos + 0] == 'E' && bytes[pos + 1] == 'F' &&
                        bytes[pos + 2] == 'I' && bytes[pos + 3] == '_' &&
                        bytes[pos + 4] == 'N' && bytes[pos + 5] == 'V' &&
                        bytes[pos + 6] == 0 && bytes[pos + 7] == 0 &&
                        bytes[pos + 12] == 'V' && bytes[pos + 13] == 'M' &&
                        bytes[pos + 14] == 'W' && bytes[pos + 15] == 'N' &&
                        bytes[pos + 16] == 'V' && bytes[pos + 17] == 'R' &&
                        bytes[pos + 18] == 'A' && bytes[pos + 19] == 'M')
                    {
                        nvram_data_size = BitConverter.ToUInt32(bytes, pos + 8);
                        nvram_max_size = BitConverter.ToUInt32(bytes, pos + 24);
                        if (nvram_data_size >= nvram_max_size && nvram_data_size + pos < bytes.Length)
                        {
                            // Found it!
                            found = true;
                            break;
                        }
                    }

                    pos++;
                }
                if (!found)
                {
                    return;
                }

                int data_offset = pos + 28;
                int data_limit = (int)(pos + nvram_max_size + 12);
                int zero_limit = (int)(pos + nvram_max_size + 12);

                // Start scanning from the beginning of the data section, looking
                // at a linked list of variables.
                int offset = data_offset;
                while (offset < data_limit)
                {
                    uint var_size = BitConverter.ToUInt32(bytes, offset + 20);
                    uint name_length = BitConverter.ToUInt32(bytes, offset + 24);
                    int next = offset + (int)var_size + 28;

                    // We check all the possible limits for the data at this point
                    // and raise an exception if the data isn't consistent with
                    // the limits of the defined entry variables or data section.
                    if ((var_size > 1024) || (next > zero_limit) ||
                        (name_length % 2 != 0) || (name_length > var_size) ||
                        (name_length == 0))
                    {
                        throw new Exception("Found nvram inconsistency");
                    }

                    // We are only interested in EFI global variables at this time,
                    // and they are matched by their GUID.
                    if (BitConverter.ToUInt32(bytes, offset + 0) == 0x8be4df61 &&
                        BitConverter.ToUInt32(bytes, offset + 4) == 0x11d293ca &&
                        BitConverter.ToUInt32(bytes, offset + 8) == 0xe0000daa &&
                        BitConverter.ToUInt32(bytes, offset + 12) == 0x8c2b0398)
                    {
                        // Within the data area of the variable is its name. Read the
                        // name and decide what to do with it. We check for the boot
                        // order and for the existence of boot device entries.
                        StringBuilder b = new StringBuilder((int)name_length);
                        for (int o = 0; o < name_length; o += 2)
                        {
                            char c = BitConverter.ToChar(bytes, offset + 28 + o);
                            if (c == 0)
                            {
                                break;
                            }
                            b.Append(c);
                        }
                        string s = b.ToString();
                        if (s.Equals("BootOrder"))
                        {
                            ParseBootOrder(bytes, offset + 28 + (int)name_length, next);
                        }
                        else
                        {
                            ushort indx;
                            if (s.Length == 8 && s.Substring(0, 4).Equals("Boot") &&
                                UInt16.TryParse(s.Substring(4), NumberStyles.HexNumber, null, out indx))
                            {
                                ParseBootEntry(indx, bytes, offset + 28 + (int)name_length, next);
                            }
                        }
                    }
                    offset = next;
                }
            }

            /// <summary>
            /// Find & parse the EFI NVRam in the given data stream.
            /// </summary>
            /// <param name="stream">The stream containing the NVRam file.</param>
            public void LoadAndParse(Stream stream)
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    LoadAndParse(reader.ReadBytes((int)stream.Length));
                }
            }
        }

        /// <summary>
        /// The StateManager class provides state control support for guest instances.
        /// </summary>
        private sealed class StateManager
        {
            private readonly VMwareProvider provider;
            private readonly string guestId;
            private StateManager()
            {
                // Do nothing.
            }

            public StateManager(VMwareProvider provider, string guestId)
                : this()
            {
                this.provider = provider;
                this.guestId = guestId;
            }

            public bool SetState(GuestState state)
            {
                // Check for valid state.
                if (state != GuestState.Off && state != GuestState.Running && state != GuestState.Paused)
                {
                    ExceptionPolicy.RaiseException(new NotImplementedException(String.Format("Can't change state to '{0}'", state)));
                }

                ManagedObjectReference taskMoRef = null;
                var vmMoRef = new ManagedObjectReference() { type = "VirtualMachine", Value = guestId };
                var shutdown = false;
                var curState = GetPowerState(vmMoRef);
                if (curState == GuestState.Unknown)
                {
                    Tracer.TraceError("VMwareProvider.StateManager.SetState: failed to obtain current guest state.");
                    return false;
                }
                // Check if the guest is already in a desired state.
                if (curState == state)
                {
                    Tracer.TraceVerbose("VMwareProvider.StateManager.SetState: guest is already in '{0}' state.", state);
                    return true;
                }

                if (state == GuestState.Off)
                {
                    try
                    {
                        // Attempt to shutdown the guest instance.
                        provider.proxy.ShutdownGuest(vmMoRef);
                        shutdown = true;
                    }
                    catch (Exception ex)
                    {
                        // If tools are not installed, this call will fail.
                        ExceptionPolicy.HandleException(ex);
                        shutdown = false;
                    }
                    if (!shutdown)
                    {
                        // If we fail to shutdown the guest then power it off.
                        taskMoRef = provider.proxy.PowerOffVM_Task(vmMoRef);
                    }
                }
                else if (state == GuestState.Running)
                {
                    taskMoRef = provider.proxy.PowerOnVM_Task(vmMoRef, null);
                }
                else if (state == GuestState.Paused)
                {
                    taskMoRef = provider.proxy.SuspendVM_Task(vmMoRef);
                }
                // Request completed, check for any state changes.
                if (shutdown)
                {
                    // Monitor power state to keep track of the time while it's not indicating state change.
                    for (int i = 0; i < 600 /* We are asking to shutdown but wait up to 10 minutes. */; i++)
                    {
                        curState = GetPowerState(vmMoRef);
                        if (curState == state)
                        {
                            Tracer.TraceVerbose("VMwareProvider.StateManager.SetState: guest successfully transitioned into '{0}' state.", state);
                            return true;
                        }
                        Thread.Sleep(1000);
                    }
                    Tracer.TraceError("VMwareProvider.StateManager.SetState: failed to change guest state: operation timedout.");
                    return false;
                }
                else if (taskMoRef == null)
                {
                    Tracer.TraceError("VMwareProvider.StateManager.SetState: failed to obtain power state management task reference.");
                    return false;
                }
                Tracer.TraceVerbose("VMwareProvider.StateManager.SetState: waiting for task to complete...");
                var result = provider.WaitForTask(taskMoRef);
                Tracer.TraceVerbose("VMwareProvider.StateManager.SetState: task complete with result {0}", result);
                return result;
            }

            private GuestState GetPowerState(ManagedObjectReference morVM)
            {
                // Obtain managed object power state information.
                var content = provider.GetObjectProperties(morVM, new string[] { "runtime" });
                if (content == null || content.Length == 0)
                {
                    Tracer.TraceError("VMwareProvider.StateManager.GetPowerState: failed to retreive guest properties.");
                    return GuestState.Unknown;
                }
                foreach (var rtInfo in content)
                {
                    if (rtInfo == null || rtInfo.propSet == null || rtInfo.propSet.Length == 0)
                    {
                        continue;
                    }
                    for (int i = 0; i < rtInfo.propSet.Length; i++)
                    {
                        if (string.Equals(rtInfo.propSet[i].name, @"runtime", StringComparison.OrdinalIgnoreCase))
                        {
                            // Check for runtime information.
                            var runTimeInfo = rtInfo.propSet[i].val as VirtualMachineRuntimeInfo;
                            if (runTimeInfo == null)
                            {
                                Tracer.TraceError("VMwareProvider.StateManager.GetPowerState: invalid runtime info.");
                                return GuestState.Unknown;
                            }
                            return GuestStateFromVMwarePowerState(runTimeInfo.powerState);
                        }
                    }
                }
                Tracer.TraceError("VMwareProvider.StateManager.GetPowerState: failed to obtain runtime property value.");
                return GuestState.Unknown;
            }
        }

        private static GuestState GuestStateFromVMwarePowerState(VirtualMachinePowerState powerState)
        {
            switch (powerState)
            {
                case VirtualMachinePowerState.poweredOn:
                    return GuestState.Running;
                case VirtualMachinePowerState.poweredOff:
                    return GuestState.Off;
                case VirtualMachinePowerState.suspended:
                    return GuestState.Paused;
            }
            ExceptionPolicy.RaiseException(new InvalidOperationException("Unexpected power state"));
            return GuestState.Unknown;
        } 

        protected void Disconnect()
        {
            if(proxy == null || serviceContent == null)
            {
                return;
            }
            try
            {
                proxy.Logout(this.serviceContent.sessionManager);
            }catch(System.ServiceModel.FaultException ex)
            {
                if(!ex.Message.Equals("The session is not authenticated."))
                {
                    throw ex;
                }
            }
            this.serviceContent = null;
            this.proxy.Close();
            this.proxy = null;
            this.userName = this.password = null;
        }
        #endregion
    }
}
