// Stands in for the request and response classes of AWSSDK.IdentityManagement (not served) that
// AmazonIAMManager (LorreTro.Migration.Aws) uses.
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.IdentityManagement.Model
{
    public class Role
    {
        public string RoleName { get; set; }
    }

    /// <summary>
    /// Only Marker is here; the SDK's ListRolesRequest also takes MaxItems and PathPrefix.
    /// </summary>
    public class ListRolesRequest : AmazonWebServiceRequest
    {
        public string Marker { get; set; }
    }

    public class ListRolesResponse : AmazonWebServiceResponse
    {
        public List<Role> Roles { get; set; } = new List<Role>();
        public bool? IsTruncated { get; set; }
        public string Marker { get; set; }
    }

    public class CreateRoleRequest : AmazonWebServiceRequest
    {
        public string RoleName { get; set; }
        public string AssumeRolePolicyDocument { get; set; }
    }

    public class CreateRoleResponse : AmazonWebServiceResponse
    {
    }

    public class UpdateAssumeRolePolicyRequest : AmazonWebServiceRequest
    {
        public string RoleName { get; set; }
        public string PolicyDocument { get; set; }
    }

    public class UpdateAssumeRolePolicyResponse : AmazonWebServiceResponse
    {
    }

    public class PutRolePolicyRequest : AmazonWebServiceRequest
    {
        public string RoleName { get; set; }
        public string PolicyName { get; set; }
        public string PolicyDocument { get; set; }
    }

    public class PutRolePolicyResponse : AmazonWebServiceResponse
    {
    }
}
