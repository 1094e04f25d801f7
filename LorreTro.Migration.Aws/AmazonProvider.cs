/*
 * Implements the platform provider for AWS as a migration target. It offers uploading a disk image
 * to S3, writing the vmimport role policy for a bucket, importing a VHD through EC2, launching an
 * instance from it and adding network interfaces. Authenticate must run first: it creates the IAM,
 * S3 and EC2 managers, fills the bucket cache and stores the address and credentials that other
 * members reuse. The user name and password serve as the AWS access key ID and secret key, and the
 * address becomes the EC2 region. Host and guest management members of the interface throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using LorreTro.Migration.Amazon;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.Aws
{
	/// <summary>
	/// Represents Amazon Provider.
	/// </summary>
    public sealed class AmazonProvider : IPlatformProvider, IDisposable
	{
		/// <summary>
		/// Filled by Authenticate; CreateBucket does not add to it, so a new bucket appears only
		/// after the next Authenticate.
		/// </summary>
		private readonly List<string> _buckets = new List<string>();
		/// <summary>
		/// These three fields are written at the end of Authenticate and reused by the
		/// parameterless overload.
		/// </summary>
		private string _address;
		private string _userName;
		private string _password;

		/// <summary>
		/// All three managers are null until Authenticate runs, and every forwarding method depends
		/// on that call having happened.
		/// </summary>
		private AmazonIAMManager _iamManager;
		private AmazonS3Manager _s3Manager;
		private AmazonEC2Manager _ec2Manager;

        /// <summary>
        /// Returns the cached list itself rather than a copy, so callers see the clear and refill
        /// done by a later Authenticate.
        /// </summary>
        private List<string> GetBuckets()
        {
            return _buckets;
        }

        public void CreateBucket(string name)
        {
            _s3Manager.CreateBucket(name);
        }

        public List<string> GetKeyNames()
        {
            return _ec2Manager.GetKeyNames();
        }

        public List<string> GetSubnets()
        {
            return _ec2Manager.GetSubnets();
        }

        /// <summary>
        /// Uploads file to S3 bucket.
        /// </summary>
        /// <param name="s3Bucket">Name of S3 bucket.</param>
        /// <param name="s3Key">Key in S3 bucket.</param>
        /// <param name="filePath">File to upload.</param>
        /// <param name="iterationAction">Iteration action.</param>
        /// <param name="cancelFunc">Cancel function.</param>
        /// <returns>True if file uploaded successfully; otherwise false.</returns>
        public bool Upload(string s3Bucket, string s3Key, string filePath,
                           Action<int> iterationAction = null, Func<bool> cancelFunc = null)
        {
            if (string.IsNullOrEmpty(s3Bucket))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS S3 Bucket Name", "s3Bucket"));
            }
            if (string.IsNullOrEmpty(s3Key))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS S3 Bucket Key", "s3Key"));
            }
            if (string.IsNullOrEmpty(filePath))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid Hyper-V Virtual Disk Image file path", "filePath"));
            }
            if (File.Exists(filePath) == false)
            {
                ExceptionPolicy.RaiseException(new ArgumentException(string.Format("File {0} does not exist", filePath), "filePath"));
            }
            bool result;
            // The file is opened read-only and closed however the upload ends, including on
            // cancel.
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read))
            {
                // The wall-clock time around UploadFile is logged as a TimeSpan at verbose level.
                var start = DateTime.Now;
                Tracer.TraceVerbose("AmazonProvider.Upload: start file '{0}' uploading", filePath);
                result = _s3Manager.UploadFile(s3Bucket, s3Key, stream, iterationAction, cancelFunc);
                
                var time = DateTime.Now - start;
                Tracer.TraceVerbose("AmazonProvider.Upload: file '{0}' uploaded in {1} time span", filePath, time);
            }
            return result;
        }

        /// <summary>
        /// This overload checks only the bucket and key; a null stream is left to UploadFile, which
        /// returns false for it.
        /// </summary>
        public bool Upload(string s3Bucket, string s3Key, Stream stream,
                           Action<int> iterationAction = null, Func<bool> cancelFunc = null)
        {
            if (string.IsNullOrEmpty(s3Bucket))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS S3 Bucket Name", "s3Bucket"));
            }
            if (string.IsNullOrEmpty(s3Key))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS S3 Bucket Key", "s3Key"));
            }
            return _s3Manager.UploadFile(s3Bucket, s3Key, stream, iterationAction, cancelFunc);
        }

        public void CreateOrUpdateImportRole(string s3Bucket)
        {
            // The IAM manager writes this bucket's name into the vmimport role policy.
            _iamManager.CreateOrUpdateImportRole(s3Bucket);
        }
        /// <summary>
        /// Imports the image from AWS S3 bucket.
        /// </summary>
        /// <param name="imageFormat">Format of the imported image.</param>
        /// <param name="s3Bucket">Name of AWS S3 bucket.</param>
        /// <param name="s3Keys">Keys in AWS S3 bucket.</param>
        /// <param name="iterationAction">Iteration action.</param>
        /// <param name="cancelFunc">Cancel function.</param>
        public string Import(string imageFormat,
                           string s3Bucket,
                           IEnumerable<string> s3Keys,
                           Action<int> iterationAction = null,
                           Func<bool> cancelFunc = null)
        {
            // Any format other than vhd, compared ignoring case, is refused before any AWS call;
            // both "VHD" and "vhd" pass.
            if (!string.Equals(imageFormat, "vhd", StringComparison.OrdinalIgnoreCase))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("AWS supports only VHD disk image format", "imageFormat"));
            }            
            if (string.IsNullOrEmpty(s3Bucket))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS S3 Bucket Name", "s3Bucket"));
            }
            // The format string is forwarded as given; Import starts the task, and WatchImport
            // then decides whether to wait for the image ID.
            var taskId = _ec2Manager.Import(imageFormat, s3Bucket, s3Keys);
            return WatchImport(taskId, iterationAction, cancelFunc);
        }

        /// <summary>
        /// Polls the task every 30 seconds until it completes and returns the new image ID. With no
        /// iteration action it returns null at once and leaves the task running; a cancel request
        /// cancels the task and also returns null.
        /// </summary>
        private string WatchImport(string taskId,
                            Action<int> iterationAction = null,
                            Func<bool> cancelFunc = null)
        {
            if (iterationAction == null)
            {
                return null;
            }
            while (true)
            {
                if (cancelFunc != null && cancelFunc())
                {
                    _ec2Manager.CancelImport(taskId);
                    return null;
                }
                var importResponse = _ec2Manager.DescribeImportImageTask(taskId);
                // The request names a single task, so the first entry is the one started by
                // Import.
                var importTask = importResponse.ImportImageTasks.First();
                if (importTask.Status == "active")
                {
                    int progress;
                    // Progress arrives as a string: "45" parses and the action gets 45, while a
                    // value that does not parse skips the callback for that round and polling
                    // continues.
                    if (int.TryParse(importTask.Progress, out progress))
                    {
                        iterationAction(progress);
                    }
                    System.Threading.Thread.Sleep(30000);
                }
                else if (importTask.Status == "completed")
                {
                    return importTask.ImageId;
                }
                else
                {
                    // Any status other than active or completed hands the task's status message to
                    // the exception policy.
                    ExceptionPolicy.RaiseException(new Exception(importTask.StatusMessage));
                }
            }
        }


        /// <summary>
        /// Runs the EC2 instance.
        /// </summary>
        /// <param name="imageId">Disc image ID.</param>
        /// <param name="amazonInstanceType">Amazon EC2 instance type.</param>
        /// <param name="subnetId">Amazon Subnet ID.</param>
        /// <param name="networkAdaptersCount">Instance run network adapters count.</param>
        /// <returns>Instance ID</returns>
        public string RunInstance(string imageId,
                                  LorreTro.Migration.Amazon.AmazonInstanceTypes amazonInstanceType,
                                  string subnetId,
                                  int networkAdaptersCount)
        {
            if (string.IsNullOrEmpty(imageId))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Image ID is required", "imageId"));
            }
            // The enum value's name selects the InstanceType field of the same name; see
            // InstanceTypeConverter.
            var instanceType = InstanceTypeConverter.ConvertTo(amazonInstanceType);
            // networkAdaptersCount interfaces are created with the instance in subnetId, and zero
            // places the instance in the subnet without explicit interfaces.
            return _ec2Manager.RunInstance(imageId, instanceType, subnetId, networkAdaptersCount);
        }

        /// <summary>
        /// Check instance state.
        /// </summary>
        /// <param name="instanceId">Instance ID.</param>
        /// <param name="state">Met state.</param>
        /// <returns>True when instance state is met otherwise false.</returns>
        public bool CheckInstanceState(string instanceId, InstanceStates state)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Instance ID is required", "instanceId"));
            }
            // An instance that EC2 does not return, or that has no state, gives false.
            return _ec2Manager.CheckInstanceState(instanceId, state);
        }

        /// <summary>
        /// Adds network interfaces to instance.
        /// </summary>
        /// <param name="instanceId">Instance ID.</param>
        /// <param name="subnetId">Subnet ID.</param>
        /// <param name="count">Network adapters count.</param>
        public void AddNetworkInterface(string instanceId, string subnetId, int count = 1)
        {
            // Each round creates a new interface in the subnet and attaches it at device index i +
            // 1, so a count of 2 attaches at indexes 1 and 2, and index 0 is not used here.
            for (int i = 0; i < count; i++)
            {
                var id = _ec2Manager.CreateNetworkInterface(subnetId);
                _ec2Manager.AttachNetworkInterface(instanceId, id, i + 1);
	        }
        }

        /// <summary>
        /// Returns the user name stored by Authenticate, which is the AWS access key ID; it is null
        /// before the first call.
        /// </summary>
        public string GetUsername()
        {
 	        return _userName;
        }

        /// <summary>
        /// Returns the stored password, which the managers use as the AWS secret key.
        /// </summary>
        public string GetPassword()
        {
 	        return _password;
        }

        public void Authenticate()
        {
            // Re-runs the full authentication with the stored values, rebuilding every manager and
            // the bucket cache; before any Authenticate these values are null and fail the checks.
            Authenticate(_address, _userName, _password);
        }

        public void Authenticate(string address, string userName, string password)
        {
            if (string.IsNullOrEmpty(address))
            {
                ExceptionPolicy.RaiseException(new ArgumentException(
                    Resources.ExceptionMessages.InvalidAmazonServiceURL, "address"));
            }
            if (string.IsNullOrEmpty(userName))
            {
                ExceptionPolicy.RaiseException(new ArgumentException(
                    Resources.ExceptionMessages.InvalidAmazonUserName, "userName"));
            }
            if (string.IsNullOrEmpty(password))
            {
                ExceptionPolicy.RaiseException(new ArgumentException(
                    Resources.ExceptionMessages.EmptyAmazonPassword, "password"));
            }
            // Releases the previous clients before new ones are made.
            DisposeS3Manager();
            DisposeEC2Manager();
            if (_iamManager != null)
            {
                _iamManager.Dispose();
            }

            // The address must name a public static RegionEndpoint field, such as "USWest2"; it
            // sets only the EC2 region, because the IAM and S3 managers always use us-east-1.
            var region = RegionEndpointConverter.ConvertTo(address);

            try
            {
                // ListBuckets below is the first call here that sends a request to AWS, so a
                // rejection of the keys first shows up at that point.
                _iamManager = new AmazonIAMManager(userName, password);
                _s3Manager = new AmazonS3Manager(userName, password);
                _ec2Manager = new AmazonEC2Manager(userName, password, region);

                // The cache is cleared before it is refilled, so bucket names from earlier
                // credentials do not linger.
                _buckets.Clear();
                _buckets.AddRange(_s3Manager.GetBuckets());
            }
            catch (global::Amazon.S3.AmazonS3Exception error)
            {
                // Only S3 exceptions are routed through the exception policy; other exceptions
                // propagate unchanged.
                ExceptionPolicy.RaiseException(error);
            }

            // These values are stored last, so a region lookup that throws leaves the previous
            // values in place.
            _address = address;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Buckets come from the cache, while key names and subnets come from fresh EC2 calls; the
        /// parameters array is not read, and any other property throws NotSupportedException.
        /// </summary>
        public object GetPropertyValue(PlatformProperties property, params object[] parameters)
        {
            switch (property)
            {
                case PlatformProperties.Buckets: return GetBuckets();
                case PlatformProperties.KeyNames: return GetKeyNames();
                case PlatformProperties.Subnets: return GetSubnets();
                default: throw new NotSupportedException();
            }
        }


        #region Not supported methods

        public bool DeployGuest(GuestConfiguration config)
        {
            throw new NotSupportedException();
        }

        public ManagedEntity GetHostConfiguration()
        {
            throw new NotSupportedException();
        }

        public ManagementScope GetManagementScope()
        {
            throw new NotSupportedException();
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<ManagedEntity> EnumManagementContainers()
        {
            throw new NotSupportedException();
        }

        public string FindGuest(string managementPath, string name)
        {
            throw new NotSupportedException();
        }

        public GuestConfiguration GetGuestConfiguration(string id)
        {
            throw new NotSupportedException();
        }

        public bool GetGuestHardDisks(GuestConfiguration configuration, string targetPath, BackgroundWorker worker)
        {
            throw new NotSupportedException();
        }

        public bool CleanupGuestVolume(string physicalPath)
        {
            throw new NotSupportedException();
        }

        public bool CleanupGuestConfiguration(GuestConfiguration config)
        {
            throw new NotSupportedException();
        }

        public bool FixupGuestConfiguration(GuestConfiguration config)
        {
            throw new NotSupportedException();
        }

        public bool SetGuestState(string guestId, GuestState state)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets default platform settings.
        /// </summary>
        /// <returns>The object with default settings.</returns>
        public PlatformDefaults GetDefaultSettings()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Impersonates the current user.
        /// </summary>
        /// <returns>ImpersonationContext object.</returns>
        public ImpersonationContext Impersonate()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reverts impersonation.
        /// </summary>
        /// <param name="context">ImpersonationContext object.</param>
        public void RevertImpersonation(ImpersonationContext context)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Releases all of resources.
        /// </summary>
        public void Dispose()
        {
            // The finalizer's Dispose(false) call releases nothing, so the managers are released
            // only on this path.
            Dispose(true);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~AmazonProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the S3 and EC2 managers, which dispose their clients, and clears the fields, so
        /// a second call finds nothing left to release.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeS3Manager();
                DisposeEC2Manager();
            }
        }

        /// <summary>
        /// Each helper does nothing when its manager is already null, so it can run before
        /// Authenticate or more than once.
        /// </summary>
        private void DisposeS3Manager()
        {
            if (_s3Manager != null)
            {
                _s3Manager.Dispose();
                _s3Manager = null;
            }
        }

        private void DisposeEC2Manager()
        {
            if (_ec2Manager != null)
            {
                _ec2Manager.Dispose();
                _ec2Manager = null;
            }
        }
        #endregion
    }
}
