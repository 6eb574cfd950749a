/*
 * Lists the HTTP request methods GET and POST as an enum.
 */
namespace EvreTor
{
  public enum HttpMethod
  {
    GET,
    POST
  }
}
