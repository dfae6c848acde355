// Replacement for ServiceStack's IReturn<T> (ServiceStack.Interfaces, not served on NuGet): marks a request
// DTO with the type of its response, so that JsonServiceClient.Get infers it.
namespace ServiceStack
{
    public interface IReturn<TResponse>
    {
    }
}
