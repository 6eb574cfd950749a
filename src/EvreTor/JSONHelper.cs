/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert that read typed objects from streams or strings
 * and write objects as JSON text.
 */
using System;
using System.IO;

namespace EvreTor
{
    using Newtonsoft.Json;

    public class JSONHelper
    {
      public static object parse(Stream inpS, Type t)
      {
        // Disposing the reader also closes the stream passed in.
        using (var reader = new StreamReader(inpS))
        {
          return JsonConvert.DeserializeObject(reader.ReadToEnd(), t);
        }
      }

      public static object parse(string s, Type t)
      {
        return JsonConvert.DeserializeObject(s, t);
      }

      public static string stringify(object o)
      {
        return JsonConvert.SerializeObject(o);
      }
    }
}
