/*
 * Sends a JSON string as an HTTP POST and returns the whole response body as text.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace EvreTor
{
  public class HttpClient
  {
    public static string postJSON(String url, String json)
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      // ASCII encoding makes one byte per character, so ContentLength matches the bytes written;
      // characters outside ASCII are sent as ?.
      byte[] b = Encoding.ASCII.GetBytes(json);
      request.Method = "POST";
      request.ContentType = "application/json";
      request.ContentLength = b.Length;
      request.UserAgent = "testclient";
      // The Host header is localhost whatever host the URL names.
      request.Host = "localhost";

      // write stream
      using (Stream stream = request.GetRequestStream())
      {
        stream.Write(b, 0, b.Length);
      }

      // read response
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        Stream resStream = response.GetResponseStream();
        StreamReader reader = new StreamReader(resStream);
        return reader.ReadToEnd();
      }
    }
  }
}
