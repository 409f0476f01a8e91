// Stand-in for the analytics service: events and exceptions go to Trace.
using System;
using System.Diagnostics;

namespace AudioConnect.Utils
{
    public static class Analytics
    {
        public static void SendEvent(string category, string action, string label = null)
        {
            Trace.WriteLine($"event {category}/{action} {label}");
        }

        public static void SendException(Exception ex)
        {
            Trace.WriteLine($"exception {ex}");
        }
    }
}
