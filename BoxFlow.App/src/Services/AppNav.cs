using System;

namespace BoxFlow.App.Services;

/// <summary>
/// Переход между разделами левого меню: любой экран по событию снимает текущий раздел
/// и открывает нужный.
/// </summary>
public static class AppNav
{
    /// <summary>
    /// Section keys passed to Go and delivered to Requested subscribers; a screen must compare
    /// against these same strings.
    /// </summary>
    public const string Settings = "settings";
    public const string Fbo = "fbo";
    public const string Fbs = "fbs";
    public const string Labels = "labels";

    public static event Action<string>? Requested;

    /// <summary>
    /// With no subscribers the request is silently dropped.
    /// </summary>
    public static void Go(string section) => Requested?.Invoke(section);
}
