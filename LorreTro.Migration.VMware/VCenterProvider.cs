/*
 * Clones a named virtual machine into its parent folder, powered off and not as a template, under
 * a name no existing VM uses, then waits on the returned vCenter task. One recursive searcher
 * finds both the source VM and the free clone names.
 */
using System.ComponentModel;
using LorreTro.Migration.VMware.Vim25Api;

namespace LorreTro.Migration.VMware
    {
	public class VCenterProvider : VMwareProvider
		{
		public string    CloneVM(string vm_name, BackgroundWorker worker, out string clone_name)
			{
			clone_name = null;

			// A pending cancellation returns null with clone_name still null, before any server
			// call.
			if (worker != null && worker.CancellationPending) {
				return null;
			}

			RecursiveSearcher searcher = new RecursiveSearcher(this);
			ManagedObjectReference vm_ref         = searcher.FindManagedObject("VirtualMachine", vm_name);
			if (vm_ref == null) {
				// A missing VM is reported as a message string, and clone_name stays null.
				return "Virtual machine '" + vm_name + "' not found.";
			}
			ManagedObjectReference vm_folder_ref  = GetMoRefProp(vm_ref, "parent");

			VirtualMachineRelocateSpec relocateSpec  = new VirtualMachineRelocateSpec();
			VirtualMachineCloneSpec cloneSpec        = new VirtualMachineCloneSpec();
			cloneSpec.location = relocateSpec;
			cloneSpec.powerOn  = false;
			cloneSpec.template = false;

			clone_name = GetCloneName(searcher, vm_name);

			ManagedObjectReference task_ref =
			        proxy.CloneVM_Task(
			                vm_ref
			                , vm_folder_ref
			                , clone_name
			                , cloneSpec);

			return WaitForTask(task_ref, worker, "Cloning VM '" + vm_name + "'");
			}

		private	string	GetCloneName(RecursiveSearcher searcher, string vm_name)
			{
			string clone_name_base = vm_name + "_Clone";

			string clone_name = clone_name_base;
			int cnt = 1;
			// Names are probed in order, e.g. web_Clone, web_Clone_1, web_Clone_2, until no VM
			// matches.
			while(searcher.FindManagedObject("VirtualMachine", clone_name) != null)
				clone_name = clone_name_base + "_" + cnt++;

			return clone_name;
			}
		}
	}
