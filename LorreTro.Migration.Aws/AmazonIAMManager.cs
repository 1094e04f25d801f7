/*
 * Makes sure the account has a role named vmimport with a fixed trust policy, plus an inline
 * policy of the same name that refers to one S3 bucket. CreateOrUpdateImportRole pages through all
 * roles, then creates the role when it is missing or rewrites its trust policy when it is present.
 * It writes the inline policy afterwards in both cases, so repeated calls reach the same end state
 * with the latest bucket name. IAM is reached through us-east-1, whatever region EC2 uses.
 */
using System.Collections.Generic;
using System.Linq;
using Amazon.IdentityManagement;
using Amazon.IdentityManagement.Model;

namespace LorreTro.Migration.Aws
{
    /// <summary>
    /// High-level facade for AWS IAM management.
    /// </summary>
    internal sealed class AmazonIAMManager : AmazonManagerBase<AmazonIdentityManagementServiceClient>
    {
        // Define the built-in role
        public const string ImportRoleName = "vmimport";
        public const string ImportPolicyName = "vmimport";
        /// <summary>
        /// The same trust policy is used when the role is created and when an existing role's trust
        /// policy is overwritten.
        /// </summary>
        private const string importRoleTrustPolicy =
@"{""Version"":""2012-10-17"",""Statement"":[{""Effect"":""Allow"",""Principal"":{""Service"":""vmie.amazonaws.com""},""Action"":""sts:AssumeRole"",""Condition"":{""StringEquals"":{""sts:Externalid"":""vmimport""}}}]}";
        /// <summary>
        /// PutPolicy replaces this text inside importRolePolicy with the bucket name, so it must
        /// appear there exactly as written.
        /// </summary>
        private const string importRolePolicyBucketMarker = "disk-image-file-bucket";
        private const string importRolePolicy =
@"{""Version"":""2012-10-17"",""Statement"":[{""Effect"":""Allow"",""Action"":[""s3:ListBucket"",""s3:GetBucketLocation""],""Resource"":[""arn:aws:s3:::disk-image-file-bucket""]},{""Effect"":""Allow"",""Action"":[""s3:GetObject""],""Resource"":[""arn:aws:s3:::disk-image-file-bucket/*""]},{""Effect"":""Allow"",""Action"":[""ec2:ModifySnapshotAttribute"",""ec2:CopySnapshot"",""ec2:RegisterImage"",""ec2:Describe*""],""Resource"":""*""}]}";

        /// <summary>
        /// Initializes an instance of the class.
        /// </summary>
        /// <param name="accessKeyId">Amazon Access Key ID.</param>
        /// <param name="secretKey">Amazon Secret Key.</param>
        public AmazonIAMManager(string accessKeyId, string secretKey)
            : base(accessKeyId, secretKey, global::Amazon.RegionEndpoint.USEast1)
        {
            Client = new AmazonIdentityManagementServiceClient(accessKeyId, secretKey, global::Amazon.RegionEndpoint.USEast1);
        }

        /// <summary>
        /// Creates or updates import role.
        /// </summary>
        /// <param name="bucketName">Bucket name.</param>
        public void CreateOrUpdateImportRole(string bucketName)
        {
            // Check role exists, on every page of the role list
            var roles = new List<Role>();
            var request = new ListRolesRequest();
            ListRolesResponse response;
            // ListRoles returns one page at a time; each response's marker is fed back until
            // IsTruncated is no longer true, so a role beyond the first page is still found, and a
            // null IsTruncated ends the loop.
            do
            {
                response = Client.ListRoles(request);
                roles.AddRange(response.Roles);
                request.Marker = response.Marker;
            }
            while (response.IsTruncated == true);
            // The role name is matched by exact, case-sensitive comparison.
            if ((from p in roles
                 where p.RoleName == ImportRoleName
                 select p.RoleName).Any() == false)
            {
                CreateImportRole();
                // Trace
                Tracer.TraceInformation("vmimport AWS role is created");
            }
            else
            {
                UpdateAssumeRolePolicy(ImportRoleName, importRoleTrustPolicy);
            }

            // This runs on both branches, so every call rewrites the inline policy with the
            // current bucket.
            PutPolicy(bucketName);
        }

        private void CreateImportRole()
        {
            var request = new CreateRoleRequest
            {
                RoleName = ImportRoleName,
                AssumeRolePolicyDocument = importRoleTrustPolicy
            };

            Client.CreateRole(request);
        }

        private void UpdateAssumeRolePolicy(string roleName, string policyDocument)
        {
            var request = new UpdateAssumeRolePolicyRequest
            {
                RoleName = roleName,
                PolicyDocument = policyDocument
            };
            Client.UpdateAssumeRolePolicy(request);
        }

        private void PutPolicy(string bucketName)
        {
            var request = new PutRolePolicyRequest
            {
                RoleName = ImportRoleName,
                PolicyName = ImportPolicyName,
                PolicyDocument = importRolePolicy.Replace(importRolePolicyBucketMarker, bucketName)
            };

            Client.PutRolePolicy(request);
        }
    }
}
