/*
 * Wraps an EC2 client for the migration flow. It lists key pairs and subnets, and it starts a VM
 * image import from disk files already in S3, then polls or cancels that import by its task ID. It
 * also launches one instance from the resulting image and creates and attaches network interfaces.
 * Each public method builds one request, makes one synchronous client call and returns a plain
 * value from the response, so the caller holds the task, instance and interface IDs between calls.
 * The client is created for the given region and released by the base class's Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;

namespace LorreTro.Migration.Aws
{
    #region Types

    /// <summary>
    /// CheckInstanceState compares these numbers directly with the state code EC2 reports for an
    /// instance, so each must equal the code of the state it names.
    /// </summary>
    public enum InstanceStates
    {
        Pending = 0,
        Running = 16,
        ShuttingDown = 32,
        Terminated = 48,
        Stopping = 64,
        Stopped = 80,
    }

    #endregion

    #region Managers

    /// <summary>
    /// High-level facade for AWS EC2 management.
    /// </summary>
    internal sealed class AmazonEC2Manager : AmazonManagerBase<AmazonEC2Client>
    {
        /// <summary>
        /// Initializes an instance of the class.
        /// </summary>
        /// <param name="accessKeyId">Amazon Access Key ID.</param>
        /// <param name="secretKey">Amazon Secret Key.</param>
        /// <param name="region">Amazon service region.</param>
        public AmazonEC2Manager(string accessKeyId, string secretKey, RegionEndpoint region)
            : base(accessKeyId, secretKey, region)
        {
            // The base constructor runs first and validates both keys; this is the client that the
            // base Dispose releases.
            Client = new AmazonEC2Client(accessKeyId, secretKey, region);
        }

        /// <summary>
        /// Initializes an instance of the class.
        /// </summary>
        /// <param name="accessKeyId">Amazon Access Key ID.</param>
        /// <param name="secretKey">Amazon Secret Key.</param>
        /// <remarks>
        /// The value of <see cref="RegionEndpoint.USWest2"/> is used by default.
        /// </remarks>
        public AmazonEC2Manager(string accessKeyId, string secretKey)
            : this(accessKeyId, secretKey, RegionEndpoint.USWest2) { }

        /// <summary>
        /// Returns the name of every key pair in this region from a single DescribeKeyPairs call,
        /// in response order.
        /// </summary>
        public List<string> GetKeyNames()
        {
            return Client.DescribeKeyPairs().KeyPairs
                         .Select(p => p.KeyName)
                         .ToList();
        }

        /// <summary>
        /// Imports the VM to AWS.
        /// </summary>
        /// <param name="format">Image format.</param>
        /// <param name="s3bucket">Name of AWS S3 bucket.</param>
        /// <param name="s3keys">AWS S3 keys.</param>
        public string Import(
                string format,
                string s3bucket,
                IEnumerable<string> s3keys)
        {
            // The returned ID identifies the import task that DescribeImportImageTask and
            // CancelImport take later.
            var request = GetImportRequest(format, s3bucket, s3keys);
            return Client.ImportImage(request).ImportTaskId;
        }

        private ImportImageRequest GetImportRequest(
                string format,
                string s3bucket,
                IEnumerable<string> s3keys)
        {
            var request = new ImportImageRequest();
            request.DiskContainers.AddRange(GetContainers(format, s3bucket, s3keys));
            return request;
        }

        private IEnumerable<ImageDiskContainer> GetContainers(
                string format,
                string s3bucket,
                IEnumerable<string> s3keys)
        {
            var containers = new List<ImageDiskContainer>();
            // Every key shares the same format and bucket, so keys "a.vhd" and "b.vhd" give two
            // containers that differ only in S3Key; an empty key sequence gives a request with no
            // containers.
            foreach (var key in s3keys)
            {
                containers.Add(new ImageDiskContainer
                {
                    Format = format,
                    UserBucket = new UserBucket
                    {
                        S3Bucket = s3bucket,
                        S3Key = key
                    }
                });
            }
            return containers;
        }

        /// <summary>
        /// Asks about exactly one task ID, but the response still holds a list of tasks, which the
        /// caller reads.
        /// </summary>
        public DescribeImportImageTasksResponse DescribeImportImageTask(string importTaskId)
        {
            var request = new DescribeImportImageTasksRequest();
            request.ImportTaskIds.Add(importTaskId);
            return Client.DescribeImportImageTasks(request);
        }

        /// <summary>
        /// Cancels the import task started by Import with this ID; the response is not inspected.
        /// </summary>
        public void CancelImport(string taskId)
        {
            var request = new CancelImportTaskRequest { ImportTaskId = taskId };
            Client.CancelImportTask(request);
        }

        public string RunInstance(string imageId,
                InstanceType instanceType,
                string subnetId,
                int networkInterfacesCount)
        {
            // A minimum and maximum count of 1 asks EC2 for exactly one instance.
            var request = new RunInstancesRequest(imageId, 1, 1)
            {
                InstanceType = instanceType
            };
            var networkInterfaces = new List<InstanceNetworkInterfaceSpecification>();

            // One interface spec is made per requested adapter, all in the same subnet, with
            // device indexes 0 to count - 1; a count of 2 gives indexes 0 and 1.
            for (int i = 0; i < networkInterfacesCount; i++)
            {
                var networkInterface = new InstanceNetworkInterfaceSpecification()
                {
                    SubnetId = subnetId,
                    DeviceIndex = i
                };
                networkInterfaces.Add(networkInterface);
            }

            // With a count of zero or less no spec exists, so the subnet is set on the request
            // itself instead.
            if (networkInterfaces.Count > 0)
            {
                request.NetworkInterfaces.AddRange(networkInterfaces);
            }
            else
            {
                request.SubnetId = subnetId;
            }

            var response = Client.RunInstances(request);

            // An empty reservation is raised as an exception; otherwise the ID of the single
            // requested instance is returned.
            if (!response.Reservation.Instances.Any())
            {
                throw new Exception("Instance running error.");
            }
            return response.Reservation.Instances.First().InstanceId;
        }

        /// <summary>
        /// Reads the instance's current state once; an instance that cannot be found, or that has
        /// no state, reads as false rather than as an error.
        /// </summary>
        public bool CheckInstanceState(string instanceId, InstanceStates state)
        {
            var instance = GetInstance(instanceId);
            if (instance == null)
            {
                return false;
            }
            if (instance.State == null)
            {
                return false;
            }
            return instance.State.Code == (int)state;
        }

        /// <summary>
        /// Describes only this instance ID and returns the first instance of the first reservation,
        /// or null when either list is empty.
        /// </summary>
        private Instance GetInstance(string instanceId)
        {
            var request = new DescribeInstancesRequest();
            request.InstanceIds.Add(instanceId);
            var response = Client.DescribeInstances(request);
            if (!response.Reservations.Any())
            {
                return null;
            }
            var reservation = response.Reservations.First();
            if (!reservation.Instances.Any())
            {
                return null;
            }
            return reservation.Instances.First();
        }

        /// <summary>
        /// Returns subnet IDs from a single DescribeSubnets call in the manager's region.
        /// </summary>
        public List<string> GetSubnets()
        {
            return Client.DescribeSubnets().Subnets
                         .Select(p => p.SubnetId)
                         .ToList();
        }

        /// <summary>
        /// Returns the new interface's ID, which AttachNetworkInterface takes next.
        /// </summary>
        public string CreateNetworkInterface(string subnetId)
        {
            var request = new CreateNetworkInterfaceRequest
            {
                SubnetId = subnetId
            };
            return Client.CreateNetworkInterface(request).NetworkInterface.NetworkInterfaceId;
        }

        /// <summary>
        /// Attaches at the given device index and returns the attachment ID from the response.
        /// </summary>
        public string AttachNetworkInterface(string instanceId, string interfaceId, int index)
        {
            var request = new AttachNetworkInterfaceRequest()
            {
                InstanceId = instanceId,
                NetworkInterfaceId = interfaceId,
                DeviceIndex = index
            };
            return Client.AttachNetworkInterface(request).AttachmentId;
        }
    }
    #endregion
}
