namespace Quanelin.Core.Models
{
    /// <summary>
    /// A signed-in session: the tenant it belongs to and the identity token sent as the bearer
    /// token on every platform call.
    /// </summary>
    public sealed class AuthDto
    {
        public TenantInfo TenantInfo { get; set; }
        public string Email { get; set; }
        public string IdToken { get; set; }
        public string LocalId { get; set; }

        /// <summary>
        /// The platform user id is the sign-in service's local id.
        /// </summary>
        public string GetUserId()
        {
            return LocalId;
        }
    }
}
