// Stands in for the IAM client of the package AWSSDK.IdentityManagement (not served): only the
// calls AmazonIAMManager (LorreTro.Migration.Aws) makes, sent through AWSSDK.Core's pipeline (SigV4, retries, XML
// errors) as IAM query requests to AWS_ENDPOINT_URL (moto on 127.0.0.1), or to IAM itself when
// that is not set.
using System;
using System.Net;
using System.Reflection;
using Amazon.IdentityManagement.Model;
using Amazon.Runtime;
using Amazon.Runtime.Credentials.Internal;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.Runtime.Internal.Transform;

namespace Amazon.IdentityManagement
{
    public class AmazonIdentityManagementServiceConfig : ClientConfig
    {
        public AmazonIdentityManagementServiceConfig()
            : base(new DefaultConfigurationProvider(new IDefaultConfiguration[] { new DefaultConfiguration() }))
        {
            ServiceId = "IAM";
            AuthenticationServiceName = "iam";
            RegionEndpoint = RegionEndpoint.USEast1;
            EndpointProvider = new ServiceEndpointProvider(this);
        }

        public override string RegionEndpointServiceName { get { return "iam"; } }

        public override string ServiceVersion { get { return "2010-05-08"; } }

        /// <summary>
        /// A fixed string, while the SDK builds its user agent from its own version and the
        /// runtime.
        /// </summary>
        public override string UserAgent { get { return "aws-sdk-dotnet-iam-stand-in"; } }

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters)
        {
            // The parameters are ignored, so neither region nor operation changes the address; the
            // SDK resolves IAM's endpoint from rules keyed on region and partition.
            return EndpointProvider.ResolveEndpoint(null);
        }

        /// <summary>
        /// ServiceURL if set, else the SDK's AWS_ENDPOINT_URL setting, else the global IAM address.
        /// </summary>
        private sealed class ServiceEndpointProvider : IEndpointProvider
        {
            private readonly ClientConfig _config;

            public ServiceEndpointProvider(ClientConfig config)
            {
                _config = config;
            }

            public Endpoint ResolveEndpoint(EndpointParameters parameters)
            {
                var url = _config.ServiceURL;
                if (string.IsNullOrEmpty(url))
                {
                    url = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
                }
                return new Endpoint(string.IsNullOrEmpty(url) ? "https://iam.amazonaws.com" : url);
            }
        }
    }

    public class AmazonIdentityManagementServiceClient : AmazonServiceClient
    {
        public AmazonIdentityManagementServiceClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
            : base(awsAccessKeyId, awsSecretAccessKey, new AmazonIdentityManagementServiceConfig { RegionEndpoint = region })
        {
        }

        public ListRolesResponse ListRoles()
        {
            return ListRoles(new ListRolesRequest());
        }

        public ListRolesResponse ListRoles(ListRolesRequest request)
        {
            return Call<ListRolesResponse>(request);
        }

        public CreateRoleResponse CreateRole(CreateRoleRequest request)
        {
            return Call<CreateRoleResponse>(request);
        }

        public UpdateAssumeRolePolicyResponse UpdateAssumeRolePolicy(UpdateAssumeRolePolicyRequest request)
        {
            return Call<UpdateAssumeRolePolicyResponse>(request);
        }

        public PutRolePolicyResponse PutRolePolicy(PutRolePolicyRequest request)
        {
            return Call<PutRolePolicyResponse>(request);
        }

        protected override void CustomizeRuntimePipeline(RuntimePipeline pipeline)
        {
            pipeline.RemoveHandler<EndpointResolver>();
            pipeline.AddHandlerAfter<Marshaller>(new BaseEndpointResolver());
            pipeline.AddHandlerAfter<Marshaller>(new SigV4AuthSchemeHandler());
        }

        private T Call<T>(AmazonWebServiceRequest request) where T : AmazonWebServiceResponse, new()
        {
            var options = new InvokeOptions
            {
                RequestMarshaller = new QueryMarshaller(),
                ResponseUnmarshaller = new QueryResponseUnmarshaller<T>()
            };
            return Invoke<T>(request, options);
        }

        private sealed class SigV4AuthSchemeHandler : BaseAuthResolverHandler
        {
            protected override System.Collections.Generic.List<IAuthSchemeOption> ResolveAuthOptions(IExecutionContext executionContext)
            {
                return AuthSchemeOption.DEFAULT_SIGV4;
            }
        }

        /// <summary>
        /// The action is the request's class name less "Request"; each string property set on the
        /// request is a query parameter of its own name.
        /// </summary>
        private sealed class QueryMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
        {
            public IRequest Marshall(AmazonWebServiceRequest input)
            {
                var request = new DefaultRequest(input, "Amazon.IdentityManagement");
                var type = input.GetType();
                request.Parameters.Add("Action", type.Name.Substring(0, type.Name.Length - "Request".Length));
                request.Parameters.Add("Version", "2010-05-08");
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Only string properties become parameters, unlike the SDK's IAM marshallers,
                    // which also write numbers, booleans, lists and tags.
                    var value = property.GetValue(input) as string;
                    if (value != null)
                    {
                        request.Parameters.Add(property.Name, value);
                    }
                }
                return request;
            }
        }

        /// <summary>
        /// Reads the role names and paging of a ListRoles answer; the other calls answer nothing that is read.
        /// </summary>
        private sealed class QueryResponseUnmarshaller<T> : XmlResponseUnmarshaller where T : AmazonWebServiceResponse, new()
        {
            public override AmazonWebServiceResponse Unmarshall(XmlUnmarshallerContext context)
            {
                var response = new T();
                var roles = response as ListRolesResponse;
                while (context.Read())
                {
                    if (roles != null && context.IsStartElement && context.TestExpression("Roles/member/RoleName"))
                    {
                        // Only the role name is read, whereas the SDK's unmarshaller also fills
                        // Arn, RoleId, Path, CreateDate and the trust policy.
                        roles.Roles.Add(new Role { RoleName = StringUnmarshaller.Instance.Unmarshall(context) });
                    }
                    else if (roles != null && context.IsStartElement && context.TestExpression("ListRolesResult/IsTruncated"))
                    {
                        roles.IsTruncated = BoolUnmarshaller.Instance.Unmarshall(context);
                    }
                    else if (roles != null && context.IsStartElement && context.TestExpression("ListRolesResult/Marker"))
                    {
                        roles.Marker = StringUnmarshaller.Instance.Unmarshall(context);
                    }
                }
                return response;
            }

            public override AmazonServiceException UnmarshallException(XmlUnmarshallerContext context, Exception innerException, HttpStatusCode statusCode)
            {
                var error = XmlErrorResponseUnmarshaller.GetInstance().Unmarshall(context);
                return new AmazonServiceException(error.Message, innerException, error.Type, error.Code, error.RequestId, statusCode);
            }
        }
    }
}
