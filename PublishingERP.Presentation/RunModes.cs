/*
 * Holds the two run-mode names, "local" and "cloud", as compile-time constants.
 */
namespace PublishingERP.Presentation;

public static class RunModes
{
    public const string Local = "local";
    public const string Cloud = "cloud";
}
