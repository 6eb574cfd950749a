/*
 * Logging entry points with empty bodies, so every call to log or logFormat does nothing.
 */
using System;
using System.Windows.Forms;

namespace EvreTor
{
    public class Debug
    {
        public static void log( String s )
        {
        }
        public static void logFormat(String format, Object v1)
        {
        }
        public static void logFormat(String format, Object v1, Object v2)
        {
        }
    }
}
