/*
 * Serializable package model whose JSON keys are fixed by JsonPropertyName attributes, so renaming
 * a C# property leaves the wire format unchanged. When System.Text.Json deserializes it, any key
 * absent from the input keeps the property initializer's default.
 */
using System;
using System.Text.Json.Serialization;

namespace DbTools.Hub;

public class PolyWidgetPackage
{
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "polywidget/v1";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; set; }

    [JsonPropertyName("tone")]
    public string Tone { get; set; } = "indigo";

    [JsonPropertyName("icon")]
    public string Icon { get; set; } = "fa-solid fa-cube";

    /// <summary>
    /// Width and height serialize under the short keys w and h and default to 4 by 3.
    /// </summary>
    [JsonPropertyName("w")]
    public int W { get; set; } = 4;

    [JsonPropertyName("h")]
    public int H { get; set; } = 3;

    [JsonPropertyName("sourceCode")]
    public string? SourceCode { get; set; }

    [JsonPropertyName("configJson")]
    public string? ConfigJson { get; set; }

    /// <summary>
    /// Unlike W and H this has no initializer, so a missing key leaves it at 0.
    /// </summary>
    [JsonPropertyName("refreshSeconds")]
    public int RefreshSeconds { get; set; }

    [JsonPropertyName("borderless")]
    public bool Borderless { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonPropertyName("author")]
    public string? Author { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}
