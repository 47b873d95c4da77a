/*
 * Holds a generated widget's settings; title, kind, tone, icon, width 4 and height 3 have fixed
 * defaults, Source and Explanation start empty, and ConfigJson starts null.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

namespace DbTools.AI;

public class GeneratedWidgetResult
{
    public string Title { get; set; } = "Custom Widget";
    public string Kind { get; set; } = "js";
    public string Tone { get; set; } = "violet";
    public string Icon { get; set; } = "fa-solid fa-shapes";
    public int W { get; set; } = 4;
    public int H { get; set; } = 3;
    public string ConfigJson { get; set; }
    public string Source { get; set; } = "";
    public string Explanation { get; set; } = "";
}
