// Stand-in for the ClassicUO game client, which is not rebuilt here. The launcher starts it as
// ClassicUO.exe; it records when it started, its working folder and the connection settings it
// read from the settings.json beside it, in stand-in-client.log beside itself, and ends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

static class Program
{
    static void Main()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(here, "settings.json")));
        var lines = new List<string> { "started: " + DateTime.Now.ToString("o"), "workingDirectory: " + Environment.CurrentDirectory };
        foreach (string key in new[] { "ip", "port", "ultimaonlinedirectory", "plugins" })
        {
            object value;
            settings.TryGetValue(key, out value);
            var list = value as ArrayList;
            lines.Add(key + ": " + (list != null ? string.Join(", ", list.ToArray()) : Convert.ToString(value)));
        }
        File.AppendAllLines(Path.Combine(here, "stand-in-client.log"), lines);
    }
}
