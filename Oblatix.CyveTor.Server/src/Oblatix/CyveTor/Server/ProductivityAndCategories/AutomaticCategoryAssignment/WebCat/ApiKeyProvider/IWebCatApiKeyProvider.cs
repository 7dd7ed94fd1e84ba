/*
 * Contract for getting the WebCat API key asynchronously; implementations may return null.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public interface IWebCatApiKeyProvider
{
    Task<string?> GetHashedApiKeyAsync();
}
