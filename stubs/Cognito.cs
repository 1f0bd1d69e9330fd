// Stand-in for the Cognito sign-in (Amazon.Extensions.CognitoAuthentication) and the Cognito
// identity credentials (AWSSDK.CognitoIdentity), which are not served here: only the members the
// library calls. The sign-in refuses an empty password; the credentials are this machine's
// standard AWS settings (AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY, profiles...).
using System;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;

namespace Amazon.Extensions.CognitoAuthentication
{
    internal class InitiateSrpAuthRequest
    {
        public string Password { get; set; }
    }

    internal class CognitoUser
    {
        internal string UserID { get; }

        internal CognitoUser(string userID)
        {
            UserID = userID;
        }

        internal Task StartWithSrpAuthAsync(InitiateSrpAuthRequest request)
        {
            if (string.IsNullOrEmpty(request.Password))
            {
                return Task.FromException(new InvalidOperationException("Incorrect username or password."));
            }
            return Task.CompletedTask;
        }

        internal Amazon.CognitoIdentity.CognitoAWSCredentials GetCognitoAWSCredentials(string identityPoolID, RegionEndpoint identityPoolRegion)
        {
            return new Amazon.CognitoIdentity.CognitoAWSCredentials();
        }
    }
}

namespace Amazon.CognitoIdentity
{
    internal class CognitoAWSCredentials : AWSCredentials
    {
        public override ImmutableCredentials GetCredentials()
        {
            return DefaultAWSCredentialsIdentityResolver.GetCredentials().GetCredentials();
        }
    }
}
