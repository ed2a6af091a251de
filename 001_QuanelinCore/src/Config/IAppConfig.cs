/*
 * Contract for the URL and sign-in settings that AppConfig implements.
 */
namespace Quanelin.Core.Config
{
    public interface IAppConfig
    {
        string QuanelinUrl { get; set; }
        string UserEmail { get; set; }
        string UserPassword { get; set; }
        bool RememberMe { get; set; }
    }
}
