/*
 * Base HttpClient that asks for JSON or BSON responses and sends HTTP Basic authentication built
 * from a user name and password. The base-URL constructor chains to the parameterless one, so the
 * Accept headers are set first; it then stores the address and the credentials. SetCredentials can
 * be called later to replace the Authorization header, or to clear it when either value is blank.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace ZalnoRia.Core.Web;

public abstract class HttpClientBase : HttpClient
{
    public string? UserName { get; set; }

    public string? Password { get; set; }

    protected HttpClientBase()
    {
        DefaultRequestHeaders.Accept.Clear();
        DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
        DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/bson"));
    }

    protected HttpClientBase(
        string baseUrl, string? userName, string? password) 
        : this()
    {
        // A trailing slash makes relative request paths append under the base path instead of
        // replacing its last segment.
        BaseAddress = new Uri(baseUrl.EnsureSlashSuffix());
        UserName = userName;
        this.Password = password;

        SetCredentials(userName, password);
    }

    public void SetCredentials(string? userName, string? password)
    {
        UserName = userName;
        this.Password = password;

        if (!string.IsNullOrWhiteSpace(userName) &&
            !string.IsNullOrWhiteSpace(password))
        {
            var encoding = Encoding.GetEncoding("ASCII");
            var credentials = (userName + ":" + password);
            DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(encoding.GetBytes(credentials)));
        }
        else
        {
            DefaultRequestHeaders.Authorization = null;
        }
    }

    private static readonly RetryOperation RetryContext =
        new(new List<Type>
            { typeof(WebException), typeof(HttpRequestException) }, 3, 3);
}
