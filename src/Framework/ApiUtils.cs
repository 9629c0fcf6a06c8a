// Sign-in is not rebuilt: the sign-in gateway in front of this service sets the headers read here.
namespace GALREVAN.Framework.ApiUtils.Responses
{
    /// <summary>
    /// Envelope for JSON replies: the payload goes in Data, and a status or error text goes in
    /// Message.
    /// </summary>
    public class ResponseObject<T>
    {
        public T Data { get; set; }
        public string Message { get; set; }
    }

    public class ResponseList<T> : ResponseObject<List<T>>
    {
    }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    /// <summary>
    /// Caller identity built from the X-User-Id and X-Application-Id headers.
    /// </summary>
    public class RequestUser
    {
        public Guid UserId { get; set; }
        public Guid ApplicationId { get; set; }
    }

    public interface IHttpRequestHelper
    {
        RequestUser GetRequestInfo(HttpRequest request);
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
        public RequestUser GetRequestInfo(HttpRequest request)
        {
            // A missing or malformed header makes Guid.Parse throw, so a request lacking either id
            // fails here.
            return new RequestUser
            {
                UserId = Guid.Parse(request.Headers["X-User-Id"]),
                ApplicationId = Guid.Parse(request.Headers["X-Application-Id"])
            };
        }
    }
}

namespace GALREVAN.Framework.Logging
{
    public interface ILoggingService
    {
    }

    public class LoggingService : ILoggingService
    {
    }
}
