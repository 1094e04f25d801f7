// Stand-in for ADAL (Microsoft.IdentityModel.Clients.ActiveDirectory) and the Azure AD sign-in
// service it calls: a client-credential sign-in gives a token with an expiry only for the tenant,
// client id and secret in azure-state.json, and refuses others with AdalServiceException as the
// service does. Only the members the Azure provider names are here.
using System;
using System.Threading.Tasks;
using LorreTro.Stubs.Azure;

namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
	public sealed class ClientCredential
	{
		public ClientCredential(string clientId, string clientSecret)
		{
			ClientId = clientId;
			Secret = clientSecret;
		}

		public string ClientId { get; private set; }
		internal string Secret { get; private set; }
	}

	public sealed class AuthenticationResult
	{
		internal AuthenticationResult(string accessToken, DateTimeOffset expiresOn)
		{
			AccessToken = accessToken;
			ExpiresOn = expiresOn;
		}

		public string AccessToken { get; private set; }
		public DateTimeOffset ExpiresOn { get; private set; }
	}

	public class AdalException : Exception
	{
		public AdalException(string errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public string ErrorCode { get; private set; }
	}

	public class AdalServiceException : AdalException
	{
		public AdalServiceException(string errorCode, string message) : base(errorCode, message)
		{
		}
	}

	public sealed class AuthenticationContext
	{
		public AuthenticationContext(string authority)
		{
			Authority = authority;
		}

		public string Authority { get; private set; }

		/// <summary>
		/// Each call issues a new token; ADAL would first look in its token cache and return a
		/// still-valid token for the same authority, resource and client.
		/// </summary>
		public Task<AuthenticationResult> AcquireTokenAsync(string resource, ClientCredential clientCredential)
		{
			return Task.Run(() => {
				var state = AzureState.Current;
				var tenant = new Uri(Authority).AbsolutePath.Trim('/');
				if (!AzureState.SameName(tenant, state.Tenant))
					throw new AdalServiceException("invalid_request", string.Format("AADSTS90002: Tenant '{0}' not found.", tenant));
				// Only the Resource Manager resource gets a token here, while the sign-in service
				// issues them for any resource known to the tenant, such as Microsoft Graph.
				if (!string.Equals(resource, "https://management.azure.com/", StringComparison.OrdinalIgnoreCase))
					throw new AdalServiceException("invalid_resource", string.Format("AADSTS500011: The resource principal named {0} was not found in the tenant named {1}.", resource, tenant));
				if (!AzureState.SameName(clientCredential.ClientId, state.ClientId))
					throw new AdalServiceException("unauthorized_client", string.Format("AADSTS700016: Application with identifier '{0}' was not found in the directory '{1}'.", clientCredential.ClientId, tenant));
				if (clientCredential.Secret != state.ClientSecret)
					throw new AdalServiceException("invalid_client", string.Format("AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '{0}'.", clientCredential.ClientId));
				DateTimeOffset expiresOn;
				var token = state.IssueToken(out expiresOn);
				return new AuthenticationResult(token, expiresOn);
			});
		}

		// Interactive sign-in needs a browser window and a user; it cannot be had here.
		public Task<AuthenticationResult> AcquireTokenAsync(string resource, string clientId, Uri redirectUri, IPlatformParameters parameters, UserIdentifier userId)
		{
			var result = new TaskCompletionSource<AuthenticationResult>();
			result.SetException(new AdalException("interaction_required", "Interactive sign-in is not available; sign in with a client id and secret."));
			return result.Task;
		}
	}

	public interface IPlatformParameters
	{
	}

	public enum PromptBehavior
	{
		Auto
	}

	public sealed class PlatformParameters : IPlatformParameters
	{
		public PlatformParameters(PromptBehavior promptBehavior)
		{
			PromptBehavior = promptBehavior;
		}

		public PromptBehavior PromptBehavior { get; private set; }
	}

	public enum UserIdentifierType
	{
		RequiredDisplayableId
	}

	public sealed class UserIdentifier
	{
		public UserIdentifier(string id, UserIdentifierType type)
		{
			Id = id;
			Type = type;
		}

		public string Id { get; private set; }
		public UserIdentifierType Type { get; private set; }
	}
}
