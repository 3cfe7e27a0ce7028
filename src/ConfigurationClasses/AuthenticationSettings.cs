/*
 * Carries an issuer and a key as plain, settable string configuration values.
 */
namespace PriraTor.AuthorityServer.ConfigurationClasses
{
    public class AuthenticationSettings
    {
        public string Issuer { get; set; }
        public string Key { get; set; }
    }
}
